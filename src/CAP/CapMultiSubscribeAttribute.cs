using DotNetCore.CAP.Internal;
using Furion;

namespace RenneVik.CAP;

/// <summary>
/// 订阅多环境订阅特性
/// </summary>
public class CapMultiSubscribeAttribute : TopicAttribute
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="prefix">前缀</param>
    /// <param name="configKey">配置节（订阅组）</param>
    public CapMultiSubscribeAttribute(string prefix, string configKey)
        : base(prefix + App.GetConfig<string>(configKey), false) { }
}
