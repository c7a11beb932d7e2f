/*
 * Publishes CAP messages: every public overload, the blocking ones included, ends in
 * PublishInternalAsync, which completes the headers (message id, correlation, name, type, sent
 * time) and stores the message through CAP's storage. It then hands the message to the dispatcher
 * at once or schedules it for its delay. When the current async flow has a transaction set, it
 * instead stores the message inside that database transaction and leaves sending to the commit.
 * The transaction lives in an AsyncLocal holder, so one singleton serves callers in different
 * flows. Target overloads add the target's namespace and queue as headers.
 */
using System.Globalization;
using DotNetCore.CAP;
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Transport;
using Furion.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace RenneVik.CAP;

/// <summary>
/// Cap消息发布者：存储消息后交给调度器发送；在事务内则随事务提交后发送
/// </summary>
public class CapPublisher : ICapPublisher, ISingleton
{
    private readonly IDispatcher _dispatcher;
    private readonly IDataStorage _storage;
    private readonly ISnowflakeId _snowflakeId;
    private readonly CapOptions _capOptions;

    /// <summary>
    /// The transaction is kept per async flow, so concurrent callers of the singleton do not share it.
    /// </summary>
    private readonly AsyncLocal<CapTransactionHolder> _asyncLocal = new();

    /// <summary>
    /// 构造
    /// </summary>
    public CapPublisher(IServiceProvider service)
    {
        // Dependencies are resolved once; the class is registered as a singleton, so these
        // instances stay for the publisher's lifetime.
        ServiceProvider = service;
        _dispatcher = service.GetRequiredService<IDispatcher>();
        _storage = service.GetRequiredService<IDataStorage>();
        _snowflakeId = service.GetRequiredService<ISnowflakeId>();
        _capOptions = service.GetRequiredService<IOptions<CapOptions>>().Value;
    }

    /// <inheritdoc />
    public IServiceProvider ServiceProvider { get; }

    /// <inheritdoc />
    public ICapTransaction Transaction
    {
        // Null when no transaction was set in this flow, which makes PublishInternalAsync store
        // and dispatch directly.
        get => _asyncLocal.Value?.Transaction;
        set
        {
            // The holder is created once per flow and then mutated, so a later assignment changes
            // the object the flow already holds instead of replacing the AsyncLocal value.
            _asyncLocal.Value ??= new CapTransactionHolder();
            _asyncLocal.Value.Transaction = value;
        }
    }

    /// <inheritdoc />
    public Task PublishAsync<T>(string name, T contentObj, string callbackName = null, CancellationToken cancellationToken = default) =>
        PublishInternalAsync(name, contentObj, Callback(callbackName), null, cancellationToken);

    /// <inheritdoc />
    public Task PublishAsync<T>(string name, T contentObj, IDictionary<string, string> headers, CancellationToken cancellationToken = default) =>
        PublishInternalAsync(name, contentObj, headers, null, cancellationToken);

    /// <inheritdoc />
    public void Publish<T>(string name, T contentObj, string callbackName = null) =>
        PublishAsync(name, contentObj, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <inheritdoc />
    public void Publish<T>(string name, T contentObj, IDictionary<string, string> headers) =>
        PublishAsync(name, contentObj, headers).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <inheritdoc />
    public Task PublishDelayAsync<T>(TimeSpan delayTime, string name, T contentObj, IDictionary<string, string> headers, CancellationToken cancellationToken = default) =>
        PublishInternalAsync(name, contentObj, headers, delayTime, cancellationToken);

    /// <inheritdoc />
    public Task PublishDelayAsync<T>(TimeSpan delayTime, string name, T contentObj, string callbackName = null, CancellationToken cancellationToken = default) =>
        PublishInternalAsync(name, contentObj, Callback(callbackName), delayTime, cancellationToken);

    /// <inheritdoc />
    public void PublishDelay<T>(TimeSpan delayTime, string name, T contentObj, IDictionary<string, string> headers) =>
        PublishDelayAsync(delayTime, name, contentObj, headers).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <inheritdoc />
    public void PublishDelay<T>(TimeSpan delayTime, string name, T contentObj, string callbackName = null) =>
        PublishDelayAsync(delayTime, name, contentObj, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <inheritdoc />
    public Task PublishAsync<T>(string name, T contentObj, TimeSpan delay, IDictionary<string, string> headers = null, string callbackName = null, CancellationToken cancellationToken = default)
    {
        // Unlike Callback, a null callbackName adds no header here.
        headers ??= new Dictionary<string, string>();
        if (callbackName is not null)
        {
            headers[Headers.CallbackName] = callbackName;
        }

        return PublishInternalAsync(name, contentObj, headers, delay, cancellationToken);
    }

    /// <inheritdoc />
    public void Publish<T>(string name, T contentObj, TimeSpan delay, IDictionary<string, string> headers = null, string callbackName = null) =>
        PublishAsync(name, contentObj, delay, headers, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <inheritdoc />
    public Task PublishAsync<T>(Target target, T contentObj, string callbackName = null, CancellationToken cancellationToken = default) =>
        PublishInternalAsync(target.Name, contentObj, TargetHeaders(target, callbackName), null, cancellationToken);

    /// <inheritdoc />
    public void Publish<T>(Target target, T contentObj, string callbackName = null) =>
        PublishAsync(target, contentObj, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <inheritdoc />
    public Task PublishAsync<T>(Target target, T contentObj, TimeSpan delay, string callbackName = null, CancellationToken cancellationToken = default) =>
        PublishInternalAsync(target.Name, contentObj, TargetHeaders(target, callbackName), delay, cancellationToken);

    /// <inheritdoc />
    public void Publish<T>(Target target, T contentObj, TimeSpan delay, string callbackName = null) =>
        PublishAsync(target, contentObj, delay, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// The callback header is always added, with a null value when no callback name is given.
    /// </summary>
    private static IDictionary<string, string> Callback(string callbackName) =>
        new Dictionary<string, string> { { Headers.CallbackName, callbackName } };

    /// <summary>
    /// The target's namespace and queue travel as headers, so the subscriber can read them from its context.
    /// </summary>
    private static IDictionary<string, string> TargetHeaders(Target target, string callbackName)
    {
        var headers = Callback(callbackName);
        // Each header is added only when the target carries it.
        if (target.Namespace is not null) headers[CapHeaders.Namespace] = target.Namespace;
        if (target.IsQueue) headers[CapHeaders.Queue] = target.Queue;
        return headers;
    }

    private async Task PublishInternalAsync<T>(string name, T value, IDictionary<string, string> headers, TimeSpan? delayTime, CancellationToken cancellationToken)
    {
        // With prefix "app", name "orders" is stored and sent as "app.orders"; an empty or null
        // prefix leaves the name as is.
        if (!string.IsNullOrEmpty(_capOptions.TopicNamePrefix))
        {
            name = $"{_capOptions.TopicNamePrefix}.{name}";
        }

        headers ??= new Dictionary<string, string>();
        // A message id given by the caller is kept; otherwise a snowflake id is taken.
        if (!headers.TryGetValue(Headers.MessageId, out var messageId))
        {
            messageId = _snowflakeId.NextId().ToString();
            headers[Headers.MessageId] = messageId;
        }

        // Without a correlation id the message starts its own chain: correlation id equals its
        // message id, sequence "0". A caller-supplied correlation keeps its own sequence header.
        if (!headers.ContainsKey(Headers.CorrelationId))
        {
            headers[Headers.CorrelationId] = messageId;
            headers[Headers.CorrelationSequence] = 0.ToString();
        }

        headers[Headers.MessageName] = name;
        // Only the short type name is sent: Note gives "Note", List<int> gives "List`1".
        headers[Headers.Type] = typeof(T).Name;

        // Local time; with a 5-minute delay publishTime is now plus 5 minutes and DelayTime
        // becomes "00:05:00".
        var publishTime = DateTime.Now;
        if (delayTime is not null)
        {
            publishTime += delayTime.Value;
            headers[Headers.DelayTime] = delayTime.Value.ToString();
        }

        // Invariant, because CapTransactionBase parses it back that way to schedule the message.
        headers[Headers.SentTime] = publishTime.ToString(CultureInfo.InvariantCulture);

        var message = new Message(headers, value);
        // Outside a transaction the message is stored on its own and queued at once.
        if (Transaction is null)
        {
            var mediumMessage = await _storage.StoreMessageAsync(name, message).ConfigureAwait(false);
            if (delayTime is null)
            {
                await _dispatcher.EnqueueToPublish(mediumMessage).ConfigureAwait(false);
            }
            else
            {
                // Delayed messages go to the scheduler with their computed send time, not straight
                // to publishing.
                await _dispatcher.EnqueueToScheduler(mediumMessage, publishTime).ConfigureAwait(false);
            }
        }
        else
        {
            // Stored inside the caller's database transaction and sent only when it commits.
            var transaction = (CapTransactionBase)Transaction;
            // The cast needs Transaction to derive from CapTransactionBase; the row is written
            // with the caller's DbTransaction, so a rollback discards it.
            var mediumMessage = await _storage.StoreMessageAsync(name, message, transaction.DbTransaction).ConfigureAwait(false);
            transaction.AddToSent(mediumMessage);
            // With AutoCommit the database transaction is committed right after this message;
            // otherwise the caller commits later, and nothing is sent before then.
            if (transaction.AutoCommit)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
