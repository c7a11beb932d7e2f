using System;
using DotNetCore.CAP.Internal;
using Furion;

namespace RenneVik.CAP;

/// <summary>
/// 标记忽略订阅服务特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class TopicIgnoreAttribute : Attribute
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public TopicIgnoreAttribute() { }
}
