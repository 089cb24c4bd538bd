namespace ZalriLin.Services
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using ZalriLin.Characters;
    using ZalriLin.Protocol.Contracts;
    using ZalriLin.Bots;

    /// <summary>
    /// How windbot appears in the game: a derivative of the roster of
    /// characters (<c>characters/*.json</c>). A seat the player races against
    /// shows as a workshop character chosen to play their deck; the old single
    /// Dovphin identity survives only as a fallback for a deck no character
    /// claims.
    /// </summary>
    public static class BotRoster
    {
        /// <summary>
        /// The fallback identity for a deck no character claims.
        /// </summary>
        public const string DovphinId = "dovphin";
        /// <summary>
        /// Marks the bots.conf entry whose command the Dovphin bot uses; the first entry in conf
        /// order that carries this flag wins.
        /// </summary>
        private const string UseYourDeckFlag = "SELECT_DECKFILE";
        /// <summary>
        /// Used only when no bots.conf entry carries the flag, as with the empty default conf.
        /// </summary>
        private const string DovphinFallbackCommand = "Name=Dovphin Deck=Lucky";

        /// <summary>The longest seat name a bot is given.</summary>
        public const int MaxWindBotName = 18;

        /// <summary>
        /// Reloads the bot configuration held by <see cref="ZalriLin.Bots.BotHost"/>.
        /// </summary>
        public static void Reload() => ZalriLin.Bots.BotHost.BotConf.Reload();

        /// <summary>The <c>bots.conf</c> entries the host serves.</summary>
        private static IReadOnlyList<ZalriLin.Bots.BotConfEntry> Conf() => ZalriLin.Bots.BotHost.BotConf.Entries();

        /// <summary>
        /// Each token pattern takes a single-quoted, double-quoted or bare value. Group 1 is the
        /// whole value with its quotes; groups 2 to 4 hold the inner text of whichever form
        /// matched.
        /// </summary>
        private static readonly Regex NameToken = new Regex(@"Name=('([^']*)'|""([^""]*)""|(\S+))");
        private static readonly Regex CharacterToken = new Regex(@"Character=('([^']*)'|""([^""]*)""|(\S+))");
        private static readonly Regex GroupToken = new Regex(@"Group=('([^']*)'|""([^""]*)""|(\S+))");
        /// <summary>
        /// The lookbehind stops a match inside "DeferDeck=true", which CpuCommand appends and which
        /// contains "Deck=" after a letter.
        /// </summary>
        private static readonly Regex ExecutorToken = new Regex(@"(?<![A-Za-z])Deck=('([^']*)'|""([^""]*)""|(\S+))");

        /// <summary>The bot for a deck file: the character who's selling it, else Dovphin.</summary>
        public static BotDef ForDeck(string deckPath)
        {
            var character = ZalriLin.Characters.CharacterRegistry.ForDeck(deckPath);
            // A deck no character claims, or one Dovphin claims, gets the conf-driven Dovphin bot
            // and never a character bot.
            if (character == null || character.id == DovphinId) return Dovphin();
            // BrainFor is null only when the character does not list this deck, so the character's
            // own brain is used then.
            var brain = character.BrainFor(deckPath) ?? character.brain;
            return FromCharacter(character, brain);
        }

        /// <summary>
        /// Every character who plays <paramref name="rulesetId"/>, each as their
        /// own bot on their own deck. (<see cref="All"/> is Dovphin alone; this
        /// is the characters'.)
        /// </summary>
        public static IReadOnlyList<BotDef> ForRuleset(string rulesetId)
        {
            var bots = new List<BotDef>();
            foreach (var character in ZalriLin.Characters.CharacterRegistry.All())
            {
                // Dovphin is left out here as well, so this list never holds the fallback
                // identity.
                if (character == null || character.id == DovphinId) continue;
                foreach (var deck in character.decks)
                {
                    // Null entries, entries without a path and decks not offered under the ruleset
                    // are skipped. A character yields one bot per remaining deck, and all of them
                    // share the character's id.
                    if (deck == null || string.IsNullOrEmpty(deck.path) || !deck.Plays(rulesetId)) continue;
                    var bot = FromCharacter(character, deck.brain ?? character.brain);
                    // Stored normalised: forward slashes, no leading slash, no ".ydk".
                    bot.deckPath = Characters.Character.NormalizeDeckPath(deck.path);
                    bots.Add(bot);
                }
            }
            // Empty when no character plays the ruleset.
            return bots;
        }

        /// <summary>Does this character's deck declare the ruleset (or, for an old file, does it play the default)?</summary>
        public static bool DeckPlays(string deckPath, string rulesetId)
            => (ZalriLin.Characters.CharacterRegistry.ForDeck(deckPath)?.DeckFor(deckPath)
                ?? new ZalriLin.Characters.DeckRef()).Plays(rulesetId);

        /// <summary>Every bot there is, in roster order.</summary>
        public static IReadOnlyList<BotDef> All() => new[] { Default() };

        /// <summary>The one bot a human is matched against, and what Computer mode plays.</summary>
        public static BotDef Default() => Dovphin();

        /// <summary>
        /// Every id names the default bot.
        /// </summary>
        public static BotDef ById(string id) => Default();

        private static BotDef FromCharacter(Characters.Character character, Characters.BrainConfig brain)
        {
            // Quotes are removed because the name goes inside Name="..." and a quote would end the
            // value early. A null name falls back to the id.
            var seatName = (character.name ?? character.id).Replace("\"", string.Empty).Replace("'", string.Empty);
            // Clipped after the quotes are removed, so the limit counts the characters actually
            // sent.
            seatName = ClipName(seatName, MaxWindBotName);
            // An empty executor falls back to Lucky, the same as the BrainConfig default.
            var executor = string.IsNullOrEmpty(brain?.executor) ? "Lucky" : brain.executor;
            return new BotDef
            {
                id = character.id,
                characterId = character.id,
                displayName = seatName,
                windBotCommand = "Name=\"" + seatName + "\" Deck=" + executor,
                needsDeckFile = true,
            };
        }

        /// <summary>
        /// Shortens a name that is too long: initial plus surname when that
        /// fits, else the name cut at <paramref name="max"/>.
        /// </summary>
        public static string ClipName(string name, int max)
        {
            // Null, empty and short names come back unchanged.
            if (string.IsNullOrEmpty(name) || name.Length <= max) return name;
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2)
            {
                // Initial, dot, space, then the last word. For example, a 22-character three-word
                // name whose last word has 9 letters becomes 12 characters.
                var initial = words[0].Substring(0, 1) + ". " + words[words.Length - 1];
                if (initial.Length <= max) return initial;
            }
            // Single words, or an initial form that is still too long, are cut at max. Trailing
            // spaces are then trimmed, so the result can be shorter than max.
            return name.Substring(0, max).TrimEnd();
        }

        private static BotDef Dovphin()
        {
            // The command comes from bots.conf, not from the character file. The character is
            // looked up only for its id, which stays null when no such character exists.
            var command = DovphinCommand();
            var character = ZalriLin.Characters.CharacterRegistry.ById(DovphinId);
            return new BotDef
            {
                id = DovphinId,
                characterId = character?.id,
                displayName = NameOf(command, "Dovphin"),
                windBotCommand = command,
                needsDeckFile = true,
            };
        }

        private static string DovphinCommand()
        {
            foreach (var entry in Conf())
            {
                // Conf order decides which entry is used when several carry the flag.
                if (Array.IndexOf(entry.flags, UseYourDeckFlag) >= 0) return entry.command;
            }
            return DovphinFallbackCommand;
        }

        /// <summary>The seat name a bot command uses – <c>Name="Duel Academy Bot"</c> -> <c>Duel Academy Bot</c>.</summary>
        public static string NameOf(string command, string fallback)
        {
            var match = NameToken.Match(command ?? string.Empty);
            // Trimming group 1 strips its outer quotes. A quoted empty name such as Name="" falls
            // back.
            var name = match.Success ? match.Groups[1].Value.Trim('\'', '"') : string.Empty;
            return string.IsNullOrEmpty(name) ? fallback : name;
        }

        /// <summary>
        /// A duel the host runs itself: no deck file (the host serves each seat
        /// its own), and DeferDeck so the seat waits for the host to send its
        /// deck.
        /// </summary>
        /// <remarks>
        /// <para><paramref name="seat"/>/<paramref name="token"/> pin the bot's
        /// host seat (and so its player index): a derivative must stand exactly
        /// where a Dovphin would, and every restart must land on the same seat.
        /// Omit either and the host assigns one.</para>
        /// <para><paramref name="restartId"/> is the token a restart feeds back;
        /// with it the seat is also held not ready (<c>HoldReady</c>).</para>
        /// </remarks>
        public static string CpuCommand(int number, int seat, byte[] token, string difficulty, byte[] restartId = null)
        {
            // CPU seats always start from the default bot with "CPU n" as the name. There is no
            // deck path, so neither DeckFile nor Group is added.
            var command = CommandFor(Default(), null, "CPU " + number);
            command += " DeferDeck=true";
            // Seat and token are added only together. A negative seat or a null token leaves
            // placement to the host.
            if (seat >= 0 && token != null) command += " Seat=" + seat + " SeatToken=" + SeatIds.ToHex(token);
            if (!string.IsNullOrEmpty(difficulty)) command += " Difficulty=" + difficulty.ToLowerInvariant();
            // A restart always holds the seat not ready as well.
            if (restartId != null) command += " RestartId=" + SeatIds.ToHex(restartId) + " HoldReady=true";
            return command;
        }

        /// <summary>
        /// The executor a deck's bot plays, read from the <c>Deck=</c> token of
        /// its command (quoted or bare); null when the command names none.
        /// </summary>
        public static string ExecutorFor(string deckPath)
        {
            // This goes through ForDeck, so a deck no character claims reports the executor of the
            // Dovphin command.
            var match = ExecutorToken.Match(ForDeck(deckPath).windBotCommand ?? string.Empty);
            if (!match.Success) return null;
            // Groups 2 to 4 hold the single-quoted, double-quoted and bare inner text. The first
            // non-empty one wins, so Deck="" gives null.
            for (int i = 2; i <= 4; i++)
            {
                if (match.Groups[i].Success && match.Groups[i].Value.Length > 0) return match.Groups[i].Value;
            }
            return null;
        }

        /// <summary>
        /// The values that carry a deck's brain to its bot: the executor (Lucky
        /// when none is named, lower-cased), then the group's knobs, then the
        /// knobs of the character's brain for that deck, each written with the
        /// invariant culture.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> BrainValues(string deckPath)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>();
            var executor = string.IsNullOrEmpty(deckPath) ? null : ExecutorFor(deckPath);
            // The executor key is always present. With no deck path it is "lucky".
            values["executor"] = (string.IsNullOrEmpty(executor) ? "Lucky" : executor).ToLowerInvariant();
            if (string.IsNullOrEmpty(deckPath)) return values;
            // Order matters. Brain knobs are written after group knobs and overwrite any with the
            // same name: a group value of 0.5 and a brain value of 0.8 end as "0.8".
            foreach (var pair in ZalriLin.Characters.CharacterRegistry.GroupKnobs(deckPath))
            {
                // The invariant culture keeps 0.5 as "0.5" even under a locale that writes
                // decimals with a comma.
                values[pair.Key] = pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var character = ZalriLin.Characters.CharacterRegistry.ForDeck(deckPath);
            // This resolves the brain the same way ForDeck does.
            var brain = character != null ? (character.BrainFor(deckPath) ?? character.brain) : null;
            if (brain?.knobs != null)
            {
                foreach (var pair in brain.knobs)
                {
                    values[pair.Key] = pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return values;
        }

        /// <summary>The arguments handed to WindBot for a specific seat and deck file.</summary>
        public static string CommandFor(BotDef bot, string deckPath, string seatName)
        {
            var command = bot.windBotCommand;
            if (!string.IsNullOrEmpty(seatName))
            {
                // Only the first Name token is replaced, and a command with no Name token is left
                // as it is. Quotes are removed from the name so it cannot close the value.
                command = NameToken.Replace(command, _ => "Name=\"" + Unquoted(seatName) + "\"", 1);
            }
            if (bot.needsDeckFile && !string.IsNullOrEmpty(deckPath))
            {
                // Quotes are removed so the path cannot close its quoted value.
                command += " DeckFile=\"" + Unquoted(deckPath) + "\"";
            }
            // The bot is told which character it plays.
            if (!string.IsNullOrEmpty(bot.characterId) && !CharacterToken.IsMatch(command))
            {
                // A Character token already in the command is kept. Quotes are removed from the
                // id.
                command += " Character=\"" + Unquoted(bot.characterId) + "\"";
            }
            // The deck's group: the folder part of its path.
            var slash = string.IsNullOrEmpty(deckPath) ? -1 : deckPath.LastIndexOf('/');
            // A slash at index 0 is excluded, so "/deck" gets no group.
            if (slash > 0 && !GroupToken.IsMatch(command))
            {
                command += " Group=\"" + Unquoted(deckPath.Substring(0, slash)) + "\"";
            }
            return command;
        }

        /// <summary>
        /// Null stays null.
        /// </summary>
        private static string Unquoted(string value) => value?.Replace("\"", string.Empty);
    }
}
