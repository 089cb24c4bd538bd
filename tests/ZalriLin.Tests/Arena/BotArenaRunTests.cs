using Xunit;
using ZalriLin.Tools.BotArena;

namespace ZalriLin.Tests.Arena
{
    /// <summary>BotArena as a process, on a copy of the stand-in game root: the report, the exit codes, the usage.</summary>
    public sealed class BotArenaRunTests
    {
        [Fact]
        public void TwoDuelsOnTwoWorkers_ReportedScoredWithExitZero()
        {
            using var arena = new ArenaRoot();
            var run = arena.Run("--n", "2", "--parallel", "2");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal("done", (string)run.Report["status"]);
            // Duel indexes start at 1 and are reported in order.
            Assert.Equal(new[] { 1, 2 }, run.Duels.Select(d => (int)d["index"]));
            Assert.All(run.Duels, d => Assert.Contains((string)d["winner"], new[] { "A", "B", "draw" }));
            Assert.All(run.Duels, d => Assert.True((int)d["turns"] > 0));
            // Every duel is counted exactly once as a win for A, a win for B or a draw.
            Assert.Equal(2, (int)run.Report["winsA"] + (int)run.Report["winsB"] + (int)run.Report["draws"]);

            // The canonical copy holds the same report.
            string canonical = Assert.Single(Directory.GetFiles(arena["Data/BotArena"], "*-Starter_Vanguard-vs-Starter_Tidecaller.json"));
            Assert.Equal(File.ReadAllText(arena["r.json"]), File.ReadAllText(canonical));
            Assert.Contains("-> Data/BotArena/" + Path.GetFileName(canonical), run.Stdout);

            // One log per worker, in this run's folder, and every duel played in one of them.
            Assert.Equal(new[] { "worker-0.log", "worker-1.log" }, run.WorkerLogs.Select(Path.GetFileName).Order());
            // Each run gets its own folder: "run-", eight digits, six digits, then a number.
            Assert.Matches(@"[/\\]logs[/\\]run-\d{8}-\d{6}-\d+$", Path.GetDirectoryName(run.WorkerLogs[0]));
            Assert.Contains("[w0] ready: host=local", run.WorkerLog);
            Assert.Contains("[w1] ready: host=local", run.WorkerLog);
            Assert.Matches(@"\] duel 1: (A|B|draw) turns=", run.WorkerLog);
            Assert.Matches(@"\] duel 2: (A|B|draw) turns=", run.WorkerLog);
        }

        [Fact]
        public void MissingDeck_ExitOneWithTheReason()
        {
            using var arena = new ArenaRoot();
            var run = arena.Run("--deckA", "Starter/Nowhere");

            Assert.Equal(1, run.Exit);
            // The status names both folders that were searched.
            Assert.Equal("bad deck A: not found under Deck/ or Data/Windbot/Decks/: Starter/Nowhere", (string)run.Report["status"]);
            Assert.Empty(run.Duels);
            // Decks are checked before any worker starts.
            Assert.Empty(run.WorkerLogs);
        }

        [Fact]
        public void Usage_OnHelpWithExitZero_AfterAnErrorWithExitTwo()
        {
            using var arena = new ArenaRoot();

            var help = arena.Exec("--help");
            Assert.Equal(0, help.exit);
            Assert.Contains(Options.Usage, help.stdout);

            // Every other argument is valid, so the exit code of 2 comes from --frob alone.
            var unknown = arena.Exec("--root", arena.Root, "--deckA", "Starter/Vanguard", "--deckB", "Starter/Tidecaller", "--frob");
            Assert.Equal(2, unknown.exit);
            Assert.StartsWith("error: unknown argument '--frob'", unknown.stderr);
            Assert.Contains(Options.Usage, unknown.stderr);

            var noDeckB = arena.Exec("--root", arena.Root, "--deckA", "Starter/Vanguard");
            Assert.Equal(2, noDeckB.exit);
            Assert.StartsWith("error: --deckB is required", noDeckB.stderr);
            Assert.Contains(Options.Usage, noDeckB.stderr);
            // A usage error stops before anything is written under the root.
            Assert.False(Directory.Exists(arena["Data/BotArena"]));
        }
    }
}
