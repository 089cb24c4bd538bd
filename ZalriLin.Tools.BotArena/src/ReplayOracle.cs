using System.Diagnostics;
using ZalriLin.Bot;

namespace ZalriLin.Tools.BotArena;

/// <summary>
/// Perfect-information lookahead for one seat: replays the live duel's responses so far plus one candidate
/// idle response in a fresh in-process duel, lets two bots play it out, and scores the outcome for that seat.
/// </summary>
internal sealed class ReplayOracle : ILookaheadOracle
{
    internal delegate ILoopbackSeat SeatFactory(string username, int seatIndex);

    private readonly int mySeat;
    private readonly Action<string> log;
    private LocalDuelHost host;
    private SeatFactory makeSeat;
    private IList<int> mainA;
    private IList<int> extraA;
    private IList<int> mainB;
    private IList<int> extraB;
    private int coreSeed;
    private Random rolloutRng;
    private int rolloutCounter;

    internal ReplayOracle(int seat, Action<string> log)
    {
        mySeat = seat;
        this.log = log;
    }

    public string LastNote { get; private set; }

    public int Rollouts { get; private set; }

    public int Abandoned { get; private set; }

    public long RolloutMs { get; private set; }

    /// <summary>Bind to the live duel: its host, the seat builder for rollout bots, both decks and the core seed.</summary>
    internal void Attach(LocalDuelHost liveHost, SeatFactory factory, IList<int> mainA, IList<int> extraA,
        IList<int> mainB, IList<int> extraB, int coreSeed)
    {
        host = liveHost;
        makeSeat = factory;
        this.mainA = mainA;
        this.extraA = extraA;
        this.mainB = mainB;
        this.extraB = extraB;
        this.coreSeed = coreSeed;
        // Derived from the core seed, so the same core seed replays the same sequence of rollout
        // seeds.
        rolloutRng = new Random(coreSeed * 31 + 17);
        rolloutCounter = 0;
    }

    /// <summary>
    /// True only after Attach, and only while the live duel keeps its response log.
    /// </summary>
    public bool Available => host != null && makeSeat != null && host.Live.Responses != null;

    /// <summary>Mean rollout value of answering the current idle prompt with <paramref name="idleResponse"/>;
    /// NaN when no rollout finished.</summary>
    public float Evaluate(int idleResponse, int rollouts, int horizonTurns, int msBudget)
    {
        LastNote = null;
        if (!Available || rollouts <= 0)
            return float.NaN;

        var live = host.Live;
        // Script is every response the live duel has taken so far, then the candidate as its four
        // BitConverter bytes.
        var script = new List<byte[]>(live.Responses.Count + 1);
        script.AddRange(live.Responses);
        script.Add(BitConverter.GetBytes(idleResponse));
        // Example: live turn 5 and horizonTurns 3 stop after turn 8. A value of 0 plays to the
        // end.
        var stopAfter = horizonTurns > 0 ? live.Turns + horizonTurns : 0;

        var sw = Stopwatch.StartNew();
        var total = 0f;
        var played = 0;
        var abandoned = 0;
        string firstWhy = null;
        // The bots draw on WindBot's global RNG: each rollout gets its own stream, the live one is put back after.
        var savedRand = WindBot.Program.Rand;
        try
        {
            for (var r = 0; r < rollouts; r++)
            {
                // The budget is checked only between rollouts, so a run can exceed msBudget by the
                // length of one rollout.
                if (msBudget > 0 && sw.ElapsedMilliseconds >= msBudget)
                    break;
                var seed = rolloutRng.Next();
                rolloutCounter++;
                WindBot.Program.Rand = new Random(seed ^ rolloutCounter * 7919);
                var value = PlayOne(script, stopAfter, out var why);
                if (float.IsNaN(value))
                {
                    abandoned++;
                    firstWhy ??= why;
                }
                else
                {
                    total += value;
                    played++;
                }
            }
        }
        finally
        {
            // The finally block restores the live stream even if a rollout throws.
            WindBot.Program.Rand = savedRand;
            RolloutMs += sw.ElapsedMilliseconds;
        }

        Rollouts += played;
        Abandoned += abandoned;
        if (abandoned > 0)
            LastNote = $"{abandoned} abandoned" + (firstWhy != null ? ": " + firstWhy : string.Empty);
        // NaN when every rollout was abandoned.
        return played != 0 ? total / played : float.NaN;
    }

    private float PlayOne(IList<byte[]> script, int stopAfter, out string why)
    {
        why = null;
        try
        {
            // A fresh host with the live seed and the forced first seat, so replaying the script
            // reaches the live position before the candidate.
            var outcome = new LocalDuelHost(new LocalDuelHost.Options
            {
                SeatA = makeSeat("LookA", 0),
                SeatB = makeSeat("LookB", 1),
                MainA = mainA,
                ExtraA = extraA,
                MainB = mainB,
                ExtraB = extraB,
                Seed = coreSeed,
                ForcedFirstSeat = host.Live.FirstSeat,
                ScriptedResponses = script,
                StopAfterTurn = stopAfter,
                TurnLimit = stopAfter > 0 ? stopAfter + 4 : 200,
                MessageLimit = 200000,
            }).Run();
            if (outcome.Error != null)
            {
                why = outcome.Error;
                return float.NaN;
            }
            return Value(outcome);
        }
        catch (Exception e)
        {
            why = $"{e.GetType().Name}: {e.Message}";
            return float.NaN;
        }
    }

    /// <summary>1 = this seat won, 0 = lost, 0.5 = draw; a duel cut at the horizon scores LP and board, kept within 0.1..0.9.</summary>
    private float Value(LocalDuelOutcome outcome)
    {
        // Outcome arrays are indexed by play order, not seat: 0 is whoever went first in the live
        // duel.
        var me = host.Live.FirstSeat == mySeat ? 0 : 1;
        if (!outcome.Horizon)
        {
            // A finished duel with no winner counts as abandoned.
            if (outcome.Winner < 0)
                return float.NaN;
            if (outcome.Winner == 2)
                return 0.5f;
            return outcome.Winner == me ? 1f : 0f;
        }

        var myLp = outcome.Lp[me];
        var theirLp = outcome.Lp[1 - me];
        if (myLp <= 0)
            return 0f;
        if (theirLp <= 0)
            return 1f;
        // Example: LP 6000 vs 4000 and 2 vs 1 monsters gives 0.5 + 0.125 + 0.04 = 0.665. The clamp
        // keeps horizon scores strictly between a loss and a win.
        var v = 0.5f + (myLp - theirLp) / 16000f + 0.04f * (outcome.Monsters[me] - outcome.Monsters[1 - me]);
        if (v < 0.1f)
            v = 0.1f;
        if (v > 0.9f)
            v = 0.9f;
        return v;
    }

    internal void LogSummary(int duelIndex)
    {
        // Nothing is logged for a seat that attempted no rollouts.
        if (Rollouts == 0 && Abandoned == 0)
            return;
        log?.Invoke($"lookahead seat {(mySeat == 0 ? "A" : "B")} duel {duelIndex}: {Rollouts} rollouts, {Abandoned} abandoned, {RolloutMs} ms");
    }
}
