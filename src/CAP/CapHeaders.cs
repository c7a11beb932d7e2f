/*
 * Defines constant header key strings in one static class, so code reading or writing these
 * headers shares one spelling.
 */
namespace RenneVik.CAP;

public static class CapHeaders
{
    public const string Namespace = "cap-msg-ns";

    public const string Authorization = "cap-msg-auth";

    public const string UserId = "cap-msg-userid";

    /// <summary>
    /// 消息队列名
    /// </summary>
    public const string Queue = "cap-msg-queue";

    public const string SourceParameter = "cap-source-parameter";
}
