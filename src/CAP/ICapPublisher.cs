/*
 * Extends the CAP library's publisher interface with overloads that take a delay, or a Target in
 * place of a plain event name, each offered as an async and synchronous pair.
 */
namespace RenneVik.CAP;
public interface ICapPublisher : DotNetCore.CAP.ICapPublisher
{
    /// <summary>
    /// Headers and callbackName default to null, so callers may leave them out.
    /// </summary>
    Task PublishAsync<T>(string name,
            T? contentObj,
            TimeSpan delay,
            IDictionary<string, string> headers = null!,
            string callbackName = null!,
            CancellationToken cancellationToken = default);

    void Publish<T>(string name,
        T? contentObj,
        TimeSpan delay,
        IDictionary<string, string> headers = null!,
        string callbackName = null!);

    /// <summary>
    /// These Target overloads take no headers parameter; the Target object names the destination
    /// instead.
    /// </summary>
    Task PublishAsync<T>(Target target,
        T? contentObj,
        string callbackName = null!,
        CancellationToken cancellationToken = default);

    void Publish<T>(Target target,
        T? contentObj,
        string callbackName = null!);

    Task PublishAsync<T>(Target target,
        T? contentObj,
        TimeSpan delay,
        string callbackName = null!,
        CancellationToken cancellationToken = default);

    void Publish<T>(Target target,
      T? contentObj,
      TimeSpan delay,
      string callbackName = null!);
}
