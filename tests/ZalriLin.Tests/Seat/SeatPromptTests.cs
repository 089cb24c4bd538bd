using Xunit;
using static ZalriLin.Tests.Seat.TestSeat;

namespace ZalriLin.Tests.Seat;

/// <summary>How a seat answers each prompt, for the Smart executor.</summary>
public sealed class SeatPromptTests
{
    public SeatPromptTests() => GameRoot.Load();

    public static TheoryData<string, string> Executors => new() { { "Smart", "Starter/Vanguard" } };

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
}
