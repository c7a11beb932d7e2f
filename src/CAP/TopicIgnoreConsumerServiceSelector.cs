/*
 * Narrows CAP's subscriber discovery: of the consumer methods the base selector finds, any whose
 * class or method carries TopicIgnoreAttribute is dropped, so CAP subscribes nothing to its topic.
 */
using DotNetCore.CAP.Internal;
using Furion.DependencyInjection;

namespace RenneVik.CAP;

/// <summary>
/// 订阅服务选择器：排除标记了 <see cref="TopicIgnoreAttribute"/> 的订阅类或方法
/// </summary>
public class TopicIgnoreConsumerServiceSelector : ConsumerServiceSelector, ISingleton
{
    /// <summary>
    /// 构造
    /// </summary>
    public TopicIgnoreConsumerServiceSelector(IServiceProvider serviceProvider) : base(serviceProvider) { }

    /// <inheritdoc />
    protected override IEnumerable<ConsumerExecutorDescriptor> FindConsumersFromInterfaceTypes(IServiceProvider provider)
    {
        // inherit: true also counts the attribute on base classes.
        return base.FindConsumersFromInterfaceTypes(provider)
            .Where(x => !x.ImplTypeInfo.IsDefined(typeof(TopicIgnoreAttribute), true)
                        && !x.MethodInfo.IsDefined(typeof(TopicIgnoreAttribute), true));
    }
}
