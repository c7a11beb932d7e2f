/*
 * Reads the same cap-* header values as the subscriber-context extensions, but from a CAP Message:
 * user id, namespace, authorization, queue and source parameter. These methods read Headers
 * directly, without the null check used by the context versions.
 */
using System.Text.Json;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using Furion;
using Microsoft.Extensions.Options;

namespace RenneVik.CAP;

/// <summary>
/// 描述：CAP消息模型扩展
/// </summary>
public static class MessageExtensions
{
    /// <summary>
    /// 获取触发用户ID
    /// </summary>
    public static long GetUserId(this Message message)
    {
        var userId = 0L;

        // A blank or missing value yields 0; any other value goes through Convert.ToInt64, which
        // throws on non-numeric text.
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
    public static string GetNamespace(this Message message)
    {
        // A missing key gives an empty string.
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
    public static string GetAuthorization(this Message message)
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
    public static string GetQueue(this Message message)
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
    /// <param name="message">消息</param>
    public static TValue GetSourceParameter<TValue>(this Message message)
    {
        // Deserialized with CAP's configured JsonSerializerOptions; a blank value returns default
        // rather than reaching the serializer.
        if (message.Headers.TryGetValue("cap-source-parameter", out var value) && !string.IsNullOrWhiteSpace(value))
        {
            var capService = App.GetService<IOptions<CapOptions>>();
            return JsonSerializer.Deserialize<TValue>(value, capService.Value.JsonSerializerOptions);
        }

        return default;
    }
}
