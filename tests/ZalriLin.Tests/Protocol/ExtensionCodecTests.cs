/*
 * Round-trip tests for extension messages. Each test builds a message, writes it through Wire with
 * a LobbyCodecs or StocCodecs entry, and compares the byte count with the codec's declared Size.
 * It then reads the bytes back with the same codec and compares the fields. Server messages are
 * wrapped in Stamped with a seat number and go through Wire.SizedStoc along with their codec's
 * size. Some tests edit single bytes of the written output to see how a reader treats flag bytes,
 * or pass more than 255 items to see the list cut to 255.
 */
using Xunit;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Tests.Protocol;

/// <summary>The extension codecs of ExtensionCodecs.cs: seat plan and seat requests, the restart
/// family, match over and attack preview.</summary>
public class ExtensionCodecTests
{
    /// <summary>
    /// Shared ids from Wire.Id: tests compare them with read-back ids by content, so every test
    /// expects the same bytes.
    /// </summary>
    private static readonly byte[] Restart = Wire.Id(1);
    private static readonly byte[] Token = Wire.Id(101);

    [Fact]
    public void SeatPlan_is_91_bytes_and_sends_seats_past_the_count_as_open()
    {
        // Seat 1 has no token. The loop at the end compares each slot of the plan's own Tokens
        // with the read-back ones, so whatever SeatPlan keeps for the null slot must survive the
        // round trip.
        var tokens = new[] { Wire.Id(20), null, Wire.Id(40), Wire.Id(60) };
        // The seat count is 2, but four kinds are given: seats 2 and 3 are Cpu yet lie past the
        // count, and the expected bytes below show them written as 0.
        var plan = new SeatPlan(Restart, 30000, 7, 2,
            new[] { SeatPlanKind.Cpu, SeatPlanKind.Reserved, SeatPlanKind.Cpu, SeatPlanKind.Cpu }, tokens);
        var bytes = Wire.Write(LobbyCodecs.SeatPlan, plan);
        // 91 bytes = 16-byte restart id + 4 deadline + 2 revision + 1 count + 4 kind bytes + 4
        // tokens of 16. That puts the kind bytes at offset 23: Cpu and Reserved come out as 1 and
        // 2.
        Assert.Equal(SeatPlanCodec.Size, bytes.Length);
        // restart id, deadline, revision and count come first, then the four kind bytes.
        Assert.Equal(new byte[] { 1, 2, 0, 0 }, bytes[23..27]);

        var back = Wire.ReadAll(LobbyCodecs.SeatPlan, bytes);
        Assert.Equal(Restart, back.RestartId);
        Assert.Equal((30000u, (ushort)7, (byte)2), (back.DeadlineMs, back.Revision, back.SeatCount));
        Assert.Equal(SeatPlanKind.Reserved, back.Kind(1));
        for (int seat = 0; seat < 4; seat++) Assert.Equal(plan.Tokens[seat], back.Tokens[seat]);
    }

    [Fact]
    public void Seat_requests_and_moves_write_their_declared_sizes_and_read_back()
    {
        // Protocol 9 and the Observer seat constant must come back as Protocol and Seat, with both
        // ids unchanged.
        var requestBytes = Wire.Write(LobbyCodecs.SeatRequest, new SeatRequest(9, Restart, SeatRequest.Observer, Token));
        Assert.Equal(SeatRequestCodec.Size, requestBytes.Length);
        var request = Wire.ReadAll(LobbyCodecs.SeatRequest, requestBytes);
        Assert.Equal((9, SeatRequest.Observer), (request.Protocol, request.Seat));
        Assert.Equal(Restart, request.RestartId);
        Assert.Equal(Token, request.Token);

        // Two-byte messages keep their field order.
        Assert.Equal(new byte[] { 1, 3 }, Wire.Write(LobbyCodecs.SeatSwap, new SeatSwap(1, 3)));
        Assert.Equal(new SeatSwap(1, 3), Wire.ReadAll(LobbyCodecs.SeatSwap, new byte[] { 1, 3 }));
        // SeatMove.Watchers goes out as the byte 255, after the seat byte 2.
        Assert.Equal(new byte[] { 2, 255 }, Wire.Write(LobbyCodecs.SeatMove, new SeatMove(2, SeatMove.Watchers)));
        Assert.Equal(new SeatMove(2, SeatMove.Watchers), Wire.ReadAll(LobbyCodecs.SeatMove, new byte[] { 2, 255 }));
    }

    [Fact]
    public void Restart_requests_write_their_declared_sizes_and_read_back()
    {
        var seatTokens = new[] { Wire.Id(20), Wire.Id(40) };
        // The timeout is 5000 ms and the seat count is 2, with two seat tokens and one observer
        // token.
        var prepareBytes = Wire.Write(LobbyCodecs.RestartPrepare, new RestartPrepare(Restart, 5000, 2, seatTokens, Token));
        Assert.Equal(RestartPrepareCodec.Size, prepareBytes.Length);
        var prepare = Wire.ReadAll(LobbyCodecs.RestartPrepare, prepareBytes);
        Assert.Equal((5000u, (byte)2), (prepare.TimeoutMs, prepare.SeatCount));
        Assert.Equal(Restart, prepare.RestartId);
        // Two seat tokens go in and four come back. The slots past them read as 16 zero bytes
        // each, so the message carries a fixed four-token table.
        Assert.Equal(new[] { Wire.Id(20), Wire.Id(40), new byte[16], new byte[16] }, prepare.SeatTokens);
        Assert.Equal(Token, prepare.ObserverToken);

        var ackBytes = Wire.Write(LobbyCodecs.RestartAck, new RestartAck(Restart, RestartPhase.Commit));
        Assert.Equal(RestartAckCodec.Size, ackBytes.Length);
        var ack = Wire.ReadAll(LobbyCodecs.RestartAck, ackBytes);
        Assert.Equal(Restart, ack.RestartId);
        Assert.Equal(RestartPhase.Commit, ack.Phase);

        var controlBytes = Wire.Write(LobbyCodecs.RestartControl, new RestartControl(Restart, RestartPhase.Abort));
        Assert.Equal(RestartControlCodec.Size, controlBytes.Length);
        // The control message's phase is read back under the name Action.
        Assert.Equal(RestartPhase.Abort, Wire.ReadAll(LobbyCodecs.RestartControl, controlBytes).Action);

        // Release with reason 4 must come back as the same action and reason byte.
        var resumeBytes = Wire.Write(LobbyCodecs.SeatResume, new SeatResume(Restart, SeatResumeAction.Release, 4));
        Assert.Equal(SeatResumeCodec.Size, resumeBytes.Length);
        var resume = Wire.ReadAll(LobbyCodecs.SeatResume, resumeBytes);
        Assert.Equal((SeatResumeAction.Release, (byte)4), (resume.Action, resume.Reason));

        var openBytes = Wire.Write(LobbyCodecs.RestartOpen, new RestartOpen(Restart, Token));
        Assert.Equal(RestartOpenCodec.Size, openBytes.Length);
        var open = Wire.ReadAll(LobbyCodecs.RestartOpen, openBytes);
        Assert.Equal(Restart, open.RestartId);
        Assert.Equal(Token, open.ObserverToken);
    }

    [Fact]
    public void Appearance_always_sends_eight_items_and_dialogue_reads_only_its_flag_bit()
    {
        // A default state still writes the codec's full size, and every byte is zero.
        var blank = Wire.Write(LobbyCodecs.Appearance, default(AppearanceState));
        Assert.Equal(new byte[AppearanceCodec.Size], blank);

        var line = Wire.Write(LobbyCodecs.Dialogue, new DialogueLine(1, false, 0, 0, 0, "", ""));
        Assert.Equal(DialogueCodec.Size, line.Length);
        // Byte 1 holds the flags. 0xFE sets every bit except bit 0 and reads as not face down.
        // 0x03 sets bit 0 and reads as face down. So only bit 0 decides TargetFaceDown.
        line[1] = 0xFE;
        Assert.False(LobbyCodecs.Dialogue.Read(Wire.Reader(line)).TargetFaceDown);
        line[1] = 0x03;
        Assert.True(LobbyCodecs.Dialogue.Read(Wire.Reader(line)).TargetFaceDown);
    }

    [Fact]
    public void Stamped_restart_results_write_their_size_and_refuse_a_short_body()
    {
        // The stamp's seat (2) and the payload's own Seat field (1) differ, so the asserts show
        // that the two are kept apart.
        var restarting = Wire.SizedStoc(StocCodecs.RoomRestarting,
            new Stamped<RoomRestarting>(2, new RoomRestarting(RestartPhase.Prepare, Restart, 1, Token, 5000)),
            RoomRestartingCodec.Size);
        Assert.Equal(2, restarting.Seat);
        Assert.Equal((RestartPhase.Prepare, (byte)1, 5000u),
            (restarting.Payload.Phase, restarting.Payload.Seat, restarting.Payload.TimeoutMs));
        Assert.Equal(Restart, restarting.Payload.RestartId);
        Assert.Equal(Token, restarting.Payload.Token);

        // Acked 2 of Expected 3, with Complete set and reason Busy, must all come back field for
        // field.
        var status = Wire.SizedStoc(StocCodecs.RestartStatus,
            new Stamped<RestartStatus>(1, new RestartStatus(RestartPhase.Commit, Restart, 2, 3, true, RestartReason.Busy)),
            RestartStatusCodec.Size).Payload;
        Assert.Equal((RestartPhase.Commit, (byte)2, (byte)3, true, RestartReason.Busy),
            (status.Phase, status.Acked, status.Expected, status.Complete, status.Reason));
        Assert.Equal(Restart, status.RestartId);

        // Accepted, seat 3 and reason 6 are separate fields and must not be mixed up on the way
        // back.
        var result = Wire.SizedStoc(StocCodecs.SeatResumeResult,
            new Stamped<SeatResumeResult>(0, new SeatResumeResult(Restart, true, 3, 6)),
            SeatResumeResultCodec.Size).Payload;
        Assert.Equal((true, (byte)3, (byte)6), (result.Accepted, result.Seat, result.Reason));

        var opened = Wire.SizedStoc(StocCodecs.RestartOpened,
            new Stamped<RestartOpened>(0, new RestartOpened(Restart, true)), RestartOpenedCodec.Size).Payload;
        Assert.True(opened.Opened);
        Assert.Equal(Restart, opened.RestartId);
    }

    [Fact]
    public void MatchOver_sends_four_occupancy_flags()
    {
        // Only three occupancy flags are given. Occupied(3) reads back false, so the missing
        // fourth flag is written as unoccupied.
        var over = Wire.SizedStoc(StocCodecs.MatchOver,
            new Stamped<MatchOver>(1, new MatchOver(2, new[] { true, false, true })), MatchOverCodec.Size);
        Assert.Equal((MatchOver.CurrentVersion, (byte)2), (over.Payload.Version, over.Payload.SeatCount));
        Assert.Equal(new[] { true, false, true, false }, Enumerable.Range(0, 4).Select(over.Payload.Occupied));

        // The whole stamped message is written so that one flag byte can be edited before reading
        // it again.
        var bytes = Wire.Write(StocCodecs.MatchOver, over);
        bytes[5] = 9; // seat 1's flag: any nonzero byte is occupied
        Assert.True(StocCodecs.MatchOver.Read(Wire.Reader(bytes)).Payload.Occupied(1));
    }

    [Fact]
    public void SeatPlan_snapshot_carries_no_deadline_or_tokens()
    {
        // The deadline is 30000 and one token is given, yet the state codec reads back a deadline
        // of 0 and a zero token: its snapshot leaves both out.
        var plan = new SeatPlan(Restart, 30000, 7, 3,
            new[] { SeatPlanKind.Cpu, SeatPlanKind.Open, SeatPlanKind.Reserved }, new[] { Token });
        var back = Wire.SizedStoc(StocCodecs.SeatPlan, new Stamped<SeatPlan>(2, plan), SeatPlanStateCodec.Size);
        Assert.Equal(2, back.Seat);
        Assert.Equal(Restart, back.Payload.RestartId);
        Assert.Equal(((ushort)7, (byte)3), (back.Payload.Revision, back.Payload.SeatCount));
        Assert.Equal(SeatPlanKind.Reserved, back.Payload.Kind(2));
        Assert.Equal(0u, back.Payload.DeadlineMs);
        Assert.True(SeatIds.IsZero(back.Payload.Tokens[0]));
    }

    [Fact]
    public void AttackPreview_query_round_trips_and_clamps_to_255_pairs()
    {
        var query = new AttackPreviewQuery(1, new[] { new AttackPreviewPair(4, 0, 4, 1), AttackPreviewPair.Direct(4, 2) });
        var bytes = Wire.Write(LobbyCodecs.AttackPreview, query);
        // Traced layout: 1 from the first argument, then the pair count 2, then four bytes per
        // pair. Direct(4, 2) fills its last two bytes with 255 and 0.
        Assert.Equal(new byte[] { 1, 2, 4, 0, 4, 1, 4, 2, 255, 0 }, bytes);
        Assert.Equal(query.Pairs, Wire.ReadAll(LobbyCodecs.AttackPreview, bytes).Pairs);

        // 300 pairs are cut to 255, the most the one-byte count holds, so the output is HeaderSize
        // + 1020 bytes.
        var many = Wire.Write(LobbyCodecs.AttackPreview,
            new AttackPreviewQuery(Enumerable.Repeat(new AttackPreviewPair(1, 2, 3, 4), 300).ToArray()));
        Assert.Equal(AttackPreviewQueryCodec.HeaderSize + 255 * 4, many.Length);
        Assert.Equal(255, Wire.ReadAll(LobbyCodecs.AttackPreview, many).Pairs.Length);
    }

    [Fact]
    public void AttackPreview_result_round_trips_clamps_and_requires_its_entries()
    {
        // A 24-byte answer of the values 0 through 23, so a shifted or truncated copy would fail
        // the comparison.
        var answer = Enumerable.Range(0, 24).Select(i => (byte)i).ToArray();
        var entry = new AttackPreviewEntry(new AttackPreviewPair(4, 0, 4, 1), answer);
        var bytes = Wire.Write(StocCodecs.AttackPreview, new AttackPreviewResult(1, new[] { entry }));
        Assert.Equal(AttackPreviewResultCodec.HeaderSize + AttackPreviewEntry.Size, bytes.Length);
        var back = Wire.ReadAll(StocCodecs.AttackPreview, bytes);
        Assert.Equal(entry.Pair, back.Entries[0].Pair);
        Assert.Equal(answer, back.Entries[0].Answer);

        // As with the query, 300 entries come back as 255.
        var many = Wire.Write(StocCodecs.AttackPreview, new AttackPreviewResult(Enumerable.Repeat(entry, 300).ToArray()));
        Assert.Equal(255, Wire.ReadAll(StocCodecs.AttackPreview, many).Entries.Length);

        // A body missing its last byte throws EndOfStreamException, and so does a reader built by
        // Wire.Reader(1); neither returns a partial result.
        Assert.Throws<EndOfStreamException>(() => StocCodecs.AttackPreview.Read(Wire.Reader(bytes[..^1])));
        Assert.Throws<EndOfStreamException>(() => StocCodecs.AttackPreview.Read(Wire.Reader(1)));
    }
}
