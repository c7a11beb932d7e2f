using RenneVik.Enums;

namespace RenneVik.Request;


/// <summary>
/// 同步结果请求模型
/// 用于远程同步：描述一次同步操作的标识、状态和时间
/// </summary>
[Serializable]
public class SyncResultRequest
{
    /// <summary>
    /// 唯一标识ID（一般为源主键）
    /// </summary>
    public virtual long Id { get; set; } = 0;

    /// <summary>
    /// 业务ID
    /// </summary>
    public virtual long BusinessId { get; set; } = 0;

    /// <summary>
    /// 结果订阅发送的消息Id
    /// </summary>
    public virtual string ResultEventId { get; set; }

    /// <summary>
    /// 同步状态
    /// </summary>
    public virtual SyncStatus SyncStatus { get; set; }

    /// <summary>
    /// 同步完成时间
    /// </summary>
    public virtual DateTime SyncTime { get; set; }

    /// <summary>
    /// 无参构造器（供序列化/Swagger 示例）
    /// </summary>
    public SyncResultRequest() { }
}
