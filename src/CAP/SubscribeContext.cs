using DotNetCore.CAP.Filter;
using Furion.DependencyInjection;

namespace RenneVik.CAP;

/// <summary>
/// 消息订阅者上下文：值随异步流保存，任何实例都显示当前正在处理的消息
/// </summary>
public class SubscribeContext : ISubscribeContext
{
    private static readonly AsyncLocal<IDictionary<string, string>> _headers = new();
    private static readonly AsyncLocal<object> _value = new();
    private static readonly AsyncLocal<string> _userId = new();

    /// <inheritdoc />
    public IDictionary<string, string> Headers { get => _headers.Value; set => _headers.Value = value; }

    /// <inheritdoc />
    public object Value { get => _value.Value; set => _value.Value = value; }

    /// <inheritdoc />
    public string UserId { get => _userId.Value; set => _userId.Value = value; }
}

/// <summary>
/// 订阅过滤器：在订阅方法执行前，用投递的消息填充订阅者上下文
/// </summary>
public class SubscribeContextFilter : SubscribeFilter, IScoped
{
    private readonly ISubscribeContext _context;

    /// <summary>
    /// 构造
    /// </summary>
    public SubscribeContextFilter(ISubscribeContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Not async: values set inside an async method would not flow back to CAP's invoker.
    /// </summary>
    public override Task OnSubscribeExecutingAsync(ExecutingContext context)
    {
        var message = context.DeliverMessage;
        _context.Headers = message.Headers;
        _context.Value = message.Value;
        _context.UserId = message.Headers.TryGetValue(CapHeaders.UserId, out var userId) ? userId : null;
        return Task.CompletedTask;
    }
}
