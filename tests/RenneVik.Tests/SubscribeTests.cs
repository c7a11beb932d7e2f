/*
 * Checks the subscriber side. Handlers record what their per-message context showed, so headers,
 * ids and scoped services can be compared between two messages. A false return or a null delegate
 * marks the received row Failed in storage. Subscription topics are checked through CAP's consumer
 * selector: one topic comes from configuration, and methods or classes marked to be ignored are
 * left out.
 */
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.CAP;
using Xunit;
using static RenneVik.Tests.PublishTests;

namespace RenneVik.Tests;

[Collection("cap")]
public class SubscribeTests(CapHost host)
{
    [Fact]
    public async Task Context_shows_each_message_being_handled()
    {
        var first = NewNote();
        var second = NewNote();
        // The first message carries every known header, plus CAP's correlation headers, so each
        // value can be checked on the context.
        await MessageCenter.PublishAsync("test.note", first, new Dictionary<string, string>
        {
            [CapHeaders.UserId] = "42",
            [CapHeaders.Namespace] = "orders",
            [CapHeaders.Authorization] = "Bearer a",
            [CapHeaders.Queue] = "q1",
            [CapHeaders.SourceParameter] = "{\"business_id\":9}",
            [Headers.CorrelationId] = "corr-1",
            [Headers.CorrelationSequence] = "3",
        });
        var a = await Inbox.SeenAsync(first);
        // The second publish waits until the first has been handled, so the two contexts are
        // compared one after the other, never side by side.
        await MessageCenter.PublishAsync("test.note", second);
        var b = await Inbox.SeenAsync(second);

        // The user id shows up as the long 42 and as the text "42", and the correlation sequence
        // header "3" is read as the number 3.
        Assert.Equal(("test.note", 42L, "42", "orders", "Bearer a", "q1", 9L, "corr-1", 3),
            (a.Name, a.UserId, a.ContextUserId, a.Namespace, a.Authorization, a.Queue, a.SourceBusinessId, a.CorrelationId, a.CorrelationSequence));
        Assert.StartsWith("cap.queue.", a.Group);
        // Without headers the user id is 0, the context user id null, the text fields "" and the
        // source parameter null, and the correlation id is the message's own id with sequence 0.
        Assert.Equal((0L, null, "", "", "", null, b.MessageId, 0),
            (b.UserId, b.ContextUserId, b.Namespace, b.Authorization, b.Queue, b.SourceBusinessId, b.CorrelationId, b.CorrelationSequence));
        Assert.NotEqual(a.MessageId, b.MessageId);
        // Each message gets a scope of its own, so a scoped service differs.
        Assert.NotEqual(a.ServiceId, b.ServiceId);
    }

    [Fact]
    public async Task False_result_or_null_delegate_fails_the_delivery()
    {
        var succeeded = NewNote();
        // The text "fail" makes the handler return false.
        var returnedFalse = NewNote("fail");
        var nullDelegate = NewNote();
        var plainFalse = NewNote();
        await MessageCenter.PublishAsync("test.note", succeeded);
        await MessageCenter.PublishAsync("test.note", returnedFalse);
        await MessageCenter.PublishAsync("test.note.null", nullDelegate);
        await MessageCenter.PublishAsync("test.plain.false", plainFalse);

        // The status is read from the stored received message by topic and note id, not from
        // Inbox.
        Assert.Equal("Succeeded", await CapHost.ReceivedStatusAsync("test.note", succeeded.Id));
        Assert.Equal("Failed", await CapHost.ReceivedStatusAsync("test.note", returnedFalse.Id));
        Assert.Equal("Failed", await CapHost.ReceivedStatusAsync("test.note.null", nullDelegate.Id));
        Assert.Equal("Failed", await CapHost.ReceivedStatusAsync("test.plain.false", plainFalse.Id));
    }

    [Fact]
    public async Task MultiSubscribe_takes_its_topic_from_configuration()
    {
        var note = NewNote();
        // The published topic name must match the one the subscriber took from configuration.
        await MessageCenter.PublishAsync("test.multi.dev", note);
        Assert.Equal("test.multi.dev", (await Inbox.SeenAsync(note, "multi")).Name);
    }

    [Fact]
    public void TopicIgnore_leaves_class_and_method_unsubscribed()
    {
        // Gathers the topic names of every candidate subscriber method that CAP's selector finds.
        var topics = host.Services.GetRequiredService<IConsumerServiceSelector>().SelectCandidates().Select(x => x.TopicName).ToList();
        Assert.Contains("test.multi.dev", topics);
        Assert.DoesNotContain("test.ignored.method", topics);
        Assert.DoesNotContain("test.ignored.class", topics);
    }
}
