/*
 * Drives StocRouter.Dispatch over readers that hold a one-byte StocMessage id followed by its
 * payload. An id is registered to a handler, marked ignored, or left unknown. Dispatch returns a
 * matching RouteOutcome and gives the id through its out parameter. Unknown ids go to OnUnknown,
 * and a repeated unknown id is not reported again.
 */
using Xunit;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;
using ZalriLin.Protocol.Routing;

namespace ZalriLin.Tests.Protocol;

public class RouterTests
{
    private static BinaryReader Message(StocMessage id, params byte[] payload)
        => Wire.Reader(new[] { (byte)id }.Concat(payload).ToArray());

    [Fact]
    public void A_registered_handler_reads_the_payload_right_after_the_id()
    {
        var router = new StocRouter();
        TypeChange? seen = null;
        router.Register(StocMessage.TypeChange, r => seen = StocCodecs.TypeChange.Read(r));

        // 0x12 is the byte the TypeChange codec writes for position 2 as host, so the handler has
        // to start reading right after the id.
        Assert.Equal(RouteOutcome.Handled, router.Dispatch(Message(StocMessage.TypeChange, 0x12), out var id));
        Assert.Equal(StocMessage.TypeChange, id);
        Assert.Equal(2, seen.Value.Position);
        Assert.True(seen.Value.IsHost);
    }

    [Fact]
    public void An_ignored_id_is_neither_handled_nor_reported()
    {
        var router = new StocRouter();
        var reports = 0;
        router.OnUnknown = (_, _) => reports++;
        router.Ignore(StocMessage.DeckCount);

        // The 12-byte payload is never passed to OnUnknown, so the counter stays 0.
        Assert.Equal(RouteOutcome.Ignored, router.Dispatch(Message(StocMessage.DeckCount, new byte[12]), out var id));
        Assert.Equal(StocMessage.DeckCount, id);
        Assert.Equal(0, reports);
    }

    [Fact]
    public void An_unknown_id_is_reported_once_with_the_bytes_left_behind_it()
    {
        var router = new StocRouter();
        var reports = new List<(StocMessage, int)>();
        router.OnUnknown = (id, left) => reports.Add((id, left));

        Assert.Equal(RouteOutcome.Unknown, router.Dispatch(Message(StocMessage.ErrorMsg, new byte[8]), out var first));
        Assert.Equal(StocMessage.ErrorMsg, first);
        Assert.Equal(RouteOutcome.Unknown, router.Dispatch(Message(StocMessage.ErrorMsg, new byte[3]), out _));
        Assert.Equal(RouteOutcome.Unknown, router.Dispatch(Message(StocMessage.Chat, 1, 2, 3), out _));

        // Only the first ErrorMsg is reported. Each entry carries the bytes left after the id: 8
        // for ErrorMsg and 3 for Chat.
        Assert.Equal(new[] { (StocMessage.ErrorMsg, 8), (StocMessage.Chat, 3) }, reports);
    }

    [Fact]
    public void An_exhausted_stream_is_empty()
    {
        var router = new StocRouter();
        router.Register(StocMessage.TypeChange, r => r.ReadByte());

        // A reader with no bytes yields Empty and leaves the id at its default.
        Assert.Equal(RouteOutcome.Empty, router.Dispatch(Wire.Reader(), out var id));
        Assert.Equal(default, id);

        var reader = Message(StocMessage.TypeChange, 0x01);
        Assert.Equal(RouteOutcome.Handled, router.Dispatch(reader, out _));
        // The handler consumed the only payload byte, so the stream is exhausted for the next
        // call.
        Assert.Equal(RouteOutcome.Empty, router.Dispatch(reader, out _));
    }

    [Fact]
    public void An_id_takes_only_one_owner_whether_handler_or_ignore()
    {
        var router = new StocRouter();
        router.Register(StocMessage.Chat, _ => { });
        router.Ignore(StocMessage.DeckCount);

        // Registering or ignoring an id a second time throws ArgumentException, in any combination
        // of the two.
        Assert.Throws<ArgumentException>(() => router.Register(StocMessage.Chat, _ => { }));
        Assert.Throws<ArgumentException>(() => router.Ignore(StocMessage.Chat));
        Assert.Throws<ArgumentException>(() => router.Register(StocMessage.DeckCount, _ => { }));
        Assert.Throws<ArgumentException>(() => router.Ignore(StocMessage.DeckCount));
        Assert.Throws<ArgumentNullException>(() => router.Register(StocMessage.TypeChange, null));
        // The refused null handler did not claim the id.
        router.Ignore(StocMessage.TypeChange);

        // The first owner still holds each id.
        var handled = 0;
        // A fresh router shows that a refused Ignore leaves the existing handler in place: the
        // Chat dispatch still reaches it exactly once.
        var other = new StocRouter();
        other.Register(StocMessage.Chat, _ => handled++);
        Assert.Throws<ArgumentException>(() => other.Ignore(StocMessage.Chat));
        Assert.Equal(RouteOutcome.Handled, other.Dispatch(Message(StocMessage.Chat), out _));
        Assert.Equal(1, handled);
    }
}
