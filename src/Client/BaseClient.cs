/*
 * Client base classes that decide how to carry out an operation and report the outcome as a bool.
 * They publish a CAP event when a publisher and push delegate are available, otherwise fall back
 * to an inherited HTTP route, and return false when neither applies. The generic variant first
 * tries a locally registered TService and only then the event and HTTP routes. Publishing failures
 * are logged with the base URL and local path inherited from the simple client base and turned
 * into false rather than rethrown.
 */
using DotNetCore.CAP.Messages;
using Furion.DependencyInjection;
using Furion.FriendlyException;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenneVik.CAP;
using RenneVik.Response;
using RenneVik.Service;

namespace RenneVik.Client;

/// <summary>
/// 客户端基类（无 Service) : 抽象了“事件推送 / 本地或远程同步调用”的统一流程
/// </summary>
public abstract class BaseClient : SimpleBaseClient, IClient, ITransient, IPrivateDependency
{
    private readonly IServiceProvider _provider;
    private readonly ICapPublisher _publisher;
    private readonly ILogger _logger;

    /// <summary>
    /// 构造
    /// </summary>
    /// <param name="provider">服务提供者</param>
    /// <param name="localPath">表名/模块名（日志上下文）</param>
    public BaseClient(IServiceProvider provider, string localPath = "")
        : base(provider, localPath)
    {
        _provider = provider;
        // GetService returns null when CAP is not registered, which disables the publish route
        // through CanPublish instead of failing construction.
        _publisher = provider.GetService<ICapPublisher>();
        _logger = provider.GetService<ILogger<BaseClient>>();
    }

    /// <summary>
    /// 执行：优先订阅，否则http请求
    /// </summary>
    /// <param name="pushEvent">订阅推送方法</param>
    /// <param name="remoting">远程 HTTP 调用委托</param>
    protected Task<bool> SetAsync(
        Func<ICapPublisher, Task> pushEvent,
        Func<Uri, Task<RenneVik.Response.Response>> remoting
    )
    {
        // Publishing wins whenever it is possible; the HTTP delegate is then never called, even if
        // publishing fails and returns false.
        if (CanPublish(pushEvent))
        {
            return ExecuteAsync(pushEvent);
        }

        // CanHttpRequest is inherited, and its checks decide whether the remoting delegate is
        // used.
        if (CanHttpRequest(remoting))
        {
            // This calls the inherited overload that takes the remoting delegate, not the publish
            // overload below.
            return ExecuteAsync(remoting);
        }

        // When neither route is usable, the call completes with false without throwing.
        return Task.FromResult(false);
    }

    /// <summary>
    /// 执行：优先订阅，否则http请求
    /// </summary>
    /// <param name="pushEvent">订阅推送方法</param>
    protected Task<bool> SetAsync(Func<ICapPublisher, Task> pushEvent)
    {
        // Passing null for remoting means only publishing is tried, so without a publisher the
        // result is false.
        return SetAsync(pushEvent, null);
    }

    /// <summary>
    /// 是否可以 发布事件
    /// </summary>
    /// <param name="func">本地订阅委托</param>
    /// <returns><see langword="true"/> 可以发布事件，否则 <see langword="false"/></returns>
    protected bool CanPublish(Func<ICapPublisher, Task> func)
    {
        // 发送订阅
        return _publisher is not null && func is not null;
    }

    #region 订阅推送

    /// <summary>
    /// 异步执行（无请求参数）
    /// </summary>
    protected async Task<bool> ExecuteAsync(Func<ICapPublisher, Task> pushEvent)
    {
        try
        {
            // Success means only that the push delegate completed without throwing.
            await pushEvent(_publisher);
        }
        catch (FriendlyException ex)
        {
            // FriendlyException and every other exception are both logged and mapped to false;
            // they differ only in the log message text.
            _logger.LogError(ex, "{ipeAddress} 推送 `{path}` 订阅出错,:{msg}", _baseUrl, _localPath, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{ipeAddress} 推送 `{path}` 订阅异常，{msg}", _baseUrl, _localPath, ex.Message);
            return false;
        }

        // This is reached only when the awaited push raised nothing.
        return true;
    }
    #endregion
}

/// <summary>
///  客户端基类（有service） : 抽象了“事件推送 / 本地或远程同步调用”的统一流程
/// </summary>
public abstract class BaseClient<TService> : SimpleBaseClient<TService>, IClient, ITransient, IPrivateDependency
    where TService : IService
{
    private readonly TService _service;
    private readonly IServiceProvider _provider;
    private readonly ICapPublisher _publisher;
    private readonly ILogger _logger;

    /// <summary>
    /// 构造
    /// </summary>
    /// <param name="provider">服务提供者</param>
    /// <param name="localPath">表名/模块名（日志上下文）</param>
    protected BaseClient(IServiceProvider provider, string localPath = "")
        : base(provider, localPath)
    {
        // Resolved once at construction; when TService is registered, every SetAsync call on this
        // instance takes the local route.
        _service = provider.GetService<TService>();
        _publisher = provider.GetService<ICapPublisher>();
        _logger = provider.GetService<ILogger<BaseClient>>();
    }

    /// <summary>
    /// 执行：优先本地服务 -> 次之订阅 -> 最后http请求
    /// </summary>
    /// <param name="local">本地服务调用委托</param>
    /// <param name="pushEvent">订阅推送方法</param>
    /// <param name="remoting">远程 HTTP 调用委托</param>
    protected Task<bool> SetAsync(
        Func<TService, Task<bool>> local,
        Func<ICapPublisher, Task> pushEvent,
        Func<Uri, Task<RenneVik.Response.Response>> remoting
    )
    {
        // On the local route the delegate's Task<bool> is returned as is, so its exceptions are
        // not caught and logged the way publish failures are.
        if (_service is not null)
        {
            return local(_service);
        }

        // Publishing is considered only when no local service was resolved.
        if (CanPublish(pushEvent))
        {
            return ExecuteAsync(pushEvent);
        }

        if (CanHttpRequest(remoting))
        {
            return ExecuteAsync(remoting);
        }

        // Returns false when there is no local service, no usable publisher and no HTTP route.
        return Task.FromResult(false);
    }

    /// <summary>
    /// 执行：优先本地服务 -> 次之订阅
    /// </summary>
    /// <param name="local">本地服务调用委托</param>
    /// <param name="pushEvent">订阅推送方法</param>
    protected Task<bool> SetAsync(
        Func<TService, Task<bool>> local,
        Func<ICapPublisher, Task> pushEvent
    )
    {
        // Null remoting limits the chain to the local service and then publishing.
        return SetAsync(local, pushEvent, null);
    }

    /// <summary>
    /// 是否可以 发布事件
    /// </summary>
    /// <param name="func">本地订阅委托</param>
    /// <returns><see langword="true"/> 可以发布事件，否则 <see langword="false"/></returns>
    protected bool CanPublish(Func<ICapPublisher, Task> func)
    {
        // 发送订阅
        return _publisher is not null && func is not null;
    }

    #region 订阅推送

    /// <summary>
    /// 异步执行（无请求参数）
    /// </summary>
    protected async Task<bool> ExecuteAsync(Func<ICapPublisher, Task> pushEvent)
    {
        try
        {
            // Same handling as the non-generic client: any exception from the push is logged and
            // becomes false.
            await pushEvent(_publisher);
        }
        catch (FriendlyException ex)
        {
            _logger.LogError(ex, "{ipeAddress} 推送 `{path}` 订阅出错,:{msg}", _baseUrl, _localPath, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{ipeAddress} 推送 `{path}` 订阅异常，{msg}", _baseUrl, _localPath, ex.Message);
            return false;
        }

        return true;
    }
    #endregion
}
