/*
 * Checks two small helpers. Target parses "namespace@name" text and builds queue targets. The
 * header readers get user id, namespace, authorization, queue and a JSON source parameter out of
 * message headers. Each header reader is run on both CAP's Message and TransportMessage with the
 * same dictionaries, so the two stay alike, and the CapHeader wrapper gets the same missing, blank
 * and null checks.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using RenneVik.CAP;
using RenneVik.Request;
using Xunit;

namespace RenneVik.Tests;

public class TargetTests
{
    [Fact]
    public void Target_names_from_text_and_queue()
    {
        // "orders@Handle" splits at the separator into namespace "orders" and name "Handle", and
        // ToString joins them back.
        var target = Target.Create("orders@Handle");
        Assert.Equal(("orders", "Handle", false, "orders@Handle"), (target.Namespace, target.Name, target.IsQueue, target.ToString()));
        // The fullwidth at sign splits the text the same way as the ASCII one.
        Assert.Equal(("orders", "Handle"), (Target.Create("orders＠Handle").Namespace, Target.Create("orders＠Handle").Name));
        // With more than one separator only the first two parts are kept: "a@b@c" gives "a" and
        // "b", and "c" is dropped.
        Assert.Equal(("a", "b"), (Target.Create("a@b@c").Namespace, Target.Create("a@b@c").Name));
        // An empty part after the separator gives a null name, not an empty string.
        Assert.Equal(("orders", null), (Target.Create("orders@").Namespace, Target.Create("orders@").Name));
        var plain = Target.Create("@x");
        // A leading separator gives no namespace, and the whole text, separator included, stays as
        // the name.
        Assert.Equal((null, "@x", "@x"), (plain.Namespace, plain.Name, plain.ToString()));

        // The queue name is trimmed (" q1 " becomes "q1"), serves as both Name and Queue, and
        // ToString shows namespace@queue.
        var queue = Target.CreateQueue("billing", " q1 ");
        Assert.Equal(("q1", "q1", true, "billing@q1"), (queue.Name, queue.Queue, queue.IsQueue, queue.ToString()));
        // The one-argument overload leaves the namespace null, so ToString is the queue alone.
        Assert.Equal((null, "q1"), (Target.CreateQueue("q1").Namespace, Target.CreateQueue("q1").ToString()));
    }
}

[Collection("cap")]
public class HeaderTests
{
    private static readonly Dictionary<string, string> Full = new()
    {
        [CapHeaders.UserId] = "42",
        [CapHeaders.Namespace] = "orders",
        [CapHeaders.Authorization] = "Bearer a",
        [CapHeaders.Queue] = "q1",
        // Snake case, as the host's CAP options write it: read with CAP's options, not the defaults.
        [CapHeaders.SourceParameter] = "{\"business_id\":9}",
    };

    /// <summary>
    /// Whitespace-only values, with the other keys absent, must read exactly like missing headers.
    /// </summary>
    private static readonly Dictionary<string, string> Blank = new()
    {
        [CapHeaders.UserId] = " ",
        [CapHeaders.SourceParameter] = " ",
    };

    [Fact]
    public void Message_and_transport_headers_read_present_missing_and_blank()
    {
        var message = new Message(Full, null);
        var transport = new TransportMessage(Full, ReadOnlyMemory<byte>.Empty);
        // The user id header is parsed into a long and the source parameter is deserialized into
        // SyncResultRequest.
        Assert.Equal((42L, "orders", "Bearer a", "q1", 9L),
            (message.GetUserId(), message.GetNamespace(), message.GetAuthorization(), message.GetQueue(), message.GetSourceParameter<SyncResultRequest>().BusinessId));
        Assert.Equal((42L, "orders", "Bearer a", "q1", 9L),
            (transport.GetUserId(), transport.GetNamespace(), transport.GetAuthorization(), transport.GetQueue(), transport.GetSourceParameter<SyncResultRequest>().BusinessId));

        var blankMessage = new Message(Blank, null);
        var blankTransport = new TransportMessage(Blank, ReadOnlyMemory<byte>.Empty);
        // Blank or absent headers give defaults rather than errors: 0 for the user id, "" for the
        // text headers and null for the source parameter.
        Assert.Equal((0L, "", "", "", null), (blankMessage.GetUserId(), blankMessage.GetNamespace(), blankMessage.GetAuthorization(),
            blankMessage.GetQueue(), blankMessage.GetSourceParameter<SyncResultRequest>()));
        Assert.Equal((0L, "", "", "", null), (blankTransport.GetUserId(), blankTransport.GetNamespace(), blankTransport.GetAuthorization(),
            blankTransport.GetQueue(), blankTransport.GetSourceParameter<SyncResultRequest>()));

        var text = new Dictionary<string, string> { [CapHeaders.UserId] = "abc" };
        // A user id that is present but not numeric throws FormatException instead of falling back
        // to 0.
        Assert.Throws<FormatException>(() => new Message(text, null).GetUserId());
        Assert.Throws<FormatException>(() => new TransportMessage(text, ReadOnlyMemory<byte>.Empty).GetUserId());
    }

    [Fact]
    public void CapHeader_values_read_present_missing_and_blank()
    {
        var headers = new CapHeader(Full);
        Assert.Equal("orders", headers.GetValue(CapHeaders.Namespace));
        Assert.Equal(9L, headers.GetValue<SyncResultRequest>(CapHeaders.SourceParameter).BusinessId);

        // An absent key reads as "", not null.
        Assert.Equal("", headers.GetValue("missing"));
        // The reader is called on a null CapHeader reference and still returns "".
        Assert.Equal("", ((CapHeader)null).GetValue(CapHeaders.Namespace));
        // A blank source parameter deserializes to null instead of throwing.
        Assert.Null(new CapHeader(Blank).GetValue<SyncResultRequest>(CapHeaders.SourceParameter));
    }
}
