using Furion.DependencyInjection;

namespace RenneVik.CAP;

/// <summary>
/// 消息订阅者上下文
/// </summary>
public interface ISubscribeContext : IScoped, IPrivateDependency
{
    /// <summary>
    /// 消息标题
    /// </summary>
    IDictionary<string, string> Headers { get; set; }

    /// <summary>
    /// 消息对象
    /// </summary>
    object Value { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    string UserId { get; set; }
}
