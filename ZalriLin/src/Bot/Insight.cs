using System;
using System.Linq;
using YGOSharp.OCGWrapper;

namespace ZalriLin.Bot
{
    /// <summary>
    /// A read-only view of the mirrored opponent of a duel seat. Hand, draws,
    /// graveyard and banished cards need the Hand level. Set cards need the
    /// Full level. The decklist is available at any level above None.
    ///
    /// State changes only through incoming packets.
    /// </summary>
    public sealed class Insight
    {
        /// <summary>
        /// The opponent is looked up again on each read, so this follows streams created after
        /// construction or after a Reset.
        /// </summary>
        private readonly string seatKey;

        internal Insight(string seatKey, InsightLevel level)
        {
            this.seatKey = seatKey;
            Level = level;
        }

        public InsightLevel Level { get; }

        /// <summary>True when the opponent's mirror has started a duel.
        /// Always false at level None.</summary>
        public bool Available
        {
            get
            {
                if (Level == InsightLevel.None)
                    return false;
                DuelStateBus.Stream opp = DuelStateBus.OpponentOf(seatKey);
                return (opp != null) && opp.Started;
            }
        }

        public int[] Hand => AtLeast(InsightLevel.Hand)?.Hand() ?? Array.Empty<int>();

        /// <summary>The hand cards beyond those held at the turn's first packet.</summary>
        public int[] DrawnThisTurn => AtLeast(InsightLevel.Hand)?.DrawnThisTurn() ?? Array.Empty<int>();

        public int[] SeenInGrave => AtLeast(InsightLevel.Hand)?.Grave() ?? Array.Empty<int>();

        public int[] SeenBanished => AtLeast(InsightLevel.Hand)?.Banished() ?? Array.Empty<int>();

        public int[] SetBackrow => AtLeast(InsightLevel.Full)?.SetBackrow() ?? Array.Empty<int>();

        public int[] SetMonsters => AtLeast(InsightLevel.Full)?.SetMonsters() ?? Array.Empty<int>();

        /// <summary>The opponent's deck, loaded from its registered deck file and
        /// cached after the first attempt. Empty if no file is known or the file
        /// fails to load.</summary>
        public int[] Decklist
        {
            get
            {
                if (Level == InsightLevel.None)
                    return Array.Empty<int>();
                // The cache is per Insight. A failed load caches an empty array and is not
                // retried. A missing path is not cached, so a later registration can still load.
                if (decklist != null)
                    return decklist;
                DuelStateBus.Stream opp = DuelStateBus.OpponentOf(seatKey);
                string path = (opp == null) ? null : DuelStateBus.DeckPathOf(opp.Key);
                if (path == null)
                    return Array.Empty<int>();
                try
                {
                    WindBot.Game.Deck deck = WindBot.Game.Deck.Load(path);
                    // One entry per copy, so duplicates in the deck file stay as repeated ids.
                    decklist = deck.Cards.Select(c => c.Id).ToArray();
                }
                catch (Exception ex)
                {
                    DuelStateBus.Warn("decklist for '" + path + "': " + ex.Message);
                    decklist = Array.Empty<int>();
                }
                return decklist;
            }
        }

        private int[] decklist;

        /// <summary>Returns how many copies of this card in the opponent's decklist
        /// have not been seen in their hand, graveyard, banished pile, extra deck
        /// or field. The result is never below 0.</summary>
        public int RemainingInDeck(int cardId)
        {
            int[] decklist = Decklist;
            // With no decklist the answer is 0 for every card at every level.
            if (decklist.Length == 0)
                return 0;
            int inDeck = decklist.Count(id => id == cardId);
            DuelStateBus.Stream opp = DuelStateBus.OpponentOf(seatKey);
            // Without a single opponent stream, nothing is subtracted and the full decklist count
            // is returned.
            if (opp == null)
                return inDeck;
            // For example, 3 listed with 1 in hand and 1 in the graveyard gives 1. Extra deck
            // cards are subtracted too. The clamp covers more copies seen than listed.
            int seen = opp.Seen().Count(id => id == cardId);
            return Math.Max(0, inDeck - seen);
        }

        private DuelStateBus.Stream AtLeast(InsightLevel need)
        {
            // A level below need, or an opponent without a started duel, yields null, which the
            // properties turn into an empty array.
            if (Level < need)
                return null;
            DuelStateBus.Stream opp = DuelStateBus.OpponentOf(seatKey);
            if (opp == null || !opp.Started)
                return null;
            return opp;
        }

        /// <summary>Accepts 0/1/2 or none/hand/full (case-insensitive).</summary>
        public static bool TryParseLevel(string text, out InsightLevel level)
        {
            // On false, level is still None.
            level = InsightLevel.None;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Input is trimmed and lower-cased first, so " Hand " and "FULL" both parse.
            switch (text.Trim().ToLowerInvariant())
            {
                case "none":
                case "0":
                    level = InsightLevel.None;
                    return true;
                case "hand":
                case "1":
                    level = InsightLevel.Hand;
                    return true;
                case "full":
                case "2":
                    level = InsightLevel.Full;
                    return true;
                default:
                    return false;
            }
        }

        public static string LevelName(InsightLevel level)
        {
            switch (level)
            {
                case InsightLevel.Hand: return "hand";
                case InsightLevel.Full: return "full";
                // Any value other than Hand or Full prints as "none".
                default: return "none";
            }
        }
    }
}
