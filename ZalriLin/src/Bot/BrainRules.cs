/*
 * Loads a deck's JSON rules into a BrainRules object and answers per-card questions from it:
 * score, forbidden, kept, preferred position and effect model. Load chooses the file and
 * deserialises it with Newtonsoft.Json. Normalize then replaces null sections with empty ones and
 * turns the string fields of every combo, response table, battle rule and effect model into typed
 * values once, so later lookups do no parsing. A missing file, a JSON null or any exception during
 * reading or normalising gives back the shared Empty instance; for an exception, the message comes
 * out through the error parameter. Every lookup treats card id 0 as "no card" and gives a neutral
 * answer for it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using YGOSharp.OCGWrapper.Enums;
using WindBot.Game;

namespace ZalriLin.Bot
{
    public class BrainRules
    {

        /// <summary>
        /// Returned for every failed or absent load; its source stays null, while a loaded
        /// instance's source holds the path it was read from.
        /// </summary>
        public static readonly BrainRules Empty = new BrainRules { source = null };

        /// <summary>
        /// Card id to score; PriorityOf gives 0 for unlisted cards, so a listed negative score
        /// ranks below any unlisted card.
        /// </summary>
        public Dictionary<int, float> priorities = new Dictionary<int, float>();

        public List<int> never = new List<int>();

        public List<Combo> combos = new List<Combo>();

        /// <summary>
        /// Raw strings as written in the file; PositionFor trims and lower-cases them at each
        /// lookup, not at load.
        /// </summary>
        public Dictionary<int, string> positions = new Dictionary<int, string>();

        public Responses responses = new Responses();

        public BattleRules battle = new BattleRules();

        /// <summary>
        /// After Normalize this holds no null models and no model whose kind parsed to Unknown.
        /// </summary>
        public Dictionary<int, EffectModel> effects = new Dictionary<int, EffectModel>();

        public List<int> keep = new List<int>();

        /// <summary>
        /// Set by Load to the path actually read, which can be the brain.json fallback rather than
        /// the requested name; JsonIgnore keeps a rules file from setting it.
        /// </summary>
        [JsonIgnore]
        public string source;

        /// <summary>
        /// Filled by Normalize with one line per dropped effect model of unknown kind; not read
        /// from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public List<string> warnings = new List<string>();

        [JsonIgnore]
        public bool IsEmpty
        {
            get
            {
                // True only when every section has no entries. Battle counts as empty only while
                // attackFacedown is still true, so a file that does nothing but turn off face-down
                // attacks is not empty.
                return priorities.Count == 0 && never.Count == 0 && combos.Count == 0 && positions.Count == 0
                    && responses.IsEmpty && battle.IsEmpty && effects.Count == 0 && keep.Count == 0;
            }
        }

        /// <summary>
        /// Example: with priorities {123: 5}, PriorityOf(123) is 5, while PriorityOf(456) and
        /// PriorityOf(0) are both 0.
        /// </summary>
        public float PriorityOf(int cardId)
        {
            float v;
            return cardId != 0 && priorities.TryGetValue(cardId, out v) ? v : 0f;
        }

        public bool IsForbidden(int cardId)
        {
            return cardId != 0 && never.Contains(cardId);
        }

        public bool IsKept(int cardId)
        {
            // The Count test lets an empty keep list answer false without scanning.
            return cardId != 0 && keep.Count > 0 && keep.Contains(cardId);
        }

        /// <summary>
        /// A desc of -1 on either the model or the call acts as a wildcard; the model is withheld
        /// only when both are set and differ. Example: a model with desc 2 is returned for
        /// EffectFor(id, 2) and EffectFor(id), and null comes back for EffectFor(id, 3).
        /// </summary>
        public EffectModel EffectFor(int cardId, int desc = -1)
        {
            EffectModel m;
            if (cardId == 0 || !effects.TryGetValue(cardId, out m) || m == null)
            {
                return null;
            }
            if (m.desc >= 0 && desc >= 0 && m.desc != desc)
            {
                return null;
            }
            return m;
        }

        public string PositionFor(int cardId)
        {
            string p;
            // Null for id 0, an unlisted card or an empty string; otherwise, for example, " Attack
            // " becomes "attack".
            if (cardId == 0 || !positions.TryGetValue(cardId, out p) || string.IsNullOrEmpty(p))
            {
                return null;
            }
            return p.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns Empty, never null, for an empty directory, a missing file, a JSON null or an
        /// exception; only the exception case sets error.
        /// </summary>
        public static BrainRules Load(string directory, out string error, string fileName = null)
        {
            error = null;
            if (string.IsNullOrEmpty(directory))
            {
                return Empty;
            }
            // The named file when one is given and present, otherwise the directory's brain.json.
            // The named file replaces brain.json wholesale rather than merging.
            string name = string.IsNullOrWhiteSpace(fileName) ? "brain.json" : fileName.Trim();
            // Backslashes are turned into forward slashes, so the path stored in source and put
            // into error uses forward slashes.
            string path = Path.Combine(directory, name).Replace('\\', '/');
            // The retry happens only when a different name was asked for; if brain.json itself is
            // missing, nothing else is tried.
            if (!File.Exists(path) && name != "brain.json")
            {
                path = Path.Combine(directory, "brain.json").Replace('\\', '/');
            }
            if (!File.Exists(path))
            {
                return Empty;
            }
            try
            {
                // A section written as null in the JSON arrives as a null field; Normalize below
                // replaces it.
                BrainRules rules = JsonConvert.DeserializeObject<BrainRules>(File.ReadAllText(path));
                if (rules == null)
                {
                    return Empty;
                }
                // Normalize runs inside the try, so an exception thrown while normalising also
                // ends in Empty with an error message.
                rules.Normalize();
                rules.source = path;
                return rules;
            }
            catch (Exception ex)
            {
                // The caller gets Empty either way, so a broken file acts like an absent one
                // except for this message.
                error = path + ": " + ex.Message;
                return Empty;
            }
        }

        private void Normalize()
        {
            if (priorities == null) priorities = new Dictionary<int, float>();
            if (never == null) never = new List<int>();
            if (combos == null) combos = new List<Combo>();
            // Null combos are removed first because the next line calls Normalize on each
            // remaining combo.
            combos.RemoveAll(delegate (Combo c) { return c == null; });
            foreach (Combo c in combos) c.Normalize();
            if (positions == null) positions = new Dictionary<int, string>();
            if (responses == null) responses = new Responses();
            responses.Normalize();
            if (battle == null) battle = new BattleRules();
            battle.Normalize();
            if (effects == null) effects = new Dictionary<int, EffectModel>();
            if (keep == null) keep = new List<int>();
            // Id 0 is removed to match the lookups, which treat 0 as "no card".
            keep.RemoveAll(delegate (int id) { return id == 0; });
            if (warnings == null) warnings = new List<string>();
            // Bad keys are collected and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<int> bad = new List<int>();
            foreach (KeyValuePair<int, EffectModel> kv in effects)
            {
                if (kv.Value == null)
                {
                    bad.Add(kv.Key);
                    continue;
                }
                kv.Value.Normalize();
                // Only Unknown kinds are dropped; "other" or an empty kind maps to Other and the
                // model is kept.
                if (kv.Value.Kind == EffectKind.Unknown)
                {
                    warnings.Add("effects." + kv.Key + ": unknown kind '" + kv.Value.kind + "' (model ignored)");
                    bad.Add(kv.Key);
                }
            }
            foreach (int id in bad) effects.Remove(id);
        }
    }

    /// <summary>
    /// One card effect as written in JSON. Normalize parses the string fields into the typed
    /// properties below and clamps negative counts to 0, so Kind, Scope, What, Trigger, From, Count
    /// and CountAll are meaningful only after it has run.
    /// </summary>
    public class EffectModel
    {
        // JSON values, normalised into typed forms below.
        public string kind = "other";

        public string scope = "enemy";

        public string what = "monsters";

        public string count = "1";

        public string trigger = "own";

        public EffectFilter filter;

        public float amount;

        public string per;

        public EffectCost cost;

        public int? atk;

        public int? def;

        public int? level;

        public bool onAttacked;

        public int materials;

        public string from;

        /// <summary>
        /// -1 means the model applies to any prompt description in BrainRules.EffectFor.
        /// </summary>
        public int desc = -1;

        public DelayedCost delayed;

        // "During the End Phase, destroy this card."
        public bool endTurnDestroy;

        public bool selfHarm;

        public int enemyDraw;

        public int enemyMill;

        public int enemyDiscard;

        public int enemyGain;

        public EnemySummon enemySummon;

        [JsonIgnore]
        public bool HasEnemySide
        {
            get
            {
                // Normalize clamps the enemy counters to at least 0, so after it any non-zero
                // value here is positive.
                return enemyDraw != 0 || enemyMill != 0 || enemyDiscard != 0 || enemyGain != 0 || enemySummon != null;
            }
        }

        [JsonIgnore]
        public EffectKind Kind { get; private set; }

        [JsonIgnore]
        public EffectFrom From { get; private set; }

        [JsonIgnore]
        public EffectScope Scope { get; private set; }

        [JsonIgnore]
        public EffectWhat What { get; private set; }

        [JsonIgnore]
        public EffectTrigger Trigger { get; private set; }

        /// How many cards it takes or returns. 0 = all of them.
        [JsonIgnore]
        public int Count { get; private set; } = 1;

        /// <summary>
        /// Set together with Count 0 when count is "all" or "*".
        /// </summary>
        [JsonIgnore]
        public bool CountAll { get; private set; }

        /// Default Fusion Materials when the rules leave "materials" unset: two cards, the norm.
        [JsonIgnore]
        public int MaterialCount
        {
            // Example: a Fusion model with materials 0 gives 2, one with materials 3 gives 3, and
            // a Summon model with materials 0 gives 0.
            get { return materials > 0 ? materials : (Kind == EffectKind.Fusion ? 2 : 0); }
        }

        [JsonIgnore]
        public bool IsSummon
        {
            get { return Kind == EffectKind.Summon || Kind == EffectKind.Fusion; }
        }

        [JsonIgnore]
        public bool HasDelayedCost
        {
            // A delayed section with lp 0 does not count as a delayed cost.
            get { return (delayed != null && delayed.lp > 0) || endTurnDestroy; }
        }

        [JsonIgnore]
        public bool IsRemoval
        {
            get { return Kind == EffectKind.Destroy || Kind == EffectKind.Bounce || Kind == EffectKind.Banish; }
        }

        [JsonIgnore]
        public bool IsSingleRemoval
        {
            // Example: a destroy model with count "1" is single removal; count "2" or "all" is
            // not.
            get { return IsRemoval && !CountAll && Count == 1; }
        }

        /// <summary>
        /// Every typed property is recomputed from its string field, so running this again gives
        /// the same values.
        /// </summary>
        public void Normalize()
        {
            Kind = ParseKind(kind);
            Scope = ParseScope(scope);
            What = ParseWhat(what);
            Trigger = ParseTrigger(trigger);
            From = ParseFrom(from);
            if (materials < 0) materials = 0;
            if (enemyDraw < 0) enemyDraw = 0;
            if (enemyMill < 0) enemyMill = 0;
            if (enemyDiscard < 0) enemyDiscard = 0;
            if (enemyGain < 0) enemyGain = 0;
            if (enemySummon != null) enemySummon.Normalize();
            if (delayed != null) delayed.Normalize();
            // Example: "ALL" gives CountAll with Count 0; "3" gives 3; "0", "-2", "two" or a null
            // count give 1.
            string c = (this.count ?? "1").Trim().ToLowerInvariant();
            if (c == "all" || c == "*")
            {
                CountAll = true;
                Count = 0;
            }
            else
            {
                CountAll = false;
                int n;
                Count = int.TryParse(c, out n) && n > 0 ? n : 1;
            }
            if (filter != null) filter.Normalize();
            if (cost != null) cost.Normalize();
        }

        /// <summary>
        /// Several words map to one kind; null or empty gives Other, and any other unrecognised
        /// word gives Unknown, which BrainRules.Normalize then drops with a warning.
        /// </summary>
        public static EffectKind ParseKind(string s)
        {
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "destroy": return EffectKind.Destroy;
                case "bounce":
                case "return": return EffectKind.Bounce;
                case "banish":
                case "remove": return EffectKind.Banish;
                case "negate": return EffectKind.Negate;
                case "draw": return EffectKind.Draw;
                case "search": return EffectKind.Search;
                case "damage":
                case "burn": return EffectKind.Burn;
                case "gain":
                case "heal": return EffectKind.Gain;
                case "boost":
                case "equip": return EffectKind.Boost;
                case "protect": return EffectKind.Protect;
                case "summon":
                case "spsummon": return EffectKind.Summon;
                case "fusion":
                case "fusionsummon": return EffectKind.Fusion;
                case "position": return EffectKind.Position;
                case "level":
                case "levelchange": return EffectKind.LevelChange;
                case "other":
                case "": return EffectKind.Other;
                default: return EffectKind.Unknown;
            }
        }

        /// <summary>
        /// Unlike ParseKind, an unrecognised word here is not flagged: it silently becomes Enemy.
        /// </summary>
        public static EffectScope ParseScope(string s)
        {
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "self":
                case "own": return EffectScope.Self;
                case "any":
                case "either": return EffectScope.Any;
                case "both":
                case "all":
                case "symmetric": return EffectScope.Both;
                default:
                    // Most cards punish the opponent, so that is what an empty scope means.
                    return EffectScope.Enemy;
            }
        }

        public static EffectWhat ParseWhat(string s)
        {
            // "grave", "graveyard" and "deck" all map to Deck, and any unrecognised word becomes
            // Monsters.
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "backrow":
                case "spells":
                case "traps":
                case "spelltrap": return EffectWhat.Backrow;
                case "cards":
                case "field":
                case "any": return EffectWhat.Any;
                case "hand": return EffectWhat.Hand;
                case "grave":
                case "graveyard":
                case "deck": return EffectWhat.Deck;
                default:
                    return EffectWhat.Monsters;
            }
        }

        public static EffectFrom ParseFrom(string s)
        {
            // from has no initialiser, so a model without a from field gets Any; "deck" maps to
            // Grave.
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "hand": return EffectFrom.Hand;
                case "field": return EffectFrom.Field;
                case "grave":
                case "graveyard":
                case "gy":
                case "deck": return EffectFrom.Grave;
                default: return EffectFrom.Any;
            }
        }

        public static EffectTrigger ParseTrigger(string s)
        {
            // Any unrecognised value, including the default "own", gives Own.
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "enemysummon": return EffectTrigger.EnemySummon;
                case "enemyattack": return EffectTrigger.EnemyAttack;
                case "enemyactivate": return EffectTrigger.EnemyActivate;
                case "standby": return EffectTrigger.Standby;
                case "end": return EffectTrigger.End;
                case "any": return EffectTrigger.Any;
                default: return EffectTrigger.Own;
            }
        }

        /// <summary>
        /// Builds a one-line summary in which optional parts appear only when set; a model with
        /// default fields and kind "destroy" reads "destroy enemy monsters x1".
        /// </summary>
        public override string ToString()
        {
            return Kind.ToString().ToLowerInvariant() + " " + Scope.ToString().ToLowerInvariant() + " "
                + What.ToString().ToLowerInvariant() + " x" + (CountAll ? "all" : Count.ToString())
                + (amount != 0 ? " amount " + amount : string.Empty)
                + (per != null ? " per " + per : string.Empty)
                + (level != null ? " level " + level.Value : string.Empty)
                + (MaterialCount > 0 ? " materials " + MaterialCount + " from " + From.ToString().ToLowerInvariant() : string.Empty)
                + (delayed != null && delayed.lp > 0 ? " delayed lp " + delayed.lp : string.Empty)
                + (endTurnDestroy ? " endTurnDestroy" : string.Empty)
                + (onAttacked ? " onAttacked" : string.Empty);
        }
    }

    /// <summary>
    /// Normalize clamps atk and def at 0 and raises count to at least 1.
    /// </summary>
    public class EnemySummon
    {
        public int atk;

        public int def;

        public int count = 1;

        public void Normalize()
        {
            if (atk < 0) atk = 0;
            if (def < 0) def = 0;
            if (count < 1) count = 1;
        }
    }

    public class DelayedCost
    {
        public int lp;

        public void Normalize()
        {
            // After clamping, only a positive lp makes HasDelayedCost true.
            if (lp < 0) lp = 0;
        }
    }

    /// Which monsters an effect may target.
    public class EffectFilter
    {
        public int? levelEq;

        public int? levelMin;

        public int? levelMax;

        public int? atkMin;

        public int? atkMax;

        public string race;

        /// true = face-up only.
        public bool? faceup;

        /// <summary>
        /// An empty list is turned into null by Normalize, so it does not count as an id filter,
        /// which would otherwise reject every face-up card.
        /// </summary>
        public List<int> ids;

        /// Converted once at load, so a per-card check carries no string comparison.
        /// 0 = "no race requirement".
        [JsonIgnore]
        public int RaceMask { get; private set; }

        public void Normalize()
        {
            RaceMask = ParseRace(race);
            if (ids != null && ids.Count == 0) ids = null;
        }

        [JsonIgnore]
        public bool IsEmpty
        {
            // True when the filter has no stat, id or race requirement and faceup is unset.
            get { return !HasStatFilter && !faceup.HasValue; }
        }

        [JsonIgnore]
        private bool HasStatFilter
        {
            get
            {
                return levelEq.HasValue || levelMin.HasValue || levelMax.HasValue
                    || atkMin.HasValue || atkMax.HasValue || RaceMask != 0 || ids != null;
            }
        }

        /// "Spellcaster", "Winged Beast", etc. → the engine's race bit.
        public static int ParseRace(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Drops "-Type", spaces and hyphens and lower-cases the rest, so "Winged Beast",
            // "winged-beast" and "Winged Beast-Type" all become "wingedbeast".
            string key = s.Trim().Replace("-Type", string.Empty).Replace(" ", string.Empty)
                          .Replace("-", string.Empty).ToLowerInvariant();
            switch (key)
            {
                // Explicit cases cover names whose CardRace spelling differs from the text or
                // joins two words.
                case "spellcaster": return (int)CardRace.SpellCaster;
                case "wingedbeast":
                case "windbeast": return (int)CardRace.WindBeast;
                case "psychic":
                case "psycho": return (int)CardRace.Psycho;
                case "beastwarrior": return (int)CardRace.BeastWarrior;
                case "seaserpent": return (int)CardRace.SeaSerpent;
                case "divinebeast": return (int)CardRace.DivineBeast;
                default:
                    // Any other name is compared with the lower-cased CardRace member names; no
                    // match gives 0, so a misspelled race removes the race requirement rather than
                    // failing.
                    foreach (CardRace race in Enum.GetValues(typeof(CardRace)))
                    {
                        if (race.ToString().ToLowerInvariant() == key) return (int)race;
                    }
                    return 0;
            }
        }

        public bool Matches(ClientCard c)
        {
            if (c == null) return false;
            // A card with id 0 is handled like a face-down card, since its identity is unknown.
            bool facedown = c.Id == 0 || c.IsFacedown();
            if (faceup == true && facedown) return false;
            if (faceup == false && !facedown) return false;
            // The faceup test has already passed here, so a face-down card matches only a filter
            // with no stat, id or race requirement. Example: faceup unset and atkMin 1000 rejects
            // every face-down card.
            if (facedown) return !HasStatFilter;
            if (ids != null && !ids.Contains(c.Id)) return false;
            // Uses the live level and falls back to the card data's level when the live level is
            // 0.
            int level = c.Level > 0 || c.Data == null ? c.Level : c.Data.Level;
            // Monsters in the Monster Zone are judged by current attack; elsewhere, base attack
            // from the card data is used when it is present.
            int atk = c.Location == CardLocation.MonsterZone || c.Data == null ? c.Attack : c.Data.Attack;
            if (levelEq.HasValue && level != levelEq.Value) return false;
            if (levelMin.HasValue && level < levelMin.Value) return false;
            if (levelMax.HasValue && level > levelMax.Value) return false;
            if (atkMin.HasValue && atk < atkMin.Value) return false;
            if (atkMax.HasValue && atk > atkMax.Value) return false;
            // The race passes if either the live race or the data race shares a bit with the mask.
            if (RaceMask != 0 && (c.Race & RaceMask) == 0 && (c.Data == null || (c.Data.Race & RaceMask) == 0)) return false;
            return true;
        }
    }

    /// What an effect itself costs (separate from combo "when" gates).
    public class EffectCost
    {
        public int lp;

        public int tribute;

        public int discard;

        public void Normalize()
        {
            if (lp < 0) lp = 0;
            if (tribute < 0) tribute = 0;
            if (discard < 0) discard = 0;
        }

        [JsonIgnore]
        public bool IsEmpty
        {
            get { return lp == 0 && tribute == 0 && discard == 0; }
        }
    }
}
