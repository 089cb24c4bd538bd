using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZalriLin.Tests.Arena
{
    /// <summary>
    /// What each BotArena option does to a run, end to end through the built program on a copy of the
    /// stand-in game root. Seat A is Captain Brask's Smart Vanguard, seat B Nell's Lucky Tidecaller.
    /// </summary>
    public sealed class ArenaOptionTests
    {
        /// <summary>The Smart seat's decision lines, which only --verbose keeps.</summary>
        private const string DecisionLine = @"\[YGOL bot\] brask T\d+ Main1: ";

        /// <summary>
        /// Each call gets a fresh copy of the root, disposed afterwards. Assert.True with the run's
        /// text puts the run's output in the failure message.
        /// </summary>
        private static ArenaRun Run(params string[] args)
        {
            using var arena = new ArenaRoot();
            var run = arena.Run(args);
            Assert.True(run.Exit == 0, run.ToString());
            return run;
        }

        /// <summary>
        /// The journal holds one JSON object per line, so a blank or partial line makes
        /// JObject.Parse throw.
        /// </summary>
        private static JObject[] Journal(string file) => File.ReadAllLines(file).Select(JObject.Parse).ToArray();

        [Fact]
        public void Seed_SameSeedSameDuels()
        {
            var first = Run("--n", "3", "--seed", "7");
            var second = Run("--n", "3", "--seed", "7");

            // Compares winner, turn count and both seeds of every duel, in duel order.
            string Shape(ArenaRun r) => string.Join(" | ", r.Duels.Select(d => $"{d["winner"]} {d["turns"]} {d["seedA"]}/{d["seedB"]}"));
            Assert.Equal(Shape(first), Shape(second));
            // Seed 7 gives two seeds per duel from 7000 up: duel 1 gets 7000/7001, duel 2
            // 7002/7003, duel 3 7004/7005.
            Assert.Equal(new[] { 7000, 7001, 7002, 7003, 7004, 7005 }, first.Duels.SelectMany(d => new[] { (int)d["seedA"], (int)d["seedB"] }));
        }

        [Fact]
        public void Exec_ForcesTheSeatsExecutors()
        {
            // Forcing Smart onto deck B, which has no owning character, shows that the flag
            // overrides the deck; seat A's Vanguard then plays Lucky.
            var run = Run("--deckB", "Starter/Wildfire", "--execA", "Lucky", "--execB", "Smart");

            Assert.Contains(" Deck=Lucky ", (string)run.Report["commandA"]);
            Assert.Contains(" Deck=Smart ", (string)run.Report["commandB"]);
            Assert.Contains("SmartExecutor for deck 'Starter/Wildfire' (no owning character)", run.WorkerLog);
            Assert.DoesNotContain("SmartExecutor for deck 'Starter/Vanguard'", run.WorkerLog);
            // The forced executors change the outcome, so only a legal winner value is checked.
            Assert.Contains((string)run.Duels[0]["winner"], new[] { "A", "B", "draw" });
        }

        [Fact]
        public void Journal_RunHeaderAndOneJsonLinePerDecisionForTheSmartSeat()
        {
            using var arena = new ArenaRoot();
            var run = arena.Run("--journal", arena["journal"]);
            Assert.True(run.Exit == 0, run.ToString());

            var header = JObject.Parse(File.ReadAllText(arena["journal/run.json"]));
            Assert.Equal((string)run.Report["commandA"], (string)header["commandA"]);
            Assert.Equal(arena["journal"], (string)header["config"]["journalDir"]);
            // Seat B plays Lucky, which keeps no journal.
            Assert.Equal(new[] { "duel-0001-A.jsonl", "run.json" }, Directory.GetFiles(arena["journal"]).Select(Path.GetFileName).Order());

            var lines = Journal(arena["journal/duel-0001-A.jsonl"]);
            Assert.Equal("start", (string)lines[0]["kind"]);
            Assert.Contains(lines, l => (string)l["kind"] == "turn");
            // Every line, the start line included, carries duel 1 and seat A's player name.
            Assert.All(lines, l => Assert.Equal((1, "Captain Brask A"), ((int)l["duel"], (string)l["player"])));
        }

        [Fact]
        public void Insight_HandShowsTheEnemyHandInTheJournal_NoneDoesNot()
        {
            using var arena = new ArenaRoot();
            // Both seats Smart, so both keep a journal: A sees the hand, B does not.
            var run = arena.Run("--execB", "Smart", "--insightA", "hand", "--insightB", "none", "--journal", arena["journal"]);
            Assert.True(run.Exit == 0, run.ToString());

            var turnsA = Journal(arena["journal/duel-0001-A.jsonl"]).Where(l => (string)l["kind"] == "turn").ToArray();
            var turnsB = Journal(arena["journal/duel-0001-B.jsonl"]).Where(l => (string)l["kind"] == "turn").ToArray();
            // Without this, a B journal with no turn lines would pass the check below.
            Assert.NotEmpty(turnsB);
            Assert.All(turnsA, l => Assert.IsType<JArray>(l["enemyHandKnown"]));
            // With insight none, the field is left out rather than written as an empty array.
            Assert.All(turnsB, l => Assert.Null(l["enemyHandKnown"]));
            Assert.Equal(("hand", "none"), ((string)run.Report["config"]["insightA"], (string)run.Report["config"]["insightB"]));
        }

        [Theory]
        [InlineData("5")]
        // Left to chance (seed 0, as with no --seed), the duel still gets a seed its rollouts can replay.
        [InlineData("0")]
        public void Knobs_LookaheadRollsOutTheSeatsIdleChoices(string seed)
        {
            // Knobs go to seat A only, so seat B must log no lookahead summary.
            var run = Run("--knobsA", "lookahead=4,lookaheadTurns=4", "--seed", seed);

            var summary = Regex.Match(run.WorkerLog, @"lookahead seat A duel 1: (\d+) rollouts, (\d+) abandoned");
            Assert.True(summary.Success, run.WorkerLog);
            Assert.True(int.Parse(summary.Groups[1].Value) > 0, summary.Value);
            // No rollout may be abandoned, for either a fixed seed or a chance seed.
            Assert.Equal("0", summary.Groups[2].Value);
            Assert.DoesNotContain("lookahead seat B", run.WorkerLog);
        }

        [Fact]
        public void Decisions_AKnownMakerAnswersForTheSeat_AnUnknownOneLeavesTheBrain()
        {
            // A known maker answers in place of the brain, so its decision lines stay absent even
            // with --verbose.
            var first = Run("--verbose", "--decisionsA", "first");
            Assert.EndsWith(" Decisions=first", (string)first.Report["commandA"]);
            Assert.DoesNotContain("[warn]", first.WorkerLog);
            Assert.DoesNotMatch(DecisionLine, first.WorkerLog);

            // An unknown name is only a warning: the run still exits 0 and the brain decides, so
            // its lines come back.
            var unknown = Run("--verbose", "--decisionsA", "nobody");
            Assert.Contains("[warn] [YGOL decisions] seat 'Captain Brask A': no decision maker named 'nobody'; its own brain decides", unknown.WorkerLog);
            Assert.Matches(DecisionLine, unknown.WorkerLog);
        }

        [Fact]
        public void Verbose_KeepsTheDecisionLines()
        {
            Assert.Matches(DecisionLine, Run("--verbose").WorkerLog);
            Assert.DoesNotMatch(DecisionLine, Run().WorkerLog);
        }

        [Fact]
        public void Replays_OnTheLocalHostWarnAndMakeTheFolder()
        {
            using var arena = new ArenaRoot();
            var run = arena.Run("--replays", arena["replays"]);

            // The flag is ignored with a warning rather than refused, and the folder is created
            // but stays empty.
            Assert.Equal(0, run.Exit);
            Assert.Contains("[arena] --replays is server-only: the in-process host has no ygoserver to send STOC_REPLAY", run.Stderr);
            Assert.Empty(Directory.GetFileSystemEntries(arena["replays"]));
        }

        [Fact]
        public void DuelCount_NoneExitsOne_MoreWorkersThanDuelsStartsOnePerDuel()
        {
            using (var arena = new ArenaRoot())
            {
                // Zero duels is a failure (exit 1), and no worker is started.
                var none = arena.Run("--n", "0");
                Assert.Equal(1, none.Exit);
                Assert.Equal(0, (int)none.Report["completed"]);
                Assert.Empty(none.WorkerLogs);
            }

            // Four workers asked for two duels: one worker per duel, not four.
            var run = Run("--n", "2", "--parallel", "4");
            Assert.Equal(2, run.WorkerLogs.Length);
            Assert.Equal(2, (int)run.Report["completed"]);
        }
    }
}
