using System;
using System.Collections.Generic;
using System.Linq;
using WindBot;
using WindBot.Game;
using WindBot.Game.AI;
using ZalriLin.Bots;
using YGOSharp.OCGWrapper;

namespace ZalriLin.Bot
{
    /// <summary>
    /// Mirrors the packet stream each duel seat receives into its own WindBot
    /// game state. An Insight then reads the opponent's mirror, so it can
    /// reflect only what the server has sent to that opponent's seat.
    /// </summary>
    public static class DuelStateBus
    {
        /// <summary>
        /// Human keys are this prefix plus ":p0", ":p1" or ":obs". DeckPathOf also uses the bare
        /// prefix as a fallback deck key.
        /// </summary>
        public const string HumanSeatPrefix = "human";
        private const string LogPrefix = "[YGOL bus] ";

        /// <summary>Set once an insight above None is requested. Until then,
        /// every feed returns after a plain read.</summary>
        public static volatile bool Active;

        /// <summary>
        /// This one lock guards all three dictionaries. Packet parsing runs outside it, under each
        /// stream's own lock.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Stream> streams = new Dictionary<string, Stream>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> deckPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, InsightLevel> overrides = new Dictionary<string, InsightLevel>(StringComparer.Ordinal);

        /// <summary>Drops every stream and registered deck and stops mirroring
        /// until the next insight is requested. Overrides are kept.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                streams.Clear();
                deckPaths.Clear();
                // With Active false, every On*Packet call returns before taking the lock. No
                // stream is recreated until InsightFor is called with a level above None.
                Active = false;
            }
        }

        /// <summary>Pins the insight level for a seat. Null removes the pin.</summary>
        public static void SetOverride(string seatKey, InsightLevel? level)
        {
            if (string.IsNullOrEmpty(seatKey))
                return;
            lock (gate)
            {
                if (level.HasValue)
                    overrides[seatKey] = level.Value;
                else
                    overrides.Remove(seatKey);
            }
        }

        public static void ClearOverrides()
        {
            lock (gate)
                overrides.Clear();
        }

        public static InsightLevel? OverrideFor(string seatKey)
        {
            if (string.IsNullOrEmpty(seatKey))
                return null;
            lock (gate)
                return overrides.TryGetValue(seatKey, out InsightLevel level) ? level : null;
        }

        /// <summary>Registers a seat's deck file, possibly before its first packet.
        /// A later registration replaces it. A deck learned from the seat's own
        /// client never replaces a registered one.</summary>
        public static void RegisterSeatDeck(string seatKey, string deckPath)
        {
            if (string.IsNullOrEmpty(seatKey) || string.IsNullOrEmpty(deckPath))
                return;
            lock (gate)
                deckPaths[seatKey] = deckPath;
        }

        /// <summary>Roles follow the self type: 0 and 1 play, and anything else
        /// watches. A spectator stream is never taken as an opponent.</summary>
        public static void OnHumanPacket(int selfType, byte[] packet)
        {
            // Packets under two bytes are dropped. While the bus is inactive this returns without
            // locking.
            if (!Active || packet == null || (packet.Length < 2))
                return;
            // Every spectator shares the single "human:obs" stream.
            bool player = (selfType == 0) || (selfType == 1);
            Feed(HumanSeatPrefix + ":" + (player ? ("p" + selfType) : "obs"),
                player ? SeatRole.Player : SeatRole.Spectator, packet, null);
        }

        public static void OnBotPacket(GameClient client, byte[] packet)
        {
            if (!Active || (client == null) || (packet == null) || (packet.Length < 2))
                return;
            // A bot without a username has no key to file its packets under, so they are dropped.
            if (string.IsNullOrEmpty(client.Username))
                return;
            // The client's deck file is kept only when no deck is already registered under this
            // name.
            Feed(client.Username, SeatRole.Player, packet, client.DeckFile);
        }

        /// <summary>Feeds a packet for a playing seat under the given key.</summary>
        public static void OnPacket(string seatKey, byte[] packet)
        {
            if (!Active || string.IsNullOrEmpty(seatKey) || (packet == null) || (packet.Length < 2))
                return;
            Feed(seatKey, SeatRole.Player, packet, null);
        }

        private static void Feed(string seatKey, SeatRole role, byte[] packet, string deckPath)
        {
            Stream stream;
            lock (gate)
            {
                if (!streams.TryGetValue(seatKey, out stream))
                {
                    stream = new Stream(seatKey, role);
                    streams[seatKey] = stream;
                }
                // The role is overwritten on every packet. A key that later feeds as a player
                // counts as an opponent from then on.
                stream.Role = role;
                // An explicitly registered deck always wins over one learned from a client.
                if (!string.IsNullOrEmpty(deckPath) && !deckPaths.ContainsKey(seatKey))
                    deckPaths[seatKey] = deckPath;
            }
            // Parsing outside the bus lock keeps one slow mirror from blocking other seats and
            // lookups. The stream's own lock still serializes its packets.
            stream.Feed(packet);
        }

        public static Insight InsightFor(string seatKey, InsightLevel level)
        {
            if (level != InsightLevel.None)
                Active = true;
            return new Insight(seatKey, level);
        }

        /// <summary>Returns the playing stream other than this seat's. A spectator
        /// stream does not count. Returns null if there is none or more than one.</summary>
        internal static Stream OpponentOf(string seatKey)
        {
            lock (gate)
            {
                Stream found = null;
                foreach (KeyValuePair<string, Stream> kv in streams)
                {
                    if (string.Equals(kv.Key, seatKey, StringComparison.Ordinal))
                        continue;
                    if (kv.Value.Role != SeatRole.Player)
                        continue;
                    // A second candidate gives null rather than a guess. An example is two players
                    // plus a caller whose key matches neither.
                    if (found != null)
                        return null;
                    found = kv.Value;
                }
                return found;
            }
        }

        internal static string DeckPathOf(string seatKey)
        {
            if (string.IsNullOrEmpty(seatKey))
                return null;
            lock (gate)
            {
                if (deckPaths.TryGetValue(seatKey, out string path))
                    return path;
                // Human streams ("human:p0", ...) fall back to the deck registered under "human".
                if (seatKey.StartsWith(HumanSeatPrefix, StringComparison.Ordinal)
                    && deckPaths.TryGetValue(HumanSeatPrefix, out path))
                    return path;
                return null;
            }
        }

        /// <summary>
        /// Logging failures are swallowed so diagnostics can never break packet handling.
        /// </summary>
        internal static void Warn(string message)
        {
            try
            {
                BotHost.Log.Warning(LogPrefix + message);
            }
            catch (Exception)
            {
                // Logging is diagnostics, never load-bearing.
            }
        }

        internal sealed class Stream
        {
            internal readonly string Key;
            internal SeatRole Role;
            private GameBehavior mirror;
            private bool mirrorFailed;
            private readonly object sync = new object();
            /// <summary>
            /// The baseline is taken on the first packet whose duel turn differs from this value.
            /// </summary>
            private int turnSeen = -1;
            private List<int> handAtTurnStart = new List<int>();

            internal Stream(string key, SeatRole role)
            {
                Key = key;
                Role = role;
            }

            /// <summary>Called outside the bus lock. The mirror is guarded by its
            /// own lock because it is not reentrant.</summary>
            internal void Feed(byte[] packet)
            {
                lock (sync)
                {
                    // After a failed mirror creation this stays null, and every later packet for
                    // this seat is dropped.
                    GameBehavior gb = Mirror();
                    if (gb == null)
                        return;
                    try
                    {
                        using (var ms = new System.IO.MemoryStream(packet, false))
                        using (var br = new System.IO.BinaryReader(ms))
                            gb.YGOL_MirrorPacket(br);
                    }
                    catch (Exception ex)
                    {
                        // An exception must not reach the receiving thread that feeds this stream.
                        DuelStateBus.Warn(Key + ": mirror packet: " + ex.GetType().Name + ": " + ex.Message);
                        // A failed packet does not update the draw baseline.
                        return;
                    }
                    // This runs after the packet is applied. The baseline is therefore the hand
                    // after the new turn's first packet, not before it.
                    TrackDraws(gb);
                }
            }

            private void TrackDraws(GameBehavior gb)
            {
                Duel duel = gb.YGOL_MirrorDuel;
                if (duel == null || duel.Turn == turnSeen)
                    return;
                turnSeen = duel.Turn;
                // The hand at a turn's first packet is the baseline for DrawnThisTurn.
                handAtTurnStart = Ids(duel.Fields[0]?.Hand);
            }

            private GameBehavior Mirror()
            {
                // Creation is tried once. After a failure every call returns null without
                // retrying.
                if (mirror != null || mirrorFailed)
                    return mirror;
                try
                {
                    var client = new GameClient(new WindBotInfo()
                    {
                        Name = "mirror:" + Key,
                        Debug = false,
                        Hand = 0
                    });
                    // MirrorExecutor adds no behavior, so the mirror only tracks state and never
                    // decides plays.
                    mirror = GameBehavior.YGOL_CreateMirror(client, (ai, duel) => new MirrorExecutor(ai, duel));
                }
                catch (Exception ex)
                {
                    mirrorFailed = true;
                    DuelStateBus.Warn(Key + ": no mirror (" + ex.GetType().Name + ": " + ex.Message
                        + ") — insight unavailable for this seat");
                }
                return mirror;
            }

            internal bool Started
            {
                get
                {
                    lock (sync)
                        return (mirror != null) && (mirror.YGOL_MirrorDuel?.Fields[0]?.Hand != null);
                }
            }

            private ClientField Own
            {
                get
                {
                    // This takes no lock of its own, so callers must hold sync.
                    return mirror?.YGOL_MirrorDuel?.Fields[0];
                }
            }

            internal int[] Hand()
            {
                lock (sync)
                    return Ids(Own?.Hand).ToArray();
            }

            internal int[] Grave()
            {
                lock (sync)
                    return Ids(Own?.Graveyard).ToArray();
            }

            internal int[] Banished()
            {
                lock (sync)
                    return Ids(Own?.Banished).ToArray();
            }

            internal int[] SetBackrow()
            {
                lock (sync)
                {
                    ClientField f = Own;
                    if (f?.SpellZone == null)
                        return Array.Empty<int>();
                    // Id 0 marks a card this seat cannot identify. Such cards are skipped, while
                    // face-down cards with a known id are kept.
                    return f.SpellZone.Where(c => (c != null) && (c.Id != 0) && c.IsFacedown())
                        .Select(c => c.Id).ToArray();
                }
            }

            internal int[] SetMonsters()
            {
                lock (sync)
                {
                    ClientField f = Own;
                    if (f?.MonsterZone == null)
                        return Array.Empty<int>();
                    return f.MonsterZone.Where(c => (c != null) && (c.Id != 0) && c.IsFacedown())
                        .Select(c => c.Id).ToArray();
                }
            }

            /// <summary>Compares the hand with its state at the turn's first packet,
            /// matching copies one for one. Each card beyond those held then counts
            /// as drawn, including extra copies. A card returned to the hand also
            /// counts as drawn.</summary>
            internal int[] DrawnThisTurn()
            {
                lock (sync)
                {
                    List<int> now = Ids(Own?.Hand);
                    // Matching works on a copy, so repeated calls never consume the stored
                    // baseline.
                    var pool = new List<int>(handAtTurnStart);
                    var drawn = new List<int>();
                    foreach (int id in now)
                    {
                        // With baseline [A, A, B] and hand [A, B, A, A, C], the first A, B and A
                        // are matched, leaving [A, C] as drawn. Baseline cards no longer in hand
                        // are ignored.
                        int at = pool.IndexOf(id);
                        if (at >= 0)
                            pool.RemoveAt(at);
                        else
                            drawn.Add(id);
                    }
                    return drawn.ToArray();
                }
            }

            /// <summary>Returns every known card id in this seat's hand, graveyard,
            /// banished pile, extra deck and field zones. Face-down cards with a
            /// known id are included.</summary>
            internal List<int> Seen()
            {
                lock (sync)
                {
                    ClientField f = Own;
                    var ids = new List<int>();
                    // Before any duel state exists, this returns an empty list.
                    if (f == null)
                        return ids;
                    ids.AddRange(Ids(f.Hand));
                    ids.AddRange(Ids(f.Graveyard));
                    ids.AddRange(Ids(f.Banished));
                    ids.AddRange(Ids(f.ExtraDeck));
                    // The zone arrays are checked here, while null pile lists are handled inside
                    // Ids.
                    if (f.MonsterZone != null)
                        ids.AddRange(Ids(f.MonsterZone));
                    if (f.SpellZone != null)
                        ids.AddRange(Ids(f.SpellZone));
                    return ids;
                }
            }

            /// <summary>
            /// Null entries and id 0 are dropped, so every count covers only identified cards, one
            /// entry per copy.
            /// </summary>
            private static List<int> Ids(IEnumerable<ClientCard> cards)
            {
                var ids = new List<int>();
                if (cards == null)
                    return ids;
                foreach (ClientCard c in cards)
                    if (c != null && c.Id != 0)
                        ids.Add(c.Id);
                return ids;
            }
        }

        internal sealed class MirrorExecutor : Executor
        {
            internal MirrorExecutor(GameAI ai, Duel duel) : base(ai, duel)
            {
            }
        }
    }
}
