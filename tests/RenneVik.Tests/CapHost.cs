/*
 * Test fixture and helpers for CAP end-to-end tests. CapHost builds one host for the "cap"
 * collection on a freshly dropped PostgreSQL schema and waits for CAP's bootstrapper.
 * ReceivedStatusAsync polls CAP's received table for a message's final state. Handlers go through
 * NoteService, which records what its subscriber context showed as a Seen in the static Inbox, and
 * tests poll Inbox for it. The subscribers and clients below cover typed and plain bases, ignored
 * topics, a multi-topic subscription, replies, sync results, and BaseClient over a local service,
 * an unimplemented one and none.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DotNetCore.CAP;
using Furion.DependencyInjection;
using InProcessQueue;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using RenneVik.CAP;
using RenneVik.Client;
using RenneVik.Request;
using RenneVik.Service;
using Xunit;
using ICapPublisher = RenneVik.CAP.ICapPublisher;

namespace RenneVik.Tests;

/// <summary>
/// One host for all tests, built as a caller builds it: configuration, CAP on PostgreSQL with the
/// in-process queue, then AddInject.
/// </summary>
public sealed class CapHost : IAsyncLifetime
{
    public const string Schema = "renne_vik_tests";
    public const string BaseUrl = "http://remote.test/api/";

    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("RENNEVIK_POSTGRES")
        ?? "Host=localhost;Username=postgres;Password=postgres;Database=postgres";

    private IHost _host;

    public IServiceProvider Services => _host.Services;

    public async Task InitializeAsync()
    {
        await using (var connection = new NpgsqlConnection(ConnectionString))
        {
            await connection.OpenAsync();
            // Dropping the schema before each run makes CAP create fresh tables, so rows from an
            // earlier run cannot match ReceivedStatusAsync.
            await new NpgsqlCommand($"DROP SCHEMA IF EXISTS {Schema} CASCADE", connection).ExecuteNonQueryAsync();
        }

        var builder = Host.CreateApplicationBuilder();
        // BaseUrl gives the clients a remote address; Subscribe:Env is the key named by the
        // CapMultiSubscribe attribute on PlainSubscriber.Multi.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            [SimpleBaseClient.BaseUrlKey] = BaseUrl,
            ["Subscribe:Env"] = "dev",
        });
        builder.Services.AddCap(x =>
        {
            x.UsePostgreSql(o => { o.ConnectionString = ConnectionString; o.Schema = Schema; });
            x.UseInProcessQueue();
            // No retries, so a failed message keeps its failed state instead of being tried again.
            x.FailedRetryCount = 0;
            // Not CAP's default, so the header helpers are seen to read CAP's own options.
            x.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
        });
        // AddInject runs after AddCap, so its registrations, such as
        // TopicIgnoreConsumerServiceSelector, come last for their service types, and a single
        // resolve returns the last one.
        builder.Services.AddInject();
        _host = builder.Build();
        await _host.StartAsync();

        // CAP prepares its storage and starts its dispatcher in the background.
        await ((BackgroundService)Services.GetRequiredService<IBootstrapper>()).ExecuteTask!;
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }

    /// <summary>The state CAP stored for the received message that carries this note, once it has one.</summary>
    public static async Task<string> ReceivedStatusAsync(string name, string noteId)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        // LIKE %id% finds the note's id anywhere in the stored content, so ids must be unique
        // across tests.
        var command = new NpgsqlCommand(
            $"SELECT \"StatusName\" FROM {Schema}.received WHERE \"Name\" = @name AND \"Content\" LIKE @id", connection);
        command.Parameters.AddWithValue("name", name);
        command.Parameters.AddWithValue("id", $"%{noteId}%");
        // Polls every 100 ms for up to 15 seconds; returns null if no row or only a Scheduled one
        // appears in that time.
        for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; await Task.Delay(100))
        {
            if (await command.ExecuteScalarAsync() is string status && status != "Scheduled") return status;
        }

        return null;
    }
}

/// <summary>
/// Test classes in the "cap" collection share one CapHost and run one after another.
/// </summary>
[CollectionDefinition("cap")]
public class CapCollection : ICollectionFixture<CapHost> { }

public record Note(string Id, string Text = "");

/// <summary>What a handler saw of a message, read through its context.</summary>
public record Seen(string Handler, Note Note, string Name, string Group, string MessageId, string CorrelationId,
    int CorrelationSequence, long UserId, string ContextUserId, string Namespace, string Authorization, string Queue,
    long? SourceBusinessId, Guid ServiceId, DateTime At);

public static class Inbox
{
    /// <summary>
    /// Static and never cleared: items from every test stay, so each test matches on its own ids.
    /// </summary>
    private static readonly ConcurrentQueue<object> Items = new();

    public static void Add(object item) => Items.Enqueue(item);

    public static bool Any<T>(Func<T, bool> match) => Items.OfType<T>().Any(match);

    public static async Task<T> WaitAsync<T>(Func<T, bool> match)
    {
        // Polls every 50 ms for 15 seconds, then throws TimeoutException named after T.
        for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; await Task.Delay(50))
        {
            if (Items.OfType<T>().FirstOrDefault(match) is { } found) return found;
        }

        throw new TimeoutException(typeof(T).Name);
    }

    public static Task<Seen> SeenAsync(Note note, string handler = "note") =>
        WaitAsync<Seen>(x => x.Note.Id == note.Id && x.Handler == handler);
}

public class NoteService(ISubscribeContext context) : IService, IScoped
{
    /// <summary>
    /// New per instance, so Seen.ServiceId shows whether two handlings shared one scoped service.
    /// </summary>
    private readonly Guid _id = Guid.NewGuid();

    public Task<bool> HandleAsync(Note note, string handler)
    {
        Inbox.Add(new Seen(handler, note, context.GetName(), context.GetGroup(), context.GetId(), context.GetCorrelationId(),
            context.GetCorrelationSequence(), context.GetUserId(), context.UserId, context.GetNamespace(),
            context.GetAuthorization(), context.GetQueue(), context.GetSourceParameter<SyncResultRequest>()?.BusinessId,
            _id, DateTime.UtcNow));
        // Text "fail" makes the handler report failure, letting tests drive that path.
        return Task.FromResult(note.Text != "fail");
    }
}

public class NoteSubscriber(IServiceScopeFactory factory) : BaseCapSubscribe<NoteService>(factory)
{
    [CapSubscribe("test.note")]
    public Task Note(Note note) => ExecuteAsync(note, (service, request) => service.HandleAsync(request, "note"));

    [CapSubscribe("test.note.null")]
    public Task Null(Note note) => ExecuteAsync(note, (Func<NoteService, Note, Task<bool>>)null);

    [CapSubscribe("test.echo")]
    public async Task<Note> Echo(Note note)
    {
        await ExecuteAsync(note, (service, request) => service.HandleAsync(request, "echo"));
        // CAP publishes a subscriber's return value to the callback name carried by the message,
        // if any, so an echo published with callback test.echo.reply comes back there with Text
        // "reply".
        return note with { Text = "reply" };
    }

    [CapSubscribe("test.echo.reply")]
    public Task Reply(Note note) => ExecuteAsync(note, (service, request) => service.HandleAsync(request, "reply"));

    [CapSubscribe("test.sync")]
    public Task Sync(SyncResultRequest result) => ExecuteAsync(result, (_, request) =>
    {
        Inbox.Add(request);
        return Task.CompletedTask;
    });
}

public class PlainSubscriber(IServiceScopeFactory factory) : BaseCapSubscribe(factory)
{
    [CapMultiSubscribe("test.multi.", "Subscribe:Env")]
    public Task Multi(Note note) => ExecuteAsync<NoteService, Note>(note, (service, request) => service.HandleAsync(request, "multi"));

    /// <summary>
    /// Excluded by TopicIgnoreConsumerServiceSelector, like every method of IgnoredSubscriber
    /// below.
    /// </summary>
    [TopicIgnore, CapSubscribe("test.ignored.method")]
    public Task Ignored(Note note) => ExecuteAsync<NoteService, Note>(note, (service, request) => service.HandleAsync(request, "ignored"));

    /// <summary>
    /// Returns false without adding anything to Inbox.
    /// </summary>
    [CapSubscribe("test.plain.false")]
    public Task False(Note note) => ExecuteAsync<NoteService, Note>(note, (_, _) => Task.FromResult(false));
}

[TopicIgnore]
public class IgnoredSubscriber(IServiceScopeFactory factory) : BaseCapSubscribe(factory)
{
    [CapSubscribe("test.ignored.class")]
    public Task Ignored(Note note) => ExecuteAsync<NoteService, Note>(note, (service, request) => service.HandleAsync(request, "ignored"));
}

/// <summary>A service no class here implements, so its clients go on to publish or HTTP.</summary>
public interface IRemoteNotes : IService { }

public class NoteClient(IServiceProvider provider) : BaseClient<NoteService>(provider, "notes")
{
    public Task<bool> SaveAsync(Note note) =>
        SetAsync(service => service.HandleAsync(note, "local"), publisher => publisher.PublishAsync("test.note", note));
}

public interface ISaveClient
{
    Task<bool> SaveAsync(Func<ICapPublisher, Task> push, Func<Uri, Task<Response.Response>> remoting);
}

public class RemoteNoteClient(IServiceProvider provider) : BaseClient<IRemoteNotes>(provider, "notes"), ISaveClient
{
    /// <summary>
    /// The local delegate returns false; what the push and remoting delegates do is up to the test.
    /// </summary>
    public Task<bool> SaveAsync(Func<ICapPublisher, Task> push, Func<Uri, Task<Response.Response>> remoting) =>
        SetAsync(_ => Task.FromResult(false), push, remoting);
}

public class PlainClient(IServiceProvider provider) : BaseClient(provider, "notes"), ISaveClient
{
    public Task<bool> SaveAsync(Func<ICapPublisher, Task> push, Func<Uri, Task<Response.Response>> remoting) =>
        SetAsync(push, remoting);
}
