/*
 * Runs CAP subscriber handlers inside a fresh dependency-injection scope for each call. Every
 * Execute and ExecuteAsync overload creates a scope from the injected factory, records the
 * subscribe context from that scope, resolves the service and invokes the caller's delegate, and
 * the scope is disposed when the block ends. Two base classes share this flow: one fixes the
 * service type for the whole class, the other takes it as a type argument on each call. Every
 * overload ends by throwing a friendly exception built from ErrorCode.CancelButton when the
 * delegate is null, or when a bool-returning delegate returns false.
 */
using DotNetCore.CAP;
using Furion.DependencyInjection;
using Furion.FriendlyException;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.CAP;
using RenneVik.Enums;

namespace RenneVik;

/// <summary>
/// CAP订阅基类：统一封装 CAP 订阅执行流程。
/// 负责：1）创建 IServiceScope 解析 Service 实例；
///      2）获取 CAP 订阅上下文；
///      3）执行失败时抛出友好异常。
/// </summary>
/// <typeparam name="TService">订阅逻辑所依赖的具体服务类型</typeparam>
public abstract class BaseCapSubscribe<TService> : ICapSubscribe, ISingleton, IPrivateDependency
{
    /// <summary>
    /// 当前订阅上下文（消息头/元数据）
    /// </summary>
    protected ISubscribeContext Context { get; private set; }

    /// <summary>
    /// The factory is kept rather than a resolved service because the class is marked ISingleton.
    /// Each call builds its own scope, so scoped services are never shared between messages.
    /// </summary>
    private readonly IServiceScopeFactory _factory;

    /// <summary>
    /// 基类构造：注入作用域工厂，用于在每次订阅时创建独立 Scope
    /// </summary>
    public BaseCapSubscribe(IServiceScopeFactory factory)
    {
        _factory = factory;
    }

    #region 异步

    /// <summary>
    /// 异步执行（带请求参数）
    /// </summary>
    /// <typeparam name="TRequest">请求参数类型</typeparam>
    protected virtual async Task ExecuteAsync<TRequest>(
        TRequest request,
        Func<TService, TRequest, Task<bool>> executed
    )
    {
        // This stays false unless the delegate ran and reported success, so a null delegate and a
        // false result both reach the throw below.
        var isReq = false;
        // A null delegate skips scope creation entirely and goes straight to the throw.
        if (executed is not null)
        {
            // The using declaration disposes the scope, and every scoped service resolved from it,
            // when the if block ends, which is after the awaited delegate has completed.
            using var scope = _factory.CreateScope();

            // This runs before the service is resolved, so Context is available inside the
            // delegate; SetContext decides whether it is actually assigned.
            SetContext(scope);

            // GetRequiredService throws InvalidOperationException when TService is not registered,
            // and that exception propagates instead of the friendly one.
            var service = scope.ServiceProvider.GetRequiredService<TService>();
            // The delegate's bool decides the outcome: true returns normally and false leads to
            // the throw after the scope is gone.
            isReq = await executed(service, request);
        }

        if (!isReq)
        {
            // Throwing makes the subscriber call end in an exception, so the failure surfaces to
            // CAP's invocation instead of the method returning normally.
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 异步执行（无请求参数）
    /// </summary>
    protected virtual async Task ExecuteAsync(Func<TService, Task<bool>> executed)
    {
        // Same flow as the request overload, except that the delegate receives only the resolved
        // service.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            isReq = await executed(service);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 异步执行（带请求 + 委托方法为 Task，不需要 bool）
    /// </summary>
    protected virtual async Task ExecuteAsync<TRequest>(
        TRequest request,
        Func<TService, TRequest, Task> executed
    )
    {
        // A Task-returning delegate has no result to inspect, so success means the awaited call
        // completed without throwing; only a null delegate reaches the throw.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            await executed(service, request);

            // This is set after the await, so an exception from the delegate skips it and
            // propagates unchanged rather than being replaced by the friendly exception.
            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 异步执行（无请求 + 委托方法为 Task）
    /// </summary>
    protected virtual async Task ExecuteAsync(Func<TService, Task> executed)
    {
        // Task-returning form without a request; success again means only that the await did not
        // throw.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            await executed(service);

            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }
    #endregion

    #region 同步
    /// <summary>
    /// 同步执行（带请求参数）
    /// </summary>
    protected virtual void Execute<TRequest>(
        TRequest request,
        Func<TService, TRequest, bool> executed
    )
    {
        // Synchronous counterpart of the bool overload; the scope is disposed as soon as the
        // delegate returns.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            // For example, a delegate that does some work and then returns false still causes the
            // throw, but only after its scope has been disposed.
            isReq = executed(service, request);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 同步执行（无请求参数）
    /// </summary>
    protected virtual void Execute(Func<TService, bool> executed)
    {
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            isReq = executed(service);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 同步执行（带请求 + 委托方法为 void）
    /// </summary>
    protected virtual void Execute<TRequest>(TRequest request, Action<TService, TRequest> executed)
    {
        // For void delegates, completion without an exception counts as success.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            executed(service, request);

            // This is only reached when the Action returned normally.
            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 同步执行（无请求参数 + 委托方法为 void）
    /// </summary>
    protected virtual void Execute(Action<TService> executed)
    {
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            executed(service);

            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }
    #endregion

    /// <summary>
    /// 脱离 Scope 情况下的设置
    /// </summary>
    private void SetContext(IServiceProvider provider)
    {
        // Context is assigned only while it is still null, so this instance keeps the first
        // resolved context for later calls. GetService returns null when ISubscribeContext is not
        // registered, which leaves Context null and lets the next call try again.
        if (Context is null && provider != null)
        {
            Context = provider.GetService<ISubscribeContext>();
        }
    }

    /// <summary>
    /// 从作用域中获取订阅上下文
    /// </summary>
    /// <param name="scope">DI 作用域</param>
    private void SetContext(IServiceScope scope)
    {
        // Passes the scope's own provider on, so the context comes from the same scope that
        // supplies the service.
        SetContext(scope.ServiceProvider);
    }
}

/// <summary>
/// CAP订阅基类：统一封装 CAP 订阅执行流程。
/// 与带 TService 的版本相比，此版本由方法的泛型参数指定所需的 Service 类型，
/// 更适合在一个订阅类中组合多个服务方法的场景。
/// </summary>
public abstract class BaseCapSubscribe : ICapSubscribe, ISingleton, IPrivateDependency
{
    /// <summary>
    /// 当前订阅上下文（消息头/元数据）
    /// </summary>
    protected ISubscribeContext Context { get; private set; }

    /// <summary>
    /// This is the same per-call scope factory as in the typed base. Here the service type comes
    /// from each method's TService type argument, so one subscriber can use several services.
    /// </summary>
    private readonly IServiceScopeFactory _factory;

    /// <summary>
    /// 基类构造：注入作用域工厂，用于在每次订阅时创建独立 Scope
    /// </summary>
    /// <param name="factory">作用域工厂</param>
    public BaseCapSubscribe(IServiceScopeFactory factory)
    {
        _factory = factory;
    }

    #region 异步

    /// <summary>
    /// 异步执行（带请求参数）
    /// </summary>
    /// <typeparam name="TService">服务类型</typeparam>
    /// <typeparam name="TRequest">请求参数类型</typeparam>
    /// <param name="request">请求参数</param>
    /// <param name="executed">执行委托：传入服务与请求，返回成功与否</param>
    protected virtual async Task ExecuteAsync<TService, TRequest>(
        TRequest request,
        Func<TService, TRequest, Task<bool>> executed
    )
    {
        // The flag has the same meaning as in the typed base: a null delegate or a false result
        // both lead to the throw.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            // TService is resolved per call, so two calls with different type arguments each get
            // their own instance from their own scope.
            var service = scope.ServiceProvider.GetRequiredService<TService>();
            isReq = await executed(service, request);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 异步执行（无请求参数）
    /// </summary>
    /// <typeparam name="TService">服务类型</typeparam>
    /// <param name="executed">执行委托：传入服务，返回成功与否</param>
    protected virtual async Task ExecuteAsync<TService>(Func<TService, Task<bool>> executed)
    {
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            isReq = await executed(service);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 异步执行（带请求 + 委托方法为 Task）
    /// </summary>
    protected virtual async Task ExecuteAsync<TService, TRequest>(
        TRequest request,
        Func<TService, TRequest, Task> executed
    )
    {
        // The Task-returning form treats completion without an exception as success.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            await executed(service, request);

            // This is skipped when the awaited delegate throws, so that exception reaches the
            // caller unchanged.
            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 异步执行（无请求 + 委托方法为 Task）
    /// </summary>
    protected virtual async Task ExecuteAsync<TService>(Func<TService, Task> executed)
    {
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            await executed(service);

            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }
    #endregion

    #region 同步
    /// <summary>
    /// 同步执行（带请求参数）
    /// </summary>
    protected virtual void Execute<TService, TRequest>(
        TRequest request,
        Func<TService, TRequest, bool> executed
    )
    {
        // Synchronous bool form; a false return throws after the scope is disposed.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            isReq = executed(service, request);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 同步执行（无请求参数）
    /// </summary>
    protected virtual void Execute<TService>(Func<TService, bool> executed)
    {
        // Same as above, but with no request argument.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            isReq = executed(service);
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 同步执行（带请求 + 委托方法为 void）
    /// </summary>
    protected virtual void Execute<TService, TRequest>(
        TRequest request,
        Action<TService, TRequest> executed
    )
    {
        // For void delegates, only a null delegate leads to the friendly exception.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            executed(service, request);

            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }

    /// <summary>
    /// 同步执行（无请求参数 + 委托方法为 void）
    /// </summary>
    protected virtual void Execute<TService>(Action<TService> executed)
    {
        // Same rule, but with no request argument.
        var isReq = false;
        if (executed is not null)
        {
            using var scope = _factory.CreateScope();

            SetContext(scope);

            var service = scope.ServiceProvider.GetRequiredService<TService>();
            executed(service);

            isReq = true;
        }

        if (!isReq)
        {
            throw Oops.Oh(ErrorCode.CancelButton);
        }
    }
    #endregion

    /// <summary>
    /// 脱离 Scope 情况下的设置
    /// </summary>
    private void SetContext(IServiceProvider provider)
    {
        // The rule is the same as in the typed base: the first non-null context resolved on this
        // instance is kept for all later calls.
        if (Context is null && provider != null)
        {
            Context = provider.GetService<ISubscribeContext>();
        }
    }

    /// <summary>
    /// 从作用域中获取订阅上下文
    /// </summary>
    /// <param name="scope">DI 作用域</param>
    private void SetContext(IServiceScope scope)
    {
        // Reads the context from the scope that also resolves the service.
        SetContext(scope.ServiceProvider);
    }
}
