/*
 * Reads CAP message metadata from a subscriber's ISubscribeContext headers by fixed cap-* keys.
 * Each getter tolerates a null header collection: string getters return an empty string, the
 * sequence and the user id return 0, and the source parameter returns the type's default. Only the
 * user id and the source parameter convert values, and both can throw on malformed input.
 */
using System.Text.Json;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using Furion;
using Microsoft.Extensions.Options;

namespace RenneVik.CAP;

/// <summary>
/// 描述：CAP订阅上下文扩展
/// </summary>
public static class ISubscribeContextExtensions
{
    /// <summary>
    /// 获取订阅消息ID
    /// </summary>
    public static string GetId(this ISubscribeContext context)
    {
        // A present key returns its value as stored, which may itself be empty.
        if (context.Headers is not null && context.Headers.TryGetValue("cap-msg-id", out var value))
        {
            return value;
        }
        else
        {
            // A missing key and a null header collection both give an empty string, never null.
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取订阅消息名称
    /// </summary>
    public static string GetName(this ISubscribeContext context)
    {
        if (context.Headers is not null && context.Headers.TryGetValue("cap-msg-name", out var value))
        {
            return value;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取订阅消息组
    /// </summary>
    public static string GetGroup(this ISubscribeContext context)
    {
        if (context.Headers is not null && context.Headers.TryGetValue("cap-msg-group", out var value))
        {
            return value;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取关联订阅消息ID
    /// </summary>
    public static string GetCorrelationId(this ISubscribeContext context)
    {
        if (context.Headers is not null && context.Headers.TryGetValue("cap-corr-id", out var value))
        {
            return value;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 获取关联订阅消息顺序
    /// </summary>
    public static int GetCorrelationSequence(this ISubscribeContext context)
    {
        var sequence = 0;
        // All three conditions must hold. For example, a header of "5" returns 5, while a missing
        // header or "abc" returns 0 because TryParse fails.
        if (context.Headers is not null
            && context.Headers.TryGetValue("cap-corr-seq", out var value)
            && int.TryParse(value, out sequence))
        {
            return sequence;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// 获取触发用户ID
    /// </summary>
    public static long GetUserId(this ISubscribeContext context)
    {
        var userId = 0L;

        if (context.Headers is not null
            && context.Headers.TryGetValue("cap-msg-userid", out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            // Convert.ToInt64 throws FormatException for non-numeric text and OverflowException
            // beyond the long range. For example, "42" gives 42, while a blank value keeps 0.
            userId = Convert.ToInt64(value);
        }

        return userId;
    }

    /// <summary>
    /// 获取消息命名空间
    /// </summary>
    public static string GetNamespace(this ISubscribeContext context)
    {
        if (context.Headers is not null && context.Headers.TryGetValue("cap-msg-ns", out var value))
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
    public static string GetAuthorization(this ISubscribeContext context)
    {
        if (context.Headers is not null && context.Headers.TryGetValue("cap-msg-auth", out var value))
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
    public static string GetQueue(this ISubscribeContext context)
    {
        if (context.Headers is not null && context.Headers.TryGetValue("cap-msg-queue", out var value))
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
    /// <param name="context">订阅上下文</param>
    public static TValue GetSourceParameter<TValue>(this ISubscribeContext context)
    {
        if (context.Headers is not null
            && context.Headers.TryGetValue("cap-source-parameter", out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            // The CAP options are resolved through Furion's static App access at call time, so the
            // JSON is read with the serializer options CAP itself is configured with.
            var capService = App.GetService<IOptions<CapOptions>>();
            // Malformed JSON makes the serializer throw JsonException instead of returning
            // default.
            return JsonSerializer.Deserialize<TValue>(value, capService.Value.JsonSerializerOptions);
        }

        // A missing or blank header gives default(TValue), which is null for reference types and
        // zero for numeric types.
        return default;
    }
}
