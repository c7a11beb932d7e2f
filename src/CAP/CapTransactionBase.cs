/*
 * Buffers CAP messages added while a database transaction is open and hands them to the dispatcher
 * when flushed. AddToSent only queues a message; FlushAsync drains the queue, sending messages
 * that carry a delay header to the scheduler and all others to immediate publishing. Subclasses
 * supply Commit and Rollback.
 */
using System.Collections.Concurrent;
using System.Globalization;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Transport;

namespace RenneVik.CAP;

/// <summary>
/// CAP 事务基类：缓存事务内待发送的消息，并在刷新时统一投递（延迟消息进入调度，其余直接发布）。
/// </summary>
public abstract class CapTransactionBase : ICapTransaction
{
    /// <summary>
    /// The queue keeps messages in the order they were added and accepts adds from several threads.
    /// </summary>
    private readonly ConcurrentQueue<MediumMessage> _bufferList;
    private readonly IDispatcher _dispatcher;

    protected CapTransactionBase(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _bufferList = new ConcurrentQueue<MediumMessage>();
    }

    public bool AutoCommit { get; set; }

    public virtual object DbTransaction { get; set; }

    public abstract void Commit();

    public abstract Task CommitAsync(CancellationToken cancellationToken = default(CancellationToken));

    public virtual void AddToSent(MediumMessage msg)
    {
        _bufferList.Enqueue(msg);
    }

    public abstract void Rollback();

    public abstract Task RollbackAsync(CancellationToken cancellationToken = default(CancellationToken));

    protected virtual void Flush()
    {
        // Blocks until the asynchronous flush completes.
        FlushAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    protected virtual async Task FlushAsync()
    {
        while (!_bufferList.IsEmpty)
        {
            if (_bufferList.TryDequeue(out var message))
            {
                // A message with a DelayTime header is scheduled for the time in its SentTime
                // header, parsed with the invariant culture. That header must hold a parsable date
                // string, or DateTime.Parse throws.
                if (message.Origin.Headers.ContainsKey(Headers.DelayTime))
                {
                    await _dispatcher.EnqueueToScheduler(message,
                            DateTime.Parse(message.Origin.Headers[Headers.SentTime], CultureInfo.InvariantCulture))
                        .ConfigureAwait(false);
                }
                else
                {
                    await _dispatcher.EnqueueToPublish(message).ConfigureAwait(false);
                }
            }
        }
    }

    public virtual void Dispose()
    {
        (DbTransaction as IDisposable)?.Dispose();
        // Cleared after disposal, so the disposed object is no longer reachable through this
        // property.
        DbTransaction = null;
    }
}
