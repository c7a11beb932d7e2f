/*
 * Runs a one-shot demo. It builds a host with CAP on PostgreSQL, the in-process queue and
 * AddInject, and waits until CAP's bootstrapper has finished. It then sends the command-line text
 * four ways: two publishes, a sync result and a client call. GreetingService is reached through
 * GreetingSubscriber or called by GreetingClient, and it signals two static completion sources.
 * The program waits on both before stopping the host.
 */
using DotNetCore.CAP;
using Furion.DependencyInjection;
using InProcessQueue;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenneVik;
using RenneVik.CAP;
using RenneVik.Client;
using RenneVik.Request;
using RenneVik.Service;

// With no text there is nothing to send, so print usage and exit with code 1.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <text>");
    return 1;
}

var builder = Host.CreateApplicationBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddCap(x =>
{
    x.UsePostgreSql(Environment.GetEnvironmentVariable("RENNEVIK_POSTGRES")
        ?? "Host=localhost;Username=postgres;Password=postgres;Database=postgres");
    x.UseInProcessQueue();
});
// AddInject comes after AddCap and registers the classes marked IScoped or ISingleton, such as
// GreetingService as scoped.
builder.Services.AddInject();
using var host = builder.Build();
await host.StartAsync();
// CAP prepares its storage and starts its dispatcher in the background.
await ((BackgroundService)host.Services.GetRequiredService<IBootstrapper>()).ExecuteTask!;

// All arguments become one message joined by spaces: hello world gives "hello world".
var text = string.Join(' ', args);
// SubscribeContextFilter copies the UserId header "7" into the subscriber context's UserId.
await MessageCenter.PublishAsync("example.greeting", text, new Dictionary<string, string> { [CapHeaders.UserId] = "7" });
await host.Services.GetRequiredService<RenneVik.CAP.ICapPublisher>().PublishAsync(Target.Create("shop@example.greeting"), text);
await MessageCenter.PublishSyncResultAsync("example.sync", SyncResult.Success("orders", 1, 100));
using (var scope = host.Services.CreateScope())
{
    await scope.ServiceProvider.GetRequiredService<GreetingClient>().SendAsync(text);
}

// Waits for three greetings and one sync; WaitAsync throws TimeoutException after 30 seconds, so
// the program then ends with an exception instead of 0.
await Task.WhenAll(GreetingService.Received.Task, GreetingService.Synced.Task).WaitAsync(TimeSpan.FromSeconds(30));
await host.StopAsync();
return 0;

/// <summary>The service the subscriber and the client call.</summary>
public class GreetingService(ISubscribeContext context) : IService, IScoped
{
    private static int _count;
    public static readonly TaskCompletionSource Received = new();
    public static readonly TaskCompletionSource Synced = new();

    public Task<bool> GreetAsync(string text)
    {
        Console.WriteLine($"received \"{text}\": name={context.GetName()} namespace={context.GetNamespace()} user={context.GetUserId()}");
        // Calls can come from CAP's consumer and the main flow at once, so the increment is
        // atomic; the third call completes Received, and TrySetResult lets further calls pass.
        if (Interlocked.Increment(ref _count) == 3) Received.TrySetResult();
        return Task.FromResult(true);
    }

    public Task<bool> SyncedAsync(SyncResultRequest result)
    {
        Console.WriteLine($"synced: id={result.Id} business={result.BusinessId} status={result.SyncStatus}");
        Synced.TrySetResult();
        return Task.FromResult(true);
    }
}

public class GreetingSubscriber(IServiceScopeFactory factory) : BaseCapSubscribe<GreetingService>(factory)
{
    [CapSubscribe("example.greeting")]
    public Task Greet(string text) => ExecuteAsync(text, (service, request) => service.GreetAsync(request));

    [CapSubscribe("example.sync")]
    public Task Sync(SyncResultRequest result) => ExecuteAsync(result, (service, request) => service.SyncedAsync(request));
}

/// <summary>The service is hosted here, so the client calls it directly.</summary>
public class GreetingClient(IServiceProvider provider) : BaseClient<GreetingService>(provider, "greetings")
{
    public Task<bool> SendAsync(string text) =>
        SetAsync(service => service.GreetAsync(text), publisher => publisher.PublishAsync("example.greeting", text));
}
