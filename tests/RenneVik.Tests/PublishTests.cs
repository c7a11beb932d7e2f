/*
 * Drives publishing through the static MessageCenter and the host's ICapPublisher, and checks
 * delivery by waiting for handler records in Inbox. Each test tags its notes with fresh ids so
 * that several tests can share the host. Delayed sends are checked against the start time with a
 * small tolerance. The transaction test wraps a caller's own PostgreSQL transaction so that
 * messages published inside it go out only once the database commit is done.
 */
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenneVik.CAP;
using RenneVik.Enums;
using RenneVik.Request;
using Xunit;

namespace RenneVik.Tests;

/// <summary>A caller's transaction over its own PostgreSQL connection.</summary>
public class NpgsqlCapTransaction : CapTransactionBase
{
    public NpgsqlCapTransaction(IDispatcher dispatcher, NpgsqlTransaction transaction) : base(dispatcher)
    {
        // The base class keeps the Npgsql transaction as DbTransaction, and each member below
        // casts it back.
        DbTransaction = transaction;
    }

    /// <summary>
    /// Blocks on the async commit, so both paths commit first and then flush.
    /// </summary>
    public override void Commit() => CommitAsync().GetAwaiter().GetResult();

    public override async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        // The database commit comes first, and only then are the buffered messages flushed; if the
        // commit throws, the flush never runs and nothing is sent.
        await ((NpgsqlTransaction)DbTransaction).CommitAsync(cancellationToken);
        await FlushAsync();
    }

    /// <summary>
    /// Rollback does no flush, so messages published inside the transaction are never dispatched;
    /// the last test checks that.
    /// </summary>
    public override void Rollback() => ((NpgsqlTransaction)DbTransaction).Rollback();

    public override Task RollbackAsync(CancellationToken cancellationToken = default) =>
        ((NpgsqlTransaction)DbTransaction).RollbackAsync(cancellationToken);
}

[Collection("cap")]
public class PublishTests(CapHost host)
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The Guid in "N" format gives each note a unique 32-character id to find it by in Inbox.
    /// Other test classes import this helper with using static.
    /// </summary>
    internal static Note NewNote(string text = "") => new(Guid.NewGuid().ToString("N"), text);

    /// <summary>CAP's scheduler sends a delayed message up to 50 ms before it is due.</summary>
    private static void AssertDelayed(Seen seen, DateTime start) =>
        Assert.True(seen.At - start >= Delay - TimeSpan.FromMilliseconds(50), $"handled after {seen.At - start}");

    /// <summary>
    /// Resolved again on every access; the transaction test needs each access to return the
    /// publisher whose Transaction it set.
    /// </summary>
    private ICapPublisher Publisher => host.Services.GetRequiredService<ICapPublisher>();

    [Fact]
    public async Task MessageCenter_publishes_now()
    {
        var note = NewNote();
        await MessageCenter.PublishAsync("test.note", note);
        Assert.Equal("test.note", (await Inbox.SeenAsync(note)).Name);
    }

    [Fact]
    public async Task MessageCenter_callback_receives_the_handlers_return()
    {
        var note = NewNote();
        // The third argument names the callback topic, and the handler's return value arrives
        // there as the "reply" record.
        await MessageCenter.PublishAsync("test.echo", note, "test.echo.reply");
        Assert.Equal("reply", (await Inbox.SeenAsync(note, "reply")).Note.Text);
    }

    [Fact]
    public async Task MessageCenter_delayed_messages_are_handled_after_the_delay()
    {
        var start = DateTime.UtcNow;
        var plain = NewNote();
        var called = NewNote();
        var headed = NewNote();
        await MessageCenter.PublishAsync("test.note", plain, Delay);
        await MessageCenter.PublishAsync("test.echo", called, "test.echo.reply", Delay);
        // Delay and extra headers combine, and the Namespace header reaches the handler.
        await MessageCenter.PublishAsync("test.note", headed, Delay, new Dictionary<string, string> { [CapHeaders.Namespace] = "orders" });

        AssertDelayed(await Inbox.SeenAsync(plain), start);
        AssertDelayed(await Inbox.SeenAsync(called, "reply"), start);
        var seen = await Inbox.SeenAsync(headed);
        AssertDelayed(seen, start);
        Assert.Equal("orders", seen.Namespace);
    }

    [Fact]
    public async Task MessageCenter_publishes_a_sync_result()
    {
        // A random id picks this test's sync result out of the others in Inbox.
        var id = Random.Shared.NextInt64();
        var time = new DateTime(2026, 1, 2, 3, 4, 5);
        await MessageCenter.PublishSyncResultAsync("test.sync", SyncResult.Fail("orders", id, 9, time));

        var received = await Inbox.WaitAsync<SyncResultRequest>(x => x.Id == id);
        // The Fail factory is expected to carry the status, business id 9 and the time through to
        // the handler unchanged.
        Assert.Equal((SyncStatus.Fail, 9L, time), (received.SyncStatus, received.BusinessId, received.SyncTime));
    }

    [Fact]
    public async Task Publisher_delayed_overload_carries_headers_and_callback()
    {
        var start = DateTime.UtcNow;
        var note = NewNote();
        // The argument order is name, value, delay, headers, then callback topic.
        await Publisher.PublishAsync("test.echo", note, Delay, new Dictionary<string, string> { [CapHeaders.Namespace] = "orders" }, "test.echo.reply");

        var echo = await Inbox.SeenAsync(note, "echo");
        AssertDelayed(echo, start);
        Assert.Equal("orders", echo.Namespace);
        await Inbox.SeenAsync(note, "reply");
    }

    [Fact]
    public async Task Publisher_target_overloads_carry_namespace_and_queue()
    {
        var start = DateTime.UtcNow;
        var named = NewNote();
        var queued = NewNote();
        var delayed = NewNote();
        var sync = NewNote();
        // A namespaced target sends to its name and sets the namespace header, but no queue.
        await Publisher.PublishAsync(Target.Create("orders@test.note"), named);
        // A queue target carries "billing" as its namespace and the target text as its queue.
        await Publisher.PublishAsync(Target.CreateQueue("billing", "test.note"), queued);
        await Publisher.PublishAsync(Target.Create("test.note"), delayed, Delay);
        // The synchronous overload also honours the delay and the namespace.
        Publisher.Publish(Target.Create("orders@test.note"), sync, Delay);

        var seen = await Inbox.SeenAsync(named);
        Assert.Equal(("test.note", "orders", ""), (seen.Name, seen.Namespace, seen.Queue));
        seen = await Inbox.SeenAsync(queued);
        Assert.Equal(("billing", "test.note"), (seen.Namespace, seen.Queue));
        AssertDelayed(await Inbox.SeenAsync(delayed), start);
        seen = await Inbox.SeenAsync(sync);
        AssertDelayed(seen, start);
        Assert.Equal("orders", seen.Namespace);
    }

    [Fact]
    public async Task Transaction_sends_only_after_commit()
    {
        var dispatcher = host.Services.GetRequiredService<IDispatcher>();
        // The connection belongs to the test and not to the host, so the transactions below span
        // the test's own session.
        await using var connection = new NpgsqlConnection(CapHost.ConnectionString);
        await connection.OpenAsync();
        var rolledBack = NewNote();
        var committed = NewNote();
        var autoCommitted = NewNote();

        Publisher.Transaction = new NpgsqlCapTransaction(dispatcher, await connection.BeginTransactionAsync());
        await MessageCenter.PublishAsync("test.note", rolledBack);
        // After rollback, the rolledBack note is never checked until the end, giving a stray
        // delivery time to show up.
        await Publisher.Transaction.RollbackAsync();

        Publisher.Transaction = new NpgsqlCapTransaction(dispatcher, await connection.BeginTransactionAsync());
        await MessageCenter.PublishAsync("test.note", committed);
        // The half-second wait gives an early send a chance to appear before the test asserts that
        // nothing has arrived yet.
        await Task.Delay(500);
        Assert.False(Inbox.Any<Seen>(x => x.Note.Id == committed.Id));
        await Publisher.Transaction.CommitAsync();
        await Inbox.SeenAsync(committed);

        // With AutoCommit set, the publish commits the transaction itself, so no explicit
        // CommitAsync follows.
        Publisher.Transaction = new NpgsqlCapTransaction(dispatcher, await connection.BeginTransactionAsync()) { AutoCommit = true };
        await MessageCenter.PublishAsync("test.note", autoCommitted);
        await Inbox.SeenAsync(autoCommitted);
        Assert.False(Inbox.Any<Seen>(x => x.Note.Id == rolledBack.Id));
    }
}
