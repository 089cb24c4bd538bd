using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ZalriLin.Services;

namespace ZalriLin.Bot
{
    /// <summary>What one paired arena is asked to play and where its record goes.</summary>
    [Serializable]
    public class ArenaConfig
    {
        public string deckA;
        public string deckB;
        /// <summary>Forces seat A onto this executor (written into its command as Deck=<value>);
        /// "Auto" (or empty) keeps the deck's own catalogue command.</summary>
        public string executorA;
        public string executorB;
        /// <summary>How many duels to play.</summary>
        public int n = 10;
        /// <summary>Base seed; 0 leaves every duel to random seeds.</summary>
        public int seed;
        /// <summary>Per duel time limit in seconds.</summary>
        public int timeoutSeconds = 300;
        public bool verboseBots;
        /// <summary>Where the report is written; empty picks a dated Data/BotArena/ file.</summary>
        public string outPath;
        /// <summary>Where each duel's conversations are written.</summary>
        public string journalDir;
        /// <summary>Insight result from an earlier preflight for seat A.</summary>
        public string insightA;
        /// <summary>See <see cref="insightA"/>.</summary>
        public string insightB;
        public string hostMode;
    }

    /// <summary>One seat's account of how a duel ended, as that bot's own code saw it.</summary>
    [Serializable]
    public class BotVerdict
    {
        public string username;
        // ReSharper disable once InconsistentNaming, UnusedMember.Global
        public string result;    // "win" | "lose" | "draw"
        public int turn;
    }

    /// <summary>One played duel.</summary>
    [Serializable]
    public class DuelRecord
    {
        public int index;
        // ReSharper disable once InconsistentNaming
        public string winner;    // "A" | "B" | "draw" | "error"
        // ReSharper disable once UnusedMember.Global
        public string winnerName;
        public int turns;        // length as the duel was scored, after clamping
        // ReSharper disable once UnusedMember.Global
        public float durationSeconds;
        public string error;     // set when the duel could not be scored: verdicts disagreed / no verdict
        public BotVerdict verdictA;
        public BotVerdict verdictB;
        public int seedA;
        public int seedB;
        public int coreMs;
    }

    /// <summary>Everything a requested arena produced, for the report and the aggregate.</summary>
    [Serializable]
    public class ArenaResult
    {
        public string startedAt;
        public ArenaConfig config;
        public string nameA;
        public string nameB;
        public string commandA;
        public string commandB;

        public int winsA;
        public int winsB;
        public int draws;
        public int errors;           // disagreements + no-verdict duels; not counted in Played
        public int completed;
        public float totalSeconds;
        public float averageTurns;   // average over scored duels only
        public bool done;
        public bool cancelled;
        public string reportPath;
        public string summary;
        /// <summary>One progress sentence.</summary>
        public string status;

        public int Played { get { return winsA + winsB + draws; } }
        public List<DuelRecord> duels = new List<DuelRecord>();
    }

    /// <summary>
    /// Pure building: a seat's identity and command, the per-duel seeds, verdict handling,
    /// tallying, and the report's summary and file name. Nothing here drives a duel.
    /// </summary>
    public static class ArenaReport
    {
        /// <summary>Reports land here.</summary>
        public const string OutputDir = "Data/BotArena/";

        /// <summary>Name shown for one seat: the catalogue bot's name plus the seat letter, so
        /// two identical decks still read as separate teams.</summary>
        public static string SeatName(BotDef bot, int seat)
        {
            // Seat 0 is A. Any other value reads as B.
            return bot.displayName + (seat == 0 ? " A" : " B");
        }

        /// <summary>
        /// The command a seat runs this duel with: the catalogue command for its deck, with the
        /// executor overridden when one is forced. An override rewrites the catalogue's own
        /// Deck=, or is appended when the command has none.
        /// </summary>
        public static string SeatCommand(BotDef bot, string deckPath, string executorOverride, string seatName)
        {
            string command = BotRoster.CommandFor(bot, deckPath, seatName);
            // A blank override or "Auto" in any casing keeps the catalogue command unchanged.
            if (string.IsNullOrWhiteSpace(executorOverride) || executorOverride.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                return command;
            }
            string token = "Deck=" + executorOverride.Trim();
            // Only the first Deck= is rewritten. E.g. "... Deck=Foo Name=X" with override "Blue"
            // becomes "... Deck=Blue Name=X".
            return DeckToken.IsMatch(command) ? DeckToken.Replace(command, token, 1) : command + " " + token;
        }

        /// <summary>0 for seed 0 means "let the bots pick"; otherwise
        /// every duel gets its own pair, so a tee'd transcript does not show the same opening
        /// nine times over. 2*duel and 2*duel+1.</summary>
        public static int SeedFor(ArenaConfig cfg, int duelIndex, int seat)
        {
            // E.g. seed 5, duel 3 gives seat A 5006 and seat B 5007. Seeds stay apart from the
            // next base seed's only while duelIndex*2+seat < 1000.
            return cfg.seed == 0 ? 0 : cfg.seed * 1000 + duelIndex * 2 + seat;
        }

        /// <summary>The observer core's seed, kept apart from every bot seed so none of the
        /// three consumers can end up mirroring another's draws.</summary>
        public static int CoreSeedFor(ArenaConfig cfg, int duelIndex)
        {
            // The uint cast and mask keep the result non-negative, and "| 1" makes it odd and
            // never 0. E.g. seed 5, duel 1: 39595+104729 = 144324, giving 144325.
            return cfg.seed == 0 ? 0 : (int)(((uint)(cfg.seed * 7919 + duelIndex * 104729)) & 0x7fffffff) | 1;
        }

        /// <summary>A seat's verdict from the engine's result code: 0 is a win, 1 a loss,
        /// anything else a draw.</summary>
        public static BotVerdict Verdict(string username, int result, int turn)
        {
            return new BotVerdict
            {
                username = username,
                result = result == 0 ? "win" : result == 1 ? "lose" : "draw",
                turn = turn
            };
        }

        /// <summary>Derives the duel's single outcome from the two bots' verdicts.</summary>
        /// <param name="observerTurns">
        /// How far the duel progressed, from the observer. A bot's verdict turn only counts the
        /// decisions made through that bot; the duel's length is the largest of the three.
        /// </param>
        /// <param name="noVerdictNote">Why the bot might never have announced itself.</param>
        public static void Resolve(DuelRecord r, ArenaResult result, int observerTurns, string noVerdictNote = null)
        {
            // A missing verdict counts as turn 0, so the observer's count still sets the length.
            r.turns = Math.Max(Math.Max(r.verdictA?.turn ?? 0, r.verdictB?.turn ?? 0), observerTurns);

            // Both verdicts are mapped to the winning seat: A's "win" and B's "lose" both mean
            // "A". Any other result string reads as a draw.
            string sideA = r.verdictA == null ? null : r.verdictA.result == "win" ? "A" : r.verdictA.result == "lose" ? "B" : "draw";
            string sideB = r.verdictB == null ? null : r.verdictB.result == "win" ? "B" : r.verdictB.result == "lose" ? "A" : "draw";

            string decided;
            // When only one bot reported, its verdict decides alone. When neither did, decided is
            // null and falls to the default case.
            if (sideA != null && sideB != null) decided = sideA == sideB ? sideA : "conflict";
            else decided = sideA ?? sideB;

            switch (decided)
            {
                case "A": r.winner = "A"; r.winnerName = result.nameA; break;
                case "B": r.winner = "B"; r.winnerName = result.nameB; break;
                case "draw": r.winner = "draw"; break;
                case "conflict":
                    r.winner = "error";
                    // Only reached when both verdicts exist, so both results can be read.
                    r.error = "verdicts disagree: A=" + r.verdictA.result + " B=" + r.verdictB.result;
                    break;
                default:
                    r.winner = "error";
                    r.error = "no bot verdict (duel ended without MSG_WIN reaching a bot" +
                              (string.IsNullOrEmpty(noVerdictNote) ? ")" : "; " + noVerdictNote + ")");
                    break;
            }
        }

        /// <summary>Attributes one duel's record to the running totals.</summary>
        public static void Tally(ArenaResult result, DuelRecord record)
        {
            // Any winner other than A, B or draw, null included, counts as an error.
            result.duels.Add(record);
            switch (record.winner)
            {
                case "A": result.winsA++; break;
                case "B": result.winsB++; break;
                case "draw": result.draws++; break;
                default: result.errors++; break;
            }
            // Completed includes error duels, unlike Played.
            result.completed = result.duels.Count;

            // Recomputed over every duel on each call. Error duels are left out of the average.
            int scored = 0, turnSum = 0;
            foreach (DuelRecord r in result.duels)
            {
                if (r.winner == "error") continue;
                scored++;
                turnSum += r.turns;
            }
            result.averageTurns = scored > 0 ? (float)turnSum / scored : 0f;
        }

        // -----------------------------------------------------------------
        // the report file
        // -----------------------------------------------------------------

        /// <summary>One readable line, for the log and the menu's result line.</summary>
        public static string Summary(ArenaResult r)
        {
            // E.g. 125.7 seconds gives 2m05s.
            int minutes = (int)(r.totalSeconds / 60f);
            int seconds = (int)(r.totalSeconds % 60f);
            var sb = new StringBuilder();
            // E.g. "Yugi A 3 - 1 Kaiba B (1 draw, 0 errors, avg 7.5 turns, 2m05s)". Draws are
            // omitted at zero, but errors are always shown.
            sb.Append(r.nameA ?? "A").Append(' ').Append(r.winsA).Append(" - ").Append(r.winsB).Append(' ').Append(r.nameB ?? "B");
            sb.Append(" (");
            if (r.draws > 0) sb.Append(r.draws).Append(r.draws == 1 ? " draw, " : " draws, ");
            sb.Append(r.errors).Append(r.errors == 1 ? " error, " : " errors, ");
            sb.Append("avg ").Append(r.averageTurns.ToString("0.0")).Append(" turns, ");
            sb.Append(minutes).Append('m').Append(seconds.ToString("00")).Append('s').Append(')');
            // Cancellation outranks the status. Only statuses starting with "bad deck" or "failed"
            // are appended.
            if (r.cancelled) sb.Append(" [cancelled]");
            else if (r.status != null && r.status.StartsWith("bad deck")) sb.Append(" [").Append(r.status).Append(']');
            else if (r.status != null && r.status.StartsWith("failed")) sb.Append(" [").Append(r.status).Append(']');
            return sb.ToString();
        }

        public static string ReportFileName(ArenaResult result, DateTime now)
        {
            // A null config gives "none" for both deck tokens. The timestamp has a resolution of
            // one second.
            return OutputDir + now.ToString("yyyyMMdd-HHmmss") + "-" + FileToken(result.config?.deckA) + "-vs-" +
                   FileToken(result.config?.deckB) + ".json";
        }

        /// <summary>A deck path as a literal filename part: just enough sanitising that a
        /// slash-laden path cannot turn into a nested directory that does not exist.</summary>
        public static string FileToken(string deckPath)
        {
            if (string.IsNullOrEmpty(deckPath)) return "none";
            var sb = new StringBuilder();
            // E.g. "Starter/Yugi Deck.ydk" becomes "Starter_Yugi_Deck.ydk". char.IsLetterOrDigit
            // also lets through non-ASCII letters.
            foreach (char c in deckPath) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_');
            string token = sb.ToString().Trim('_');
            // A token made only of underscores becomes "deck". Tokens are capped at 40 characters.
            return token.Length == 0 ? "deck" : token.Length > 40 ? token.Substring(0, 40) : token;
        }

        /// <summary>
        /// The lookbehind keeps e.g. "MainDeck=" from matching. The value may be double-quoted,
        /// single-quoted or bare up to whitespace.
        /// </summary>
        private static readonly Regex DeckToken = new Regex(@"(?<![A-Za-z])Deck=(""[^""]*""|'[^']*'|\S+)");
    }
}
