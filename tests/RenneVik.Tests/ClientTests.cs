/*
 * Exercises the save clients against the shared test host: a client resolved from a scope saves a
 * note through the hosted service, and two client types behind ISaveClient are driven with a
 * publish delegate and a remote-call delegate. The tests set out the expected order: publish when
 * a delegate is given, otherwise call the configured base address, and return false on failure
 * instead of throwing. The host's configuration is shared, so the blanked base address is put back
 * in a finally block.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.CAP;
using RenneVik.Client;
using Xunit;
using static RenneVik.Tests.PublishTests;

namespace RenneVik.Tests;

[Collection("cap")]
public class ClientTests(CapHost host)
{
    /// <summary>
    /// Builds a finished remote response whose Succeeded flag is the given value, so the stubs
    /// below need no real HTTP call.
    /// </summary>
    private static Task<Response.Response> Answer(bool succeeded) => Task.FromResult(new Response.Response { Succeeded = succeeded });

    [Fact]
    public async Task Generic_client_calls_the_hosted_service()
    {
        using var scope = host.Services.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<NoteClient>();
        var note = NewNote();

        Assert.True(await client.SaveAsync(note));
        Assert.Equal("", (await Inbox.SeenAsync(note, "local")).Name);
        // A note whose text is "fail" makes the save report false rather than throw.
        Assert.False(await client.SaveAsync(NewNote("fail")));
    }

    [Theory]
    [InlineData(typeof(RemoteNoteClient))]
    [InlineData(typeof(PlainClient))]
    public async Task Client_publishes_else_calls_the_remote_address(Type type)
    {
        // Both client types are resolved from the root provider and driven through the same
        // interface, so each InlineData case runs identical assertions.
        var client = (ISaveClient)host.Services.GetRequiredService(type);
        var note = NewNote();
        Uri called = null;
        // Records the address it was called with, so the test can tell whether the remote path was
        // taken at all.
        Func<Uri, Task<Response.Response>> remoting = uri =>
        {
            called = uri;
            return Answer(true);
        };

        Assert.True(await client.SaveAsync(publisher => publisher.PublishAsync("test.note", note), remoting));
        await Inbox.SeenAsync(note);
        // With a publish delegate, the remote delegate must not run even though one was passed.
        Assert.Null(called);
        // A publish delegate that throws yields false, and no exception reaches the caller.
        Assert.False(await client.SaveAsync(_ => throw new InvalidOperationException(), remoting));

        // A null publish delegate falls back to the remote call, made with the configured base
        // address.
        Assert.True(await client.SaveAsync(null, remoting));
        Assert.Equal(new Uri(CapHost.BaseUrl), called);
        Assert.False(await client.SaveAsync(null, _ => Answer(false)));
        Assert.False(await client.SaveAsync(null, _ => throw new HttpRequestException()));
        // Without a publish delegate or a remote delegate, the save reports false.
        Assert.False(await client.SaveAsync(null, null));

        var configuration = host.Services.GetRequiredService<IConfiguration>();
        // Blanking the base address affects every test that shares the host, which is why the
        // finally block restores it.
        configuration[SimpleBaseClient.BaseUrlKey] = "";
        try
        {
            called = null;
            // The client is resolved again after the change so that it sees the blank address;
            // with no address, the remote delegate is skipped.
            var withoutAddress = (ISaveClient)host.Services.GetRequiredService(type);
            Assert.False(await withoutAddress.SaveAsync(null, remoting));
            Assert.Null(called);
        }
        finally
        {
            configuration[SimpleBaseClient.BaseUrlKey] = CapHost.BaseUrl;
        }
    }
}
