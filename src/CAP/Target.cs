using Furion.DependencyInjection;
using System.Text.Json;

namespace RenneVik.CAP;
public class Target
{
    public Target(string @namespace, string name, string queue)
    {
        // A null or whitespace-only namespace is not stored, so Namespace stays null.
        if (!string.IsNullOrWhiteSpace(@namespace))
        {
            this.Namespace = @namespace;
        }
        if (!string.IsNullOrWhiteSpace(name))
        {
            this.Name = name;
        }
        // A queue overrides any name passed in, and both are stored trimmed. For example, ("",
        // "Handle", " q1 ") gives Name "q1" and Queue "q1".
        if (!string.IsNullOrWhiteSpace(queue))
        {
            this.Queue = queue.Trim();
            this.Name = queue.Trim();
        }
    }
    public Target(string @namespace, string name) : this(@namespace, name, string.Empty) { }
    public Target() : this(string.Empty, string.Empty, string.Empty) { }

    /// <summary>
    /// 消息上下文的命名空间
    /// </summary>
    public string? Namespace { get; set; }
    /// <summary>
    /// 要消费消息的方法名（必填）
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// 队列名，如果不为null，可确定由该方法消费
    /// </summary>
    public string? Queue { get; set; }
    /// <summary>
    /// 是否队列模式
    /// </summary>
    public bool IsQueue => !string.IsNullOrWhiteSpace(Queue);

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(this.Namespace))
        {
            // The output is "namespace@name" with both parts trimmed, for example "orders@Handle".
            // Without a namespace, only the trimmed name is returned.
            return this.Namespace.Trim() + '@' + this.Name?.Trim();
        }

        return this.Name?.Trim()!;
    }


    public static Target Create(string @namespace, string name)
    {
        return new Target(@namespace, name, String.Empty);
    }

    public static Target CreateQueue(string @namespace, string queue)
    {
        return new Target(@namespace, String.Empty, queue);
    }
    public static Target CreateQueue(string queue)
    {
        return new Target(String.Empty, String.Empty, queue);
    }
    /// <summary>
    /// 建议格式：namespace@name
    /// </summary>
    /// <returns></returns>
    public static Target Create(string name)
    {
        // A separator counts only after the first character, so "@x" stays a plain name. The
        // full-width ＠ is accepted as well as '@'. For "a@b@c", only the first two segments are
        // used: namespace "a", name "b". "a@" gives namespace "a" and no name.
        if (name.IndexOf('@') > 0 || name.IndexOf('＠') > 0)
        {
            // 名称被指定了消息处理的命名空间
            var ns = name.Split(['@', '＠'], StringSplitOptions.RemoveEmptyEntries);
            return new Target(ns[0], ns.Length > 1 ? ns[1] : String.Empty);
        }
        return new Target(String.Empty, name);
    }
}
