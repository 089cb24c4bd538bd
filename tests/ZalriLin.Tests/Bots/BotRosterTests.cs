/*
 * Checks how BotRoster turns a deck path into the bot that plays it. A character that claims the
 * deck lends its name, brain and executor. Any other deck falls back to the first bots.conf entry
 * flagged SELECT_DECKFILE, or to a built-in Dovphin command when no entry is flagged. Each test
 * writes character.json and group knob files through a fresh CharacterFolder, loads the registry
 * and swaps in conf entries; Dispose restores the shared registry, conf and log. The registry
 * collection keeps these tests from running in parallel with others that use that process-wide
 * state.
 */
using System.Globalization;
using ZalriLin.Protocol.Contracts;
using ZalriLin.Services;
using Xunit;
using static ZalriLin.Tests.Bots.CharacterFolder;

namespace ZalriLin.Tests.Bots
{
    [Collection("registry")]
    public sealed class BotRosterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own temporary root and no
        /// characters carry over between tests.
        /// </summary>
        private readonly CharacterFolder folder = new CharacterFolder();

        public void Dispose() => folder.Dispose();

        private void LoadKaiba()
        {
            // One character with three decks: a bare path that inherits the character's brain, a
            // deck with its own brain and knobs, and a deck whose executor is empty.
            folder.Character("kaiba", """
                {
                  "name": "Seto Kaiba",
                  "brain": { "executor": "Blue", "knobs": { "aggro": 0.8, "bluff": 1.5 } },
                  "decks": [
                    "Blue/Eyes",
                    { "path": "Blue/Dragon", "brain": { "executor": "Dragon", "knobs": { "risk": 0.125 } } },
                    { "path": "Blue/Blank", "brain": { "executor": "" } }
                  ]
                }
                """);
            folder.Load();
        }

        [Fact]
        public void ForDeck_AClaimedDeckPlaysAsItsCharacterWithThatDecksBrain()
        {
            LoadKaiba();

            // The lookup ignores case and the .ydk extension, so blue/dragon.ydk finds the
            // Blue/Dragon entry.
            var bot = BotRoster.ForDeck("blue/dragon.ydk");

            Assert.Equal("kaiba", bot.id);
            Assert.Equal("kaiba", bot.characterId);
            Assert.Equal("Seto Kaiba", bot.displayName);
            // The executor comes from the deck's own brain, Dragon, not the character's Blue, and
            // the name is quoted.
            Assert.Equal("Name=\"Seto Kaiba\" Deck=Dragon", bot.windBotCommand);
            Assert.True(bot.needsDeckFile);
            // A deck without a brain plays the character's; an empty executor plays Lucky.
            Assert.Equal("Name=\"Seto Kaiba\" Deck=Blue", BotRoster.ForDeck("Blue/Eyes").windBotCommand);
            Assert.Equal("Name=\"Seto Kaiba\" Deck=Lucky", BotRoster.ForDeck("Blue/Blank").windBotCommand);
        }

        [Fact]
        public void ForDeck_TheSeatNameLosesItsQuotesBeforeItIsClipped()
        {
            // 20 characters with the quotes, 18 without: a full seat name once the quotes are gone.
            folder.Character("joey", """{ "name": "Katsuya \"Joey\" Jonou", "decks": [ "Joey/Red" ] }""");
            // Apostrophes are dropped as well, so Ry'o plays as Ryo.
            folder.Character("bakura", """{ "name": "Ry'o", "decks": [ "Ring/Dark" ] }""");
            // Maximillion J. Pegasus is 22 characters, past the 18-character limit, so it is
            // clipped to an initial and the surname.
            folder.Character("pegasus", """{ "name": "Maximillion J. Pegasus", "decks": [ "Toon/World" ] }""");
            folder.Load();

            // The display name is the name without its quotes, 18 characters, so it is not
            // clipped.
            Assert.Equal("Katsuya Joey Jonou", BotRoster.ForDeck("Joey/Red").displayName);
            Assert.Equal("Name=\"Ryo\" Deck=Lucky", BotRoster.ForDeck("Ring/Dark").windBotCommand);
            Assert.Equal("Name=\"M. Pegasus\" Deck=Lucky", BotRoster.ForDeck("Toon/World").windBotCommand);
        }

        [Fact]
        public void ForDeck_AnUnclaimedDeckPlaysTheFirstConfEntryFlaggedSelectDeckfile()
        {
            LoadKaiba();
            // Three entries: one with a plural flag and a lowercase flag, one with the exact
            // SELECT_DECKFILE flag, and a later one that also has it.
            folder.Conf(
                Entry("Name=Other Deck=Other", "SELECT_DECKFILES", "select_deckfile"),
                Entry("Name=\"Duel Academy Bot\" Deck=Lucky", "", "SELECT_DECKFILE"),
                Entry("Name=Later Deck=Later", "SELECT_DECKFILE"));

            var bot = BotRoster.ForDeck("Nobody/Deck");

            // The second entry wins because the flag must match exactly and the first exact match
            // is taken; the bot takes the Dovphin id but has no character, and its name comes from
            // the conf command.
            Assert.Equal(BotRoster.DovphinId, bot.id);
            Assert.Null(bot.characterId);
            Assert.Equal("Duel Academy Bot", bot.displayName);
            Assert.Equal("Name=\"Duel Academy Bot\" Deck=Lucky", bot.windBotCommand);
            Assert.True(bot.needsDeckFile);
            // Default serves the same conf command that an unclaimed deck gets.
            Assert.Equal(bot.windBotCommand, BotRoster.Default().windBotCommand);
        }

        [Fact]
        public void ForDeck_WithoutAFlaggedEntryTheFallbackCommandPlays()
        {
            // An empty conf falls back to the built-in command.
            folder.Conf();
            Assert.Equal("Name=Dovphin Deck=Lucky", BotRoster.ForDeck("Nobody/Deck").windBotCommand);

            folder.Conf(Entry("Name=Other Deck=Other", "OTHER"));
            var bot = BotRoster.ForDeck("Nobody/Deck");
            Assert.Equal("Name=Dovphin Deck=Lucky", bot.windBotCommand);
            // An entry without the flag does not count, so the fallback plays under the display
            // name Dovphin.
            Assert.Equal("Dovphin", bot.displayName);
        }

        [Fact]
        public void ForDeck_ADeckDovphinClaimsStillPlaysTheConfCommand()
        {
            // A dovphin character with an executor of its own and a claimed deck.
            folder.Character("dovphin", """{ "name": "Dovphin", "brain": { "executor": "Own" }, "decks": [ "Dov/Deck" ] }""");
            folder.Load();
            folder.Conf(Entry("Name=Dovphin Deck=Conf", "SELECT_DECKFILE"));

            var bot = BotRoster.ForDeck("Dov/Deck");

            // For the dovphin character the conf command still decides what is played, yet
            // characterId records that the deck is claimed.
            Assert.Equal("Name=Dovphin Deck=Conf", bot.windBotCommand);
            Assert.Equal("dovphin", bot.characterId);
        }

        [Fact]
        public void ForRuleset_OneBotPerDeckOfferedUnderTheRuleset()
        {
            folder.Character("dovphin", """{ "decks": [ "Dov/Deck" ] }""");
            // The Goat deck is written with backslashes, a leading separator and an extension, and
            // its rulesets are padded and mixed in case.
            folder.Character("kaiba", """
                {
                  "brain": { "executor": "Blue" },
                  "decks": [
                    "Blue/Eyes",
                    { "path": "\\Blue\\Goat.ydk", "rulesets": [ "goat", " Edison " ], "brain": { "executor": "Goat" } }
                  ]
                }
                """);
            folder.Character("yugi", """{ "decks": [ { "path": "Yugi/Dark", "rulesets": [ "MASTER" ] } ] }""");
            folder.Load();

            // A deck with no rulesets counts as master, and ruleset names match
            // case-insensitively; the dovphin character's Dov/Deck is not offered, which leaves
            // Blue/Eyes and Yugi/Dark.
            var master = BotRoster.ForRuleset("master");
            Assert.Equal(new[] { "Blue/Eyes", "Yugi/Dark" }, master.Select(b => b.deckPath));
            Assert.Equal(new[] { "kaiba", "yugi" }, master.Select(b => b.id));
            // A blank ruleset name is treated as master.
            Assert.Equal(master.Select(b => b.deckPath), BotRoster.ForRuleset(" ").Select(b => b.deckPath));

            var edison = Assert.Single(BotRoster.ForRuleset("edison"));
            // The path is normalised to forward slashes, with the leading separator and the .ydk
            // extension dropped.
            Assert.Equal("Blue/Goat", edison.deckPath);
            // With no name in character.json, the folder id becomes the seat name, and the deck's
            // own Goat brain sets the executor.
            Assert.Equal("Name=\"kaiba\" Deck=Goat", edison.windBotCommand);
            Assert.Empty(BotRoster.ForRuleset("speed"));

            // DeckPlays matches both the path and the ruleset case-insensitively.
            Assert.True(BotRoster.DeckPlays("blue/goat", "GOAT"));
            Assert.False(BotRoster.DeckPlays("Blue/Goat", "master"));
            // A deck nobody claims plays master only.
            Assert.True(BotRoster.DeckPlays("Nobody/Deck", null));
            Assert.False(BotRoster.DeckPlays("Nobody/Deck", "goat"));
        }

        [Fact]
        public void CommandFor_AddsSeatNameDeckFileCharacterAndGroup()
        {
            LoadKaiba();

            // The seat name is passed with embedded quotes and the deck file with its extension.
            var command = BotRoster.CommandFor(BotRoster.ForDeck("Blue/Eyes"), "Blue/Eyes.ydk", "Seto \"A\"");

            // Quotes are stripped from the seat name, DeckFile keeps the path as passed, Character
            // is the character id, and Group is the deck's folder.
            Assert.Equal("Name=\"Seto A\" Deck=Blue DeckFile=\"Blue/Eyes.ydk\" Character=\"kaiba\" Group=\"Blue\"", command);
        }

        [Fact]
        public void CommandFor_KeepsWhatTheCommandAlreadySaysAndSkipsWhatIsMissing()
        {
            // The existing first Name is single-quoted, and Character and Group are already set.
            var bot = new BotDef { windBotCommand = "Name='Old Name' Deck=X Name=Second Character=\"own\" Group=\"own\"", characterId = "kaiba", needsDeckFile = true };
            // Only the first Name is replaced; Character and Group already present are kept.
            Assert.Equal("Name=\"New\" Deck=X Name=Second Character=\"own\" Group=\"own\" DeckFile=\"a/b/c\"",
                BotRoster.CommandFor(bot, "a/b/c", "New"));

            // A bot that needs no deck file and has no character id.
            var plain = new BotDef { windBotCommand = "Deck=X", needsDeckFile = false };
            // No Name token to replace, no DeckFile for a bot that needs none, no character, and no group for "/deck".
            Assert.Equal("Deck=X", BotRoster.CommandFor(plain, "/deck", "Seat"));
            // The group is the whole folder part of the path.
            Assert.Equal("Deck=X Group=\"a/b\"", BotRoster.CommandFor(plain, "a/b/deck", null));
            // An empty seat name, like a null one, leaves the existing Name token as it is, and a
            // null path adds nothing.
            Assert.Equal("Name=Keep Deck=X", BotRoster.CommandFor(new BotDef { windBotCommand = "Name=Keep Deck=X" }, null, ""));
        }

        [Fact]
        public void CpuCommand_TheDefaultBotDeferringItsDeck()
        {
            // The expected text is built with SeatIds.ToHex, so the test does not depend on how
            // the bytes are written out.
            var token = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var restart = new byte[] { 0xAB };

            // Difficulty is written in lower case, and the full form also carries the restart id
            // and HoldReady.
            Assert.Equal("Name=\"CPU 2\" Deck=Lucky DeferDeck=true Seat=1 SeatToken=" + SeatIds.ToHex(token) +
                         " Difficulty=hard RestartId=" + SeatIds.ToHex(restart) + " HoldReady=true",
                BotRoster.CpuCommand(2, 1, token, "Hard", restart));
            // Seat and token go only together; no difficulty and no restart add nothing.
            Assert.Equal("Name=\"CPU 3\" Deck=Lucky DeferDeck=true", BotRoster.CpuCommand(3, -1, token, null));
            Assert.Equal("Name=\"CPU 3\" Deck=Lucky DeferDeck=true", BotRoster.CpuCommand(3, 0, null, ""));

            // The conf command is the base, and a Dovphin character is named.
            folder.Character("dovphin", "{}");
            // An empty character.json is enough for a dovphin character to exist.
            folder.Load();
            folder.Conf(Entry("Name=Dovphin Deck=Conf", "SELECT_DECKFILE"));
            // Character is placed right after the conf command and before DeferDeck, and no seat
            // part appears for seat -1.
            Assert.Equal("Name=\"CPU 1\" Deck=Conf Character=\"dovphin\" DeferDeck=true", BotRoster.CpuCommand(1, -1, null, null));
        }

        [Fact]
        public void ExecutorFor_ReadsTheDeckTokenOfTheDecksCommand()
        {
            LoadKaiba();
            // A claimed deck reports its own brain's executor.
            Assert.Equal("Dragon", BotRoster.ExecutorFor("Blue/Dragon"));

            // An unclaimed deck reports the conf command's executor, in each quoting.
            string Unclaimed(string command)
            {
                // Each call replaces the conf with a single flagged entry, so the unclaimed deck
                // resolves to that entry.
                folder.Conf(Entry(command, "SELECT_DECKFILE"));
                return BotRoster.ExecutorFor("Nobody/Deck");
            }
            Assert.Equal("Lucky Star", Unclaimed("Name=X Deck='Lucky Star'"));
            Assert.Equal("Blue Eyes", Unclaimed("Name=X Deck=\"Blue Eyes\" Seat=1"));
            // DeferDeck= is not mistaken for Deck=.
            Assert.Equal("Bare", Unclaimed("Name=X DeferDeck=true Deck=Bare"));
            // A missing Deck token, or an empty quoted one, gives null.
            Assert.Null(Unclaimed("Name=X DeferDeck=true"));
            Assert.Null(Unclaimed("Name=X Deck=\"\""));
        }

        [Fact]
        public void BrainValues_ExecutorThenGroupKnobsThenBrainKnobs()
        {
            // Group knobs for the Blue folder, including an aggro that the character overrides.
            folder.Group("Blue", """{ "knobs": { "aggro": 0.5, "group": 0.25 } }""");
            LoadKaiba();
            var saved = CultureInfo.CurrentCulture;
            // A culture that writes decimals with a comma.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // With a comma as the separator, the expected "0.8" shows that knob values are written
            // without regard to culture.
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            try
            {
                var eyes = BotRoster.BrainValues("Blue/Eyes");
                // The executor is lower-cased, and the group knobs are laid down first, so the
                // character's knobs win where they overlap: aggro is 0.8, not 0.5.
                Assert.Equal(new Dictionary<string, string> { ["executor"] = "blue", ["aggro"] = "0.8", ["group"] = "0.25", ["bluff"] = "1.5" }, eyes);

                // A deck's own brain replaces the character's, knobs included.
                var dragon = BotRoster.BrainValues("Blue/Dragon");
                // Group knobs still apply under the dragon executor, so the group follows the
                // deck's folder; the character's bluff is gone and aggro falls back to 0.5.
                Assert.Equal(new Dictionary<string, string> { ["executor"] = "dragon", ["aggro"] = "0.5", ["group"] = "0.25", ["risk"] = "0.125" }, dragon);

                // An unclaimed deck: the conf executor and its group's knobs.
                folder.Conf(Entry("Name=X Deck=Conf", "SELECT_DECKFILE"));
                // Blue/Nobody sits in the Blue folder, so the Blue knobs apply under the conf
                // executor.
                Assert.Equal(new Dictionary<string, string> { ["executor"] = "conf", ["aggro"] = "0.5", ["group"] = "0.25" }, BotRoster.BrainValues("Blue/Nobody"));
                // A null deck ignores the conf entry and gets only the lucky executor.
                Assert.Equal(new Dictionary<string, string> { ["executor"] = "lucky" }, BotRoster.BrainValues(null));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void ClipName_InitialAndSurnameElseACut()
        {
            // Null and empty names pass through unchanged, and a name exactly at the limit is
            // kept.
            Assert.Null(BotRoster.ClipName(null, 5));
            Assert.Equal("", BotRoster.ClipName("", 5));
            Assert.Equal("Exactly18Character", BotRoster.ClipName("Exactly18Character", 18));
            // 22 characters, three words, a 9-letter surname: 12 characters.
            Assert.Equal("M. Mackenzie", BotRoster.ClipName("Max Jonathan Mackenzie", 18));
            // A single word, or an initial form still too long, is cut; the cut loses trailing spaces.
            Assert.Equal("Abcde", BotRoster.ClipName("Abcdefgh", 5));
            // The initial form "A. Jklmnopqrstu" is 14 characters, still over 10, so the name is
            // cut to "Abcdefghi " and loses its trailing space.
            Assert.Equal("Abcdefghi", BotRoster.ClipName("Abcdefghi Jklmnopqrstu", 10));
        }

        [Fact]
        public void NameOf_TheNameTokenInAnyQuoting()
        {
            // Double-quoted, single-quoted and bare values all yield the name.
            Assert.Equal("Duel Academy Bot", BotRoster.NameOf("Name=\"Duel Academy Bot\" Deck=X", "F"));
            Assert.Equal("Single Quoted", BotRoster.NameOf("Deck=X Name='Single Quoted'", "F"));
            Assert.Equal("Bare", BotRoster.NameOf("Name=Bare Deck=X", "F"));
            // An empty value, a missing Name or a null command all give the fallback.
            Assert.Equal("F", BotRoster.NameOf("Name=\"\" Deck=X", "F"));
            Assert.Equal("F", BotRoster.NameOf("Deck=X", "F"));
            Assert.Equal("F", BotRoster.NameOf(null, "F"));
        }
    }
}
