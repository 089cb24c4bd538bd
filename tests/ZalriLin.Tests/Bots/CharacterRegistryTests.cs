/*
 * Tests the static character catalogue. Scan reads each character folder under a root into a list
 * of found characters and a list of problem strings. Publish makes that result the state behind
 * ById, ForDeck and All, and logs the problems. LoadFromDisk does both for a given root. The
 * catalogue and its group-knob and art caches are static and shared, so each test builds the
 * catalogue it reads through Load, LoadFromDisk or Publish. The CharacterFolder helper writes
 * character.json and _groups files and exposes the log lines written during a test.
 */
using ZalriLin.Characters;
using Xunit;

namespace ZalriLin.Tests.Bots
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other. This matters here
    /// because they all replace the same static catalogue, and one test also changes the
    /// process-wide working directory.
    /// </summary>
    [Collection("registry")]
    public sealed class CharacterRegistryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// CharacterFolder, disposed through Dispose below.
        /// </summary>
        private readonly CharacterFolder folder = new CharacterFolder();

        public void Dispose() => folder.Dispose();

        /// <summary>
        /// One load with several folders side by side. It checks which folders become characters,
        /// how ids sort and match, and how deck entries and brains resolve.
        /// </summary>
        [Fact]
        public void LoadFromDisk_ReadsEveryCharacterFolderUnderTheGivenRoot()
        {
            // Explicit nulls for decks and brain must behave like absent keys: the test expects an
            // empty deck list and the default brain.
            folder.Character("Yugi", """{ "decks": null, "brain": null }""");
            // Voice ids are strings with letters and leading zeros; the test expects "S012" and
            // "n7" to read back as the numbers 12 and 7.
            folder.Character("kaiba", """
                {
                  "id": "kaiba", "name": "Seto Kaiba", "portrait": "portrait.png",
                  "voiceId": ["S012", "n7"],
                  "brain": { "executor": "Blue", "knobs": { "aggro": 0.75 } },
                  "decks": [ "Blue/Eyes", { "path": "Blue/Goat.ydk", "rulesets": ["goat"], "brain": { "executor": "Goat" } } ]
                }
                """);
            // A folder named _groups holds group settings, so its character.json must not become a
            // character.
            folder.Character("_groups", """{ "name": "not a character" }""");
            // A folder without character.json is skipped silently; it yields neither a character
            // nor a failure.
            Directory.CreateDirectory(Path.Combine(folder.Root, "no-file-here"));

            folder.Load();

            Assert.True(CharacterRegistry.IsLoaded);
            // LoadedRoot keeps the root exactly as it was passed in, which is the path GroupKnobs
            // later reads _groups from.
            Assert.Equal(folder.Root, CharacterRegistry.LoadedRoot);
            // Sorted ignoring case, so "kaiba" comes before "Yugi".
            Assert.Equal(new[] { "kaiba", "Yugi" }, CharacterRegistry.All().Select(c => c.id));

            // Ids match ignoring case: "KAIBA" finds the folder "kaiba".
            var kaiba = CharacterRegistry.ById("KAIBA");
            Assert.Equal("Seto Kaiba", kaiba.name);
            // The stored directory uses forward slashes even where Path.Combine produced
            // backslashes.
            Assert.Equal(Path.Combine(folder.Root, "kaiba").Replace('\\', '/'), kaiba.directory);
            Assert.Equal(new[] { 12, 7 }, kaiba.VoiceNumbers);
            Assert.Equal(0.75f, kaiba.brain.knobs["aggro"]);
            // "blue/goat" matches the deck "Blue/Goat.ydk" once case and the .ydk ending are
            // ignored, so BrainFor returns that deck's own brain, "Goat".
            Assert.Equal("Goat", kaiba.BrainFor("blue/goat").executor);
            // "Blue/Eyes" has no brain of its own, so BrainFor falls back to the character's
            // brain, "Blue".
            Assert.Equal("Blue", kaiba.BrainFor("Blue/Eyes.ydk").executor);
            // Ruleset names compare ignoring case, and a null ruleset never matches.
            Assert.True(kaiba.DeckFor("Blue/Goat").Plays("GOAT"));
            Assert.False(kaiba.DeckFor("Blue/Goat").Plays(null));

            // A file without name, decks or brain gets the folder name, no decks and the default brain.
            var yugi = CharacterRegistry.ById("yugi");
            Assert.Equal("Yugi", yugi.name);
            Assert.Empty(yugi.decks);
            Assert.Equal("Lucky", yugi.brain.executor);
            // The default brain still carries a knob dictionary, so callers can index it without a
            // null check.
            Assert.NotNull(yugi.brain.knobs);
        }

        /// <summary>
        /// An empty root means the relative path Data/Characters under the current directory. It
        /// also shows that group knobs load from that root.
        /// </summary>
        [Fact]
        public void LoadFromDisk_WithoutARootReadsDataCharactersUnderTheWorkingDirectory()
        {
            var game = Path.Combine(folder.Root, "_game");
            Directory.CreateDirectory(Path.Combine(game, "Data", "Characters", "yugi"));
            File.WriteAllText(Path.Combine(game, "Data", "Characters", "yugi", "character.json"), "{}");
            Directory.CreateDirectory(Path.Combine(game, "Data", "Characters", "_groups"));
            File.WriteAllText(Path.Combine(game, "Data", "Characters", "_groups", "Starter.json"), """{ "knobs": { "aggro": 0.5 } }""");
            // Environment.CurrentDirectory is process-wide, so it is saved here and put back in
            // the finally block. Without that, later tests that use relative paths would break.
            var saved = Environment.CurrentDirectory;
            Environment.CurrentDirectory = game;
            try
            {
                CharacterRegistry.LoadFromDisk("");

                // LoadedRoot keeps the relative form with forward slashes, not an absolute path.
                Assert.Equal("Data/Characters", CharacterRegistry.LoadedRoot);
                Assert.Equal("yugi", Assert.Single(CharacterRegistry.All()).id);
                Assert.Equal(0.5f, CharacterRegistry.GroupKnobs("Starter/Deck")["aggro"]);
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }
        }

        /// <summary>
        /// Lookups never throw on a miss. Null, empty and unknown inputs all give null.
        /// </summary>
        [Fact]
        public void Lookups_ByIdAndByDeckPath()
        {
            folder.Character("kaiba", """{ "decks": [ "Blue/Eyes" ] }""");
            folder.Load();

            Assert.Null(CharacterRegistry.ById(null));
            Assert.Null(CharacterRegistry.ById(""));
            Assert.Null(CharacterRegistry.ById("yugi"));
            // The deck path is normalised: backslashes, leading slashes, ".ydk" and letter case do not matter.
            Assert.Same(CharacterRegistry.ById("kaiba"), CharacterRegistry.ForDeck(@" \BLUE\eyes.YDK "));
            Assert.Null(CharacterRegistry.ForDeck("Blue/Other"));
            Assert.Null(CharacterRegistry.ForDeck(null));
            // ".ydk" is empty once the ending is cut, so it matches nothing.
            Assert.Null(CharacterRegistry.ForDeck(".ydk"));
        }

        /// <summary>
        /// The folder name is the id. An id written in the file only causes a problem message when
        /// it differs beyond letter case.
        /// </summary>
        [Fact]
        public void Scan_FolderNameWinsOverTheIdInTheFile()
        {
            folder.Character("joey", """{ "id": "jonouchi", "decks": [ "Joey/Red" ] }""");
            folder.Character("mai", """{ "id": "MAI" }""");

            // Scan only reads the disk. Nothing is visible to the lookups until Publish is called
            // with its result.
            var scan = CharacterRegistry.Scan(folder.Root);
            CharacterRegistry.Publish(scan);

            Assert.Equal(new[] { "joey", "mai" }, CharacterRegistry.All().Select(c => c.id));
            Assert.Null(CharacterRegistry.ById("jonouchi"));
            // Decks register under the folder id, so the deck resolves to "joey" and not
            // "jonouchi".
            Assert.Equal("joey", CharacterRegistry.ForDeck("Joey/Red").id);
            // Only an id that differs beyond letter case is reported.
            var problem = Assert.Single(scan.problems);
            Assert.Contains("id 'jonouchi' differs from folder 'joey'", problem);
        }

        /// <summary>
        /// One bad file does not stop the scan. Each bad file adds one problem, and the other
        /// characters still load.
        /// </summary>
        [Fact]
        public void Scan_ABrokenFileIsAProblemAndTheOthersStillLoad()
        {
            folder.Character("bad", "{ not json");
            folder.Character("blank", "");
            // A number where voiceId expects a list counts as a broken file, just like invalid
            // JSON.
            folder.Character("numbervoice", """{ "voiceId": 5 }""");
            // Null entries, blank strings and objects without a path are all dropped from decks.
            // The count of 3 problems below shows that dropping them reports nothing.
            folder.Character("ok", """{ "decks": [ null, "", "  ", { "path": null }, { "rulesets": ["master"] }, "Grp/Ok" ] }""");

            var scan = CharacterRegistry.Scan(folder.Root);

            var ok = Assert.Single(scan.found);
            Assert.Equal("ok", ok.id);
            // Null and pathless deck entries are dropped at load.
            Assert.Equal("Grp/Ok", Assert.Single(ok.decks).path);
            Assert.Equal(3, scan.problems.Count);
            foreach (var name in new[] { "bad", "blank", "numbervoice" })
            {
                // Each problem starts with the file path in forward slashes and ": ", so a problem
                // can be traced back to its file.
                Assert.Contains(scan.problems, p => p.StartsWith(Path.Combine(folder.Root, name, "character.json").Replace('\\', '/') + ": "));
            }
            Assert.Contains(scan.problems, p => p.EndsWith("file is empty"));

            // A missing root is an empty catalogue, not a problem.
            var missing = CharacterRegistry.Scan(Path.Combine(folder.Root, "nowhere"));
            Assert.Empty(missing.found);
            Assert.Empty(missing.problems);
        }

        /// <summary>
        /// Publish is fed a hand-made ScanResult, so duplicate handling is tested without disk
        /// access. Ids "mai" and "MAI" collide because matching ignores case.
        /// </summary>
        [Fact]
        public void Publish_ADuplicateIdKeepsTheFirstAndIsLogged()
        {
            var first = new Character { id = "mai", decks = new[] { new DeckRef { path = "Harpie/One" } }, directory = "/x/mai" };
            var second = new Character { id = "MAI", decks = new[] { new DeckRef { path = "Harpie/Two" } }, directory = "/x/MAI" };
            var scan = new CharacterRegistry.ScanResult(new List<Character> { first, second }, new List<string> { "scan problem" });

            // Publish appends its own problems to the list inside the ScanResult it receives; the
            // assertion on scan.problems below depends on that.
            CharacterRegistry.Publish(scan);

            Assert.Same(first, Assert.Single(CharacterRegistry.All()));
            Assert.Same(first, CharacterRegistry.ById("Mai"));
            Assert.Same(first, CharacterRegistry.ForDeck("Harpie/One"));
            // The skipped character's decks are not registered either.
            Assert.Null(CharacterRegistry.ForDeck("Harpie/Two"));
            // The message names the skipped file through its directory, with the id as written.
            Assert.Contains("/x/MAI/character.json: duplicate id 'MAI', skipped", scan.problems);
            // Scan problems and publish problems are both logged as errors.
            Assert.Contains("error [YGOL characters] scan problem", folder.Logged);
            // Each problem is logged with the prefix "error [YGOL characters] ".
            Assert.Contains("error [YGOL characters] /x/MAI/character.json: duplicate id 'MAI', skipped", folder.Logged);
        }

        /// <summary>
        /// Deck paths collide after normalising. The first character scanned keeps the deck, and a
        /// later character keeps its other decks.
        /// </summary>
        [Fact]
        public void Publish_ADeckClaimedTwiceStaysWithItsFirstOwner()
        {
            // "Grp/Shared" and "grp/shared.ydk" normalise to the same key under one owner, which
            // causes no problem.
            folder.Character("alpha", """{ "decks": [ "Grp/Shared", "grp/shared.ydk" ] }""");
            // In the JSON, "Grp\\Shared.ydk" is the text Grp\Shared.ydk, and it normalises to the
            // deck alpha already owns.
            folder.Character("beta", """{ "decks": [ "Grp\\Shared.ydk", "Grp/Own" ] }""");

            var scan = CharacterRegistry.Scan(folder.Root);
            CharacterRegistry.Publish(scan);

            Assert.Equal("alpha", CharacterRegistry.ForDeck("Grp/Shared").id);
            Assert.Equal("beta", CharacterRegistry.ForDeck("Grp/Own").id);
            // Losing a deck does not drop the character: beta is still one of the two entries.
            Assert.Equal(2, CharacterRegistry.All().Count);
            // Alpha listing its own deck twice is no problem; beta claiming it is.
            var problem = Assert.Single(scan.problems);
            // The message quotes the deck as the file wrote it, backslash included, not in
            // normalised form.
            Assert.EndsWith("beta/character.json: deck 'Grp\\Shared.ydk' already belongs to 'alpha'", problem);
        }

        /// <summary>
        /// Each load starts from nothing. Characters and deck owners from the previous root do not
        /// survive.
        /// </summary>
        [Fact]
        public void LoadFromDisk_ReplacesTheWholeCatalogue()
        {
            folder.Character("old", """{ "decks": [ "Grp/Old" ] }""");
            folder.Load();
            var other = Path.Combine(folder.Root, "_other");
            Directory.CreateDirectory(Path.Combine(other, "new"));
            File.WriteAllText(Path.Combine(other, "new", "character.json"), "{}");

            CharacterRegistry.LoadFromDisk(other);

            Assert.Equal("new", Assert.Single(CharacterRegistry.All()).id);
            Assert.Null(CharacterRegistry.ById("old"));
            Assert.Null(CharacterRegistry.ForDeck("Grp/Old"));

            // A root that is gone leaves an empty catalogue.
            CharacterRegistry.LoadFromDisk(Path.Combine(folder.Root, "gone"));
            // A root that does not exist loads as an empty catalogue, not as an error.
            Assert.Empty(CharacterRegistry.All());
        }

        /// <summary>
        /// Group knobs are read from _groups/&lt;group&gt;.json under the loaded root.
        /// </summary>
        [Fact]
        public void GroupKnobs_ComeFromUnderscoreGroupsUnderTheLoadedRoot()
        {
            folder.Group("Starter", """{ "knobs": { "aggro": 0.5, "risk": 2 } }""");
            // Invalid JSON, a missing file and a file without a knobs key all give an empty
            // dictionary, never null or an exception.
            folder.Group("Broken", "{ knobs: [");
            folder.Group("NoKnobs", """{ "other": 1 }""");
            folder.Load();

            // The group is the first folder of the normalised path.
            var knobs = CharacterRegistry.GroupKnobs(@"\Starter\Sub\Yugi.ydk");
            // The path \Starter\Sub\Yugi.ydk normalises to starter/sub/yugi, and its first folder
            // "Starter" selects Starter.json.
            Assert.Equal(0.5f, knobs["aggro"]);
            // The integer 2 in the JSON reads back as the float 2.
            Assert.Equal(2f, knobs["risk"]);
            // "Starter.ydk" has no folder part, so there is no group to look up.
            Assert.Empty(CharacterRegistry.GroupKnobs("Starter.ydk"));
            Assert.Empty(CharacterRegistry.GroupKnobs(null));
            Assert.Empty(CharacterRegistry.GroupKnobs("Missing/Deck"));
            Assert.Empty(CharacterRegistry.GroupKnobs("Broken/Deck"));
            Assert.Empty(CharacterRegistry.GroupKnobs("NoKnobs/Deck"));
        }

        /// <summary>
        /// Group knobs are read once per group and kept until the next load, whether or not the
        /// file existed at the first read.
        /// </summary>
        [Fact]
        public void GroupKnobs_AreCachedUntilTheNextLoad()
        {
            folder.Load();
            Assert.Empty(CharacterRegistry.GroupKnobs("Starter/Yugi"));
            // The file is written after the first lookup, so the cached miss still wins on the
            // next line.
            folder.Group("Starter", """{ "knobs": { "aggro": 0.5 } }""");
            // The miss is cached too.
            Assert.Empty(CharacterRegistry.GroupKnobs("Starter/Yugi"));

            folder.Load();
            Assert.Equal(0.5f, CharacterRegistry.GroupKnobs("Starter/Yugi")["aggro"]);
            // Changing the file after a hit has no effect until the next load.
            folder.Group("Starter", """{ "knobs": { "aggro": 0.9 } }""");
            Assert.Equal(0.5f, CharacterRegistry.GroupKnobs("Starter/Yugi")["aggro"]);

            // A load from another root reads that root's _groups.
            var other = Path.Combine(folder.Root, "_other");
            Directory.CreateDirectory(Path.Combine(other, "_groups"));
            File.WriteAllText(Path.Combine(other, "_groups", "Starter.json"), """{ "knobs": { "aggro": 0.1 } }""");
            // Loading another root clears the cache and switches the _groups folder to that root.
            CharacterRegistry.LoadFromDisk(other);
            Assert.Equal(0.1f, CharacterRegistry.GroupKnobs("Starter/Yugi")["aggro"]);
        }

        /// <summary>
        /// Art counts when the portrait file exists, or else the avatar file, with both paths taken
        /// relative to the character's folder.
        /// </summary>
        [Fact]
        public void HasArt_PortraitElseAvatarRelativeToTheCharacterFolder()
        {
            // The JSON "art\\p.png" is the path art\p.png; the test expects it to resolve to the
            // art/p.png file written below.
            var withPortrait = folder.Character("portrait", """{ "portrait": "art\\p.png", "avatar": "missing.png" }""");
            var withAvatar = folder.Character("avatar", """{ "portrait": "missing.png", "avatar": "a.png" }""");
            // A portrait with the addressable: prefix counts as art without any file on disk.
            folder.Character("addressable", """{ "portrait": "addressable:chars/x" }""");
            // Only the portrait and avatar keys are read: an "art" key with a real file still
            // gives false.
            folder.Character("none", """{ "art": "art.png" }""");
            Directory.CreateDirectory(Path.Combine(withPortrait, "art"));
            File.WriteAllText(Path.Combine(withPortrait, "art", "p.png"), "png");
            File.WriteAllText(Path.Combine(withAvatar, "a.png"), "png");
            File.WriteAllText(Path.Combine(folder.Root, "none", "art.png"), "png");
            folder.Load();

            Assert.True(CharacterRegistry.HasArt("portrait"));
            Assert.True(CharacterRegistry.HasArt("AVATAR"));
            Assert.True(CharacterRegistry.HasArt("addressable"));
            // Only portrait and avatar count.
            Assert.False(CharacterRegistry.HasArt("none"));
            Assert.False(CharacterRegistry.HasArt("nobody"));
            Assert.False(CharacterRegistry.HasArt(null));
        }

        /// <summary>
        /// The art check for each character is cached until the next publish, so a file added after
        /// the load goes unseen until then.
        /// </summary>
        [Fact]
        public void HasArt_IsCachedUntilTheNextPublish()
        {
            var dir = folder.Character("late", """{ "portrait": "p.png" }""");
            folder.Load();
            Assert.False(CharacterRegistry.HasArt("late"));

            File.WriteAllText(Path.Combine(dir, "p.png"), "png");
            Assert.False(CharacterRegistry.HasArt("late"));

            folder.Load();
            Assert.True(CharacterRegistry.HasArt("late"));
        }
    }
}
