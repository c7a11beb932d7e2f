using System.Diagnostics;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenneVik.CAP;
using RenneVik.Enums;
using RenneVik.Request;
using Xunit;

namespace RenneVik.Tests;

[Collection("cap")]
public class PublishTests(CapHost host)
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(1.5);

    private static Note NewNote(string text = "") => new(Guid.NewGuid().ToString("N"), text);

    private ICapPublisher Publisher => host.Services.GetRequiredService<ICapPublisher>();

    [Fact]
    public async Task MessageCenter_publishes_now()
    {
        var note = NewNote();
        await MessageCenter.PublishAsync("test.note", note);
        var seen = await Inbox.SeenAsync(note);
        Assert.Equal("test.note", seen.Name);
    }
}
