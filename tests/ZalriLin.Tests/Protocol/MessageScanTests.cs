using Xunit;
using ZalriLin.Engine;

namespace ZalriLin.Tests.Protocol;

/// <summary>MessageScan walks core messages: a message is its id byte, then a body whose layout
/// the id decides. Entry bytes are filled with 0xEE so a walk that reads a count from the wrong
/// offset runs far off instead of landing right by chance.</summary>
public class MessageScanTests
{
    private static byte[] Msg(byte id, params byte[][] parts) => new[] { id }.Concat(parts.SelectMany(p => p)).ToArray();
    private static byte[] B(params byte[] bytes) => bytes;
    private static byte[] Fill(int n) => Enumerable.Repeat((byte)0xEE, n).ToArray();
    private static byte[] List(int count, int entrySize) => new[] { (byte)count }.Concat(Fill(count * entrySize)).ToArray();

    private static (MessageScan.MsgInfo Info, int Pos) Scan(byte[] message)
    {
        int pos = 1;
        var info = MessageScan.Scan(message, ref pos, message[0], message.Length);
        return (info, pos);
    }

    // SELECT_IDLECMD for player 1: five lists of 7-byte entries, one of 11-byte entries, 3 bytes.
    private static readonly byte[] IdleCmd =
        Msg(11, B(1), List(1, 7), List(0, 7), List(2, 7), List(0, 7), List(1, 7), List(1, 11), Fill(3));

    [Fact]
    public void Scan_moves_exactly_past_list_bearing_messages()
    {
        Assert.Equal(IdleCmd.Length, Scan(IdleCmd).Pos);

        // SELECT_CHAIN: the count is the second of 11 fixed bytes, then 14 bytes per chain.
        var chain = Msg(16, B(0, 2), Fill(9), Fill(2 * 14));
        Assert.Equal(chain.Length, Scan(chain).Pos);

        // SELECT_CARD: player, three bytes, then 8 bytes per card.
        var card = Msg(15, B(1), Fill(3), List(2, 8));
        Assert.Equal(card.Length, Scan(card).Pos);

        // DRAW: player, then 4 bytes per code.
        var draw = Msg(90, B(1), List(3, 4));
        Assert.Equal(draw.Length, Scan(draw).Pos);
    }

    [Fact]
    public void Scan_walks_a_buffer_of_several_messages_to_its_end()
    {
        var messages = new[]
        {
            Msg(40, B(0)),                            // NEW_TURN
            Msg(90, B(0), List(2, 4)),                // DRAW
            Msg(50, Fill(16)),                        // MOVE
            Msg(163, B(5, 0), Fill(5), B(0)),         // length-prefixed text
            IdleCmd,
            Msg(5, B(0, 1)),                          // WIN
            Msg(1),                                   // no body
        };
        var buffer = messages.SelectMany(m => m).ToArray();

        int pos = 0;
        var ids = new List<int>();
        while (pos < buffer.Length)
        {
            int id = buffer[pos++];
            ids.Add(id);
            MessageScan.Scan(buffer, ref pos, id, buffer.Length);
        }
        Assert.Equal(new[] { 40, 90, 50, 163, 11, 5, 1 }, ids);
        Assert.Equal(buffer.Length, pos);
    }

    [Fact]
    public void Scan_reports_the_player_and_which_messages_prompt()
    {
        var idle = Scan(IdleCmd).Info;
        Assert.Equal((1, true), (idle.Player, idle.Prompt));

        // SELECT_SUM names its player in the second byte.
        var sum = Scan(Msg(23, B(0, 1), Fill(6), List(1, 11), List(0, 11))).Info;
        Assert.Equal((1, true), (sum.Player, sum.Prompt));

        var draw = Scan(Msg(90, B(1), List(1, 4))).Info;
        Assert.Equal((1, false), (draw.Player, draw.Prompt));

        // A hint of type 1 goes to its player only; type 4 goes to everyone.
        var privateHint = Scan(Msg(2, B(1, 1), Fill(4))).Info;
        Assert.Equal((1, true), (privateHint.Player, privateHint.ToPlayerOnly));
        Assert.False(Scan(Msg(2, B(4, 1), Fill(4))).Info.ToPlayerOnly);

        var turn = Scan(Msg(40, B(1))).Info;
        Assert.True(turn.NewTurn);
        Assert.False(turn.Prompt);
    }

    [Fact]
    public void Scan_throws_on_an_unknown_id_and_on_an_overrun()
    {
        var unknown = Assert.Throws<Exception>(() => Scan(Msg(200, Fill(4))));
        Assert.Contains("unknown core message 200", unknown.Message);

        // The array holds three codes, but the message is said to end after the first.
        var draw = Msg(90, B(0), List(3, 4));
        int pos = 1;
        var overrun = Assert.Throws<Exception>(() => MessageScan.Scan(draw, ref pos, 90, 1 + 2 + 4));
        Assert.Contains("overran", overrun.Message);

        // A walk past the end of the array itself fails before the length check.
        Assert.Throws<IndexOutOfRangeException>(() => Scan(IdleCmd[..5]));
    }

    [Fact]
    public void Blank_hides_confirmed_codes_from_all_but_their_player()
    {
        var message = Msg(33, B(0, 2), B(1, 2, 3, 4), B(5, 6, 7, 8));
        var info = Scan(message).Info;
        var body = message[1..];

        Assert.Same(body, MessageScan.Blank(33, body, info, 0));
        Assert.Equal(new byte[] { 0, 2, 0, 0, 0, 0, 0, 0, 0, 0 }, MessageScan.Blank(33, body, info, 1));
        Assert.Equal(new byte[] { 0, 2, 0, 0, 0, 0, 0, 0, 0, 0 }, MessageScan.Blank(39, body, info, 1));
        Assert.Equal(1, body[2]); // the caller's buffer is left as it was
    }

    [Fact]
    public void Blank_gives_drawn_codes_to_their_owner_without_the_top_bit_and_zeroes_them_for_others()
    {
        var message = Msg(90, B(1, 2), B(1, 2, 3, 0x80), B(5, 6, 7, 8));
        var info = Scan(message).Info;
        var body = message[1..];

        Assert.Equal(new byte[] { 1, 2, 1, 2, 3, 0, 5, 6, 7, 8 }, MessageScan.Blank(90, body, info, 1));
        Assert.Equal(new byte[] { 1, 2, 0, 0, 0, 0, 0, 0, 0, 0 }, MessageScan.Blank(90, body, info, 0));
        Assert.Equal(0x80, body[5]);
    }

    [Fact]
    public void Blank_hides_a_moved_card_only_where_its_new_place_is_secret()
    {
        // MOVE: code, previous place, current place (player, location, sequence, position), reason.
        static byte[] Move(byte location, byte position) =>
            new byte[] { 1, 2, 3, 4, 0, 0x01, 0, 0, 0, location, 0, position, 0, 0, 0, 0 };
        var info = default(MessageScan.MsgInfo);

        var toHand = Move(0x02, 0);
        Assert.Same(toHand, MessageScan.Blank(50, toHand, info, 0));
        Assert.Equal(new byte[4], MessageScan.Blank(50, toHand, info, 1)[..4]);

        var toGrave = Move(0x10, 0x01);
        Assert.Same(toGrave, MessageScan.Blank(50, toGrave, info, 1));

        var setOnField = Move(0x04, 0x08);
        Assert.Equal(new byte[4], MessageScan.Blank(50, setOnField, info, 1)[..4]);
        var faceUpOnField = Move(0x04, 0x01);
        Assert.Same(faceUpOnField, MessageScan.Blank(50, faceUpOnField, info, 1));
    }

    [Fact]
    public void Blank_hides_a_set_card_from_everyone_and_leaves_other_messages_alone()
    {
        var set = new byte[] { 1, 2, 3, 4, 0, 0x04, 1, 0x08 };
        var info = new MessageScan.MsgInfo { Player = 0 };
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0x04, 1, 0x08 }, MessageScan.Blank(54, set, info, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0x04, 1, 0x08 }, MessageScan.Blank(54, set, info, 1));

        var win = new byte[] { 0, 1 };
        Assert.Same(win, MessageScan.Blank(5, win, info, 1));
    }

    private const int QueryCode = 0x1, QueryPosition = 0x2, QueryOverlay = 0x8000, QueryPublic = 0x100000;

    // One pile query record: [length:int32][flag:int32][fields...], the length counting itself.
    private static byte[] Record(int flag, params int[] fields) =>
        new[] { 8 + 4 * fields.Length, flag }.Concat(fields).SelectMany(BitConverter.GetBytes).ToArray();

    private static readonly byte[][] Pile =
    {
        Record(QueryCode | QueryPublic, 111, 1),
        Record(QueryCode | QueryPublic, 222, 0),
        Record(QueryCode, 333),                                   // no public field
        Record(QueryCode | QueryOverlay | QueryPublic, 444, 2, 7, 8, 0),
        Record(QueryCode | QueryOverlay | QueryPublic, 555, 1, 0, 1),
        Record(QueryPosition, 666),                               // no code field
    };

    private static int[] BlankedCodes(bool all)
    {
        var buffer = Pile.SelectMany(r => r).ToArray();
        MessageScan.BlankPileCodes(buffer, all);
        var codes = new List<int>();
        for (int offset = 0; offset < buffer.Length; offset += BitConverter.ToInt32(buffer, offset))
            codes.Add(BitConverter.ToInt32(buffer, offset + 8));
        return codes.ToArray();
    }

    [Fact]
    public void BlankPileCodes_keeps_only_public_codes_unless_told_to_hide_all()
    {
        // The overlay lists before the public field must be walked over to find it.
        Assert.Equal(new[] { 111, 0, 0, 0, 555, 666 }, BlankedCodes(all: false));
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 666 }, BlankedCodes(all: true));
    }
}
