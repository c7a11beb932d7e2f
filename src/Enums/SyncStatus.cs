namespace RenneVik.Enums;

/// <summary>
/// 同步状态
/// </summary>
public enum SyncStatus
{
    /// <summary>
    /// 成功
    /// </summary>
    Success,

    /// <summary>
    /// 失败
    /// </summary>
    Fail
}
