using Xunit;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;
using static ZalriLin.Tests.Seat.TestSeat;

namespace ZalriLin.Tests.Seat;

/// <summary>What a seat sends in the lobby and how it answers each prompt, for the project's two executors.</summary>
public sealed class SeatPromptTests
{
    public SeatPromptTests() => GameRoot.Load();

    public static TheoryData<string, string> Executors => new() { { "Smart", "Starter/Vanguard" }, { "Lucky", "Starter/Tidecaller" } };

    [Theory, MemberData(nameof(Executors))]
    public void Lobby_JoinsSendsItsDeckReadyAndChoosesTurnOrder(string executor, string deckFile)
    {
        var seat = new TestSeat("lobby-" + executor, executor, deckFile);

        // On start it announces itself and joins.
        List<byte[]> joined = seat.Feed();
        Assert.Equal(new[] { CtosMessage.PlayerInfo, CtosMessage.JoinGame }, joined.Select(p => (CtosMessage)p[0]));
        Assert.Equal("lobby-" + executor, LobbyCodecs.PlayerInfo.Read(Body(joined[0])).Name);

        // As LocalDuelHost: join, then a duelist position: the deck file's main deck, then ready.
        List<byte[]> deck = seat.Feed(Stoc.Packet(StocCodecs.JoinGame, new HostInfo(0u, 5, 0, 0, false, false, 8000, 5, 1, 180)),
            Stoc.Packet(StocCodecs.TypeChange, new TypeChange(1, false)));
        Assert.Equal(new[] { CtosMessage.UpdateDeck, CtosMessage.HsReady }, deck.Select(p => (CtosMessage)p[0]));
        int[] listed = File.ReadLines(Path.Combine(GameRoot.Path, "Deck", deckFile + ".ydk"))
            .SkipWhile(l => l != "#main").Skip(1).TakeWhile(l => l != "#extra").Select(int.Parse).ToArray();
        UpdateDeck sent = LobbyCodecs.UpdateDeck.Read(Body(deck[0]));
        Assert.Equal(listed, sent.Main);
        Assert.Empty(sent.Side);

        // Nothing to answer until it is asked for the turn order; then one choice byte.
        Assert.Empty(seat.Feed(Stoc.Packet(StocCodecs.HsPlayerEnter, new PlayerEnter("lobby-" + executor, 0)),
            Stoc.Packet(StocCodecs.HsPlayerEnter, new PlayerEnter("other", 1)), Stoc.Packet(StocCodecs.HsPlayerChange, new PlayerChange(0, 9)),
            Stoc.Packet(StocCodecs.CoinToss, new CoinTossAnnounce(1, 0, 0, 15))));
        byte[] tp = Assert.Single(seat.Feed(Stoc.Bare(StocMessage.SelectTp)));
        Assert.Equal((byte)CtosMessage.TpResult, tp[0]);
        Assert.Equal(2, tp.Length);
        Assert.Empty(seat.Feed(new byte[] { (byte)StocMessage.TpResult, 1 }, Stoc.Bare(StocMessage.DuelStart)));

        // An observer position gets no deck and no ready.
        Assert.Empty(seat.Feed(Stoc.Packet(StocCodecs.TypeChange, new TypeChange(7, false))));
    }

    [Theory, MemberData(nameof(Executors))]
    public void Idle_AnswersWithAnOfferedAction(string executor, string deckFile)
    {
        var seat = new TestSeat("idle-" + executor, executor, deckFile).Start(side: 1);
        int answer = seat.Answer(seat.Idle());
        AssertValidIdle(answer);
        // With monsters to summon on an empty field, neither brain just passes.
        Assert.NotEqual(7, answer);
    }

    [Theory, MemberData(nameof(Executors))]
    public void Battle_AttacksAndTheTargetSelectionNamesTheMonsterItAttacked(string executor, string deckFile)
    {
        var seat = new TestSeat("battle-" + executor, executor, deckFile).Start();
        At lurker = new(Lurker, 1, Stoc.Monsters, 0, Stoc.FaceUpAttack), golem = new(Golem, 1, Stoc.Monsters, 1, Stoc.FaceUpAttack);
        At hound = new(Hound, 0, Stoc.Monsters, 0, Stoc.FaceUpAttack);
        Assert.Empty(seat.Feed(Stoc.Move(Hound, seat.InHand(0), hound), Stoc.Zone(1, Stoc.Monsters, 7, lurker, golem), Stoc.NewPhase(0x8)));

        // 1900 ATK against attack-position monsters of 1500 and 1200 ATK: attack with the only attacker, index 0.
        Assert.Equal((0 << 16) | 1, seat.Answer(Stoc.Battle(0, new[] { hound }, direct: false, main2: true, end: true)));

        // The target selection that follows: the Lurker, the strongest monster it beats (the Golem
        // is worth more by its DEF, and the Smart brain avoids attacking it).
        byte[] target = seat.Respond(Stoc.Hint(3, 549), Stoc.SelectCard(0, false, 1, 1, golem, lurker));
        Assert.Equal(new byte[] { 1, 1 }, target);
    }

    [Theory, MemberData(nameof(Executors))]
    public void CardSelect_DiscardHintGivesUpTheLeastValuableCard(string executor, string deckFile)
    {
        var seat = new TestSeat("select-" + executor, executor, deckFile).Start();
        // Wyrm 3000/2500/8, Knight 1200/1000/3, Hound 1900/800/4: discard one, the Knight.
        byte[] discard = seat.Respond(Stoc.Hint(3, 501), Stoc.SelectCard(0, false, 1, 1, seat.InHand(2), seat.InHand(1), seat.InHand(0)));
        Assert.Equal(new byte[] { 1, 1 }, discard);

        // Two of three, cancelable: a count byte, then that many distinct indices in range, or -1.
        byte[] two = seat.Respond(Stoc.Hint(3, 501), Stoc.SelectCard(0, true, 2, 2, seat.InHand(2), seat.InHand(1), seat.InHand(0)));
        if (two.Length == 4) Assert.Equal(-1, BitConverter.ToInt32(two));
        else
        {
            Assert.Equal(2, two[0]);
            Assert.Equal(3, two.Length);
            Assert.All(two[1..], i => Assert.InRange(i, 0, 2));
            Assert.NotEqual(two[1], two[2]);
        }
    }

    [Theory, MemberData(nameof(Executors))]
    public void Chain_AnswersNoneOrAnOfferedLink_AndNeverPassesAForcedOne(string executor, string deckFile)
    {
        var seat = new TestSeat("chain-" + executor, executor, deckFile).Start();
        At pit = new(Pit, 0, Stoc.Spells, 0, Stoc.FaceDownDefense);
        Assert.Empty(seat.Feed(Stoc.Move(Pit, seat.InHand(4), pit), Stoc.NewTurn(1), Stoc.NewPhase(0x4)));

        // The opponent summons: the set trap is offered, not forced.
        Assert.InRange(seat.Answer(Stoc.Chain(0, (pit, false))), -1, 0);
        // Nothing offered: none.
        Assert.Equal(-1, seat.Answer(Stoc.Chain(0)));
        // Negated (status 0x1), the Lucky brain no longer wants the trap; forced, it must be taken all the same.
        At negated = pit with { Status = 0x1 };
        Assert.Empty(seat.Feed(Stoc.Zone(0, Stoc.Spells, 8, negated)));
        Assert.InRange(seat.Answer(Stoc.Chain(0, (negated, false))), -1, 0);
        Assert.Equal(0, seat.Answer(Stoc.Chain(0, (negated, true))));
    }

    private static BinaryReader Body(byte[] packet) => new(new MemoryStream(packet, 1, packet.Length - 1));
}
