using System.Globalization;
using Xunit;
using ZalriLin.Bot;
using ZalriLin.Tools.BotArena;

namespace ZalriLin.Tests.Arena
{
    /// <summary>The command line: what Options.Parse accepts, refuses and fills in; the knob lists workers get.</summary>
    public sealed class OptionsTests
    {
        /// <summary>
        /// GetTempPath ends with a separator, and the parsed root has none; the trim lets them
        /// compare equal.
        /// </summary>
        private static readonly string Root = Path.TrimEndingDirectorySeparator(Path.GetTempPath());

        /// <summary>
        /// Supplies the required root and decks, so each test passes only the flags it is testing.
        /// </summary>
        private static Options Parse(params string[] extra)
            => Options.Parse(new[] { "--root", Root, "--deckA", "Starter/Vanguard", "--deckB", "Starter/Tidecaller" }.Concat(extra).ToArray());

        private static string Refused(params string[] args) => Assert.Throws<ArgumentException>(() => Options.Parse(args)).Message;

        [Fact]
        public void Parse_ReadsEveryFlagWithDefaultsForTheRest()
        {
            // " LOCAL " is trimmed and lowercased, " random " is only trimmed, "Full" matches
            // case-insensitively, and a negative seed is allowed.
            var o = Parse("--execA", "Lucky", "--n", "3", "--n", "4", "--seed", "-9", "--verbose", "--host", " LOCAL ",
                "--insightB", "Full", "--decisionsA", " random ", "--locale", "fr-FR");

            Assert.Equal(("Starter/Vanguard", "Starter/Tidecaller", "Lucky", null), (o.deckA, o.deckB, o.execA, o.execB));
            // A repeated flag keeps its last value.
            Assert.Equal((4, -9, true, "local", "random", "fr-FR"), (o.n, o.seed, o.verbose, o.hostMode, o.decisionsA, o.locale));
            Assert.Equal((InsightLevel?)null, o.insightA);
            Assert.Equal(InsightLevel.Full, o.insightB);
            // Defaults: one worker, 300 seconds, base port 7920.
            Assert.Equal((1, 300, 7920, false, false), (o.parallel, o.timeoutSeconds, o.portBase, o.help, o.worker));
            Assert.Null(o.knobsA);
        }

        [Fact]
        public void Parse_HelpNeedsNothingElse_ButUnknownFlagsAndMissingValuesAreRefused()
        {
            Assert.True(Options.Parse(new[] { "--help" }).help);
            // Help skips every other check, including whether the root exists.
            Assert.True(Options.Parse(new[] { "/?", "--root", "/no/such/dir" }).help);

            // An unknown flag is refused even next to --help.
            Assert.Equal("unknown argument '--deckC'", Refused("--help", "--deckC", "x"));
            Assert.Equal("--out needs a value", Refused("--deckA", "a", "--out"));
            // --n takes only integers.
            Assert.Equal("--n expects an integer, got '1.5'", Refused("--n", "1.5"));
        }

        [Fact]
        public void Parse_RequiresBothDecks()
        {
            Assert.Equal("--deckA is required", Refused("--root", Root, "--deckB", "b"));
            // An empty deck name counts as missing.
            Assert.Equal("--deckB is required", Refused("--root", Root, "--deckA", "a", "--deckB", ""));
        }

        [Theory]
        [InlineData("--n", "-1", "0", "--n must be >= 0")]
        [InlineData("--parallel", "0", "1", "--parallel must be >= 1")]
        [InlineData("--timeout", "9", "10", "--timeout must be >= 10")]
        [InlineData("--port", "1023", "1024", "--port must be in 1024..60000")]
        public void Parse_RefusesANumberOutOfRange_AndTakesTheBound(string flag, string outside, string bound, string why)
        {
            Assert.Equal(why, Assert.Throws<ArgumentException>(() => Parse(flag, outside)).Message);
            // Each bound is inclusive.
            Parse(flag, bound);
        }

        [Fact]
        public void Parse_HostIsLocalOrServer_ServerOnlyOnWindows()
        {
            Assert.Equal("local", Parse().hostMode);
            // The message shows the value after lowercasing ('tcp' from "TCP").
            Assert.Equal("--host expects local|server, got 'tcp'", Assert.Throws<ArgumentException>(() => Parse("--host", "TCP")).Message);
            if (OperatingSystem.IsWindows())
                Assert.Equal("server", Parse("--host", "server").hostMode);
            else
                Assert.Equal("--host server runs on Windows only; use --host local",
                    Assert.Throws<ArgumentException>(() => Parse("--host", "Server")).Message);
        }

        [Fact]
        public void Parse_InsightLevels()
        {
            // A numeric level ("1") is accepted without error.
            Assert.Equal((InsightLevel.None, InsightLevel.Hand), (Parse("--insightA", "none", "--insightB", "1").insightA, Parse("--insightB", " hand ").insightB));
            Assert.Equal("--insightB expects none|hand|full, got 'all'", Assert.Throws<ArgumentException>(() => Parse("--insightB", "all")).Message);
        }

        [Fact]
        public void Parse_KnobListsPerSeat()
        {
            // Pairs split on ',' or ';' with spaces trimmed, and a later duplicate wins
            // (lookahead=2). A blank list gives null.
            var o = Parse("--knobsA", "lookahead=8; lookaheadTurns = 6,lookahead=2", "--knobsB", " ");

            Assert.Equal(new Dictionary<string, float> { ["lookahead"] = 2f, ["lookaheadTurns"] = 6f }, o.knobsA);
            Assert.Null(o.knobsB);
            Assert.True(o.LookaheadOn(o.knobsA));
            // lookahead=0 counts as off.
            Assert.False(o.LookaheadOn(Options.ParseKnobs("--knobsB", "lookahead=0")));
        }

        [Fact]
        public void ParseKnobs_RefusesWhatIsNotANamedNumber()
        {
            // A list of separators only gives null, not an empty dictionary.
            Assert.Null(Options.ParseKnobs("--knobsA", ",;,"));
            Assert.Equal("--knobsA expects name=value pairs, got 'lookahead'", Assert.Throws<ArgumentException>(() => Options.ParseKnobs("--knobsA", "a=1,lookahead")).Message);
            Assert.Equal("--knobsB expects name=value pairs, got '=3'", Assert.Throws<ArgumentException>(() => Options.ParseKnobs("--knobsB", "=3")).Message);
            Assert.Equal("--knobsA: 'x=fast' is not a number", Assert.Throws<ArgumentException>(() => Options.ParseKnobs("--knobsA", "x=fast")).Message);
            // Names are case-sensitive: two knobs, not one overwritten.
            Assert.Equal(2, Options.ParseKnobs("--knobsA", "Seed=1,seed=2").Count);
        }

        [Fact]
        public void Knobs_TravelToTheWorkerUnchangedWhateverTheCulture()
        {
            var saved = CultureInfo.CurrentCulture;
            // de-DE writes 0,25, so this checks that parsing and formatting ignore the current
            // culture; "1e1" reads as 10 and formats as "10".
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                var knobs = Options.ParseKnobs("--knobsA", "aggression=0.25,lookahead=1e1");
                Assert.Equal(0.25f, knobs["aggression"]);
                string text = Options.FormatKnobs(knobs);
                Assert.Equal("aggression=0.25,lookahead=10", text);
                Assert.Equal(knobs, Options.ParseKnobs("--knobsA", text));
            }
            finally
            {
                // Restored in finally so later tests do not run under de-DE.
                CultureInfo.CurrentCulture = saved;
            }
            // Null and empty both format to the empty string, which a worker reads as no knobs.
            Assert.Equal(string.Empty, Options.FormatKnobs(null));
            Assert.Equal(string.Empty, Options.FormatKnobs(new Dictionary<string, float>()));
        }

        [Fact]
        public void Parse_WorkerModeNeedsCommandsNotDecks()
        {
            // Worker mode skips the range checks (port 80, n -5) and needs no decks.
            var o = Options.Parse(new[] { "--worker", "3", "--root", Root, "--port", "80", "--n", "-5", "--commandA", "Name=a", "--commandB", "Name=b", "--journal", "j" });

            Assert.Equal((true, 3, 80, "Name=a", "Name=b"), (o.worker, o.workerIndex, o.port, o.commandA, o.commandB));
            Assert.Null(o.deckA);
            Assert.Equal(Path.GetFullPath("j"), o.journalDir);
            // Both commands are needed; one alone is refused.
            Assert.Equal("worker needs --commandA/--commandB", Refused("--worker", "0", "--root", Root, "--commandA", "Name=a"));
        }

        [Fact]
        public void Parse_MakesPathsAbsolute_AndTheRootMustExist()
        {
            // Relative paths are made absolute against the current directory at parse time.
            var o = Parse("--out", "out/r.json", "--journal", "j", "--replays", "../rp");

            Assert.Equal(Root, o.root);
            Assert.Equal(Path.GetFullPath("out/r.json"), o.outPath);
            Assert.Equal(Path.GetFullPath("j"), o.journalDir);
            Assert.Equal(Path.GetFullPath("../rp"), o.replaysDir);
            Assert.Equal(Path.GetFullPath("."), Options.Parse(new[] { "--root", ".", "--deckA", "a", "--deckB", "b" }).root);

            // A fresh Guid makes sure the directory does not exist.
            string missing = Path.Combine(Root, "botarena-no-such-" + Guid.NewGuid().ToString("N"));
            Assert.Equal("--root does not exist: " + missing, Refused("--root", missing, "--deckA", "a", "--deckB", "b"));
        }
    }
}
