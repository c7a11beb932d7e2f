using RenneVik.Enums;
using RenneVik.Request;

namespace RenneVik;

/// <summary>
/// 同步结果标记（用于远程反馈/回传）
/// 描述一次本地操作的同步情况，包括成功/失败及时间
/// </summary>
[Serializable]
public class SyncResult:SyncResultRequest
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="id">标识ID</param>
    /// <param name="status">同步状态</param>
    /// <param name="time">同步时间</param>
    public SyncResult(string tableName, long id, long businessId, SyncStatus status, DateTime time)
    {
        // A blank table name leaves TableName at its property default rather than overwriting it
        // with empty text.
        if (!string.IsNullOrWhiteSpace(tableName))
        {
            TableName = tableName;
        }

        Id = id;
        BusinessId = businessId;
        SyncStatus = status;
        // The shorter overloads and the Success/Fail helpers pass DateTime.Now, which is local
        // time, not UTC.
        SyncTime = time;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="id">标识ID</param>
    /// <param name="status">同步状态</param>
    public SyncResult(string tableName, long id, long businessId, SyncStatus status)
        : this(tableName, id, businessId, status, DateTime.Now) { }

    /// <summary>
    /// 表名
    /// </summary>
    public virtual string TableName { get; set; }

    /// <summary>
    /// 表示成功的同步结果（使用当前时间）
    /// </summary>
    /// <param name="id">标识ID</param>
    public static SyncResult Success(string tableName, long id, long businessId) =>
        Success(tableName, id, businessId, DateTime.Now);

    /// <summary>
    /// 表示成功的同步结果（指定时间）
    /// </summary>
    /// <param name="id">标识ID</param>
    public static SyncResult Success(string tableName, long id, long businessId, DateTime time) =>
        new SyncResult(tableName,  id, businessId, SyncStatus.Success, time);

    /// <summary>
    /// 表示失败的同步结果（使用当前时间）
    /// </summary>
    /// <param name="id">标识ID</param>
    public static SyncResult Fail(string tableName, long id, long businessId) =>
        Fail(tableName,  id, businessId, DateTime.Now);

    /// <summary>
    /// 表示失败的同步结果（指定时间）
    /// </summary>
    /// <param name="id">标识ID</param>
    public static SyncResult Fail(string tableName, long id, long businessId, DateTime time) =>
        new SyncResult(tableName, id, businessId, SyncStatus.Fail, time);
}
