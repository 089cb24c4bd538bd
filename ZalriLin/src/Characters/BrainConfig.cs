namespace ZalriLin.Characters
{
    using System.Collections.Generic;

    /// <summary>
    /// The WindBot brain for a deck: which executor plays it, and how its play is
    /// tuned. A deck with no brain of its own plays the character's brain as-is.
    /// </summary>
    public class BrainConfig
    {
        /// <summary>The executor that plays the deck.</summary>
        public string executor = "Lucky";

        /// <summary>Tuning values by name.</summary>
        public Dictionary<string, float> knobs = new Dictionary<string, float>();

        /// <summary>
        /// The difficulty tier, or null to inherit.
        /// </summary>
        public string difficulty;

        /// <summary>
        /// The rule set a deck's brain runs under, or null to inherit.
        /// </summary>
        public string rules;
    }
}
