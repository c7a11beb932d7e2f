namespace RenneVik.Enums;

/// <summary>
/// 错误码
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// 操作已取消（订阅执行未成功）
    /// </summary>
    CancelButton
}
