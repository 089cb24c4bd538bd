/*
 * Sets up the global state a worker needs before it can play. LoadGameData installs ArenaHost,
 * sets its locale, loads the character registry and fills ArenaHost.Instance.Bots from the
 * locale's bot.conf. InitWindBot checks that the locale's cards.cdb exists, stores the expansion
 * .cdb paths on ArenaHost.Instance and initialises WindBot's card data. It writes to the instance
 * LoadGameData installed, so LoadGameData comes first. Every path is relative to the current
 * directory, which the parent sets to the game root when it spawns a worker. ResolveDeckFile
 * probes a fixed list of locations for a deck.
 */
using System.IO.Compression;
using ZalriLin.Bots;
using ZalriLin.Characters;

namespace ZalriLin.Tools.BotArena;

/// <summary>Worker start-up: game data, bot.conf and WindBot's card database, all relative to the game root.</summary>
internal static class Setup
{
    public static void LoadGameData(Options o)
    {
        ArenaHost.Install();
        ArenaHost.Instance.Locale = o.locale;
        CharacterRegistry.LoadFromDisk(null);
        // The locale picks the bot.conf folder: en-US reads Data/locales/en-US/bot.conf.
        ReadBots(Path.Combine("Data", "locales", o.locale, "bot.conf"));
    }

    /// <summary>bot.conf: each entry is a "!name" line followed by its command, description and space-separated flags.</summary>
    private static void ReadBots(string confPath)
    {
        var bots = ArenaHost.Instance.Bots;
        // Clearing first keeps a second call from duplicating entries.
        bots.Clear();
        // With no file the list stays empty, and only a log line notes the fallback.
        if (!File.Exists(confPath))
        {
            Program.Log($"no {confPath} — using the built-in Dovphin command");
            return;
        }

        using var reader = new StreamReader(confPath);
        while (!reader.EndOfStream)
        {
            var line = (reader.ReadLine() ?? string.Empty).Trim();
            // Lines that do not start with '!' are skipped, so blank lines and text between
            // entries are ignored.
            if (line.Length == 0 || line[0] != '!')
                continue;
            // The three lines after the name line are read without checks. If the file ends early,
            // the missing fields become "".
            var entry = new BotConfEntry
            {
                name = line.TrimStart('!'),
                command = (reader.ReadLine() ?? string.Empty).Trim(),
                desc = (reader.ReadLine() ?? string.Empty).Trim(),
            };
            // Splitting on single spaces keeps empty parts: "a  b" gives ["a", "", "b"], and a
            // blank line gives [""].
            entry.flags = (reader.ReadLine() ?? string.Empty).Trim().Split(' ');
            bots.Add(entry);
        }
    }

    public static void InitWindBot(Options o)
    {
        // Only checked for existence here. A missing file throws, and the message shows the
        // absolute path to help track down a wrong root or locale.
        var cdb = Path.Combine("Data", "locales", o.locale, "cards.cdb");
        if (!File.Exists(cdb))
            throw new FileNotFoundException($"card database not found: {Path.GetFullPath(cdb)} (wrong --root or --locale?)");
        // The archive databases are stored before InitDatas runs.
        ArenaHost.Instance.ZipCdbPaths = ExtractZipCdbs("Expansions/");
        WindBot.Program.InitDatas("cards.cdb");
    }

    /// <summary>Copies every non-empty .cdb inside the expansion archives (.ypk/.zip) to a temp cache and returns their paths.</summary>
    private static List<string> ExtractZipCdbs(string expansions)
    {
        var paths = new List<string>();
        if (!Directory.Exists(expansions))
            return paths;

        // A fixed temp location shared by every worker process and every run, so extracted files
        // are reused.
        var cacheDir = Path.Combine(Path.GetTempPath(), "YGOLBotArena", "cdb");
        var archives = new List<string>();
        archives.AddRange(Directory.GetFiles(expansions, "*.ypk"));
        archives.AddRange(Directory.GetFiles(expansions, "*.zip"));
        // Sorting case-insensitively makes the returned path order the same on every run.
        archives.Sort(StringComparer.OrdinalIgnoreCase);

        foreach (var archive in archives)
        {
            FileInfo info;
            try
            {
                // The FileInfo constructor can throw on a malformed path. That archive is skipped
                // silently.
                info = new FileInfo(archive);
            }
            catch
            {
                continue;
            }

            // name, size and write time: a changed archive extracts into a fresh directory
            var stamp = $"{Path.GetFileNameWithoutExtension(archive)}-{info.Length}-{info.LastWriteTimeUtc.Ticks}";
            // A stamp like "pack-1234-<ticks>" changes whenever the archive's size or write time
            // changes, so stale cached copies are never reused.
            var dir = Path.Combine(cacheDir, Sanitize(stamp));
            try
            {
                using var zip = ZipFile.OpenRead(archive);
                foreach (var entry in zip.Entries)
                {
                    // Only non-empty .cdb entries are copied.
                    if (!entry.FullName.EndsWith(".cdb", StringComparison.OrdinalIgnoreCase) || entry.Length == 0)
                        continue;
                    // Entry folders are flattened into the file name: "data/cards.cdb" becomes
                    // "data_cards.cdb".
                    var target = Path.Combine(dir, Sanitize(entry.FullName.Replace('/', '_')));
                    if (!File.Exists(target))
                    {
                        Directory.CreateDirectory(dir);
                        // Each process extracts to a temp name tagged with its process id, so
                        // workers starting together never write the same file.
                        var tmp = $"{target}.{Environment.ProcessId}.tmp";
                        entry.ExtractToFile(tmp, true);
                        try
                        {
                            // The move throws IOException when the target now exists, which means
                            // another process won the race. That copy is kept and this process
                            // deletes its own.
                            File.Move(tmp, target);
                        }
                        catch (IOException)
                        {
                            File.Delete(tmp);          // another worker got there first
                        }
                    }
                    // Added whether freshly extracted or already cached.
                    paths.Add(target);
                }
            }
            catch (Exception e)
            {
                // A bad archive is logged and skipped. Paths added from it before the error stay
                // in the list.
                Program.Log($"skipping {archive}: {e.Message}");
            }
        }

        return paths;
    }

    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = s.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        return new string(chars);
    }

    /// <summary>First existing deck file for a WindBot deck name, or null.</summary>
    public static string ResolveDeckFile(string name)
    {
        // Candidates are probed in order and the first existing file wins. The bare name is tried
        // too, so a full .ydk path given as the name also resolves.
        var file = name + ".ydk";
        foreach (var candidate in new[]
                 {
                     Path.Combine("Decks", file),
                     name,
                     Path.Combine("../", name),
                     Path.Combine("../deck/", name),
                     Path.Combine("../", file),
                     Path.Combine("../deck/", file),
                     Path.Combine("Data/Windbot/Decks", file),
                     Path.Combine("Deck/", file),
                 })
        {
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }
}
