using System.Collections.Generic;

namespace ZalriLin.Bot
{
    /// <summary>What one in-process duel came to, and how long it took to get there.</summary>
    public sealed class LocalDuelOutcome
    {
        /// <summary>The engine player who won, or -1 when the duel ended without a winner.</summary>
        public int Winner = -1;

        /// <summary>
        /// Copied from the second byte of the core's end message. It is 4 after a surrender, and 0
        /// when the end message has no second byte.
        /// </summary>
        public int Reason;

        /// <summary>The table seat that took the first turn.</summary>
        public int FirstSeat;

        /// <summary>Set when the duel failed rather than ended.</summary>
        public string Error;

        public int Milliseconds;

        public int Messages;

        public int Turns;

        /// <summary>True when the duel was stopped at its turn horizon rather than played out.</summary>
        public bool Horizon;

        /// <summary>Every answer given, in order, when responses are recorded.</summary>
        public List<byte[]> Responses;

        /// <summary>
        /// Indexed by engine player, not table seat. Starts at the starting life points, follows
        /// the life-point messages, and never drops below 0.
        /// </summary>
        public readonly int[] Lp = new int[2];

        /// <summary>Each player's monster count at the moment the duel ended.</summary>
        public readonly int[] Monsters = new int[2];
    }
}
