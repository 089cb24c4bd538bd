using ZalriLin.Bots;
using ZalriLin.Characters;
using Xunit;

namespace ZalriLin.Tests.Bots
{
    /// <summary>The character registry, BotHost.BotConf and BotHost.Log are process-wide: tests that touch them run here, alone.</summary>
    [CollectionDefinition("registry", DisableParallelization = true)]
    public sealed class RegistryCollection
    {
    }

    /// <summary>
    /// A temporary characters root (one folder per character, _groups/ for group knobs) and a bots.conf
    /// stand-in. Dispose deletes the folder and puts the registry, the conf and the log back.
    /// </summary>
    internal sealed class CharacterFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zalrilin-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Logged = new List<string>();
        private readonly IBotConf savedConf = BotHost.BotConf;
        private readonly IBotLog savedLog = BotHost.Log;

        public CharacterFolder()
        {
            Directory.CreateDirectory(Root);
            BotHost.Log = new ListLog(Logged);
        }

        /// <summary>Writes &lt;root&gt;/&lt;folder&gt;/character.json and returns the folder.</summary>
        public string Character(string folder, string json)
        {
            var dir = Path.Combine(Root, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, CharacterRegistry.FileName), json);
            return dir;
        }

        /// <summary>Writes &lt;root&gt;/_groups/&lt;group&gt;.json.</summary>
        public void Group(string group, string json)
        {
            Directory.CreateDirectory(Path.Combine(Root, "_groups"));
            File.WriteAllText(Path.Combine(Root, "_groups", group + ".json"), json);
        }

        /// <summary>Entries as BotHost.BotConf serves them, in conf order.</summary>
        public void Conf(params BotConfEntry[] entries) => BotHost.BotConf = new ListConf(entries);

        public static BotConfEntry Entry(string command, params string[] flags)
            => new BotConfEntry { name = "entry", command = command, desc = "", flags = flags };

        public void Load() => CharacterRegistry.LoadFromDisk(Root);

        public void Dispose()
        {
            BotHost.BotConf = savedConf;
            BotHost.Log = savedLog;
            // Back to the default root, every map and cache empty.
            CharacterRegistry.LoadFromDisk(null);
            CharacterRegistry.Publish(new CharacterRegistry.ScanResult(new List<Character>(), new List<string>()));
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private sealed class ListConf : IBotConf
        {
            private readonly BotConfEntry[] entries;
            public ListConf(BotConfEntry[] entries) => this.entries = entries;
            public IReadOnlyList<BotConfEntry> Entries() => entries;
            public void Reload() { }
        }

        private sealed class ListLog : IBotLog
        {
            private readonly List<string> lines;
            public ListLog(List<string> lines) => this.lines = lines;
            public void Info(string message) { lock (lines) lines.Add("info " + message); }
            public void Warning(string message) { lock (lines) lines.Add("warn " + message); }
            public void Error(string message) { lock (lines) lines.Add("error " + message); }
        }
    }
}
