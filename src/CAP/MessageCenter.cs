using Furion;
using Furion.DependencyInjection;
using RenneVik.Request;
using System.Text.Json;

namespace RenneVik.CAP;

/// <summary>
/// Cap消息中心
/// </summary>
[SuppressSniffer]
public static class MessageCenter
{
    /// <summary>
    /// 发送事件消息（无返回结果）
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message">消息对象</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishAsync<T>(string name, T message, CancellationToken cancellationToken = default)
    {
        // Every overload first resolves the publisher and returns without publishing if it is
        // null.
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // No callback name or headers are passed, so the library's defaults apply to both.
        await capPublisher.PublishAsync(name, message, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 发送事件消息
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message">消息对象</param>
    /// <param name="callbackName">回调名称</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishAsync<T>(string name, T message, string callbackName, CancellationToken cancellationToken = default)
    {
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // The callback name is passed positionally to the library's PublishAsync, in the slot
        // after the message.
        await capPublisher.PublishAsync(name, message, callbackName, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 发送事件消息（无返回结果）
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message">消息对象</param>
    /// <param name="headers">附加参数</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishAsync<T>(string name, T message, IDictionary<string, string?> headers, CancellationToken cancellationToken = default)
    {
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // The headers dictionary goes to the library as given, and its values may be null.
        await capPublisher.PublishAsync(name, message, headers, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 发送延迟的消息（无返回结果）
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message">消息对象</param>
    /// <param name="delayTime">指定延迟时间</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishAsync<T>(string name, T message, TimeSpan delayTime, CancellationToken cancellationToken = default)
    {
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // The library's delayed call takes the delay first, ahead of the name and message. This
        // overload differs from the others only by its TimeSpan parameter.
        await capPublisher.PublishDelayAsync(delayTime, name, message, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 发送延迟的消息
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message">消息对象</param>
    /// <param name="callbackName">回调名称</param>
    /// <param name="delayTime">指定延迟时间</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishAsync<T>(string name, T message, string callbackName, TimeSpan delayTime, CancellationToken cancellationToken = default)
    {
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // The delay comes first and the callback name follows the message, matching the library's
        // delayed publish order.
        await capPublisher.PublishDelayAsync(delayTime, name, message, callbackName, cancellationToken: cancellationToken);
    }


    /// <summary>
    /// 发送延迟的消息（无返回结果）
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message">消息对象</param>
    /// <param name="delayTime">指定延迟时间</param>
    /// <param name="headers">附加参数</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishAsync<T>(string name, T message, TimeSpan delayTime, IDictionary<string, string?> headers, CancellationToken cancellationToken = default)
    {
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // The headers are passed to the library's delayed publish after the message.
        await capPublisher.PublishDelayAsync(delayTime, name, message, headers, cancellationToken: cancellationToken);
    }


    /// <summary>
    /// 发送结果集同步的消息（无返回结果）
    /// </summary>
    /// <param name="name">事件的名称</param>
    /// <param name="message"> 消息对象 <see cref="SyncResultRequest"/></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task PublishSyncResultAsync(
        string name,
        SyncResultRequest message,
        CancellationToken cancellationToken = default
    )
    {
        ICapPublisher? capPublisher = GetPublisher();
        if (capPublisher == null) return;
        // The SyncResultRequest is published as a plain message, with no callback and no headers.
        await capPublisher.PublishAsync(name, message, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// 获取 <see cref="ICapPublisher"/>
    /// </summary>
    /// <returns></returns>
    private static ICapPublisher GetPublisher()
    {
        // The project's ICapPublisher is resolved from the root provider, not the request scope,
        // so every overload shares the same root-level publisher instance.
        return App.GetRequiredService<ICapPublisher>(App.RootServices);
    }
}
