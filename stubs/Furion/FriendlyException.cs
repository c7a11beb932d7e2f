// Stand-in for Furion's friendly exceptions, which no registry here serves.
namespace Furion.FriendlyException;

/// <summary>
/// 友好异常
/// </summary>
public class FriendlyException : Exception
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public FriendlyException(string message) : base(message) { }
}

/// <summary>
/// 抛异常静态类
/// </summary>
public static class Oops
{
    /// <summary>
    /// 以错误码创建友好异常
    /// </summary>
    public static FriendlyException Oh(object errorCode) => new($"[{errorCode}]");
}
