// Stand-in for Furion's dependency markers and its AddInject start-up, which no registry here serves.
using System.Reflection;
using System.Runtime.CompilerServices;
using Furion;
using Furion.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Furion.DependencyInjection
{
    /// <summary>依赖注入标记的基接口</summary>
    public interface IPrivateDependency { }

    /// <summary>单例注册</summary>
    public interface ISingleton : IPrivateDependency { }

    /// <summary>作用域注册</summary>
    public interface IScoped : IPrivateDependency { }

    /// <summary>瞬时注册</summary>
    public interface ITransient : IPrivateDependency { }

    /// <summary>不被框架扫描的类型</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Struct)]
    public sealed class SuppressSniffer : Attribute { }

    /// <summary>
    /// Built first among the hosted services, so App.RootServices is set before any of them starts.
    /// </summary>
    internal sealed class RootServicesSetter : IHostedService
    {
        public RootServicesSetter(IServiceProvider provider) => App.RootServices = provider;

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// 依赖注入扫描
    /// </summary>
    public static class InjectServiceCollectionExtensions
    {
        private static readonly Type[] Markers = [typeof(IPrivateDependency), typeof(ISingleton), typeof(IScoped), typeof(ITransient)];

        /// <summary>
        /// Registers every non-abstract class marked ISingleton, IScoped or ITransient, found in the
        /// assemblies that use Furion, as itself and under its other interfaces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IServiceCollection AddInject(this IServiceCollection services)
        {
            services.Insert(0, ServiceDescriptor.Singleton<IHostedService, RootServicesSetter>());
            var furion = typeof(App).Assembly;
            var calling = Assembly.GetCallingAssembly();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Concat(calling.GetReferencedAssemblies().Select(Assembly.Load)).Append(calling)
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == furion.GetName().Name))
                .Distinct();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition) continue;
                ServiceLifetime lifetime;
                if (typeof(ISingleton).IsAssignableFrom(type)) lifetime = ServiceLifetime.Singleton;
                else if (typeof(IScoped).IsAssignableFrom(type)) lifetime = ServiceLifetime.Scoped;
                else if (typeof(ITransient).IsAssignableFrom(type)) lifetime = ServiceLifetime.Transient;
                else continue;

                services.Add(ServiceDescriptor.Describe(type, type, lifetime));
                foreach (var service in type.GetInterfaces().Except(Markers))
                {
                    // Forwarded to the class's own registration: one instance per singleton or scope.
                    services.Add(ServiceDescriptor.Describe(service, provider => provider.GetRequiredService(type), lifetime));
                }
            }

            return services;
        }
    }
}
