using System.Runtime.CompilerServices;
using Xunit;
using ZalriLin.Tools.BotArena;

// The bot environment (BotHost, the card table, the character registry, the duel state bus, the
// engine's readers) is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriLin.Tests
{
    /// <summary>The stand-in game root, stubs/game, loaded the way a BotArena worker loads it.</summary>
    internal static class GameRoot
    {
        public static string Repo { get; } = FindRepo();

        public static string Path => System.IO.Path.Combine(Repo, "stubs", "game");

        /// <summary>
        /// Working directory at the root, ArenaHost installed, bot.conf, characters and cards loaded,
        /// the engine's card and script readers installed (Setup and LocalHost, as Worker.Run does).
        /// </summary>
        public static void Load()
        {
            Environment.CurrentDirectory = Path;
            var options = new Options { root = Path };
            Setup.LoadGameData(options);
            Setup.InitWindBot(options);
            LocalHost.Install(Path);
        }

        private static string FindRepo([CallerFilePath] string self = "")
        {
            string dir = System.IO.Path.GetDirectoryName(self);
            while (!File.Exists(System.IO.Path.Combine(dir, "ZalriLin.sln"))) dir = System.IO.Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
