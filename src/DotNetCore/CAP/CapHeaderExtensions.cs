using Microsoft.Extensions.Options;
using Furion;
using System.Text.Json;
using DotNetCore.CAP.Messages;

namespace DotNetCore.CAP;

/// <summary>
/// CAP消息标头扩展
/// </summary>
public static class CapHeaderExtensions
{
    /// <summary>
    /// 获取标头集合指定节点
    /// </summary>
    /// <param name="headers">标头集合</param>
    /// <param name="key">指定键</param>
    /// <returns><see cref="string"/>值，获取不到返回<see cref="string.Empty"/></returns>
    public static string GetValue(this CapHeader headers, string key)
    {
        // A null header collection or a missing key both fall through to string.Empty, so callers
        // never get null back from this overload.
        if (headers is not null && headers.TryGetValue(key, out var value))
        {
            return value;
        }

        return string.Empty;
    }

    /// <summary>
    /// 转换标头指定节点
    /// </summary>
    /// <typeparam name="TValue">生成的对象类型</typeparam>
    /// <param name="headers">标头集合</param>
    /// <param name="key">指定键</param>
    /// <returns><typeparamref name="TValue"/>类型的值，获取不到返回<see langword="null"/></returns>
    public static TValue GetValue<TValue>(this CapHeader headers, string key)
    {
        var value = headers.GetValue(key);
        // Empty or whitespace values are treated as absent and yield default for TValue, without
        // touching the serializer.
        if (string.IsNullOrWhiteSpace(value))
        {
            return default;
        }

        // Options are resolved from the root container at call time, so deserialization follows
        // CAP's configured JsonSerializerOptions rather than the library defaults.
        var capService = App.GetService<IOptions<CapOptions>>();
        return JsonSerializer.Deserialize<TValue>(value, capService.Value.JsonSerializerOptions);
    }
}
