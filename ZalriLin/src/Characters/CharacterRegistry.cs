/*
 * Reads one character.json per subfolder of a root, fills in defaults, and publishes the results
 * into static lookups by id and by deck path. LoadFromDisk records the root, drops the group-knob
 * cache, then hands Scan's output to Publish, which rebuilds the list and both maps and logs every
 * problem found. HasArt and GroupKnobs check the disk lazily and cache each answer under a lock.
 * Publish clears the art cache and LoadFromDisk clears the group-knob cache, so both follow a
 * reload. All, ById and ForDeck read the collections without locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZalriLin.Bots;

namespace ZalriLin.Characters
{
    /// <summary>Loads Data/Characters/<id>/character.json into the process-wide character list.</summary>
    public static class CharacterRegistry
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public const string Root = "Data/Characters";
        public const string FileName = "character.json";
        /// <summary>The root the catalogue was last loaded from.</summary>
        public static string LoadedRoot { get; private set; } = Root;

        /// <summary>
        /// Set at the end of every Publish, even when the scan found nothing or reported problems.
        /// </summary>
        public static bool IsLoaded { get; private set; }
        /// <summary>Every available character in file order.</summary>
        public static IReadOnlyList<Character> All()
        {
            // The live list is returned, and Publish clears and refills it in place, so a caller
            // holding it sees the next load.
            return all;
        }

        public static Character ById(string id)
        {
            Character c;
            // The lookup ignores case. A null or empty id returns null without touching the map.
            return !string.IsNullOrEmpty(id) && byId.TryGetValue(id, out c) ? c : null;
        }

        /// <summary>Whether the character's portrait or avatar file exists on disk. Cached per
        /// id; addressable references count as fetchable without touching the disk.</summary>
        public static bool HasArt(string characterId)
        {
            Character character = ById(characterId);
            if (character == null) return false;
            lock (artCache)
            {
                bool cached;
                // The key is character.id, which ScanFolder sets to the folder name.
                if (artCache.TryGetValue(character.id, out cached)) return cached;

                // The avatar is checked only when the portrait is missing. A false result is
                // cached too, so art added later is not seen until the next Publish.
                bool value = ArtExists(character, character.portrait) || ArtExists(character, character.avatar);
                artCache[character.id] = value;
                return value;
            }
        }

        private static bool ArtExists(Character c, string reference)
        {
            if (string.IsNullOrEmpty(reference)) return false;
            // The prefix match is ordinal and case-sensitive.
            if (reference.StartsWith("addressable:", StringComparison.Ordinal)) return true;
            // References are relative to the character's folder; backslashes become forward
            // slashes before the check.
            return File.Exists(c.directory + "/" + reference.Replace('\\', '/'));
        }

        /// <summary>The character that owns a deck path, or null.</summary>
        public static Character ForDeck(string deckPath)
        {
            string key = Character.NormalizeDeckPath(deckPath);
            Character c;
            return key.Length > 0 && byDeck.TryGetValue(key, out c) ? c : null;
        }

        /// <summary>Group-level knob overrides from _groups/<group>.json under the loaded root,
        /// where the group is the first folder of the deck path. Empty when the deck path has
        /// no folder, there is no file or the file cannot be read.</summary>
        public static IReadOnlyDictionary<string, float> GroupKnobs(string deckPath)
        {
            string path = Character.NormalizeDeckPath(deckPath);
            int slash = path.IndexOf('/');
            // A slash at index 0 yields no group. For example, a normalised "dragons/red.ydk"
            // gives the group "dragons".
            string group = slash > 0 ? path.Substring(0, slash) : string.Empty;
            if (group.Length == 0) return Empty;

            lock (groupKnobs)
            {
                IReadOnlyDictionary<string, float> cached;
                // Empty results, including failed reads, are cached as well, so each group file is
                // read at most once per load.
                if (groupKnobs.TryGetValue(group, out cached)) return cached;

                IReadOnlyDictionary<string, float> result = Empty;
                try
                {
                    string file = Path.Combine(LoadedRoot, "_groups", group + ".json");
                    if (File.Exists(file))
                    {
                        GroupBase data = JsonConvert.DeserializeObject<GroupBase>(File.ReadAllText(file));
                        if (data?.knobs != null && data.knobs.Count > 0) result = data.knobs;
                    }
                }
                catch (Exception)
                {
                    result = Empty;
                }
                groupKnobs[group] = result;
                return result;
            }
        }

        private class GroupBase
        {
            public Dictionary<string, float> knobs;
        }

        public static void LoadFromDisk(string charactersRoot = null)
        {
            string rootToUse = string.IsNullOrEmpty(charactersRoot) ? Root : charactersRoot;
            LoadedRoot = rootToUse;
            // Cleared before publishing so that knobs are next read from the new root.
            lock (groupKnobs) groupKnobs.Clear();
            Publish(Scan(rootToUse));
        }

        public static void Publish(ScanResult scan)
        {
            List<Character> found = scan.found;
            List<string> problems = scan.problems;
            // The collections are cleared and refilled in place, without a lock.
            all.Clear();
            byId.Clear();
            byDeck.Clear();
            lock (artCache) artCache.Clear();
            foreach (Character c in found)
            {
                // The first character in scan order keeps an id. Any later one with the same id is
                // reported and left out of all three collections.
                if (byId.ContainsKey(c.id))
                {
                    problems.Add(c.directory + "/" + FileName + ": duplicate id '" + c.id + "', skipped");
                    continue;
                }
                all.Add(c);
                byId[c.id] = c;
                foreach (DeckRef d in c.decks)
                {
                    string path = d == null ? string.Empty : Character.NormalizeDeckPath(d.path);
                    if (path.Length == 0) continue;
                    Character holder;
                    // A character listing the same deck twice is accepted silently. A deck already
                    // claimed by another character stays with its first owner, and the clash is
                    // reported.
                    if (byDeck.TryGetValue(path, out holder) && !ReferenceEquals(holder, c))
                    {
                        problems.Add(c.directory + "/" + FileName + ": deck '" + d.path +
                                     "' already belongs to '" + holder.id + "'");
                        continue;
                    }
                    byDeck[path] = c;
                }
            }
            // Problems from the scan and from publishing are logged together, after the maps are
            // rebuilt.
            foreach (string p in problems) BotHost.Log.Error("[YGOL characters] " + p);
            IsLoaded = true;
        }

        // -----------------------------------------------------------------
        // scanning
        // -----------------------------------------------------------------
        public sealed class ScanResult
        {
            public readonly List<Character> found;
            public readonly List<string> problems;
            public ScanResult(List<Character> found, List<string> problems) { this.found = found; this.problems = problems; }
        }

        /// <summary>
        /// Never throws: a failure of the whole scan becomes a single problem with an empty
        /// character list.
        /// </summary>
        public static ScanResult Scan(string root)
        {
            try
            {
                (List<Character> found, List<string> problems) = ScanFolder(root);
                return new ScanResult(found, problems);
            }
            catch (Exception e)
            {
                return new ScanResult(new List<Character>(), new List<string> { root + ": " + e.Message });
            }
        }

        private static (List<Character>, List<string>) ScanFolder(string root)
        {
            var found = new List<Character>();
            var problems = new List<string>();
            // A missing root yields no characters and no problem.
            if (!Directory.Exists(root)) return (found, problems);

            string[] dirs = Directory.GetDirectories(root);
            // Sorting makes file order and duplicate priority independent of the order the file
            // system lists folders in.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (string dir in dirs)
            {
                string folderName = Path.GetFileName(dir);
                // This also skips _groups, which GroupKnobs reads separately.
                if (folderName.StartsWith("_")) continue;    // reserved, no character there
                string file = Path.Combine(dir, FileName).Replace('\\', '/');
                if (!File.Exists(file)) continue;
                try
                {
                    Character c = JsonConvert.DeserializeObject<Character>(File.ReadAllText(file));
                    // A file holding only "null" deserialises to null and is reported like a parse
                    // error.
                    if (c == null) throw new JsonException("file is empty");
                    // A mismatch is only reported; the folder name always becomes the id.
                    if (!string.IsNullOrEmpty(c.id) && !string.Equals(c.id, folderName, StringComparison.OrdinalIgnoreCase))
                    {
                        problems.Add(file + ": id '" + c.id + "' differs from folder '" + folderName + "'; using the folder name");
                    }
                    c.id = folderName;
                    if (string.IsNullOrEmpty(c.name)) c.name = folderName;
                    if (c.decks == null) c.decks = Array.Empty<DeckRef>();
                    // Null or blank deck entries are dropped here, so Publish and ForDeck never
                    // index them.
                    c.decks = Array.FindAll(c.decks, d => d != null && !string.IsNullOrWhiteSpace(d.path));
                    if (c.brain == null) c.brain = new BrainConfig();
                    // A character with no executor named gets "Lucky".
                    if (string.IsNullOrEmpty(c.brain.executor)) c.brain.executor = "Lucky";
                    if (c.brain.knobs == null) c.brain.knobs = new Dictionary<string, float>();
                    if (c.lines == null) c.lines = new Dictionary<string, string[]>();
                    if (c.voice == null) c.voice = new Dictionary<string, string[]>();
                    // Stored with forward slashes, because ArtExists joins it to art references
                    // with '/'.
                    c.directory = dir.Replace('\\', '/');
                    found.Add(c);
                }
                catch (Exception e)
                {
                    // A bad file is reported and skipped; the remaining folders are still read.
                    problems.Add(file + ": " + e.Message);
                }
            }
            return (found, problems);
        }

        private static readonly List<Character> all = new List<Character>();
        private static readonly Dictionary<string, Character> byId =
            new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Character> byDeck =
            new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> artCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, IReadOnlyDictionary<string, float>> groupKnobs =
            new Dictionary<string, IReadOnlyDictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This single shared instance is what GroupKnobs returns for every group with no usable
        /// knobs.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, float> Empty = new Dictionary<string, float>();
    }
}
