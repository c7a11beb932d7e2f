using DotNetCore.CAP;

namespace RenneVik.CAP;

/// <summary>
/// 一个用在任务线程内传递 Transaction的容器类
/// </summary>
public sealed class CapTransactionHolder
{
    /// <summary>
    /// This is a mutable field so code sharing the holder sees the current transaction when it is
    /// replaced.
    /// </summary>
    public ICapTransaction Transaction;
}
