namespace RenneVik.Response;

/// <summary>
/// 远程调用的响应结果
/// </summary>
public class Response
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Succeeded { get; set; }
}
