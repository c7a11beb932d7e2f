/*
 * Reads cap-* header values from a CAP TransportMessage with the same keys and fallbacks as the
 * Message extensions: 0 for a missing user id, an empty string for missing text headers, and
 * default for a missing source parameter.
 */
using System.Text.Json;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using Furion;
using Microsoft.Extensions.Options;

namespace RenneVik.CAP;

/// <summary>
/// CAP订阅标头扩展
/// </summary>
public static class TransportMessageExtensions
{
    /// <summary>
    /// 获取触发用户ID
    /// </summary>
    public static long GetUserId(this TransportMessage message)
    {
        var userId = 0L;

        // A blank or missing value yields 0; non-numeric text makes Convert.ToInt64 throw
        // FormatException.
        if (message.Headers.TryGetValue("cap-msg-userid", out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            userId = Convert.ToInt64(value);
        }

        return userId;
    }

    /// <summary>
    /// 获取消息命名空间
    /// </summary>
    public static string GetNamespace(this TransportMessage message)
    {
        // Missing namespace, authorization or queue headers all give an empty string.
        if (message.Headers.TryGetValue("cap-msg-ns", out var value))
        {
            return value;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取权限值
    /// </summary>
    public static string GetAuthorization(this TransportMessage message)
    {
        if (message.Headers.TryGetValue("cap-msg-auth", out var value))
        {
            return value;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取队列名
    /// </summary>
    public static string GetQueue(this TransportMessage message)
    {
        if (message.Headers.TryGetValue("cap-msg-queue", out var value))
        {
            return value;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取原始操作参数
    /// </summary>
    /// <typeparam name="TValue">参数类型</typeparam>
    /// <param name="message">消息标头</param>
    public static TValue GetSourceParameter<TValue>(this TransportMessage message)
    {
        // The JSON payload is only deserialized when the header is present and not blank.
        if (message.Headers.TryGetValue("cap-source-parameter", out var value) && !string.IsNullOrWhiteSpace(value))
        {
            // The options come from the application container at call time, so CAP's serializer
            // settings apply.
            var capService = App.GetService<IOptions<CapOptions>>();
            return JsonSerializer.Deserialize<TValue>(value, capService.Value.JsonSerializerOptions);
        }

        return default;
    }
}
