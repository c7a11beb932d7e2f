using Furion;
using Furion.FriendlyException;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenneVik.Service;

namespace RenneVik.Client;

/// <summary>
/// 客户端基类（仅远程 HTTP 调用）
/// </summary>
public abstract class SimpleBaseClient
{
    /// <summary>
    /// 远程服务地址的配置键
    /// </summary>
    public const string BaseUrlKey = "RemoteService:BaseUrl";

    /// <summary>
    /// 远程服务地址，未配置时为 null
    /// </summary>
    protected readonly Uri _baseUrl;

    /// <summary>
    /// 表名/模块名（日志上下文）
    /// </summary>
    protected readonly string _localPath;

    private readonly ILogger _logger;

    /// <summary>
    /// 构造
    /// </summary>
    /// <param name="provider">服务提供者</param>
    /// <param name="localPath">表名/模块名（日志上下文）</param>
    protected SimpleBaseClient(IServiceProvider provider, string localPath = "")
    {
        _localPath = localPath;
        var baseUrl = App.GetConfig<string>(BaseUrlKey);
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : new Uri(baseUrl);
        _logger = provider.GetService<ILogger<SimpleBaseClient>>();
    }

    /// <summary>
    /// 是否可以 http请求
    /// </summary>
    /// <param name="remoting">远程 HTTP 调用委托</param>
    protected bool CanHttpRequest(Func<Uri, Task<Response.Response>> remoting)
    {
        return _baseUrl is not null && remoting is not null;
    }

    /// <summary>
    /// 异步执行远程调用：返回响应是否成功
    /// </summary>
    protected async Task<bool> ExecuteAsync(Func<Uri, Task<Response.Response>> remoting)
    {
        try
        {
            var response = await remoting(_baseUrl);
            return response?.Succeeded == true;
        }
        catch (FriendlyException ex)
        {
            _logger.LogError(ex, "{ipeAddress} 请求 `{path}` 出错,:{msg}", _baseUrl, _localPath, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{ipeAddress} 请求 `{path}` 异常，{msg}", _baseUrl, _localPath, ex.Message);
        }

        return false;
    }
}

/// <summary>
/// 客户端基类（有 service，仅远程 HTTP 调用）
/// </summary>
public abstract class SimpleBaseClient<TService> : SimpleBaseClient
    where TService : IService
{
    /// <summary>
    /// 构造
    /// </summary>
    /// <param name="provider">服务提供者</param>
    /// <param name="localPath">表名/模块名（日志上下文）</param>
    protected SimpleBaseClient(IServiceProvider provider, string localPath = "")
        : base(provider, localPath) { }
}
