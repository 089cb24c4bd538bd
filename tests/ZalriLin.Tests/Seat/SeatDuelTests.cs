using Xunit;
using ZalriLin.Bot;
using ZalriLin.Protocol.Contracts;
using static ZalriLin.Tests.Seat.TestSeat;

namespace ZalriLin.Tests.Seat;

/// <summary>What seats' packets give the rest of the project: insight into the other seat, and a
/// seat's failure.</summary>
public sealed class SeatDuelTests
{
    public SeatDuelTests() => GameRoot.Load();

    [Fact]
    public void Insight_ReadsTheOtherSeatsMirroredCards_UpToItsLevel()
    {
        DuelStateBus.Reset();
        try
        {
            Insight none = DuelStateBus.InsightFor("bus-a", InsightLevel.None);
            Insight hand = DuelStateBus.InsightFor("bus-a", InsightLevel.Hand);
            Insight full = DuelStateBus.InsightFor("bus-a", InsightLevel.Full);
            var a = new TestSeat("bus-a", "Lucky", "Starter/Tidecaller");
            var b = new TestSeat("bus-b", "Smart", "Starter/Vanguard");
            a.Feed(); b.Feed();

            // A draws two cards; B draws its opening hand and sets the Knight. Each is told the
            // other's draw and move without codes.
            At knight = new(Knight, 1, Stoc.Monsters, 0, Stoc.FaceDownDefense);
            Assert.Empty(a.Feed(Stoc.Start(0), Stoc.Draw(0, Lurker, Golem), Stoc.Draw(1, 0, 0, 0, 0, 0), Stoc.Move(0, new At(0, 1, Stoc.Hand, 1), knight)));
            Assert.Empty(b.Feed(Stoc.Start(1), Stoc.Draw(0, 0, 0), Stoc.Draw(1, Opening), Stoc.Move(Knight, new At(Knight, 1, Stoc.Hand, 1), knight)));

            Assert.True(hand.Available);
            Assert.Equal(new[] { Hound, Wyrm, Strike, Pit }, hand.Hand);
            Assert.Empty(hand.SetMonsters);
            Assert.Equal(new[] { Knight }, full.SetMonsters);
            Assert.False(none.Available);
            Assert.Empty(none.Hand);
            Assert.Equal(new[] { Lurker, Golem }, DuelStateBus.InsightFor("bus-b", InsightLevel.Hand).Hand);
        }
        finally { DuelStateBus.Reset(); }
    }

    [Fact]
    public void TruncatedGameMessage_FailsTheSeat_WhichIsNotTickedAgain()
    {
        var seat = new TestSeat("broken", "Lucky", "Starter/Tidecaller").Start();
        // An idle prompt cut off after its player byte.
        seat.Seat.Deliver(Stoc.Msg(11, w => w.Write((byte)0)));
        seat.Seat.Pump();
        Assert.IsType<EndOfStreamException>(seat.Seat.Failure);
        Assert.StartsWith("EndOfStreamException: ", seat.Seat.Failed);
        Assert.False(seat.Seat.TryTakeCtos(out _));

        // A failed seat answers nothing more.
        seat.Seat.Deliver(Stoc.Bare(StocMessage.SelectTp));
        seat.Seat.Pump();
        Assert.False(seat.Seat.TryTakeCtos(out _));
    }
}
