namespace ZalriLin.Bots.Decisions
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// One WindBot instance's view of where its decisions go: the seat, its
    /// executor, deck and character, and the maker to ask. Null
    /// <see cref="decisions"/> inside the object means the process default
    /// applies.
    /// </summary>
    [Serializable]
    public class DecisionSeat
    {
        public string name;
        public string executor;
        public string deck;
        public string character;
        /// <summary>
        /// Null or empty falls back to BotHost.Decisions.
        /// </summary>
        public string decisions;
    }

    /// <summary>One decision a seat must make: its kind, bounds and options, with the duel as the seat sees it. A maker that cannot answer returns null.</summary>
    [Serializable]
    public class DecisionRequest
    {
        public int version = 1;
        public string kind;
        public string seat;
        public int prompt;
        public bool cancelable;
        public int hint;
        public long description;
        public int code;
        /// <summary>
        /// The target total for a "sum" request, or the number of counters to place for "counter".
        /// </summary>
        public int value;
        /// <summary>
        /// Unless a request says otherwise, exactly one option is chosen.
        /// </summary>
        public int min = 1;
        public int max = 1;
        /// <summary>
        /// For "sum", the chosen values must add up to the target exactly.
        /// </summary>
        public bool exact;
        /// <summary>
        /// Starts empty rather than null, because both makers read Count.
        /// </summary>
        public List<DecisionOption> options = new List<DecisionOption>();
        public DuelView duel;
    }

    /// <summary>One slot of a requested action.</summary>
    [Serializable]
    public class DecisionOption
    {
        public int index;
        public string action;
        public CardView card;
        public long description;
        public int value;
        /// <summary>
        /// An alternative amount for a "sum" option; it counts only when above zero.
        /// </summary>
        public int value2;
        public int player;
        public bool forced;
        public bool direct;
    }

    /// <summary>An answer: the indices to perform, in order. Empty with a cancelable request means decline.</summary>
    [Serializable]
    public class Decision
    {
        /// <summary>Counter placements, index-aligned with the request's options when kind is "counter".</summary>
        public List<int> counts;

        /// <summary>The chosen option indices, in order.</summary>
        public List<int> choose = new List<int>();

        /// <summary>
        /// The indices are copied into a new list.
        /// </summary>
        public static Decision Of(params int[] indices)
            => new Decision { choose = new List<int>(indices) };
    }
}
