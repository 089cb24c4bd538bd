using Xunit;
using ZalriLin.Bots;
using static ZalriLin.Tests.Seat.TestSeat;

namespace ZalriLin.Tests.Seat;

/// <summary>A seat that names a decision maker answers through it; the Lucky brain's own answer to
/// <see cref="TestSeat.Idle"/> is to activate the spell, (0 &lt;&lt; 16) | 5.</summary>
public sealed class SeatDecisionTests : IDisposable
{
    private const int LuckyOwnAnswer = 5;
    private readonly string savedDecisions = BotHost.Decisions;
    private readonly IBotLog savedLog = BotHost.Log;
    private readonly List<string> warnings = new();

    public SeatDecisionTests()
    {
        GameRoot.Load();
        BotHost.Log = new WarningLog(warnings);
    }

    public void Dispose()
    {
        BotHost.Decisions = savedDecisions;
        BotHost.Log = savedLog;
    }

    [Fact]
    public void First_AsTheProcessDefault_AnswersTheFirstOption_UnlessTheSeatNamesBuiltin()
    {
        Assert.Equal(LuckyOwnAnswer, Idle(new TestSeat("own", "Lucky", "Starter/Tidecaller")));

        BotHost.Decisions = "first";
        // The first option: summon the first summonable card.
        Assert.Equal(0, Idle(new TestSeat("first", "Lucky", "Starter/Tidecaller")));
        // The seat's own name wins over the process default.
        Assert.Equal(LuckyOwnAnswer, Idle(new TestSeat("builtin", "Lucky", "Starter/Tidecaller", decisions: "builtin")));
        Assert.Empty(warnings);
    }

    [Fact]
    public void Random_NamedByTheSeat_AnswersValidAndVariedActions()
    {
        var seat = new TestSeat("random", "Smart", "Starter/Vanguard", decisions: "random").Start();
        var answers = new HashSet<int>();
        for (int i = 0; i < 30; i++)
        {
            int answer = seat.Answer(seat.Idle());
            AssertValidIdle(answer);
            answers.Add(answer);
        }
        // Eight offered actions: thirty equal draws that all agree would be a brain, not the maker.
        Assert.True(answers.Count > 1, "answers: " + string.Join(",", answers));
    }

    [Fact]
    public void UnknownMaker_WarnsAndLeavesTheSeatsOwnBrainToAnswer()
    {
        Assert.Equal(LuckyOwnAnswer, Idle(new TestSeat("misnamed", "Lucky", "Starter/Tidecaller", decisions: "no-such-maker")));
        Assert.Contains(warnings, w => w.Contains("'misnamed'") && w.Contains("'no-such-maker'"));
    }

    private static int Idle(TestSeat seat)
    {
        seat.Start();
        int answer = seat.Answer(seat.Idle());
        AssertValidIdle(answer);
        return answer;
    }

    private sealed class WarningLog : IBotLog
    {
        private readonly List<string> warnings;
        public WarningLog(List<string> warnings) => this.warnings = warnings;
        public void Info(string message) { }
        public void Warning(string message) => warnings.Add(message);
        public void Error(string message) { }
    }
}
