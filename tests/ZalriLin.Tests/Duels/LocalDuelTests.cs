using WindBot;
using WindBot.Game;
using Xunit;
using ZalriLin.Bot;

namespace ZalriLin.Tests.Duels
{
    /// <summary>
    /// Whole duels in this process: LocalDuelHost between two LoopbackBotSeats (Captain Brask's Smart
    /// Vanguard against Nell's Lucky Tidecaller) on the stand-in engine, loaded as a worker loads it.
    /// </summary>
    public sealed class LocalDuelTests
    {
        private const int Seed = 20240611;

        private static readonly int[] MainA = Cards("Starter/Vanguard"), MainB = Cards("Starter/Tidecaller");

        private static int[] Cards(string deck)
        {
            GameRoot.Load();
            return Deck.Load(deck).Cards.Select(c => c.Id).ToArray();
        }

        /// <summary>A fresh pair of seats, built after the bots' shared random source is reseeded.</summary>
        private static (LoopbackBotSeat a, LoopbackBotSeat b) Seats(int botSeed)
        {
            GameRoot.Load();
            DuelStateBus.Reset();
            // The Smart brain takes SeedOverride before the shared source; leave it to the source.
            SmartExecutor.SeedOverride = null;
            SmartExecutor.JournalPath = null;
            SmartExecutor.KnobOverrides = null;
            SmartExecutor.Oracle = null;
            WindBot.Program.Rand = new Random(botSeed);
            // At Easy the Smart brain's random source (its seed drawn from Program.Rand) steers its play.
            Config.Load(new[] { "Difficulty=Easy" });
            var a = new LoopbackBotSeat(new GameClient(new WindBotInfo { Name = "Brask", Deck = "Smart", DeckFile = "Starter/Vanguard" }), "Brask");
            Config.Load(Array.Empty<string>());
            var b = new LoopbackBotSeat(new GameClient(new WindBotInfo { Name = "Nell", Deck = "Lucky", DeckFile = "Starter/Tidecaller" }), "Nell");
            return (a, b);
        }

        private static LocalDuelOutcome Play(ILoopbackSeat a, ILoopbackSeat b, Action<LocalDuelHost.Options> tweak = null)
        {
            var options = new LocalDuelHost.Options { SeatA = a, SeatB = b, MainA = MainA, MainB = MainB, Seed = Seed };
            tweak?.Invoke(options);
            return new LocalDuelHost(options).Run();
        }

        private static LocalDuelOutcome Play(int botSeed = 7, Action<LocalDuelHost.Options> tweak = null)
        {
            var (a, b) = Seats(botSeed);
            return Play(a, b, tweak);
        }

        /// <summary>Runs a duel and collects what each seat was told at its end: 0 win, 1 lose, 2 draw.</summary>
        private static (LocalDuelOutcome, Dictionary<string, int>) WithVerdicts(Func<LocalDuelOutcome> duel)
        {
            var verdicts = new Dictionary<string, int>();
            Action<string, int, int> onResult = (user, result, turn) => verdicts[user] = result;
            GameBehavior.YGOL_DuelResult += onResult;
            try { return (duel(), verdicts); }
            finally { GameBehavior.YGOL_DuelResult -= onResult; }
        }

        [Fact]
        public void SmartAgainstLucky_PlaysToAnEnd()
        {
            var (o, verdicts) = WithVerdicts(() => Play());

            Assert.Null(o.Error);
            Assert.False(o.Horizon);
            Assert.InRange(o.Winner, 0, 2);
            Assert.InRange(o.Turns, 2, 199);
            Assert.True(o.Messages > o.Turns * 5, $"{o.Messages} messages in {o.Turns} turns");
            if (o.Winner == 2)
            {
                Assert.Equal(new[] { 0, 0 }, o.Lp);
            }
            else
            {
                int loser = 1 - o.Winner;
                // The stand-in runs no card effects: life points only ever fall.
                Assert.InRange(o.Lp[o.Winner], 1, 8000);
                // Reason 1: the loser's life points ran out; 2: the loser could not draw.
                if (o.Reason == 1) Assert.Equal(0, o.Lp[loser]);
                else Assert.Equal(2, o.Reason);
                // Both seats were told, each from its own side (0 win, 1 lose); engine player 0 is the first seat.
                string winnerSeat = (o.Winner == 0) == (o.FirstSeat == 0) ? "Brask" : "Nell";
                Assert.Equal(0, verdicts[winnerSeat]);
                Assert.Equal(1, verdicts[winnerSeat == "Brask" ? "Nell" : "Brask"]);
            }
        }

        [Fact]
        public void SameSeed_SameDuelAndSameAnswers()
        {
            var first = Play(tweak: o => o.RecordResponses = true);
            var second = Play(tweak: o => o.RecordResponses = true);

            Assert.Null(first.Error);
            Assert.Equal((first.Winner, first.Reason, first.FirstSeat, first.Turns, first.Messages),
                (second.Winner, second.Reason, second.FirstSeat, second.Turns, second.Messages));
            Assert.Equal(first.Lp, second.Lp);
            Assert.NotEmpty(first.Responses);
            Assert.Equal(first.Responses.Select(Convert.ToHexString), second.Responses.Select(Convert.ToHexString));
        }

        [Fact]
        public void ScriptedResponses_ReplayTheDuelToTheSameEnd()
        {
            var live = Play(tweak: o => o.RecordResponses = true);
            // Bots on random stream 3 play another duel when left to themselves...
            var unscripted = Play(botSeed: 3);
            Assert.NotEqual((live.Turns, live.Messages), (unscripted.Turns, unscripted.Messages));

            // ...and the same duel again when the recorded answers are replayed over theirs.
            var replay = Play(botSeed: 3, tweak: o =>
            {
                o.ScriptedResponses = live.Responses;
                o.ForcedFirstSeat = live.FirstSeat;
            });

            Assert.Null(replay.Error);
            Assert.Equal((live.Winner, live.Reason, live.Turns, live.Messages), (replay.Winner, replay.Reason, replay.Turns, replay.Messages));
            Assert.Equal(live.Lp, replay.Lp);
        }

        [Fact]
        public void StopAfterTurn_EndsAtTheHorizonWithTheBoardCounted()
        {
            var o = Play(tweak: opt => opt.StopAfterTurn = 4);

            Assert.Null(o.Error);
            Assert.True(o.Horizon);
            Assert.Equal(-1, o.Winner);
            // The fifth turn to begin is the one past the horizon.
            Assert.Equal(5, o.Turns);
            Assert.True(o.Monsters[0] + o.Monsters[1] > 0, "no monster counted after four turns");
        }

        [Fact]
        public void AnswerOutOfRange_EndsTheDuelWithTheRetryDetail()
        {
            var (a, b) = Seats(7);
            var o = Play(new RewritingSeat(a, packet =>
                packet.Length == 5 && packet[0] == 1 ? new byte[] { 1, 0x7F, 0, 0, 0 } : packet), b);

            Assert.Equal(-1, o.Winner);
            // Seat A goes first under this seed, so its first int32 answer is to the idle prompt of turn 1.
            Assert.Equal("Exception: MSG_RETRY (the core rejected a bot's answer): prompt 11 SELECT_IDLECMD, seat 0,"
                + " answer 7f 00 00 00 (int32 127 = idle command cmd127 index 0)", o.Error);
        }

        [Fact]
        public void Surrender_EndsWithReasonFourAndTheOtherPlayerWinning()
        {
            var (a, b) = Seats(7);
            // Seat B gives up instead of giving its first answer.
            var (o, verdicts) = WithVerdicts(() => Play(a, new RewritingSeat(b, packet => packet[0] == 1 ? new byte[] { 20 } : packet)));

            Assert.Null(o.Error);
            Assert.Equal(4, o.Reason);
            // Engine player 0 is whichever seat went first; the winner is seat A's player.
            Assert.Equal(o.FirstSeat == 0 ? 0 : 1, o.Winner);
            Assert.Equal(0, verdicts["Brask"]);
            Assert.Equal(1, verdicts["Nell"]);
        }

        /// <summary>A seat that rewrites its first CTOS packet <paramref name="rewrite"/> changes, and passes everything else on.</summary>
        private sealed class RewritingSeat(ILoopbackSeat inner, Func<byte[], byte[]> rewrite) : ILoopbackSeat
        {
            private bool done;

            public string SeatName => inner.SeatName;

            public string Failed => inner.Failed;

            public void Deliver(byte[] packet) => inner.Deliver(packet);

            public void Pump() => inner.Pump();

            public bool TryTakeCtos(out byte[] packet)
            {
                if (!inner.TryTakeCtos(out packet)) return false;
                if (!done)
                {
                    var changed = rewrite(packet);
                    done = !ReferenceEquals(changed, packet);
                    packet = changed;
                }
                return true;
            }
        }
    }
}
