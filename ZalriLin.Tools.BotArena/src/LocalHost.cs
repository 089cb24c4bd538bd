/*
 * Supplies the in-process duel host with card data and Lua script bytes. Install locates the
 * engine library, opens and indexes the script archives, then registers ReadCard and ReadScript
 * with LocalDuelHost. The root, the open archives and their indexes stay in static fields that
 * ReadScript uses for every later lookup. Scripts are searched in a fixed priority order, and each
 * lookup is cached by its normalized name, whether it finds a script or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ZalriLin.Bot;
using ZalriLin.Bots;
using YGOSharp.OCGWrapper;

namespace ZalriLin.Tools.BotArena
{
    // The card reader and script reader the in-process duel host needs: cards come from YGOSharp.OCGWrapper.NamedCard,
    // scripts from loose files under Expansions/, the script archives, or the game root.
    
    internal static class LocalHost
    {
        private static bool installed;
        private static string root;

        public static void Install(string gameRoot)
        {
            // installed is set only after every step succeeds, so if Locate throws because the
            // engine is missing, a later call starts again from the beginning.
            if (installed)
                return;

            root = gameRoot;
            string nativePath = EngineLibrary.Locate(gameRoot);
            IndexScriptArchives(gameRoot);
            LocalDuelHost.InstallReaders(ReadCard, ReadScript);
            installed = true;
            Worker.Log("local host: engine=" + nativePath + ", script archives=" + archives.Count);
        }

        private static LocalCardData? ReadCard(int code)
        {
            // A code with no card data returns null to the host instead of a partly filled record.
            NamedCard card = NamedCard.Get(code);
            if (card == null)
                return null;

            Card.CardData data = card.Data;
            var c = new LocalCardData
            {
                Code = data.Code,
                Alias = data.Alias,
                Type = data.Type,
                Level = data.Level,
                Attribute = data.Attribute,
                Race = data.Race,
                Attack = data.Attack,
                Defense = data.Defense,
                LScale = data.LScale,
                RScale = data.RScale,
                LinkMarker = data.LinkMarker
            };
            c.SetSetcode(data.Setcode);
            return c;
        }

        private static readonly Dictionary<string, byte[]> scriptCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ZipArchive> archives = new List<ZipArchive>();
        private static readonly List<Dictionary<string, ZipArchiveEntry>> archiveIndex = new List<Dictionary<string, ZipArchiveEntry>>();

        private static void IndexScriptArchives(string gameRoot)
        {
            var paths = new List<string>();
            string expansions = Path.Combine(gameRoot, "Expansions");
            if (Directory.Exists(expansions))
            {
                // The .ypk and .zip lists are merged and sorted by full path, ignoring case, so
                // their order does not depend on extension or enumeration order. Data/script.zip
                // is appended after the sort and so comes last.
                paths.AddRange(Directory.GetFiles(expansions, "*.ypk"));
                paths.AddRange(Directory.GetFiles(expansions, "*.zip"));
                paths.Sort(StringComparer.OrdinalIgnoreCase);
            }

            string main = Path.Combine(gameRoot, "Data", "script.zip");
            if (File.Exists(main))
                paths.Add(main);

            // Index order is lookup priority in ReadScript: an expansion archive earlier in this
            // list hides a script of the same name in later archives and in the main script.zip.
            foreach (string zipPath in paths)
            {
                ZipArchive zip = null;
                try
                {
                    zip = ZipFile.OpenRead(zipPath);
                    var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // Zero-length entries are dropped; this removes directory entries and also
                        // any empty file.
                        if (e.Length == 0)
                            continue; // folder entries
                        // Keys use forward slashes and the script/ prefix so they match the names
                        // ReadScript builds. A name repeated inside one archive keeps the last
                        // entry.
                        string fullName = e.FullName.Replace('\\', '/');
                        if (fullName.StartsWith("script/", StringComparison.OrdinalIgnoreCase))
                            entries[fullName] = e;
                    }

                    // Archives with no script entry are closed at once. Kept archives stay open
                    // for the whole run because their entries are read only when asked for.
                    if (entries.Count == 0)
                    {
                        zip.Dispose();
                        continue;
                    }

                    archives.Add(zip);
                    archiveIndex.Add(entries);
                }
                catch (Exception ex)
                {
                    // An archive that fails to open or list is closed if it was opened, logged and
                    // skipped, so indexing continues with the rest.
                    zip?.Dispose();
                    Worker.Log("local host: skipping " + zipPath + " (" + ex.Message + ")");
                }
            }
        }

        private static byte[] ReadScript(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // Example: ".\script\c100.lua" becomes "script/c100.lua". TrimStart removes every
            // leading dot and slash, so "../script/x.lua" also maps to "script/x.lua".
            string relative = name.Replace('\\', '/').TrimStart('.', '/');
            // The cache ignores case like the archive indexes. A cached null means the script was
            // looked up before and not found, and it is returned without touching the disk.
            if (scriptCache.TryGetValue(relative, out byte[] cached))
                return cached;

            byte[] bytes = null;

            // Plain folder files win over archives.
            string loose = Path.Combine(root, "Expansions", relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(loose))
                bytes = TryRead(loose);

            // The loop stops at the first archive that yields bytes. An entry that fails to read
            // leaves bytes null, so the search moves on to the next archive.
            for (int i = 0; i < archiveIndex.Count && bytes == null; i++)
            {
                if (archiveIndex[i].TryGetValue(relative, out ZipArchiveEntry entry))
                {
                    try
                    {
                        using (Stream stream = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Last resort: the file under the game root.
            if (bytes == null)
            {
                string pinned = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(pinned))
                    bytes = TryRead(pinned);
            }

            // Because misses are cached, a script file added after its first lookup stays
            // invisible for the rest of the process.
            scriptCache[relative] = bytes; // cache misses too
            return bytes;
        }

        private static byte[] TryRead(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
