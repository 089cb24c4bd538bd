/*
 * Pins down ArenaReport, the arithmetic and text of a bot-versus-bot arena run. It covers per-duel
 * seeds, turning the two seats' verdicts into one winner, tallying outcomes into an ArenaResult,
 * the one-line summary, the report file name and the per-seat WindBot command. Each test builds
 * plain ArenaConfig, DuelRecord, ArenaResult or BotDef values and calls one static ArenaReport
 * method. The only shared state it touches is the current culture, which the summary test sets and
 * then restores.
 */
using System.Globalization;
using ZalriLin.Bot;
using ZalriLin.Services;
using Xunit;

namespace ZalriLin.Tests.Bots
{
    public sealed class ArenaReportTests
    {
        /// <summary>
        /// Seat names that Resolve copies into winnerName; a draw or an error leaves winnerName
        /// null.
        /// </summary>
        private static ArenaResult Named() => new ArenaResult { nameA = "Yugi A", nameB = "Kaiba B" };

        /// <summary>
        /// A null result stands for a seat that never reported, so V(null) gives no verdict at all
        /// rather than an empty one.
        /// </summary>
        private static BotVerdict V(string result, int turn = 0) => result == null ? null : new BotVerdict { result = result, turn = turn };

        [Fact]
        public void Seeds_OneDistinctPairPerDuelAndZeroLeavesThemRandom()
        {
            // Seed 0 means unseeded, so both the per-seat seed and the core seed come back as 0.
            var random = new ArenaConfig { seed = 0 };
            Assert.Equal(0, ArenaReport.SeedFor(random, 3, 1));
            Assert.Equal(0, ArenaReport.CoreSeedFor(random, 3));

            var cfg = new ArenaConfig { seed = 5 };
            // Each duel takes two consecutive seeds, one per seat: duel 3 gets 5006 and 5007 and
            // duel 4 starts at 5008, so no two seats in a run share a seed.
            Assert.Equal(5006, ArenaReport.SeedFor(cfg, 3, 0));
            Assert.Equal(5007, ArenaReport.SeedFor(cfg, 3, 1));
            Assert.Equal(5008, ArenaReport.SeedFor(cfg, 4, 0));
            // The exact core seed for seed 5, duel 1 is fixed by this assertion, so the same
            // config gives the same core seed on every run.
            Assert.Equal(144325, ArenaReport.CoreSeedFor(cfg, 1));

            // The core seed is positive and odd even when the arithmetic overflows.
            foreach (var seed in new[] { int.MaxValue, int.MinValue, -7, 1 << 30 })
            {
                // Extreme and negative seeds over twenty duels drive the core seed arithmetic
                // through wraparound.
                for (var duel = 0; duel < 20; duel++)
                {
                    var core = ArenaReport.CoreSeedFor(new ArenaConfig { seed = seed }, duel);
                    Assert.True(core > 0 && core % 2 == 1, $"seed {seed} duel {duel} gave {core}");
                }
            }
        }

        [Theory]
        [InlineData("win", "lose", "A")]
        [InlineData("lose", "win", "B")]
        [InlineData("draw", "draw", "draw")]
        [InlineData("win", null, "A")]
        [InlineData(null, "win", "B")]
        public void Resolve_AgreeingOrSingleVerdictsDecide(string a, string b, string winner)
        {
            // Seat A reports turn 4 and seat B turn 9, while Resolve is handed 6 as its own count.
            var record = new DuelRecord { verdictA = V(a, 4), verdictB = V(b, 9) };

            // Resolve takes the largest of the two verdict turns and the passed count: 9 when B
            // reported, otherwise max(4, 6) = 6.
            ArenaReport.Resolve(record, Named(), 6);

            // Each seat's verdict is from its own side: A's "win" with B's "lose" names A, and a
            // lone "win" from B names B.
            Assert.Equal(winner, record.winner);
            Assert.Equal(winner == "A" ? "Yugi A" : winner == "B" ? "Kaiba B" : null, record.winnerName);
            Assert.Null(record.error);
            // The longest count of the three is the duel's length.
            Assert.Equal(b == null ? 6 : 9, record.turns);
        }

        [Theory]
        [InlineData("win", "win")]
        public void Resolve_DisagreeingVerdictsAreAnError(string a, string b)
        {
            // Both seats claim the win, which cannot both hold.
            var record = new DuelRecord { verdictA = V(a, 3), verdictB = V(b, 2) };

            ArenaReport.Resolve(record, Named(), 1);

            Assert.Equal("error", record.winner);
            Assert.Null(record.winnerName);
            Assert.Equal("verdicts disagree: A=" + a + " B=" + b, record.error);
            // Even on an error the turn count is the largest of 3, 2 and 1.
            Assert.Equal(3, record.turns);
        }

        [Fact]
        public void Resolve_NoVerdictIsAnErrorWithTheNote()
        {
            var record = new DuelRecord();
            // With no verdicts, the passed count of 12 is the only turn figure left.
            ArenaReport.Resolve(record, Named(), 12);
            Assert.Equal("error", record.winner);
            Assert.Equal(12, record.turns);
            Assert.Equal("no bot verdict (duel ended without MSG_WIN reaching a bot)", record.error);

            var noted = new DuelRecord();
            // A note goes inside the parentheses after a semicolon, added to the default text
            // rather than replacing it.
            ArenaReport.Resolve(noted, Named(), 0, "seat A crashed");
            Assert.Equal("no bot verdict (duel ended without MSG_WIN reaching a bot; seat A crashed)", noted.error);
        }

        [Fact]
        public void Verdict_FromTheEngineResultCode()
        {
            // Engine result code 0 maps to win and 1 to lose; 2, or any other value such as -1,
            // maps to draw.
            Assert.Equal("win", ArenaReport.Verdict("a", 0, 3).result);
            Assert.Equal("lose", ArenaReport.Verdict("a", 1, 3).result);
            Assert.Equal("draw", ArenaReport.Verdict("a", 2, 3).result);
            Assert.Equal("draw", ArenaReport.Verdict("a", -1, 3).result);
        }

        [Fact]
        public void Tally_CountsEachOutcomeAndAveragesScoredDuelsOnly()
        {
            var result = new ArenaResult();

            // An error counts toward completed and the duel list but not toward the average, which
            // stays 0 while no duel is scored.
            ArenaReport.Tally(result, new DuelRecord { winner = "error", turns = 50 });
            Assert.Equal(0f, result.averageTurns);
            Assert.Equal(1, result.completed);

            ArenaReport.Tally(result, new DuelRecord { winner = "A", turns = 4 });
            ArenaReport.Tally(result, new DuelRecord { winner = "B", turns = 7 });
            ArenaReport.Tally(result, new DuelRecord { winner = "A", turns = 6 });
            ArenaReport.Tally(result, new DuelRecord { winner = "draw", turns = 8 });
            ArenaReport.Tally(result, new DuelRecord { winner = "error", turns = 99 });

            // Played counts wins and draws only, 2 + 1 + 1 = 4, while completed also includes the
            // 2 errors.
            Assert.Equal(2, result.winsA);
            Assert.Equal(1, result.winsB);
            Assert.Equal(1, result.draws);
            Assert.Equal(2, result.errors);
            Assert.Equal(4, result.Played);
            Assert.Equal(6, result.completed);
            Assert.Equal(6, result.duels.Count);
            // The average covers the four scored duels only: (4 + 7 + 6 + 8) / 4 = 6.25, leaving
            // out the 50- and 99-turn errors.
            Assert.Equal(6.25f, result.averageTurns);
        }

        [Fact]
        public void Summary_OneLineWithCountsAverageAndTime()
        {
            var saved = CultureInfo.CurrentCulture;
            // Summary formats with the current culture, so it is pinned to invariant to get a
            // point in 7.5 and restored in finally so that other tests see their own culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var r = new ArenaResult { nameA = "Yugi A", nameB = "Kaiba B", winsA = 3, winsB = 1, draws = 1, averageTurns = 7.5f, totalSeconds = 125.7f };
                // 125.7 seconds is truncated to 125 and shown as 2m05s with zero-padded seconds; a
                // single draw uses the singular.
                Assert.Equal("Yugi A 3 - 1 Kaiba B (1 draw, 0 errors, avg 7.5 turns, 2m05s)", ArenaReport.Summary(r));

                // No draws are left out, errors always shown; names default to the seat letters.
                var plural = new ArenaResult { winsA = 0, winsB = 2, errors = 1, averageTurns = 10f, totalSeconds = 3600f };
                // 3600 seconds shows as 60m00s because minutes never roll over into hours; a
                // single error is singular.
                Assert.Equal("A 0 - 2 B (1 error, avg 10.0 turns, 60m00s)", ArenaReport.Summary(plural));
                plural.draws = 2;
                plural.errors = 2;
                Assert.Equal("A 0 - 2 B (2 draws, 2 errors, avg 10.0 turns, 60m00s)", ArenaReport.Summary(plural));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void Summary_CancelledOutranksAFailureStatus()
        {
            // Returns everything after the first ')', which is where Summary puts the bracketed
            // status.
            string Tail(bool cancelled, string status)
            {
                var line = ArenaReport.Summary(new ArenaResult { cancelled = cancelled, status = status });
                return line.Substring(line.IndexOf(')') + 1);
            }

            // A failure status such as a bad deck or a failed run is echoed in brackets; a
            // progress status or null adds nothing.
            Assert.Equal(" [bad deck: Blue/Eyes]", Tail(false, "bad deck: Blue/Eyes"));
            Assert.Equal(" [failed: timeout]", Tail(false, "failed: timeout"));
            Assert.Equal("", Tail(false, "duel 3 of 10"));
            Assert.Equal("", Tail(false, null));
            // Cancellation replaces a failure status instead of adding to it.
            Assert.Equal(" [cancelled]", Tail(true, "failed: timeout"));
        }

        [Fact]
        public void ReportFileName_DatedWithBothDecksAsSafeTokens()
        {
            var now = new DateTime(2024, 3, 9, 7, 5, 3);
            var result = new ArenaResult { config = new ArenaConfig { deckA = "Starter/Yugi Deck.ydk", deckB = null } };

            // The timestamp is yyyyMMdd-HHmmss, each deck path becomes a file token, and a missing
            // deck becomes "none".
            Assert.Equal("Data/BotArena/20240309-070503-Starter_Yugi_Deck.ydk-vs-none.json", ArenaReport.ReportFileName(result, now));
            Assert.Equal("Data/BotArena/20240309-070503-none-vs-none.json", ArenaReport.ReportFileName(new ArenaResult(), now));

            // Slashes and spaces become underscores, with those at the ends trimmed; if nothing is
            // left the token falls back to "deck".
            Assert.Equal("a_b", ArenaReport.FileToken("/a b/"));
            Assert.Equal("deck", ArenaReport.FileToken("///"));
            // Tokens are capped at 40 characters, while non-ASCII letters, '-' and '.' are kept as
            // they are.
            Assert.Equal(new string('x', 40), ArenaReport.FileToken(new string('x', 41)));
            Assert.Equal("Ü-1.ydk", ArenaReport.FileToken("Ü-1.ydk"));
        }

        [Fact]
        public void SeatCommand_ForcesTheExecutorOnlyWhenOneIsGiven()
        {
            // A bot that defers its deck and needs a deck file, so SeatCommand adds DeckFile and
            // Group whenever a deck path is given.
            var bot = new BotDef { displayName = "Kaiba", windBotCommand = "Name=\"Kaiba\" Deck=Blue DeferDeck=true", needsDeckFile = true };

            // The seat name is the display name followed by the seat letter, with 0 giving A and 1
            // giving B.
            Assert.Equal("Kaiba A", ArenaReport.SeatName(bot, 0));
            Assert.Equal("Kaiba B", ArenaReport.SeatName(bot, 1));
            // Only the first Deck= is rewritten, never DeferDeck= or DeckFile=.
            Assert.Equal("Name=\"Kaiba B\" Deck=Dragon DeferDeck=true DeckFile=\"Blue/Eyes\" Group=\"Blue\"",
                ArenaReport.SeatCommand(bot, "Blue/Eyes", " Dragon ", "Kaiba B"));
            // AUTO leaves the command's own executor in place.
            Assert.Equal("Name=\"Kaiba B\" Deck=Blue DeferDeck=true DeckFile=\"Blue/Eyes\" Group=\"Blue\"",
                ArenaReport.SeatCommand(bot, "Blue/Eyes", "AUTO", "Kaiba B"));
            // A blank executor also changes nothing, and without a deck path neither DeckFile nor
            // Group is added.
            Assert.Equal("Name=\"Kaiba B\" Deck=Blue DeferDeck=true", ArenaReport.SeatCommand(bot, null, " ", "Kaiba B"));

            var noDeck = new BotDef { windBotCommand = "Name=X DeferDeck=true" };
            // When the command has no Deck= token the forced executor is appended at the end, and
            // a null seat name leaves Name=X alone.
            Assert.Equal("Name=X DeferDeck=true Deck=Dragon", ArenaReport.SeatCommand(noDeck, null, "Dragon", null));
            var quoted = new BotDef { windBotCommand = "Deck=\"Old Name\" Seat=1" };
            // A quoted Deck value is replaced whole, quotes included, and the new executor is
            // written bare.
            Assert.Equal("Deck=New Seat=1", ArenaReport.SeatCommand(quoted, null, "New", null));
        }
    }
}
