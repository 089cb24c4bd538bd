using WindBot;
using WindBot.Game;
using Xunit;
using ZalriLin.Bot;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Tests.Seat;

/// <summary>A card as an offer or a move names it: engine player, location, sequence, position.</summary>
internal readonly record struct At(int Code, int Con, int Loc, int Seq, int Pos = 0);

/// <summary>STOC packets for a seat: lobby packets through the project's STOC codecs, game messages
/// (<c>[1][msgId][body]</c>) in the layouts of DESIGN.md.</summary>
internal static class Stoc
{
    public const int Hand = 0x2, Monsters = 0x4;
    public const int FaceUpAttack = 0x1, FaceDownDefense = 0x8;

    public static byte[] Bare(StocMessage id) => new[] { (byte)id };

    public static byte[] Msg(int id, Action<BinaryWriter> body) => Build(w => { w.Write((byte)StocMessage.GameMsg); w.Write((byte)id); body(w); });

    /// <summary>MSG_START as LocalDuelHost sends it: side, option byte, both LPs, deck and extra counts.</summary>
    public static byte[] Start(int side) => Msg(4, w =>
    {
        w.Write((byte)side); w.Write((byte)0); w.Write(8000); w.Write(8000);
        for (int p = 0; p < 2; p++) { w.Write((ushort)40); w.Write((ushort)0); }
    });

    public static byte[] NewTurn(int player) => Msg(40, w => w.Write((byte)player));

    public static byte[] NewPhase(int phase) => Msg(41, w => w.Write((ushort)phase));

    public static byte[] Draw(int player, params int[] codes) => Msg(90, w =>
    {
        w.Write((byte)player); w.Write((byte)codes.Length);
        foreach (int code in codes) w.Write(code);
    });

    public static byte[] Move(int code, At from, At to) => Msg(50, w => { w.Write(code); Loc(w, from); Loc(w, to); w.Write(0); });

    /// <summary>MSG_UPDATE_DATA for a zone: one record per slot, code, location and status for a card, a bare length for an empty slot.</summary>
    public static byte[] Zone(int player, int location, int slots, params At[] cards) => Msg(6, w =>
    {
        w.Write((byte)player); w.Write((byte)location);
        for (int s = 0; s < slots; s++)
        {
            At card = cards.FirstOrDefault(c => c.Seq == s && c.Code != 0);
            if (card.Code == 0) { w.Write(4); continue; }
            w.Write(20); w.Write(0x1 | 0x2 | 0x80000); w.Write(card.Code);
            w.Write(card.Con | card.Loc << 8 | card.Seq << 16 | card.Pos << 24); w.Write(0);
        }
    });

    public static byte[] Hint(int type, int data) => Msg(2, w => { w.Write((byte)type); w.Write((byte)0); w.Write(data); });

    /// <summary>MSG_SELECT_IDLECMD: summon, special summon, reposition, monster set, spell set, activate (desc 0).</summary>
    public static byte[] Idle(int player, At[] summon, At[] mset, At[] sset, At[] activate, bool battle, bool end) => Msg(11, w =>
    {
        w.Write((byte)player);
        foreach (At[] list in new[] { summon, Array.Empty<At>(), Array.Empty<At>(), mset, sset })
        {
            w.Write((byte)list.Length);
            foreach (At c in list) Card(w, c);
        }
        w.Write((byte)activate.Length);
        foreach (At c in activate) { Card(w, c); w.Write(0); }
        w.Write(battle ? (byte)1 : (byte)0); w.Write(end ? (byte)1 : (byte)0); w.Write((byte)0);
    });

    /// <summary>MSG_SELECT_BATTLECMD with no activation offered.</summary>
    public static byte[] Battle(int player, At[] attackers, bool direct, bool main2, bool end) => Msg(10, w =>
    {
        w.Write((byte)player); w.Write((byte)0); w.Write((byte)attackers.Length);
        foreach (At c in attackers) { Card(w, c); w.Write(direct ? (byte)1 : (byte)0); }
        w.Write(main2 ? (byte)1 : (byte)0); w.Write(end ? (byte)1 : (byte)0);
    });

    public static byte[] SelectCard(int player, bool cancelable, int min, int max, params At[] cards) => Msg(15, w =>
    {
        w.Write((byte)player); w.Write(cancelable ? (byte)1 : (byte)0); w.Write((byte)min); w.Write((byte)max);
        w.Write((byte)cards.Length);
        foreach (At c in cards) { Card(w, c); w.Write((byte)0); }
    });

    private static void Card(BinaryWriter w, At c) { w.Write(c.Code); w.Write((byte)c.Con); w.Write((byte)c.Loc); w.Write((byte)c.Seq); }

    private static void Loc(BinaryWriter w, At c) { w.Write((byte)c.Con); w.Write((byte)c.Loc); w.Write((byte)c.Seq); w.Write((byte)c.Pos); }

    private static byte[] Build(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream)) write(w);
        return stream.ToArray();
    }
}

/// <summary>A LoopbackBotSeat around a real GameClient, fed packet by packet.</summary>
internal sealed class TestSeat
{
    // Made-up cards of stubs/game: ATK/DEF/level.
    public const int Hound = 90010013, Knight = 90010004, Wyrm = 90010018, Strike = 90010028, Pit = 90010032;
    public const int Lurker = 90010008, Golem = 90010020;
    /// <summary>The opening hand <see cref="Start"/> draws: 1900/800/4, 1200/1000/3, 3000/2500/8, a spell, a trap.</summary>
    public static readonly int[] Opening = { Hound, Knight, Wyrm, Strike, Pit };

    public LoopbackBotSeat Seat { get; }
    public int Side { get; private set; }

    public TestSeat(string name, string executor, string deckFile, string decisions = null)
        => Seat = new LoopbackBotSeat(new GameClient(new WindBotInfo { Name = name, Deck = executor, DeckFile = deckFile, Decisions = decisions }), name);

    /// <summary>Delivers the packets, pumps once, and returns everything the seat sent.</summary>
    public List<byte[]> Feed(params byte[][] packets)
    {
        foreach (byte[] packet in packets) Seat.Deliver(packet);
        Seat.Pump();
        Assert.Null(Seat.Failed);
        var sent = new List<byte[]>();
        while (Seat.TryTakeCtos(out byte[] packet)) sent.Add(packet);
        return sent;
    }

    /// <summary>The seat's one CTOS_RESPONSE to the packets, its body decoded.</summary>
    public byte[] Respond(params byte[][] packets)
    {
        byte[] sent = Assert.Single(Feed(packets));
        Assert.Equal((byte)CtosMessage.Response, sent[0]);
        return DuelCodecs.Response.Read(new BinaryReader(new MemoryStream(sent, 1, sent.Length - 1))).Bytes;
    }

    /// <summary>An int32 answer: idle and battle commands, chain.</summary>
    public int Answer(params byte[][] packets)
    {
        byte[] body = Respond(packets);
        Assert.Equal(4, body.Length);
        return BitConverter.ToInt32(body);
    }

    /// <summary>Joined, MSG_START for <paramref name="side"/>, its own turn in main phase 1 and <see cref="Opening"/> drawn.</summary>
    public TestSeat Start(int side = 0)
    {
        Side = side;
        Feed();
        Assert.Empty(Feed(Stoc.Start(side), Stoc.NewTurn(side), Stoc.NewPhase(0x4), Stoc.Draw(side, Opening)));
        return this;
    }

    /// <summary>Hand card <paramref name="seq"/> of the opening, as an offer names it.</summary>
    public At InHand(int seq) => new(Opening[seq], Side, Stoc.Hand, seq);

    /// <summary>The idle offer of main phase 1 of the first turn: summon or set either monster,
    /// set either spell/trap, activate the spell; no battle phase.</summary>
    public byte[] Idle() => Stoc.Idle(Side, new[] { InHand(0), InHand(1) }, new[] { InHand(0), InHand(1) },
        new[] { InHand(3), InHand(4) }, new[] { InHand(3) }, battle: false, end: true);

    /// <summary>Asserts <paramref name="answer"/> is an action <see cref="Idle"/> offers.</summary>
    public static void AssertValidIdle(int answer)
    {
        int command = answer & 0xFFFF, index = answer >> 16;
        int[] offered = { 2, 0, 0, 2, 2, 1, 0, 1 };
        Assert.InRange(command, 0, 7);
        Assert.InRange(index, 0, offered[command] - 1);
    }
}
