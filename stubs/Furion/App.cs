// Stand-in for Furion's App, which no registry here serves: reads the host's configuration and root services.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Furion;

/// <summary>
/// 全局应用类
/// </summary>
public static class App
{
    /// <summary>
    /// 根服务（主机启动时由 AddInject 设置）
    /// </summary>
    public static IServiceProvider RootServices { get; internal set; }

    /// <summary>
    /// 获取配置节的值
    /// </summary>
    public static T GetConfig<T>(string key) => RootServices.GetRequiredService<IConfiguration>().GetSection(key).Get<T>();

    /// <summary>
    /// 从根服务解析服务，未注册时返回 null
    /// </summary>
    public static T GetService<T>() where T : class => RootServices.GetService<T>();

    /// <summary>
    /// 解析必需的服务，未给出提供者时使用根服务
    /// </summary>
    public static T GetRequiredService<T>(IServiceProvider serviceProvider = default) where T : class =>
        (serviceProvider ?? RootServices).GetRequiredService<T>();
}
