// Stand-in for a CAP message queue, as no CAP transport is served here: an in-process queue that hands
// each sent message to every group subscribed to its topic.
using System.Threading.Channels;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace InProcessQueue;

/// <summary>Registers the in-process queue with CAP.</summary>
public static class CapOptionsExtensions
{
    public static CapOptions UseInProcessQueue(this CapOptions options)
    {
        options.RegisterExtension(new InProcessQueueOptionsExtension());
        return options;
    }
}

internal sealed class InProcessQueueOptionsExtension : ICapOptionsExtension
{
    public void AddServices(IServiceCollection services)
    {
        services.AddSingleton(new CapMessageQueueMakerService("InProcess"));
        services.AddSingleton<Broker>();
        services.AddSingleton<ITransport, Transport>();
        services.AddSingleton<IConsumerClientFactory, ConsumerClientFactory>();
    }
}

/// <summary>One queue per consumer group, and the topics each group has subscribed to.</summary>
internal sealed class Broker
{
    public static readonly BrokerAddress Address = new("InProcess", "localhost");

    private readonly Dictionary<string, (HashSet<string> Topics, Channel<TransportMessage> Queue)> _groups = new();
    private readonly List<TransportMessage> _unrouted = new();

    public Channel<TransportMessage> Subscribe(string group, IEnumerable<string> topics)
    {
        lock (_groups)
        {
            if (!_groups.TryGetValue(group, out var entry))
            {
                _groups[group] = entry = (new HashSet<string>(), Channel.CreateUnbounded<TransportMessage>());
            }

            entry.Topics.UnionWith(topics);
            // Messages sent before any group took their topic wait for the first group that does.
            var waiting = _unrouted.ToList();
            _unrouted.Clear();
            waiting.ForEach(Route);
            return entry.Queue;
        }
    }

    public void Send(TransportMessage message)
    {
        lock (_groups) Route(message);
    }

    private void Route(TransportMessage message)
    {
        var routed = false;
        foreach (var (group, entry) in _groups.Where(x => x.Value.Topics.Contains(message.GetName())))
        {
            // Each group gets its own copy, marked with the group that receives it.
            var headers = new Dictionary<string, string>(message.Headers) { [Headers.Group] = group };
            entry.Queue.Writer.TryWrite(new TransportMessage(headers, message.Body));
            routed = true;
        }

        if (!routed) _unrouted.Add(message);
    }
}

internal sealed class Transport(Broker broker) : ITransport
{
    public BrokerAddress BrokerAddress => Broker.Address;

    public Task<OperateResult> SendAsync(TransportMessage message)
    {
        broker.Send(message);
        return Task.FromResult(OperateResult.Success);
    }
}

internal sealed class ConsumerClientFactory(Broker broker) : IConsumerClientFactory
{
    /// <summary>
    /// groupConcurrent is ignored here, and each call gets a new client over the group's shared
    /// channel, so clients created for one group take turns on the same queue.
    /// </summary>
    public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent) =>
        Task.FromResult<IConsumerClient>(new ConsumerClient(broker, groupName));
}

internal sealed class ConsumerClient(Broker broker, string group) : IConsumerClient
{
    private Channel<TransportMessage> _queue;

    public BrokerAddress BrokerAddress => Broker.Address;

    public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }

    public Action<LogMessageEventArgs> OnLogCallback { get; set; }

    public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames) =>
        Task.FromResult<ICollection<string>>(topicNames.ToList());

    public Task SubscribeAsync(IEnumerable<string> topics)
    {
        _queue = broker.Subscribe(group, topics);
        return Task.CompletedTask;
    }

    public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        await foreach (var message in _queue.Reader.ReadAllAsync(cancellationToken))
        {
            await OnMessageCallback(message, null);
        }
    }

    /// <summary>
    /// Commit and reject do nothing here: a message read from the channel is gone whether or not
    /// its callback succeeded, and this queue never delivers it again.
    /// </summary>
    public Task CommitAsync(object sender) => Task.CompletedTask;

    public Task RejectAsync(object sender) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
