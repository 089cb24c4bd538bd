/*
 * Holds per-card answers for prompts outside the main phase: chain policies, yes/no answers and
 * option choices, plus BattleRules, which lists card ids for attack decisions. Both are filled
 * from JSON, and their Normalize methods replace null collections with empty ones so lookups never
 * meet a null. Unlisted cards get default answers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using YGOSharp.OCGWrapper.Enums;
using WindBot;
using WindBot.Game;
using WindBot.Game.AI;

namespace ZalriLin.Bot
{
    /// How to answer everything that is NOT the main phase.
    public class Responses
    {
        public Dictionary<int, string> chain = new Dictionary<int, string>();

        public Dictionary<int, bool> yesNo = new Dictionary<int, bool>();

        public Dictionary<int, int> options = new Dictionary<int, int>();

        public List<int> preferOptions = new List<int>();

        [JsonIgnore]
        public bool IsEmpty
        {
            get { return chain.Count == 0 && yesNo.Count == 0 && options.Count == 0 && preferOptions.Count == 0; }
        }

        public void Normalize()
        {
            // These arrive from JSON, where an absent section deserialises to NULL rather than to
            // the field's initialiser. Tolerate it here instead of throwing per prompt later.
            if (chain == null) chain = new Dictionary<int, string>();
            if (yesNo == null) yesNo = new Dictionary<int, bool>();
            if (options == null) options = new Dictionary<int, int>();
            if (preferOptions == null) preferOptions = new List<int>();
        }

        public ChainPolicy ChainPolicyOf(int cardId)
        {
            string s;
            // Null, empty or unrecognised strings give Default; matching ignores case and
            // surrounding spaces, so " Always" gives Always.
            if (cardId == 0 || !chain.TryGetValue(cardId, out s) || string.IsNullOrEmpty(s))
            {
                return ChainPolicy.Default;
            }
            switch (s.Trim().ToLowerInvariant())
            {
                case "always": return ChainPolicy.Always;
                case "never": return ChainPolicy.Never;
                case "problematic": return ChainPolicy.Problematic;
                case "enemyturn": return ChainPolicy.EnemyTurn;
                default: return ChainPolicy.Default;
            }
        }

        /// Yes/no for a specific prompt description, falling back to the card id it encodes.
        public bool? YesNoFor(int desc)
        {
            bool b;
            // An entry for the exact description wins over an entry for the card.
            if (yesNo.TryGetValue(desc, out b)) return b;
            // Shifting right by 4 drops the low four bits; for example, desc 19745 gives card
            // 1234, and card 0 never matches.
            int card = desc >> 4;
            return card != 0 && yesNo.TryGetValue(card, out b) ? b : null;
        }
    }

    /// Which attacks the bot should make or never make.
    public class BattleRules
    {
        public List<int> attackInto = new List<int>();

        public List<int> avoidAttackInto = new List<int>();

        public List<int> neverAttackWith = new List<int>();

        public List<int> alwaysAttackWith = new List<int>();

        /// <summary>
        /// Defaults to true, and IsEmpty treats the rules as empty only while it is still true.
        /// </summary>
        public bool attackFacedown = true;

        [JsonIgnore]
        public bool IsEmpty
        {
            get
            {
                return attackInto.Count == 0 && avoidAttackInto.Count == 0
                    && neverAttackWith.Count == 0 && alwaysAttackWith.Count == 0 && attackFacedown;
            }
        }

        public void Normalize()
        {
            if (attackInto == null) attackInto = new List<int>();
            if (avoidAttackInto == null) avoidAttackInto = new List<int>();
            if (neverAttackWith == null) neverAttackWith = new List<int>();
            if (alwaysAttackWith == null) alwaysAttackWith = new List<int>();
        }
    }
}
