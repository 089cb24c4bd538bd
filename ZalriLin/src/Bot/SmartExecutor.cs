/*
 * Answers a duel engine's prompts: combo-step gates and staple routines are registered before six
 * generic gates, which score every action on offer against a BoardView model and say yes only when
 * the asked card ranks first with a positive score. The battle and select hooks use the same model
 * to pick attacks, positions and targets, and keep the committed effect in openActivation for
 * later targeting prompts. Staleness flags tie each answer to one engine offer, and a lookahead
 * planner can re-rank the top idle actions. Optional journaling appends one JSON line per decision
 * or duel event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using WindBot;
using WindBot.Game;
using WindBot.Game.AI;
using ZalriLin.Bots;
using ZalriLin.Characters;
using YGOSharp.OCGWrapper;
using YGOSharp.OCGWrapper.Enums;

namespace ZalriLin.Bot
{
    // SmartExecutor subclasses DefaultExecutor and reads WindBot's Game API directly.
    // The Game.Is* helpers lie for face-down cards, so this file reads data through
    // ClientCard.Data where that matters.
    //
    // How a decision is made:
    //   1. COMBO    a combo from the character's rules that wants this card in
    //               this step fires it.
    //   2. STAPLE   a card DefaultExecutor already has a routine for keeps the
    //               default executor's judgement.
    //   3. SCORE    everything left is scored by simulation: the move is played
    //               on a small model of the duel, and the move that leaves the
    //               best board is made.
    [Deck("Smart", null, "Normal")]
    public class SmartExecutor : DefaultExecutor, IIdlePlanner
    {
        /// <summary>
        /// Static, so it applies to every executor in the process. Chatty combines it with the
        /// seat's own "verbose" knob, and Muted silences both.
        /// </summary>
        public static bool Verbose;       // every decision, with its score
        // Silences the bot's own reasoning log.
        public static bool Muted;
        /// <summary>
        /// When set, it wins over both the "seed" knob and the process RNG in the constructor.
        /// Every executor built afterwards therefore draws the same Easy score noise and the same
        /// Easy rule-off turns.
        /// </summary>
        public static int? SeedOverride;  // deterministic seed
        // per-duel decision journal, jsonl ( null = off )
        public static string JournalPath;
        // duel stamp for the journal's line ids
        public static int JournalDuel;
        /// <summary>
        /// Read once per executor, in the constructor. An executor whose lookahead knob resolves to
        /// 0 stores null instead, even when this is set. A later change to this field does not
        /// reach executors that are already built.
        /// </summary>
        public static ILookaheadOracle Oracle;  // link to the lookahead server, or null

        // Knobs shared by every SmartExecutor in the process. They win over
        // the seat's and the character's own knobs.
        public static IReadOnlyDictionary<string, float> KnobOverrides;

        /// <summary>
        /// Prefixes both the reasoning log and the journal warnings, so every line from this class
        /// can be picked out of the shared host log.
        /// </summary>
        const string LogPrefix = "[YGOL bot] ";

        /// <summary>
        /// Taken from the game's deck file. It is the key for the character lookup, the per-deck
        /// brain and the group knobs. It is null when the AI or its game is missing, and then no
        /// character is found.
        /// </summary>
        public string DeckPath { get; }
        public string CharacterId { get; }
        public BrainConfig Config { get; }
        public BrainRules Rules { get; }
        /// <summary>
        /// The game's own difficulty string wins over the brain config's. It picks the evaluator's
        /// CounterAttackWeight (Hard 1, Normal 0.5, Easy 0), turns on score noise at Easy only, and
        /// lets Easy switch its rules off for whole turns.
        /// </summary>
        public DifficultyLevel Difficulty { get; }

        /// <summary>
        /// Clamped to 0..1. Besides going to the evaluator, it sets the default unknownDefense, the
        /// score floor for attacks into uncertain defenders, and the last-resort attack choice in
        /// OnSelectPosition, which needs 0.6 or more.
        /// </summary>
        public float Aggression { get; }    // 0 = cautious, 1 = committed
        /// <summary>
        /// Clamped to 0..1. BestAttack turns it into a score floor of -TradeTolerance * 400 for
        /// even trades and for attacks that cost the bot LP. With the default 0.3, an even trade
        /// scoring -100 is kept and one scoring -150 is dropped.
        /// </summary>
        public float TradeTolerance { get; }// 0 = never scores an even trade
        /// <summary>
        /// Resolved in this order: SeedOverride, then a "seed" knob from the overrides, then one
        /// from the brain's knobs, then the process RNG, then 12345 when that RNG is null. Group
        /// knobs are not consulted here, unlike in Knob.
        /// </summary>
        public int Seed { get; }      // the bot's RNG: drives score noise
        // How much a single-target removal's best target must be worth before
        // the bot spends the card on it.
        public float RemovalPatience { get; }
        // The weakest attack-position monster a boost is banked on when it
        // wins no fight.
        public int BoostMinAtk { get; }
        /// <summary>
        /// Added to every normal summon, special summon and flip-set score, so putting a body on
        /// the field beats passing when the board delta alone is close to zero. Default 80;
        /// SpSummonScore adds another flat 20.
        /// </summary>
        public float SummonBias { get; }

        /// <summary>
        /// Handed to the evaluator, which weighs cards in hand with it; summon scoring lowers
        /// BotHand by one when the card comes from the hand. Default 130.
        /// </summary>
        public float HandCardValue { get; }

        /// <summary>
        /// Added only when EstimateMaterials expects the special summon to use up monsters, so an
        /// extra-deck summon can be pushed up or down against a plain special summon.
        /// </summary>
        public float ExtraSummonBias { get; }

        // Below this score a normal summon yields to a flip monster that can
        // be set instead.
        public float WeakBodyThreshold { get; }

        /// <summary>
        /// The level comes from DuelStateBus's per-username override when there is one, else from
        /// the "insight" knob clamped to 0..2. JournalTurn records the known enemy hand only at
        /// Hand level or higher, and only while the insight is available.
        /// </summary>
        public Insight Insight { get; }  // the opponent's hand, if the insight level allows it

        // -------- lookahead ----------------------------------------------
        //
        // When lookahead is on, the executor asks a simulation server to play
        // each ranked idle action out and blends its evaluation against the
        // static rank. Any failure falls back to the static order.

        public int Lookahead { get; }

        /// <summary>
        /// At least 2. The probe walk in YGOL_PlanIdle stops earlier when no action is left, when
        /// an action repeats, or when ToEndPhase comes up.
        /// </summary>
        public int LookaheadCandidates { get; } // how many ranked idle actions get simulated

        /// <summary>
        /// Passed unchanged to the oracle's Evaluate call as its turn count; negative knob values
        /// become 0. Default 6.
        /// </summary>
        public int LookaheadTurns { get; }

        /// <summary>
        /// The oracle's 0..1 value is centred on 0.5 and scaled by 2000, then by this weight. With
        /// weight 1, a value of 1.0 adds 1000, 0.0 takes 1000 away, and 0.5 leaves the rank points
        /// alone.
        /// </summary>
        public float LookaheadWeight { get; }   // how much the 0..1 simulated value tilts

        /// <summary>
        /// One budget for all candidates of a decision, not one per candidate. Once the elapsed
        /// time uses it up, the remaining candidates keep only their rank points.
        /// </summary>
        public int LookaheadMs { get; }     // per idle-decision time budget; 0 = none

        /// <summary>
        /// Each candidate gets (count - 1 - rank) times this value. With four candidates and the
        /// default 300 they start at 900, 600, 300 and 0, so the simulation has to beat those gaps
        /// to reorder them.
        /// </summary>
        public float LookaheadRankPoints { get; }	// static-order spread across candidates

        public enum DifficultyLevel { Easy, Normal, Hard }

        /// <summary>
        /// Null whenever lookahead is off, so YGOL_WantsPlan can test this field alone and never
        /// reach the static Oracle.
        /// </summary>
        readonly ILookaheadOracle lookaheadOracle;
        /// <summary>
        /// While true, the gates only report their verdict. MarkAnswered does nothing,
        /// ComboStepGate returns before it advances progress, openActivation is left alone and
        /// Journaling reads false. YGOL_PlanIdle sets it only inside a try/finally.
        /// </summary>
        bool plannerProbe;
        readonly bool verboseKnob;
        /// <summary>
        /// Re-rolled in every OnNewTurn. While false, ComboStepGate never fires and ReservedByCombo
        /// reserves nothing, so the generic gates are free to use combo cards.
        /// </summary>
        bool rulesActiveThisTurn = true;
        /// <summary>
        /// Seeded from Seed and shared between the score noise and the Easy rule coin flip. The
        /// order of those draws therefore decides every later value.
        /// </summary>
        readonly System.Random rng;
        /// <summary>
        /// Scores BoardView snapshots. Most decisions compare a score after a simulated move with
        /// one before it, so the evaluator's absolute level never matters, only its differences.
        /// </summary>
        readonly BoardEvaluator evaluator;
        // The defense an enemy monster whose defense the bot could not read is
        // presumed to carry. Derived from the Aggression knob unless set.
        readonly int unknownDefense;

        // How far through each combo is.
        readonly int[] comboProgress;
        /// <summary>
        /// Set when a oncePerTurn combo finishes and cleared for every combo in OnNewTurn.
        /// </summary>
        readonly bool[] comboDoneTurn;
        /// <summary>
        /// Set when a oncePerDuel combo finishes; nothing in the class clears it, so that combo
        /// stays spent for the executor's lifetime.
        /// </summary>
        readonly bool[] comboDoneDuel;

        // Scores are noisy by design at Easy, and must not jitter between two
        // sub-decisions of the same gate: the noise is sampled once per card.
        readonly float noiseSigma;
        /// <summary>
        /// Keyed by card reference. It is cleared on every phase change, by MarkAnswered and after
        /// the planner's probe, so one offer sees one stable draw per card.
        /// </summary>
        readonly Dictionary<ClientCard, float> noiseCache = new Dictionary<ClientCard, float>();

        /// <summary>
        /// Holds the last MainPhase object the gates saw. A different reference means the engine
        /// made a fresh offer, and IdleFresh clears idleStale when that happens.
        /// </summary>
        MainPhase seenMain;
        bool idleStale;   // true once a move or chain made the offered idle actions stale
        /// <summary>
        /// Plays the same role as seenMain, for the engine's BattlePhase offer and battleStale.
        /// </summary>
        BattlePhase seenBattle;
        bool battleStale;

        /// <summary>
        /// Set by OnSelectChain and cleared on each new phase. While a chain answer is pending,
        /// ActivateCandidates ranks the asked card against every card in this list.
        /// </summary>
        IList<ClientCard> chainCandidates;

        /// <summary>
        /// Added to a summon that needs no tributes when the bot has no monsters and the enemy
        /// shows any attack. Default 350.
        /// </summary>
        readonly float EmptyFieldUrgency;
        /// <summary>
        /// The boost assumed when an equip or boost amount is unknown. It is used for the equip
        /// veto, the equip-carrier choice and the journal's carrier label.
        /// </summary>
        const int UnknownBoostAmount = 500;
        /// <summary>
        /// Only set between the scoring and the journal write of a SimulatedSelection, so
        /// JournalSelect can attach each candidate's worth. It is null again before the method
        /// returns.
        /// </summary>
        Dictionary<ClientCard, float> selectionWorths;
        /// <summary>
        /// Subtracted from the worth of a card the rules mark as kept, in cost prompts. Such a card
        /// drops to the bottom of the ordering but can still be picked when nothing else can pay.
        /// </summary>
        const float KeepPenalty = 1e6f;
        /// <summary>
        /// A face-up monster whose rule priority is at least this counts as expensive field
        /// material, which cost selection tries to spare.
        /// </summary>
        const float FieldMaterialFloor = 2f;
        /// <summary>
        /// A summoned body must exceed the enemy's best attack minus this margin. Against 2500, a
        /// 1400 body is hopeless (1400 ≤ 1500) and a 1600 body passes.
        /// </summary>
        const int HopelessBodyMargin = 1000;

        // True where a card is a staple: DefaultExecutor's routine decides it.
        readonly HashSet<(int code, ExecutorType type)> staples = new HashSet<(int, ExecutorType)>();
        /// <summary>
        /// Counted in YGOL_PlanIdle: every planned decision, and every one where the simulation
        /// moved a candidate other than the static first to the top.
        /// </summary>
        int lookaheadDecisions, lookaheadOverrides;
        // Knob resolution: the shared and seat overrides, then the character's
        // brain, then the character's group knobs, then the passed default.
        readonly IReadOnlyDictionary<string, float> groupKnobs;
        /// <summary>
        /// The static KnobOverrides merged with this seat's game knobs, seat values winning. It is
        /// checked before any brain or group knob.
        /// </summary>
        readonly IReadOnlyDictionary<string, float> knobOverrides;

        // -------- journal state ------------------------------------------
        readonly string journalFile;
        /// <summary>
        /// Copied from the static JournalDuel at construction, so changing the static later labels
        /// only executors built afterwards.
        /// </summary>
        readonly int journalDuel;
        /// <summary>
        /// Raised before every line written, giving ids of the form character-duel-sequence that
        /// are unique within one executor.
        /// </summary>
        int journalSeq;
        /// <summary>
        /// The phase the journal last saw. JournalPhase flushes pending LP changes under this old
        /// phase before it moves on.
        /// </summary>
        DuelPhase journalPhase;
        bool journalSummonedThisTurn;
        bool journalDuelEnded;
        /// <summary>
        /// Set by a gate or a combo step before the engine moves the card. JournalMove claims it
        /// when a card with the same id enters our monster zone, and otherwise labels the summon as
        /// coming from an effect.
        /// </summary>
        PendingSummon? pendingSummon;
        /// <summary>
        /// Set by the position and summon-or-set hooks and consumed by the next summon line
        /// JournalMove writes, then cleared.
        /// </summary>
        string pendingPositionWhy;
        /// <summary>
        /// The best summon candidate the gate turned down, reset each turn and reported in the
        /// bot's endturn line.
        /// </summary>
        Dictionary<string, object> rejectedSummon;
        /// <summary>
        /// -1 marks that no LP baseline has been taken yet; the first JournalFlushLp call records
        /// the baseline without writing a line.
        /// </summary>
        int journalBotLp = -1;
        int journalEnemyLp = -1;
        /// <summary>
        /// Our own chain links still waiting to resolve, newest last. JournalMove charges cards
        /// that leave the field to the newest one.
        /// </summary>
        readonly List<ActivationTrack> activationTracks = new List<ActivationTrack>();
        /// <summary>
        /// The turn each of our cards was set face-down, keyed by reference. It is dropped when the
        /// card leaves the field and reported in the duelEnd field and backrow lists.
        /// </summary>
        readonly Dictionary<ClientCard, int> setTurns = new Dictionary<ClientCard, int>();
        /// <summary>
        /// Ids of our own known cards that were offered in any prompt during the duel, each id
        /// once; dumped in the duelEnd line.
        /// </summary>
        readonly HashSet<int> journalOffered = new HashSet<int>();
        /// <summary>
        /// Keys of the form id * 10000 + turn, so a held flip writes one journal line per card per
        /// turn however often the gate asks again.
        /// </summary>
        readonly HashSet<long> flipHeldLogged = new HashSet<long>();
        /// <summary>
        /// A snapshot of our monsters taken after each move. JournalVanished compares it with the
        /// live field to spot monsters that left without a move event of their own.
        /// </summary>
        readonly List<ClientCard> journalOurMonsters = new List<ClientCard>();

        /// <summary>
        /// Callable only once knobOverrides, a non-null Config.knobs and groupKnobs are in place,
        /// which the constructor ensures before its first call.
        /// </summary>
        float Knob(string name, float fallback)
        {
            float v;
            if (knobOverrides != null && knobOverrides.TryGetValue(name, out v))
                return v;
            if (Config.knobs != null && Config.knobs.TryGetValue(name, out v))
                return v;
            if (groupKnobs != null && groupKnobs.TryGetValue(name, out v))
                return v;
            return fallback;
        }

        // The seat's knobs win over the shared ones; unmentioned keys
        // keep the shared value.
        static IReadOnlyDictionary<string, float> Merge(
            IReadOnlyDictionary<string, float> shared, IReadOnlyDictionary<string, float> seat)
        {
            // An empty or missing seat map returns the shared map itself, which may be null.
            // Otherwise a fresh dictionary is built, so the shared map is never modified.
            if (seat == null || seat.Count == 0)
                return shared;
            var m = new Dictionary<string, float>();
            if (shared != null) foreach (var kv in shared) m[kv.Key] = kv.Value;
            foreach (var kv in seat) m[kv.Key] = kv.Value;
            return m;
        }

        static DifficultyLevel ParseDifficulty(string s)
        {
            // Trimmed and compared without case, so " Hard " reads as Hard. Null and every other
            // string fall through to Normal.
            if ("easy" == (s ?? string.Empty).Trim().ToLowerInvariant())
                return DifficultyLevel.Easy;
            if ("hard" == (s ?? string.Empty).Trim().ToLowerInvariant())
                return DifficultyLevel.Hard;
            return DifficultyLevel.Normal;
        }

        public SmartExecutor(GameAI ai, Duel duel) : base(ai, duel)
        {
            // Every executor the base class already registered with a concrete card id is marked
            // as a staple, alongside the ones RegisterStaples adds. The generic gates then return
            // negative infinity for those card and type pairs.
            foreach (var e in Executors)
                if (e.CardId > 0) staples.Add((e.CardId, e.Type));

            DeckPath = ai != null && ai.Game != null ? ai.Game.DeckFile : null;

            Character ch = null;
            BrainConfig brain = null;
            BrainRules rules = BrainRules.Empty;
            string parseError = null;
            // A failing character lookup or rules load does not stop construction. The message
            // goes into parseError, is shown in the startup log line, and the executor runs with
            // empty rules and a default brain.
            try {
                ch = CharacterRegistry.ForDeck(DeckPath);
                if (ch != null) {
                    // A deck-specific brain wins over the character's default one, and the rules
                    // load from the character's directory using that brain's rules reference.
                    brain = ch.BrainFor(DeckPath) ?? ch.brain;
                    rules = BrainRules.Load(ch.directory, out parseError,
                        brain != null ? brain.rules : null);
                }
            }
            catch (Exception e) { parseError = "character lookup failed: " + e.Message; }
            CharacterId = ch != null ? ch.id : null;
            Config = brain != null ? brain : new BrainConfig();
            // A brain without knobs gets an empty map, so Knob and the seed lookup below can read
            // Config.knobs without a null check.
            if (Config.knobs == null) Config.knobs = new Dictionary<string, float>();
            // Must be set before the first Knob call, since Knob reads it first.
            knobOverrides = Merge(KnobOverrides, ai != null && ai.Game != null
                ? ai.Game.YGOL_Knobs : null);
            try { groupKnobs = CharacterRegistry.GroupKnobs(DeckPath); }
            catch (Exception) { groupKnobs = null; }
            this.Rules = rules ?? BrainRules.Empty;
            // The game's difficulty string is used when the game supplies one; otherwise the
            // brain's difficulty setting is used.
            this.Difficulty = ParseDifficulty(ai?.Game?.YGOL_Difficulty ?? Config.difficulty);
            Aggression = BoardEvaluator.Clamp01(Knob("aggression", 0.5f));
            TradeTolerance = BoardEvaluator.Clamp01(Knob("tradeTolerance", 0.3f));
            // Scaled by 700 in ActivationScore. The default 0.5 makes single removal wait for a
            // target worth at least 350.
            RemovalPatience = Math.Max(0f, Knob("removalPatience", 0.5f));
            BoostMinAtk = Math.Max(0, (int) Knob("boostMinAtk", 1000f));
            this.EmptyFieldUrgency = Knob("emptyFieldUrgency", 350f);
            SummonBias = Knob("summonBias", 80f);
            HandCardValue = Knob("handCardValue", 130f);
            ExtraSummonBias = Knob("extraSummonBias", 0f);
            WeakBodyThreshold = Math.Max(0f, Knob("weakBodyThreshold", 700f));
            string user = ai != null && ai.Game != null ? ai.Game.Username : null;
            // A per-username override from DuelStateBus wins over the knob, which is truncated and
            // clamped to 0..2 before the cast.
            InsightLevel lvl = DuelStateBus.OverrideFor(user) ?? (InsightLevel)Math.Min(
                2, Math.Max(0, (int) Knob("insight", 0f)));
            Insight = DuelStateBus.InsightFor(user, lvl);
            verboseKnob = Knob("verbose", 0f) >= 1f;

            // Also passed to the oracle as its depth argument. Any value of 0 or below disables
            // planning entirely.
            Lookahead = Math.Max(0, (int) Knob("lookahead", 0f));
            LookaheadCandidates = Math.Max(2, (int) Knob("lookaheadCandidates", 4f));
            LookaheadTurns = Math.Max(0, (int) Knob("lookaheadTurns", 6f));
            LookaheadWeight = Knob("lookaheadWeight", 1f);
            LookaheadMs = Math.Max(0, (int) Knob("lookaheadMs", 1500f));
            LookaheadRankPoints = Knob("lookaheadRankPoints", 300f);
            // The oracle is captured only when lookahead is on, so a disabled seat never talks to
            // it.
            lookaheadOracle = Lookahead > 0 ? Oracle : null;
            float seedKnob;
            // Only the overrides map and the brain's own knobs are searched for "seed"; a seed in
            // group knobs has no effect here.
            Seed = SeedOverride ?? (knobOverrides != null && knobOverrides.TryGetValue("seed", out seedKnob)
                ? (int) seedKnob
                : Config.knobs.TryGetValue("seed", out float seedValue)
                    ? (int) seedValue : (WindBot.Program.Rand?.Next() ?? 12345));
            rng = new Random(Seed);
            evaluator = new BoardEvaluator
            {
                Aggression = this.Aggression,
                HandCardValue = this.HandCardValue,
                CounterAttackWeight = Difficulty == DifficultyLevel.Hard ? 1f
                    : Difficulty == DifficultyLevel.Normal ? 0.5f : 0f
            };
            // Gives Easy Gaussian noise with standard deviation 250 on every scored candidate and
            // attack; the other levels get none.
            noiseSigma = Difficulty == DifficultyLevel.Easy ? 250f : 0f;
            // A positive "unknownDefense" knob is used as is. Otherwise the value is 900 + 1200 *
            // (1 - Aggression): 1500 at the default 0.5, 900 at 1 and 2100 at 0.
            this.unknownDefense = (int) Knob("unknownDefense", 0f);
            if (unknownDefense <= 0)
                this.unknownDefense = (int) (900f + 1200f * (1f - Aggression));
            // The three combo arrays are indexed by a combo's position in Rules.combos, the same
            // index RegisterRuleLayer captures in its gates.
            comboProgress = new int[Rules.combos.Count];
            comboDoneTurn = new bool[Rules.combos.Count];
            comboDoneDuel = new bool[Rules.combos.Count];

            // The journal. Off unless a journal path is set.
            journalFile = JournalPath;
            // JournalOpen writes the start line at once and subscribes to the duel-result event,
            // so the journal state must be ready by this point.
            journalDuel = JournalDuel;
            if (journalFile != null) JournalOpen();

            BotHost.Log.Info(LogPrefix + "SmartExecutor for deck '"
                + (DeckPath ?? "?") + "'"
                + (ch != null ? " as character '" + ch.id + "'" : " (no owning character)")
                + " difficulty=" + Difficulty + " aggression=" + Aggression
                + " tradeTolerance=" + TradeTolerance
                + " seed=" + Seed + " insight=" + Insight.LevelName(Insight.Level)
                + " rules=" + (Rules.IsEmpty ? "none"
                    : Rules.source + " (" + Rules.combos.Count + " combos, "
                      + Rules.effects.Count + " effect models)")
                + (parseError != null ? " RULES ERROR: " + parseError : string.Empty)
                + (Rules.warnings.Count > 0 ? " RULES WARN: "
                    + string.Join("; ", Rules.warnings) : string.Empty));

            // The order of registration sets the order in which executors are consulted: combo
            // steps first, then staples, then the generic gates.
            RegisterRuleLayer();
            RegisterStaples();
            RegisterGenericGates();
        }

        // -------- registration -------------------------------------------

        void RegisterRuleLayer()
        {
            // Each combo step becomes its own executor on the step's card, gated by ComboStepGate.
            // cIdx and sIdx are fresh copies on every iteration, so each lambda keeps its own
            // combo and step pair rather than the loop's final values.
            for (int ci = 0; ci < Rules.combos.Count; ci++)
            {
                Combo combo = Rules.combos[ci];
                for (int si = 0; si < combo.steps.Count; si++)
                {
                    ComboStep step = combo.steps[si];
                    int cIdx = ci;
                    int sIdx = si;
                    Func<bool> gate = () => ComboStepGate(cIdx, sIdx);
                    // Summon, SpSummon, Repos and Set map to their own executor types; every other
                    // action registers as Activate.
                    switch (step.Action)
                    {
                        case RuleAction.Summon:
                            AddExecutor(ExecutorType.Summon, step.card, gate);
                            break;
                        case RuleAction.SpSummon:
                            AddExecutor(ExecutorType.SpSummon, step.card, gate);
                            break;
                        case RuleAction.Repos:
                            AddExecutor(ExecutorType.Repos, step.card, gate);
                            break;
                        case RuleAction.Set:
                            // A set step registers for whichever kind of set the card
                            // can make; an unknown card gets both.
                            NamedCard data = NamedCard.Get(step.card);
                            // A card NamedCard.Get knows as a monster registers only MonsterSet,
                            // any other known card only SpellSet, and a card it cannot find
                            // registers both.
                            bool monster = data != null && data.HasType(CardType.Monster);
                            bool spell = data != null && !monster;
                            if (monster || data == null)
                                AddExecutor(ExecutorType.MonsterSet, step.card, gate);
                            if (spell || data == null)
                                AddExecutor(ExecutorType.SpellSet, step.card, gate);
                            break;
                        default:
                            AddExecutor(ExecutorType.Activate, step.card, gate);
                            break;
                    }
                }
            }
        }

        void RegisterStaples()
        {
            // Registers the routine and records the pair as a staple, so the generic gate of that
            // type steps aside for it. Pairs are keyed by type too: one id can be a staple for
            // SpSummon and Activate at once, as one entry below shows.
            void Staple(ExecutorType type, int id, Func<bool> func)
            {
                AddExecutor(type, id, func);
                staples.Add((id, type));
            }
            // Each call ties one card id to the base-class routine of that name; the ids are data
            // and are used only as lookup keys.
            Staple(ExecutorType.Activate, 5318639, DefaultMysticalSpaceTyphoon);
            Staple(ExecutorType.Activate, 8267140, DefaultCosmicCyclone);
            Staple(ExecutorType.Activate, 5133471, DefaultGalaxyCyclone);
            Staple(ExecutorType.Activate, 14087893, DefaultBookOfMoon);
            Staple(ExecutorType.Activate, 94192409, DefaultCompulsoryEvacuationDevice);
            Staple(ExecutorType.Activate, 97077563, DefaultCallOfTheHaunted);
            Staple(ExecutorType.Activate, 73915051, DefaultScapegoat);
            Staple(ExecutorType.Activate, 23434538, DefaultMaxxC);
            Staple(ExecutorType.Activate, 14558127, DefaultAshBlossomAndJoyousSpring);
            Staple(ExecutorType.Activate, 59438930, DefaultGhostOgreAndSnowRabbit);
            Staple(ExecutorType.Activate, 73642296, DefaultGhostBelleAndHauntedMansion);
            Staple(ExecutorType.Activate, 97268402, DefaultEffectVeiler);
            Staple(ExecutorType.Activate, 24224830, DefaultCalledByTheGrave);
            Staple(ExecutorType.Activate, 10045474, DefaultInfiniteImpermanence);
            Staple(ExecutorType.Activate, 78474168, DefaultBreakthroughSkill);
            Staple(ExecutorType.Activate, 41420027, DefaultSolemnJudgment);
            Staple(ExecutorType.Activate, 84749824, DefaultSolemnWarning);
            Staple(ExecutorType.Activate, 40605147, DefaultSolemnStrike);
            Staple(ExecutorType.Activate, 53582587, DefaultTorrentialTribute);
            Staple(ExecutorType.Activate, 19613556, DefaultHeavyStorm);
            Staple(ExecutorType.Activate, 18144506, DefaultHarpiesFeatherDusterFirst);
            Staple(ExecutorType.Activate, 26412047, DefaultHammerShot);
            Staple(ExecutorType.Activate, 53129443, DefaultDarkHole);
            Staple(ExecutorType.Activate, 12580477, DefaultRaigeki);
            Staple(ExecutorType.Activate, 97169186, DefaultSmashingGround);
            Staple(ExecutorType.Activate, 35261759, DefaultPotOfDesires);
            Staple(ExecutorType.Activate, 1475311, DefaultAllureofDarkness);
            Staple(ExecutorType.Activate, 83326048, DefaultDimensionalBarrier);
            Staple(ExecutorType.Activate, 99330325, DefaultInterruptedKaijuSlumber);
            Staple(ExecutorType.SpSummon, 63941210, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 36956512, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 55063751, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 28674152, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 29726552, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 48770333, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 93332803, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 84769941, DefaultKaijuSpsummon);
            Staple(ExecutorType.SpSummon, 46772449, DefaultEvilswarmExcitonKnightSummon);
            Staple(ExecutorType.Activate, 46772449, DefaultEvilswarmExcitonKnightEffect);
            Staple(ExecutorType.Summon, 33015627, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 6616912, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 7733560, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 28929131, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 34137269, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 60222213, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 65314286, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 74530899, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 91712985, DefaultTimelordSummon);
            Staple(ExecutorType.Summon, 92435533, DefaultTimelordSummon);
        }

        void RegisterGenericGates()
        {
            // Registered without a card id, so these gates are consulted for any card of their
            // type that nothing earlier claimed. SummonGate sits on SummonOrSet, which is why
            // OnSelectMonsterSummonOrSet later picks the summon's face.
            AddExecutor(ExecutorType.Activate, ActivateGate);
            AddExecutor(ExecutorType.SpSummon, SpSummonGate);
            AddExecutor(ExecutorType.SummonOrSet, SummonGate);
            AddExecutor(ExecutorType.MonsterSet, MonsterSetGate);
            AddExecutor(ExecutorType.Repos, ReposGate);
            AddExecutor(ExecutorType.SpellSet, SpellSetGate);
        }

        // -------- duel events --------------------------------------------

        public override void OnNewTurn()
        {
            // The base class updates its own turn state first; the journal turn line and the combo
            // resets below rely on that.
            base.OnNewTurn();
            if (Journaling) JournalTurn();
            // Progress and per-turn completion reset at the start of every turn, the opponent's
            // included, while once-per-duel flags stay. The coin flip below draws from rng only at
            // Easy, thanks to the short circuit.
            for (int i = 0; i < comboProgress.Length; i++)
            {
                comboProgress[i] = 0;
                comboDoneTurn[i] = false;
            }
            // Easy sometimes plays a whole turn with its rules off.
            rulesActiveThisTurn = Difficulty != DifficultyLevel.Easy || rng.NextDouble() >= 0.5;
            if (Duel.Player == 0)
                Log("turn " + Duel.Turn + " rules "
                    + (rulesActiveThisTurn ? "on" : "off (easy)")
                    + " board=" + evaluator.Score(this.Bot, this.Enemy).ToString("0"));
        }

        public override void OnNewPhase()
        {
            base.OnNewPhase();
            noiseCache.Clear();	// fresh sub-decisions get fresh noise
            // A chain offer and a committed activation from the previous phase no longer describe
            // anything the engine can still ask about.
            chainCandidates = null;
            openActivation = null;
            if (Journaling) JournalPhase();
        }

        public override void OnChaining(int player, ClientCard card)
        {
            base.OnChaining(player, card);
            // A chain link by either player can change what the engine offers, so both offers go
            // stale until the engine sends new ones.
            idleStale = true;
            battleStale = true;
            if (Journaling) JournalChaining(player, card);
        }

        public override void OnChainSolved(int chainIndex)
        {
            base.OnChainSolved(chainIndex);
            if (Journaling) JournalChainSolved(chainIndex);
        }

        public override void OnChainEnd()
        {
            base.OnChainEnd();
            // With the committed plan gone, OpenModelledActivation can only find a modelled effect
            // through our own solving chain link.
            openActivation = null;
            if (Journaling) JournalChainEnd();
        }

        // A move means a card left its zone: the actions the engine had offered are
        // history, and the next query has to recompute.
        public override void OnMove(ClientCard card, int previousControler, int previousLocation,
            int currentControler, int currentLocation)
        {
            base.OnMove(card, previousControler, previousLocation, currentControler, currentLocation);
            idleStale = true;
            battleStale = true;
            if (Journaling) JournalMove(card, previousControler, previousLocation,
                currentControler, currentLocation);
        }

        public override void OnSelectChain(IList<ClientCard> cards)
        {
            base.OnSelectChain(cards);
            // Kept until the next phase, so ActivateCandidates can rank the whole chain offer when
            // the engine asks about each card in turn.
            chainCandidates = cards;
            if (Journaling) JournalOffered(cards);
        }

        // -------- query freshness ----------------------------------------

        // Is WindBot's MainPhase still the one offered, and has nothing moved
        // since the bot last answered on it?
        bool IdleFresh()
        {
            // A new MainPhase object means a new offer, so staleness resets. The same object after
            // a move or an answer stays stale. Freshness also needs our turn and a main phase;
            // otherwise the gates fall back to scoring only the asked card.
            MainPhase mp = Duel.MainPhase;
            if (!ReferenceEquals(mp, seenMain)) {
                seenMain = mp;
                idleStale = false;
            }
            return mp != null
                && !idleStale
                && Duel.Player == 0
                && (Duel.Phase == DuelPhase.Main1 || Duel.Phase == DuelPhase.Main2);
        }

        bool BattleFresh()
        {
            // Same as IdleFresh for the battle offer, without a phase check.
            BattlePhase bp = Duel.BattlePhase;
            if (!ReferenceEquals(bp, seenBattle)) {
                seenBattle = bp;
                battleStale = false;
            }
            return bp != null && !battleStale && Duel.Player == 0;
        }

        // Invalidate the query freshness whenever we answer a prompt, so the
        // next gating call does not re-rank the same offer. Not while the
        // planner is probing.
        void MarkAnswered()
        {
            // Beyond marking the offer answered, it also empties the noise cache, so the next
            // offer draws fresh noise for each card.
            if (plannerProbe) return;
            idleStale = true;
            battleStale = true;
            noiseCache.Clear();
        }

        // -------- mechanism: combos --------------------------------------

        // The verb a combo step emits, or 0. Summon travels as +card and Set as
        // -card because OnSelectMonsterSummonOrSet only receives the card.
        int comboSummonIntent;

        // The effect the gate has committed to and has not yet heard resolve;
        // the targeting hook reads it.
        EffectPlan openActivation;

        bool ComboStepGate(int ci, int si)
        {
            // Fires step si of combo ci only if every step between the combo's progress and si is
            // optional. With progress 1, steps 1 and 2 optional and step 3 required, step 1, 2 or
            // 3 may fire but step 4 may not.
            if (!rulesActiveThisTurn || Card == null) return false;
            Combo combo = Rules.combos[ci];
            if (comboDoneTurn[ci] || comboDoneDuel[ci]) return false;

            // Steps before the current progress never fire again within the same run of the combo.
            int expect = comboProgress[ci];
            if (si < expect) return false;
            for (int k = expect; k < si; k++)
                if (!combo.steps[k].optional) return false;

            ComboStep s = combo.steps[si];
            if (!Card.IsCode(s.card)) return false;
            // A step description below 0 accepts any effect of the card; otherwise only the
            // matching activation description fires it.
            if (s.Action == RuleAction.Activate &&
                s.desc >= 0 && ActivateDescription != s.desc) return false;
            // The combo's own condition is checked only when it starts. Once it is underway, later
            // steps test only their own step conditions.
            if (expect == 0 && combo.when != null
                && !combo.when.Holds(Bot, Enemy, Duel)) return false;
            if (s.when != null && !s.when.Holds(Bot, Enemy, Duel)) return false;
            // A negated activation is a wasted step.
            if (s.Action == RuleAction.Activate && DefaultCheckWhetherCardIsNegated(Card)) return false;

            // The probe gets its yes before any state changes, so walking the gates leaves
            // progress and plans untouched.
            if (plannerProbe) return true;

            // The model may be null when the rules describe no effect for this description;
            // OpenModelledActivation then returns nothing for targeting.
            if (s.Action == RuleAction.Activate)
                openActivation = new EffectPlan { Card = Card, Model = Rules.EffectFor(Card.Id, ActivateDescription) };

            // A finished combo resets to step 0 unless it is once per turn, so a repeatable combo
            // can run again in the same turn. A once-per-duel combo also resets, but its duel flag
            // blocks it from then on.
            comboProgress[ci] = si + 1;
            if (si + 1 >= combo.steps.Count) {
                if (combo.oncePerDuel) comboDoneDuel[ci] = true;
                if (combo.oncePerTurn) comboDoneTurn[ci] = true;
                else comboProgress[ci] = 0;
            }

            // Remember the verb, so OnSelectMonsterSummonOrSet can answer the same
            // card the way this combo wants it.
            MarkAnswered();
            // Set after MarkAnswered and consumed by the next SummonOrSet call for the same card
            // id.
            comboSummonIntent =
                s.Action == RuleAction.Summon ? Card.Id
                : s.Action == RuleAction.Set ? -Card.Id : 0;
            Log("rule: combo '" + (combo.name ?? "#" + (ci + 1)) + "' step "
                + (si + 1) + "/" + combo.steps.Count + ": " + s.Action + " " + Name(Card));

            // Summon, special summon and set steps on a monster or an unknown card become a
            // pending summon with no score, which the journal marks as coming from a combo. A set
            // step on any other card is written as a set line right away.
            if (Journaling)
            {
                string wh = "combo '" + (combo.name ?? "#" + (ci + 1)) + "' step " + (si + 1);
                switch (s.Action) {
                    case RuleAction.Summon: case RuleAction.SpSummon: case RuleAction.Set:
                        if (Card.IsMonster() || Card.Data == null)
                            JournalPendingSummon(s.Action == RuleAction.SpSummon ? "spsummon" : s.Action == RuleAction.Set ? "set" : "summon", Card, null, wh); else JournalSet(Card, null, wh); break;
                    case RuleAction.Repos: JournalRepos(Card, wh); break;
                    default: JournalActivate(Card, ActivateDescription, null, wh); break;
                }
            }
            return true;
        }

        // Some unfinished combo still wants to take this action with this card,
        // so the generic gate must not take it early. Scans every unfinished
        // combo from its current progress, not just the next step.
        bool ReservedByCombo(int cardId, RuleAction action)
        {
            // Scans every step from each combo's current progress to its end, whether or not
            // earlier steps are optional, so a card used later in a combo stays reserved. Id 0 and
            // rule-off turns reserve nothing.
            if (!rulesActiveThisTurn || cardId == 0) return false;
            for (int c = 0; c < Rules.combos.Count; c++) {
                if (comboDoneTurn[c] || comboDoneDuel[c]) continue;
                Combo combo = Rules.combos[c];
                for (int s = comboProgress[c]; s < combo.steps.Count; s++) {
                    ComboStep st = combo.steps[s];
                    if (st.card != cardId) continue;
                    if (st.Action != action) continue;
                    // A combo not yet started whose condition fails reserves nothing; the break
                    // leaves only that combo's scan.
                    if (comboProgress[c] == 0 &&
                        combo.when != null &&
                        !combo.when.Holds(Bot, Enemy, Duel)) break;
                    return true;
                }
            }
            return false;
        }

        // -------- guards common to the generic gates ---------------------

        bool IsStaple(ClientCard card, ExecutorType type)
        {
            // Matches the card's alias too, so a card whose Alias equals a staple id is handled as
            // that staple.
            if (card == null || card.Id == 0) return false;
            return staples.Contains((card.Id, type))
                || (card.Alias != 0 && staples.Contains((card.Alias, type)));
        }

        bool Forbidden(ClientCard card)
        {
            // A null card counts as forbidden, as does any id on the rules' forbidden list or in
            // the built-in table.
            return card == null || Rules.IsForbidden(card.Id)
                || Array.IndexOf(BuiltinNever, card.Id) >= 0;
        }

        // -------- Activate -----------------------------------------------

        bool ActivateGate()
        {
            // Ranks every activation on offer, not just the asked one, and says yes only when the
            // asked card and description are the best candidate with a positive score. Otherwise
            // the asked card yields.
            if (Card == null) return false;
            List<Candidate> cands = ActivateCandidates();
            List<Candidate> ranked = Rank(cands, (ref Candidate c)
                => ActivationScore(c.Card, c.Desc, out c.Why, out c.Plan)
                   + Noise(c.Card));
            if (ranked.Count == 0) return false;
            Candidate best = ranked[0];
            // The hold is logged only when the asked card heads the candidate list, so one offer
            // logs one hold instead of one per card.
            bool asked = AskedFirst(cands);
            if (best.Score <= 0f) {
                if (asked) LogRanked("activate: hold", ranked);
                return false;
            }
            // A candidate from a chain offer carries description -1, which matches whatever
            // description the engine is asking about.
            bool mine = ReferenceEquals(best.Card, Card)
                && (best.Desc == -1 || best.Desc == ActivateDescription);
            if (mine) {
                MarkAnswered();
                // An unmodelled fallback plan has a null model, which makes OpenModelledActivation
                // return null while this card's link solves.
                if (!plannerProbe) openActivation = best.Plan
                    ?? new EffectPlan { Card = Card, Model = null };
                LogRanked("activate " + Name(Card) + (best.Why != null ? " [" + best.Why + "]" : string.Empty), ranked);
                if (Journaling) JournalActivate(Card, ActivateDescription, best.Score, best.Why, best.Plan);
            }
            return mine;
        }

        List<Candidate> ActivateCandidates()
        {
            var list = new List<Candidate>();
            if (Journaling) { JournalOffered(chainCandidates); JournalOffered(Duel.MainPhase?.ActivableCards); JournalOffered(Duel.BattlePhase?.ActivableCards); }
            // A non-negative CurrentTiming with the card in the chain offer means a chain answer:
            // every chain candidate is ranked with description -1.
            if (CurrentTiming >= 0 && chainCandidates != null
                && chainCandidates.Contains(Card))
            {
                foreach (ClientCard c in chainCandidates)
                    list.Add(new Candidate { Card = c, Desc = -1 });
            }
            else if (IdleFresh() && Duel.MainPhase.ActivableCards.Contains(Card))
            {
                // The engine's own ( card, description ) pairs, in index order.
                MainPhase mp = Duel.MainPhase;
                // Main and battle offers pair cards and descriptions by index; a missing
                // description becomes -1.
                for (int i = 0; i < mp.ActivableCards.Count; i++)
                    list.Add(new Candidate { Card = mp.ActivableCards[i],
                        Desc = i < mp.ActivableDescs.Count ? mp.ActivableDescs[i] : -1 });
            }
            else if (BattleFresh() && Duel.BattlePhase.ActivableCards.Contains(Card))
            {
                BattlePhase bp = Duel.BattlePhase;
                for (int i = 0; i < bp.ActivableCards.Count; i++)
                    list.Add(new Candidate { Card = bp.ActivableCards[i],
                        Desc = i < bp.ActivableDescs.Count ? bp.ActivableDescs[i] : -1 });
            }
            // When the offer is stale, or does not contain the asked card, only the asked card
            // with its current description is scored, so the gate can still answer.
            if (list.Count == 0 || !list.Any(c => ReferenceEquals(c.Card, Card)))
            {
                list.Clear();
                list.Add(new Candidate { Card = Card, Desc = ActivateDescription });
            }
            return list;
        }

        float ActivationScore(ClientCard card, int desc, out string why)
        {
            // For callers that need only the reason; the simulated plan is discarded.
            return ActivationScore(card, desc, out why, out _);
        }

        float ActivationScore(ClientCard card, int desc, out string why, out EffectPlan plan)
        {
            why = null;
            plan = null;
            // Each veto returns negative infinity with a short reason. Rank sorts such scores
            // last, and the gates hold whenever the best score is 0 or below.
            if (Forbidden(card)) { why = "never"; return float.NegativeInfinity; }
            if (IsStaple(card, ExecutorType.Activate)) { why = "staple"; return float.NegativeInfinity; }
            if (ReservedByCombo(card.Id, RuleAction.Activate)) { why = "reserved"; return float.NegativeInfinity; }
            // Never ship a negated activation.
            if (DefaultCheckWhetherCardIsNegated(card)) { why = "negated"; return float.NegativeInfinity; }
            // Looked up once here and applied at several points below: Never vetoes, Always
            // short-circuits after the vetoes, EnemyTurn adds 200 off our turn, and Problematic
            // vetoes when nothing is happening.
            ChainPolicy policy = Rules.responses.ChainPolicyOf(card.Id);
            if (policy == ChainPolicy.Never) { why = "policy never"; return float.NegativeInfinity; }
            // An equip card needs a monster to land on. Without a modelled effect it also needs a
            // face-up attacker that a 500 boost would make worthwhile.
            if (card.HasType(CardType.Equip) && Bot.GetMonsterCount() == 0) { why = "no equip target"; return float.NegativeInfinity; }
            if (card.HasType(CardType.Equip) && Rules.EffectFor(card.Id, -1) == null
                && !Bot.GetMonsters().Any(mo => mo.IsFaceup() && mo.IsAttack() && WorthBoosting(mo, UnknownBoostAmount)))
            { why = "equip: no face-up attacker worth it"; return float.NegativeInfinity; }
            EffectModel m = Rules.EffectFor(card.Id, desc);
            if (m != null && m.selfHarm) { why = "selfHarm"; return float.NegativeInfinity; }
            // No modelled effect: read the card text for a removal that would
            // hit nothing of the opponent's or more of our own.
            if (m == null && !RemovalScopeOk(card, out string refusal)) {
                why = refusal;
                return float.NegativeInfinity;
            }
            if (!SummonBodyWorthIt(m, out string hopeless)) { why = hopeless; return float.NegativeInfinity; }

            // Rule priority composes after the vetoes above.
            float rulePriority = Rules.PriorityOf(card.Id) * 100f;
            // An Always policy scores 1100 plus priority, skipping the timing bonuses and
            // penalties but not the vetoes above.
            if (policy == ChainPolicy.Always) { why = "policy always"; return 1100f + rulePriority; }
            bool ownTurn = Duel.Player == 0;
            bool response = CurrentTiming >= 0;
            // Our own turn with no chain pending is the open window; every other case goes through
            // the response logic below.
            bool window = ownTurn && !response;
            float score;
            var sb = new StringBuilder();
            if (m != null)
            {
                // The effect is described: run the move on a model of the duel
                // and score what it does, then ask when it is wanted.
                plan = SimulateEffect(card, m);
                if (float.IsNegativeInfinity(plan.Delta))
                { why = plan.Why ?? "effect: no sensible target"; return float.NegativeInfinity; }
                // The simulated delta is measured against a board where the effect never resolves,
                // so it isolates what the effect itself adds.
                score = plan.Delta + rulePriority;
                sb.Append("effect ").Append(m.Kind.ToString().ToLowerInvariant())
                  .Append(" delta ").Append(plan.Delta.ToString("0"));
                if (plan.Target != null) sb.Append(" -> ").Append(Name(plan.Target));

                // Single removal waits for a target worth spending it on,
                // unless the enemy has lethal on board.
                if (m.IsSingleRemoval && plan.Candidates > 0)
                {
                    // With the default patience of 0.5 the threshold is 350. A best target worth
                    // 300 makes the removal wait unless the enemy's total attack reaches our LP.
                    float dangerous = RemovalPatience * 700f;
                    if (plan.BestTargetWorth < dangerous && !EnemyHasLethal())
                    {
                        why = "removal: waiting (best target worth " + plan.BestTargetWorth.ToString("0")
                            + " < " + dangerous.ToString("0") + ")";
                        return float.NegativeInfinity;
                    }
                }
                sb.Append(' ');
            }
            else
            {
                // Unmodelled: a flat score.
                score = 100f + rulePriority;
                sb.Append(window ? "own turn" : string.Empty);
            }
            // A field spell from the hand replaces the one already in play.
            if (card.HasType(CardType.Field) && card.Location == CardLocation.Hand
                && Bot.SpellZone[5] != null)
                score -= Bot.SpellZone[5].IsCode(card.Id) ? 500f : 200f;

            // The field-zone penalty above applies in every timing: replacing a field spell with
            // the same code costs 500, and any other field spell costs 200. In the window, an
            // effect with a specific trigger also loses 300, while untimed ones keep their score.
            if (window)
            {
                // The bot's own turn, nobody is chaining: a trigger that is
                // not due is a reason to wait.
                if (m != null && m.Trigger != EffectTrigger.None
                              && m.Trigger != EffectTrigger.Any)
                { score -= 300f; sb.Append("saving for ").Append(m.trigger); }
                why = sb.ToString().Trim();
                return score;
            }

            // Player 1 is the opponent throughout this class; these flags read the last chain and
            // summon from the engine's view.
            bool chainEnemy = Duel.LastChainPlayer == 1;
            bool summonEnemy = Duel.LastSummonPlayer == 1;
            // Any problematic enemy card, as judged by the library's utility, counts as a threat
            // and adds a bonus in both branches below.
            bool threat = Util.GetProblematicEnemyCard(0, false) != null;
            bool underAttack = Bot.UnderAttack;
            bool enemyEnd = !ownTurn && Duel.Phase == DuelPhase.End;

            // Timing bonuses are collected here and added only at the end, so a negative delta on
            // a Position or Protect effect can cancel them.
            float trigger = 0f;
            if (m != null)
            {
                bool due;
                switch (m.Trigger)
                {
                    case EffectTrigger.EnemySummon: due = summonEnemy; break;
                    case EffectTrigger.EnemyAttack: due = underAttack; break;
                    case EffectTrigger.EnemyActivate: due = chainEnemy; break;
                    case EffectTrigger.Standby: due = Duel.Phase == DuelPhase.Standby; break;
                    case EffectTrigger.End: due = Duel.Phase == DuelPhase.End; break;
                    case EffectTrigger.Any: due = true; break;
                    default: due = false; break;
                }
                // An effect with no set trigger earns 100 when anything reactive is happening.
                // Trigger None with nothing happening loses 200, while Any just keeps its delta.
                if (m.Trigger == EffectTrigger.None || m.Trigger == EffectTrigger.Any)
                {
                    if (chainEnemy || summonEnemy || threat || underAttack || enemyEnd)
                    { trigger += 100f; sb.Append("reactive "); }
                    else if (m.Trigger == EffectTrigger.None)
                    { score -= 200f; sb.Append("no trigger "); }
                }
                else if (due)
                { trigger += 150f; sb.Append("trigger ").Append(m.trigger).Append(' '); }
                else
                { score -= 300f; sb.Append("waiting for ").Append(m.trigger).Append(' '); }

                // Example: a modelled removal with Trigger EnemySummon and delta 400 just after an
                // enemy summon scores 400 + 150 = 550, plus 100 if a threat is present. When it is
                // not due it scores 400 - 300 = 100.
                if (threat)
                {
                    trigger += 100f;
                    sb.Append("threat ");
                }
                if (policy == ChainPolicy.EnemyTurn && !ownTurn)
                { trigger += 200f; sb.Append("policy-enemy-turn "); }
                // A Problematic policy holds its card until a threat, an enemy chain, an enemy
                // summon or an attack gives it a reason.
                if (policy == ChainPolicy.Problematic && !threat && !chainEnemy && !summonEnemy && !underAttack)
                { why = "policy problematic: quiet"; return float.NegativeInfinity; }
                // Chaining onto our own last link costs 400, so the bot rarely stacks its own
                // effects without a strong delta.
                if (response && Duel.LastChainPlayer == 0) { score -= 400f; sb.Append("self-chain "); }
                if (plan.Delta < 0)
                {
                    // A repositioning or protecting effect that worsens the board
                    // gets no window bonus.
                    if (m.Kind == EffectKind.Position || m.Kind == EffectKind.Protect)
                    { trigger = 0f; sb.Append("negative delta: no window bonus "); }
                }
                score += trigger;
                why = sb.ToString().Trim();
                return score;
            }

            // Unmodelled cards outside the window start from 100 plus priority. An enemy chain
            // while under attack gives 100 + 250 + 200 = 550. With nothing happening the score
            // drops to 100 - 200 = -100, and the card holds.
            if (chainEnemy) { trigger += 250f; sb.Append("respond "); }
            if (summonEnemy) { trigger += 150f; sb.Append("enemy-summon "); }
            if (threat) { trigger += 150f; sb.Append("threat "); }
            if (underAttack) { trigger += 200f; sb.Append("under-attack "); }
            if (enemyEnd) { trigger += 150f; sb.Append("enemy-end "); }
            if (policy == ChainPolicy.EnemyTurn && !ownTurn) { trigger += 200f; sb.Append("policy-enemy-turn "); }
            // Without any bonus, a Problematic card is refused outright instead of being scored at
            // -100.
            if (policy == ChainPolicy.Problematic && trigger <= 0)
            { why = "policy problematic: quiet"; return float.NegativeInfinity; }
            if (response && Duel.LastChainPlayer == 0) { score -= 400f; sb.Append("self-chain "); }
            if (trigger <= 0)
            {
                score -= 200f;
                sb.Append("no trigger");
            }
            else score += trigger;
            why = sb.ToString().Trim();
            return score;
        }

        // The context an effect is simulated in: the live fight when the bot
        // is under attack, and the enemy's last chain link.
        EffectContext EffectContextNow(ClientCard source,
            ClientCard target = null)
        {
            // UnknownPower stands for stats the bot cannot read, using the same presumed defense
            // as the board view.
            EffectContext ctx = new EffectContext
            {
                Source = source,
                Target = target,
                UnknownPower = unknownDefense
            };
            // The fight is attached only when the enemy's battling monster is really the enemy's,
            // so attack-trigger models see the live attacker and defender.
            if (Bot.UnderAttack && Enemy.BattlingMonster != null
                && Enemy.BattlingMonster.Controller == 1)
            {
                ctx.Attacker = Enemy.BattlingMonster;
                ctx.Defender = Bot.BattlingMonster;
            }
            // Only the enemy's newest chain link is attached, and only when the enemy chained
            // last.
            if (Duel.LastChainPlayer == 1 && Duel.CurrentChain.Count > 0)
            {
                ClientCard link = Duel.CurrentChain[Duel.CurrentChain.Count - 1];
                if (link != null && link.Controller == 1)
                    ctx.EnemyChainCard = link;
            }
            return ctx;
        }

        EffectPlan SimulateEffect(ClientCard card, EffectModel model)
        {
            // Two reference points are used. Delta is measured against a baseline where the effect
            // never resolves; BestTargetWorth is measured against the current board, without the
            // chain or fight context.
            var plan = new EffectPlan { Card = card, Model = model };
            BoardView view = BoardView.From(Bot, Enemy, unknownDefense);
            EffectContext ctx = EffectContextNow(card);
            // Counterfactual against a model of the effect that never resolves.
            float before = evaluator.Score(EffectSimulator.Baseline(view, ctx));
            // The current board without the context; only BestTargetWorth uses it.
            float boardNow = evaluator.Score(view);

            // A single-target effect is scored per legal target, not once against
            // the whole zone: removal answers one threat, and the question is
            // which one.
            bool onlyTarget = !model.CountAll && model.Count == 1;
            // A single-target removal, negate, position change or enemy-scoped boost is tried on
            // each enemy target. A single-target boost or protect is tried on each of our own
            // targets.
            bool singleRemoval = onlyTarget && (model.IsRemoval || model.Kind == EffectKind.Negate
                || model.Kind == EffectKind.Position
                || (model.Kind == EffectKind.Boost && model.Scope == EffectScope.Enemy));
            bool singleProtect = onlyTarget && !singleRemoval
                && (model.Kind == EffectKind.Boost || model.Kind == EffectKind.Protect);
            if (singleRemoval || singleProtect)
            {
                // Target lists come from the simulator's legality rules for the model, and for our
                // own side they take the source card into account.
                var targets = singleRemoval
                    ? EffectSimulator.EnemyTargets(model, Enemy)
                    : EffectSimulator.OwnTargets(model, Bot, card);
                // Protect and boost effects only make sense on monsters in our monster zone.
                if (singleProtect) targets.RemoveAll(t => t.Location != CardLocation.MonsterZone);
                // Applies when the model's DEF change is smaller than max(500, amount), which is
                // true of any ATK boost without a larger DEF part. An 800 boost with no DEF value
                // passes this test and gets filtered to face-up attackers.
                if (singleProtect && model.Kind == EffectKind.Boost && model.amount > 0
                    && (model.def ?? 0) < Math.Max(UnknownBoostAmount, (int) model.amount))
                {
                    targets.RemoveAll(t => !t.IsFaceup() || !t.IsAttack());
                    if (targets.Count == 0)
                    {
                        plan.Delta = float.NegativeInfinity;
                        plan.Why = "boost: no face-up attacker to carry it";
                        return plan;
                    }
                    // Only a boost that changes a fight, or lands on a real body.
                    targets.RemoveAll(t => !WorthBoosting(t, (int) model.amount));
                    // Example: a 500 boost on a 1500 attacker against a face-up 1800 wins that
                    // fight, so it is kept. Against 2500 it wins nothing and is kept only if the
                    // carrier's own ATK clears BoostMinAtk with nothing stronger facing it.
                    if (targets.Count == 0)
                    {
                        plan.Delta = float.NegativeInfinity;
                        plan.Why = "boost: wins no fight for anyone (and no real body >= "
                            + BoostMinAtk + " to bank it on)";
                        return plan;
                    }
                }
                if (targets.Count > 0)
                {
                    // Candidates records how many legal targets the single removal could choose
                    // from; ActivationScore applies its patience test only when this is positive.
                    plan.Candidates = targets.Count;
                    float best = float.MinValue;
                    foreach (ClientCard t in targets)
                    {
                        ctx.Target = t;
                        float v = evaluator.Score(EffectSimulator.Apply(
                            view, model, Bot, Enemy, ctx))
                                - before;
                        // Only a strictly better value replaces the best, so on a tie the earlier
                        // target in the list wins.
                        if (v > best) { best = v; plan.Target = t; }
                    }
                    plan.Delta = best;
                    // This context has no attacker or chain card, so BestTargetWorth measures the
                    // target's plain value on the board as it stands.
                    var after = new EffectContext { Target = plan.Target, UnknownPower = unknownDefense };
                    plan.BestTargetWorth = evaluator.Score(
                                    EffectSimulator.Apply(view, model, Bot, Enemy, after))
                                - boardNow;
                    return plan; // Target goes to the hook when the chain resolves
                }
            }
            // Effects with no single target, or whose target list came up empty, are simulated
            // once against the whole board with no target.
            ctx.Target = null;
            plan.Delta = evaluator.Score(EffectSimulator.Apply(view, model, Bot, Enemy, ctx))
                       - before;
            return plan;
        }

        // 2 = the boost wins a fight, 1 = it lands on a real body, 0 = worthless.
        int BoostValue(ClientCard carrier, int amount)
        {
            // A missing carrier is worth nothing.
            if (carrier == null) return 0;
            // With no known amount, only the carrier's own ATK matters: 1 when it reaches
            // BoostMinAtk, else 0.
            if (amount <= 0)
                return carrier.Attack >= BoostMinAtk ? 1 : 0;
            // Only face-up enemies count; attack-position ones are compared by ATK,
            // defense-position ones by DEF.
            int after = carrier.Attack + amount;
            bool settles = false;
            bool beatsAll = true, anyOpposing = false;
            foreach (ClientCard o in Enemy.GetMonsters())
            {
                if (o == null || !o.IsFaceup()) continue;
                anyOpposing = true;
                int od = o.IsAttack() ? o.Attack : o.Defense;
                if (carrier.Attack <= od && after > od) settles = true;
                if (carrier.Attack <= od) beatsAll = false;
            }
            // Example: 1500 + 500 against a face-up 1800 turns a loss into a win and returns 2.
            // Against 2500 nothing is won and beatsAll fails, so it returns 0.
            if (settles) return 2;
            // A strong body still gets 1 when no face-up enemy exists or it already beats all of
            // them: 1200 with BoostMinAtk 1000 on an empty enemy field returns 1.
            if (carrier.Attack >= BoostMinAtk && (!anyOpposing || beatsAll)) return 1;
            return 0;
        }

        bool WorthBoosting(ClientCard carrier, int amount) { return BoostValue(carrier, amount) > 0; }

        /// <summary>
        /// Compares the enemy's summed attack with our LP, ignoring blockers and battle results.
        /// </summary>
        bool EnemyHasLethal() { return BoardEvaluator.EnemyAttackTotal(Enemy) >= Bot.LifePoints; }

        // The modelled activation the prompt is about: our own solving chain
        // link if there is one, else what the gate last committed to.
        EffectPlan OpenModelledActivation()
        {
            // Our own solving link takes precedence. A committed plan for that card is returned
            // when it is modelled and withheld when it is not. A different card gets a fresh plan
            // from its default-description model, if it has one.
            ClientCard cur = Duel.GetCurrentSolvingChainCard();
            if (cur != null && cur.Controller == 0)
            {
                if (openActivation != null && ReferenceEquals(openActivation.Card, cur) && openActivation.Model == null)
                    return null;
                if (openActivation != null && ReferenceEquals(openActivation.Card, cur))
                    return openActivation;
                EffectModel live = Rules.EffectFor(cur.Id, -1);
                return live == null ? null : new EffectPlan { Card = cur, Model = live };
            }
            if (openActivation == null || openActivation.Model == null)
                return null;
            return openActivation;
        }

        // -------- SpSummon -----------------------------------------------

        bool SpSummonGate()
        {
            // Follows the same pattern as ActivateGate, over the engine's special summon list,
            // with pending-summon journaling instead of an activation line.
            if (Card == null) return false;
            List<Candidate> cands = IdleCandidates(Duel.MainPhase?.SpecialSummonableCards);
            List<Candidate> ranked = Rank(cands, (ref Candidate c)
                => SpSummonScore(c.Card, out c.Why) + Noise(c.Card));
            if (ranked.Count == 0) return false;
            Candidate best = ranked[0];
            bool asked = AskedFirst(cands);
            if (best.Score <= 0f)
            {
                if (asked) LogRanked("spsummon: hold", ranked);
                return false;
            }
            bool mine = ReferenceEquals(best.Card, Card);
            if (mine)
            {
                MarkAnswered();
                LogRanked("spsummon " + Name(Card)
                    + (best.Why != null ? " [" + best.Why + "]" : string.Empty), ranked);
                if (Journaling) JournalPendingSummon("spsummon", Card, best.Score, best.Why);
            }
            return mine;
        }

        float SpSummonScore(ClientCard card, out string why)
        {
            why = null;
            // The vetoes come in the same order as in the other gates: forbidden, staple, reserved
            // by a combo.
            if (Forbidden(card)) { why = "never"; return float.NegativeInfinity; }
            if (IsStaple(card, ExecutorType.SpSummon)) { why = "staple"; return float.NegativeInfinity; }
            if (ReservedByCombo(card.Id, RuleAction.SpSummon)) { why = "reserved"; return float.NegativeInfinity; }
            // A card whose own effect model is a summon effect has its resulting body checked
            // against the enemy's best attacker.
            EffectModel summonEffect = Rules.EffectFor(card.Id, -1);
            if (summonEffect != null && summonEffect.IsSummon
                && !SummonBodyWorthIt(summonEffect, out string sh))
            { why = sh; return float.NegativeInfinity; }
            // The card is added to a snapshot of the current board, so the score is the change the
            // summon makes.
            BoardView before = BoardView.From(Bot, Enemy, unknownDefense);
            float boardBefore = evaluator.Score(before);
            int atk = Math.Max(0, Atk(card));
            int def = Math.Max(0, Def(card));
            // Extra-deck cards are assumed to use up EstimateMaterials of our cheapest monsters,
            // which come off the model before the new body goes on.
            int materials = (card.IsExtraCard() || (card.Data != null && card.Data.IsExtraCard()))
                ? EstimateMaterials(card) : 0;
            BoardView after = BoardEvaluator.WithoutCheapestBotMonsters(before, materials);
            // The new body is placed as PreferAttack decides, so a 2000/2500 card is modelled in
            // defense.
            after = BoardEvaluator.WithBotMonster(after, atk, def,
                PreferAttack(atk, def), true, BoardEvaluator.ThreatOf(card));
            if (card.Location == CardLocation.Hand) after.BotHand--;
            // Example: a board delta of 300 with default bias and no priority scores 300 + 80 + 20
            // = 400, plus ExtraSummonBias when materials were used.
            float score = evaluator.Score(after) - boardBefore;
            score += SummonBias + 20f + Rules.PriorityOf(card.Id) * 100f;
            if (materials > 0) score += ExtraSummonBias;
            why = "delta " + score.ToString("0")
                + (materials > 0 ? " materials~" + materials : string.Empty);
            return score;
        }

        // -------- normal / flip / set ------------------------------------

        bool SummonGate()
        {
            // Same ranking pattern over the normal-summon list, plus a check that can trade a weak
            // summon for a flip monster set.
            if (Card == null) return false;
            List<Candidate> cands = IdleCandidates(Duel.MainPhase?.SummonableCards);
            List<Candidate> ranked = Rank(cands, (ref Candidate c)
                => SummonScore(c.Card, out c.Why) + Noise(c.Card));
            if (ranked.Count == 0) return false;
            Candidate best = ranked[0];
            bool asked = AskedFirst(cands);
            // The rejected best candidate is kept for the endturn journal line even when it scored
            // 0 or below.
            if (best.Score <= 0f)
            {
                if (asked) LogRanked("summon: hold", ranked);
                if (Journaling) JournalRejectedSummon(best);
                return false;
            }
            // A weak body yields to a flip monster that can be set instead.
            if (best.Score < WeakBodyThreshold
                && FlipSetBeatsWeakBody(best, out string flipWhy))
            {
                // Holding here leaves MonsterSetGate free to set the flip monster.
                if (asked) LogRanked("summon: hold [" + flipWhy + "]", ranked);
                if (Journaling) pendingPositionWhy = "flip from hand beats weak body";
                return false;
            }
            // Reached only with a positive score that either clears WeakBodyThreshold or beats
            // every settable flip monster.
            bool mine = ReferenceEquals(best.Card, Card);
            if (mine)
            {
                MarkAnswered();
                LogRanked("summon " + Name(Card) + (best.Why != null ? " [" + best.Why + "]" : string.Empty), ranked);
                if (Journaling) JournalPendingSummon("summon", Card, best.Score, best.Why);
            }
            return mine;
        }

        // The best settable flip monster, scored through the same board model
        // as the body it would replace.
        bool FlipSetBeatsWeakBody(Candidate best, out string why)
        {
            why = null;
            // A threshold of 0 disables the flip comparison, as does a missing best card.
            if (WeakBodyThreshold <= 0f || best.Card == null) return false;
            IList<ClientCard> sets = Duel.MainPhase?.MonsterSetableCards;
            if (sets == null || sets.Count == 0) return false;
            BoardView before = BoardView.From(Bot, Enemy, unknownDefense);
            float valueBefore = evaluator.Score(before);
            ClientCard choice = null;
            float choiceScore = float.NegativeInfinity;
            foreach (ClientCard set in sets)
            {
                // Only flip monsters that are not forbidden, not reserved for a combo set, and
                // need no tribute are considered.
                if (set == null || !IsFlipMonster(set)) continue;
                if (Forbidden(set) || ReservedByCombo(set.Id, RuleAction.Set)) continue;
                if (Level(set) > 4) continue;
                BoardView after = before.Clone();
                after.BotHand--;
                // The flip monster is modelled face-down with no threat and scored with bias and
                // priority but no noise, on the same baseline as the summon it competes with.
                float score = evaluator.Score(BoardEvaluator.WithBotMonster(after,
                    Math.Max(0, Atk(set)), Math.Max(0, Def(set)), false, false, 0f)) - valueBefore
                    + SummonBias + Rules.PriorityOf(set.Id) * 100f;
                if (score > choiceScore) { choiceScore = score; choice = set; }
            }
            // The flip set must beat the summon strictly; a tie keeps the summon.
            if (choice == null || choiceScore <= best.Score) return false;
            why = "set " + Name(choice) + " " + choiceScore.ToString("0") + " beats weak body " + Name(best.Card)
                + " " + best.Score.ToString("0");
            Log("summon held: " + why);
            return true;
        }

        float SummonScore(ClientCard card, out string why)
        {
            why = null;
            if (Forbidden(card)) { why = "never"; return float.NegativeInfinity; }
            if (IsStaple(card, ExecutorType.Summon)) { why = "staple"; return float.NegativeInfinity; }
            if (ReservedByCombo(card.Id, RuleAction.Summon)) { why = "reserved"; return float.NegativeInfinity; }
            // Flip monsters are refused as summons here and reach the field through
            // MonsterSetGate. This check reads only the type bit, not the card text.
            if (card.HasType(CardType.Flip)) { why = "flip: set instead"; return float.NegativeInfinity; }
            // A level 5+ card is refused while a face-up copy of it is already on our field.
            if (!UniqueFaceupMonsterOk(card)) { why = "already face-up"; return float.NegativeInfinity; }

            BoardView before = BoardView.From(Bot, Enemy, unknownDefense);
            float boardBefore = evaluator.Score(before);
            int atk = Math.Max(0, Atk(card));
            int def = Math.Max(0, Def(card));
            int level = Level(card);
            // Levels up to 4 need no tribute, 5 and 6 one, 7 and above two. A level 7 summon takes
            // the two cheapest monsters off the model first.
            int tributes = level <= 4 ? 0 : (level <= 6 ? 1 : 2);
            BoardView after = BoardEvaluator.WithoutCheapestBotMonsters(before, tributes);
            after.BotHand--;
            // Score both ways and keep the better: the engine decides ATK vs
            // DEF afterwards.
            float faceUpScore = evaluator.Score(BoardEvaluator.WithBotMonster(after, atk, def,
                true, true, BoardEvaluator.ThreatOf(card)));
            float faceDownScore = evaluator.Score(BoardEvaluator.WithBotMonster(after, atk, def,
                false, false, 0f));
            // The better of the two placements is kept, since the engine settles the face later
            // through OnSelectMonsterSummonOrSet.
            float score = Math.Max(faceUpScore, faceDownScore) - boardBefore;
            score += SummonBias + Rules.PriorityOf(card.Id) * 100f;
            // Example: delta plus bias of 300 on an empty field under enemy attack becomes 300 +
            // 350 = 650.
            if (tributes == 0 && Bot.GetMonsterCount() == 0
                && BoardEvaluator.EnemyAttackTotal(Enemy) > 0)
            {
                // An empty field with enemy pressure on it: the first
                // monster is worth more than its delta.
                score += EmptyFieldUrgency;
                why = "empty field, delta " + score.ToString("0");
                return score;
            }
            why = "delta " + score.ToString("0") + (tributes > 0 ? " tributes " + tributes : string.Empty);
            return score;
        }

        bool UniqueFaceupMonsterOk(ClientCard card)
        {
            // Levels 4 and below are never refused here.
            if (Level(card) <= 4) return true;
            return !Bot.GetMonsters().Any(m => m.IsCode(card.Id) && m.IsFaceup());
        }

        // -------- set monster --------------------------------------------

        static bool IsFlipMonster(int cardId)
        {
            // Id 0 is never a flip monster, and it is not cached.
            if (cardId == 0) return false;
            // The cache is static and shared by every executor, so it is only touched under its
            // lock. Two threads may both compute an id, but both store the same answer.
            lock (flipMonsterCache)
            {
                if (flipMonsterCache.TryGetValue(cardId, out bool cached))
                    return cached;
            }
            NamedCard data = NamedCard.Get(cardId);
            // The FLIP type bit or flip wording in a monster's text both count; an unknown card is
            // not flip.
            bool flip = data != null && (data.HasType(CardType.Flip)
                || (data.HasType(CardType.Monster) && TextIsFlipTrigger(data.Description)));
            lock (flipMonsterCache)
            {
                flipMonsterCache[cardId] = flip;
            }
            return flip;
        }

        /// <summary>
        /// The live card's type bit is checked first, then the cached lookup by id.
        /// </summary>
        static bool IsFlipMonster(ClientCard card)
        {
            return card != null && (card.HasType(CardType.Flip) || IsFlipMonster(card.Id));
        }

        static readonly Dictionary<int, bool> flipMonsterCache = new Dictionary<int, bool>();

        // A "FLIP:" or "flipped face-up" description on a monster card also
        // makes it a flip monster, even when the card data drops the FLIP bit.
        static bool TextIsFlipTrigger(string text)
        {
            // "FLIP:" must open the text with exactly that case; "flipped face-up" counts
            // anywhere, in any case.
            if (string.IsNullOrEmpty(text)) return false;
            if (text.StartsWith("FLIP:", StringComparison.Ordinal)) return true;
            return text.IndexOf("flipped face-up", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override bool OnSelectMonsterSummonOrSet(ClientCard card)
        {
            // True means the card goes down face-down as a set; false means a face-up summon.
            bool setFaceDown = SummonOrSet(card, out string why);
            // Held for JournalMove to claim as this card's position reason.
            if (Journaling) pendingPositionWhy = why;
            return setFaceDown;
        }

        bool SummonOrSet(ClientCard card, out string why)
        {
            // A combo verb applies only to the card it named, and it is used once.
            if (comboSummonIntent != 0 && Math.Abs(comboSummonIntent) == card.Id)
            {
                bool faceDown = comboSummonIntent < 0;
                comboSummonIntent = 0;
                why = "combo verb " + (faceDown ? "Set" : "Summon");
                return faceDown;
            }
            // Any other card clears the intent, so an unused combo verb cannot leak to a later
            // summon.
            comboSummonIntent = 0;
            // Rule positions win next: "set" or "defense" sets the card, "attack" or "faceup"
            // summons it.
            string pos = Rules.PositionFor(card.Id);
            if (pos == "set" || pos == "defense") { why = "rule position " + pos; return true; }
            if (pos == "attack" || pos == "faceup") { why = "rule position " + pos; return false; }
            if (IsFlipMonster(card))
            {
                why = "flip default set";
                return true;
            }
            if (Enemy.GetMonsterCount() == 0)
            {
                why = "open field";
                return false;
            }

            // best is the enemy's highest attack and strongest its highest power. Summoning needs
            // ATK above strongest, or an enemy with no attacker.
            int best = BoardEvaluator.BestEnemyAttack(Enemy);
            int strongest = BoardEvaluator.BestEnemyPower(Enemy);
            int atk = Atk(card);
            int def = Def(card);
            // Example: a 1800/1000 card against best 1600 and strongest 2000 does not pass here.
            // Its DEF cannot wall 1600, but its ATK reaches 1600, so it ends as a face-up summon.
            if (strongest > 0 && atk > strongest)
            {
                why = "beats " + strongest;
                return false;
            }
            if (best == 0)
            {
                why = "no enemy attacker";
                return false;
            }
            // A 1000/2000 card against a best attack of 1600 is set, since its DEF holds and is
            // its better stat.
            if (def >= best && def > atk)
            {
                why = "walls " + best;
                Log("set " + Name(card) + ": walls " + best);
                return true;
            }
            // A body that would lose to the enemy's best attacker and cannot wall it is set
            // anyway, hiding its stats.
            if (atk < best)
            {
                why = "would die in attack to " + best;
                Log("set " + Name(card) + ": would die in attack to " + best);
                return true;
            }
            why = "evaluator: attack";
            return false;
        }

        bool MonsterSetGate()
        {
            // Ranks the monster-set list; a hold writes no log line.
            if (Card == null) return false;
            List<Candidate> cands = Rank(IdleCandidates(Duel.MainPhase?.MonsterSetableCards),
                (ref Candidate c) => MonsterSetScore(c.Card, out c.Why) + Noise(c.Card));
            if (cands.Count == 0) return false;
            Candidate best = cands[0];
            if (best.Score <= 0f) return false;
            bool mine = ReferenceEquals(best.Card, Card);
            if (mine)
            {
                MarkAnswered();
                LogRanked("set monster " + Name(Card)
                    + (best.Why != null ? " [" + best.Why + "]" : string.Empty), cands);
                if (Journaling) JournalPendingSummon("set", Card, best.Score, best.Why);
            }
            return mine;
        }

        float MonsterSetScore(ClientCard card, out string why)
        {
            why = null;
            if (Forbidden(card)) { why = "never"; return float.NegativeInfinity; }
            if (ReservedByCombo(card.Id, RuleAction.Set)) { why = "reserved"; return float.NegativeInfinity; }
            // Sets that need a tribute are never chosen here.
            if (Level(card) > 4) { why = "tribute set"; return float.NegativeInfinity; }

            float priority = Rules.PriorityOf(card.Id) * 100f;
            // Scores come in tiers: a rule "set" position 300, a flip monster 200, a wall on an
            // empty field 100 plus DEF / 20, each plus priority. A 2000 DEF wall scores 200.
            if (Rules.PositionFor(card.Id) == "set") { why = "rule position set"; return 300f + priority; }
            if (IsFlipMonster(card)) { why = "flip effect"; return 200f + priority; }

            int best = BoardEvaluator.BestEnemyAttack(Enemy);
            int atk = Atk(card);
            int def = Def(card);
            // A plain monster is set only on our empty field when the enemy's best attack beats
            // its ATK; any other set has no reason and is refused.
            if (Bot.GetMonsterCount() == 0 && best > atk)
            {
                why = def >= best ? "wall vs " + best : "body vs " + best;
                return 100f + priority + def * 0.05f;
            }
            why = "no reason";
            return float.NegativeInfinity;
        }

        // -------- repos --------------------------------------------------

        bool ReposGate()
        {
            // Unlike the ranked gates, this decides the asked card alone.
            ClientCard card = Card;
            if (card == null) return false;
            if (ReservedByCombo(card.Id, RuleAction.Repos)) return false;
            bool wants = WantsRepos(card, out string why);
            if (wants)
            {
                MarkAnswered();
                Log("repos " + Name(card) + " [" + why + "]");
                if (Journaling) JournalRepos(card, why);
            }
            return wants;
        }

        bool WantsRepos(ClientCard card, out string why)
        {
            why = null;
            string pos = Rules.PositionFor(card.Id);
            int best = BoardEvaluator.BestEnemyAttack(Enemy);
            int strongest = BoardEvaluator.BestEnemyPower(Enemy);
            int enemyCount = Enemy.GetMonsterCount();

            // A face-down card stays down under a defense, set or faceup rule, and a flip monster
            // goes through WantsFlipSummon. Any other face-down monster flips up when the field is
            // open or it beats the strongest enemy.
            if (card.IsFacedown())
            {
                if (pos == "defense" || pos == "set" || pos == "faceup") return false;
                if (IsFlipMonster(card))
                    return WantsFlipSummon(card, pos, out why);
                if (enemyCount == 0 && card.Attack > 0)
                { why = "open field"; return true; }
                if (card.Attack > strongest && card.Attack >= best)
                { why = "beats " + strongest; return true; }
                return false;
            }
            // For a face-up card, a rule position turns the card only when it is in the other
            // position.
            if (pos == "attack")
            {
                why = "rule position attack";
                return card.IsDefense();
            }
            if (pos == "defense" || pos == "faceup")
            {
                why = "rule position " + pos;
                return card.IsAttack();
            }
            // A monster the library counts as invincible is always wanted in attack.
            if (WindBot.Game.AI.CardExtension.IsMonsterInvincible(card))
            {
                why = "invincible";
                return card.IsDefense();
            }
            // A 0 ATK monster in attack position goes to defense.
            if (card.Attack == 0 && card.IsAttack())
            { why = "0 atk"; return true; }

            bool main1 = Duel.Phase == DuelPhase.Main1;
            // In Main 1 a card attacks when it beats the strongest enemy or matches the best
            // attacker. In Main 2 it stays in attack only against a real attacker it matches, or,
            // with no enemy attacker, when its ATK is at least its DEF.
            bool wantsAttack = enemyCount == 0
                || (main1 && (card.Attack > strongest || card.Attack >= best))
                || (!main1 && best > 0 && card.Attack >= best)
                || (!main1 && best == 0 && card.Attack >= card.Defense);
            // Leaving attack position also needs DEF at least ATK or at least the enemy's best
            // attack, so a 2000/500 card in Main 2 stays in attack.
            if (card.IsAttack() && !wantsAttack)
            {
                if (card.Defense >= card.Attack || card.Defense >= best)
                { why = "to defense vs " + best; return true; }
            }
            if (card.IsDefense() && wantsAttack && card.Attack > 0)
            { why = "to attack"; return true; }
            return false;
        }

        bool WantsFlipSummon(ClientCard card, string pref, out string why)
        {
            why = null;
            // A rule "attack" flips the card up without checking its effect.
            if (pref == "attack") { why = "rule position attack"; return true; }

            int best = BoardEvaluator.BestEnemyAttack(Enemy);
            int myAtk = Math.Max(0, card.Attack);

            EffectModel fm = Rules.EffectFor(card.Id, -1);
            // A self-harming flip effect is never flipped by choice.
            if (fm != null && fm.selfHarm)
                return HoldFlip(card, "flip held: selfHarm — the flip helps the opponent");

            // The body survives face-up: the flip only has to pay off itself.
            string safe = null;
            // When the body survives face-up, the flip only has to be non-negative, or unmodelled,
            // to go ahead.
            if (Enemy.GetMonsterCount() == 0) safe = "open field";
            else if (best == 0) safe = "no enemy attacker";
            else if (myAtk > best) safe = "body beats " + best;
            if (safe != null)
            {
                if (FlipPaysOff(card, fm, out string refusal))
                {
                    why = "flip effect (" + safe + ")";
                    return true;
                }
                return HoldFlip(card, "flip held: " + refusal + " (" + safe + ")");
            }

            BoardView view = BoardView.From(Bot, Enemy, unknownDefense);
            // In Main 1, flipping is taken whenever the flipped board's swing damage reaches the
            // enemy's LP.
            if (Duel.Phase == DuelPhase.Main1)
            {
                BoardView flipped = view.Clone();
                int i = flipped.IndexOfBot(card);
                if (i >= 0)
                {
                    MonsterView mv = flipped.Bot[i];
                    mv.FaceUp = true;
                    mv.AttackPos = true;
                    flipped.Bot[i] = mv;
                    if (BoardEvaluator.SwingDamage(flipped) >= Enemy.LifePoints)
                    {
                        why = "flip for lethal";
                        return true;
                    }
                }
            }

            // The body would die face-up: the flip has to be worth more than the body.
            float body = evaluator.Score(view) - evaluator.Score(WithoutBotMonster(view, card));
            // body is what losing this monster would cost the board. The flip must simulate to
            // more than that, and an unmodelled flip is held.
            string held;
            if (fm != null)
            {
                EffectPlan plan = SimulateEffect(card, fm);
                if (plan.Delta > body)
                {
                    why = "flip effect worth " + plan.Delta.ToString("0") + " vs body " + body.ToString("0");
                    return true;
                }
                held = "flip held: effect " + plan.Delta.ToString("0") + " < body " + body.ToString("0")
                    + " (dies to " + best + ")";
            }
            else
            {
                held = "flip held: body would die to " + best + " and the flip is not modelled";
            }
            return HoldFlip(card, held);
        }

        bool FlipPaysOff(ClientCard card, EffectModel model, out string why)
        {
            why = null;
            // An unmodelled flip is taken on trust here; only modelled ones can be refused.
            if (model == null) return true;
            // An enemy-scoped flip with no legal enemy target would do nothing.
            if (model.Scope == EffectScope.Enemy && EffectSimulator.EnemyTargets(model, Enemy).Count == 0)
            {
                why = "no legal enemy target for a scope-enemy flip";
                return false;
            }
            EffectPlan plan = SimulateEffect(card, model);
            // Both a refused simulation and any negative delta hold the flip.
            if (float.IsNegativeInfinity(plan.Delta) || plan.Delta < 0f)
            {
                why = "modelled flip delta " + (float.IsNegativeInfinity(plan.Delta) ? "refused" : plan.Delta.ToString("0"));
                return false;
            }
            return true;
        }

        bool HoldFlip(ClientCard card, string why)
        {
            // Always returns false, so callers can return its result as their refusal.
            if (Journaling) JournalFlipHeld(card, why);
            Log("hold flip " + Name(card) + " [" + why + "]");
            return false;
        }

        static BoardView WithoutBotMonster(BoardView board, ClientCard card)
        {
            // The original board is left as is; a card not found in the copy leaves it unchanged.
            BoardView copy = board.Clone();
            int i = copy.IndexOfBot(card);
            if (i >= 0) copy.Bot.RemoveAt(i);
            return copy;
        }

        // -------- spell set ----------------------------------------------

        bool SpellSetGate()
        {
            // Forbidden and combo-reserved cards are kept back before the base class's spell-set
            // routine decides.
            if (Card == null || Forbidden(Card) || ReservedByCombo(Card.Id, RuleAction.Set)) return false;
            bool set = DefaultSpellSet();
            if (set)
            {
                MarkAnswered();
                Log("set " + Name(Card));
                if (Journaling) JournalSet(Card, null, "DefaultSpellSet");
            }
            return set;
        }

        // -------- battle -------------------------------------------------

        public override BattlePhaseAction OnBattle(IList<ClientCard> attackers, IList<ClientCard> defenders)
        {
            // The best attack plan wins. Without one, the bot moves to Main 2, else to the End
            // Phase, else returns null.
            if (attackers == null || attackers.Count == 0) return null;
            AttackPlan plan = BestAttack(attackers, defenders, "battle");
            if (plan != null)
            {
                if (Journaling) JournalAttack(plan);
                return AI.Attack(plan.Attacker, plan.Defender);
            }
            BattlePhase bp = Duel.BattlePhase;
            if (bp != null && bp.CanMainPhaseTwo) return AI.ToMainPhase2();
            if (bp != null && bp.CanEndPhase) return AI.ToEndPhase();
            return null;
        }

        public override ClientCard OnSelectAttacker(IList<ClientCard> attackers, IList<ClientCard> defenders)
        {
            // No log tag, so nothing is logged or journaled; only the attacker is taken from the
            // best plan.
            if (attackers == null || attackers.Count == 0) return null;
            return BestAttack(attackers, defenders, null)?.Attacker;
        }

        public override BattlePhaseAction OnSelectAttackTarget(ClientCard attacker, IList<ClientCard> defenders)
        {
            // Ranking a one-attacker list reuses every BestAttack rule to pick that attacker's
            // target.
            if (attacker == null) return null;
            AttackPlan plan = BestAttack(new List<ClientCard> { attacker }, defenders, "target for " + Name(attacker));
            if (plan == null) return null;
            if (Journaling) JournalAttack(plan);
            return AI.Attack(plan.Attacker, plan.Defender);
        }

        bool PunishesAttacker(int cardId)
        {
            EffectModel m = Rules.EffectFor(cardId, -1);
            return m != null && m.onAttacked;
        }

        AttackPlan BestAttack(IList<ClientCard> attackers, IList<ClientCard> defenders, string logTag)
        {
            // LP is flushed first, so damage from earlier fights is journaled before this attack's
            // line.
            if (Journaling) JournalFlushLp();
            BoardView view = BoardView.From(Bot, Enemy, unknownDefense);
            float before = evaluator.Score(view);
            var plans = new List<AttackPlan>();
            BattleRules br = Rules.battle;
            foreach (ClientCard attacker in attackers)
            {
                // Rules can exclude an attacker outright, or give one a flat +500 on every plan.
                if (attacker == null || br.neverAttackWith.Contains(attacker.Id)) continue;
                bool always = br.alwaysAttackWith.Contains(attacker.Id);
                // A direct attack is considered when the attacker can attack directly or no
                // defender is listed. It is kept only with a positive delta.
                if (attacker.CanDirectAttack || defenders == null || defenders.Count == 0)
                {
                    BattleOutcome direct = BattlePredictor.Predict(attacker, null, null, unknownDefense);
                    BoardView afterDirect = BattlePredictor.Apply(view, attacker, null, direct);
                    float directDelta = evaluator.Score(afterDirect) - before + Noise(attacker) + (always ? 500f : 0f);
                    if (directDelta > 0f)
                        plans.Add(new AttackPlan { Attacker = attacker, Defender = null, Outcome = direct, Delta = directDelta });
                }
                if (defenders == null) continue;
                foreach (ClientCard defender in defenders)
                {
                    if (defender == null) continue;
                    // The prediction passes this class's OnPreBattleBetween hook and the presumed
                    // unknown defense.
                    BattleOutcome outcome = BattlePredictor.Predict(attacker, defender, OnPreBattleBetween, unknownDefense);
                    if (!outcome.Allowed) continue;
                    // Uncertain outcomes are skipped unless the rules allow attacking face-down
                    // monsters.
                    if (outcome.Uncertain && !br.attackFacedown) continue;
                    // Avoid-lists and the punishing model apply only to defenders whose identity
                    // is known.
                    bool known = defender.Id != 0 && defender.IsFaceup();
                    if (known && br.avoidAttackInto.Contains(defender.Id)) continue;
                    bool forced = br.attackInto.Contains(defender.Id);
                    bool punishes = known && PunishesAttacker(defender.Id);
                    // Losing trades and defenders modelled as punishing attackers are skipped
                    // unless the rules force an attack into that card.
                    if ((outcome.IsLosingTrade || punishes) && !forced) continue;
                    BoardView after = BattlePredictor.Apply(view, attacker, defender, outcome);
                    float delta = evaluator.Score(after) - before + Noise(attacker) + (always ? 500f : 0f);
                    float floor = 0f;
                    // Even trades and LP-costing fights are allowed down to -TradeTolerance * 400.
                    if (outcome.IsEvenTrade || outcome.BotLpDelta < 0)
                        floor = -TradeTolerance * 400f;
                    // An uncertain fight needs at least 100 * (1 - Aggression); with 0.5 that is
                    // 50.
                    if (outcome.Uncertain)
                        floor = Math.Max(floor, 100f * (1f - Aggression));
                    // A forced attack ignores the floor.
                    if (delta <= floor && !forced) continue;
                    plans.Add(new AttackPlan { Attacker = attacker, Defender = defender, Outcome = outcome, Delta = delta });
                }
            }
            if (plans.Count == 0)
            {
                if (logTag != null)
                    Log(logTag + ": no attack worth taking (board " + before.ToString("0") + ")");
                return null;
            }
            // The highest delta wins; the log shows up to three plans.
            plans.Sort((a, b) => b.Delta.CompareTo(a.Delta));
            if (logTag != null)
            {
                var sb = new StringBuilder(logTag + ": " + plans[0].Label + " delta " + plans[0].Delta.ToString("0"));
                for (int i = 1; i < Math.Min(3, plans.Count); i++)
                    sb.Append(" | ").Append(plans[i].Label).Append(' ').Append(plans[i].Delta.ToString("0"));
                Log(sb.ToString());
            }
            return plans[0];
        }

        // -------- prompts ------------------------------------------------

        public override CardPosition OnSelectPosition(int cardId, IList<CardPosition> positions)
        {
            // A rule position wins when the engine allows it. A card with no rule that is a flip
            // monster goes face-down.
            string pos = Rules.PositionFor(cardId);
            if (pos == "attack" && positions.Contains(CardPosition.FaceUpAttack))
                return JournalPosition(cardId, CardPosition.FaceUpAttack, "rule position attack");
            if ((pos == "defense" || pos == "faceup") && positions.Contains(CardPosition.FaceUpDefence))
                return JournalPosition(cardId, CardPosition.FaceUpDefence, "rule position " + pos);
            if (pos == "set" && positions.Contains(CardPosition.FaceDownDefence))
                return JournalPosition(cardId, CardPosition.FaceDownDefence, "rule position set");
            if (pos == null && IsFlipMonster(cardId) && positions.Contains(CardPosition.FaceDownDefence))
                return JournalPosition(cardId, CardPosition.FaceDownDefence, "flip default set");

            NamedCard data = NamedCard.Get(cardId);
            // A card with no data is left to the base class.
            if (data == null) return base.OnSelectPosition(cardId, positions);
            int atk = Math.Max(0, data.Attack);
            int def = Math.Max(0, data.Defense);
            int best = BoardEvaluator.BestEnemyAttack(Enemy);
            int strongest = BoardEvaluator.BestEnemyPower(Enemy);
            // A variable-ATK card uses a live face-up copy's stats when one exists. Otherwise
            // attack is taken when allowed, since the printed value says nothing.
            if (VariableAtk(data))
            {
                int live = LiveAtkOf(cardId, out int liveDef);
                if (live > 0)
                {
                    atk = live;
                    def = Math.Max(0, liveDef);
                }
                else if (positions.Contains(CardPosition.FaceUpAttack))
                {
                    Log("position " + (data.Name ?? cardId.ToString()) + ": FaceUpAttack (variable ATK, not reported yet)");
                    return JournalPosition(cardId, CardPosition.FaceUpAttack, "variable ATK (printed placeholder, no live copy)");
                }
            }
            bool attack;
            // Example: a 1500/2000 card against best and strongest 1800 is neither stronger nor
            // equal, but its DEF walls 1800, so it goes to defense. When nothing decides,
            // Aggression of at least 0.6 picks attack.
            if (Enemy.GetMonsterCount() == 0) attack = atk > 0;
            else if (atk > strongest && atk >= best) attack = true;
            else if (atk >= best && best > 0) attack = atk >= def;
            else if (def >= best && def > atk) attack = false;
            else attack = Aggression >= 0.6f && atk > 0;
            CardPosition chosen = attack ? CardPosition.FaceUpAttack : CardPosition.FaceUpDefence;
            // If the chosen face-up position is not allowed, the other face-up one is tried, then
            // the base class.
            if (!positions.Contains(chosen))
                chosen = attack ? CardPosition.FaceUpDefence : CardPosition.FaceUpAttack;
            if (!positions.Contains(chosen)) return base.OnSelectPosition(cardId, positions);
            Log("position " + (data.Name ?? cardId.ToString()) + ": " + chosen + " (enemy atk " + best + ")");
            return JournalPosition(cardId, chosen, "evaluator (enemy atk " + best + ")");
        }

        public override bool OnSelectYesNo(int desc)
        {
            // A rule answer for the description wins over everything else.
            bool? rule = Rules.responses.YesNoFor(desc);
            if (rule.HasValue)
            {
                Log("yes/no " + desc + ": rule says " + rule.Value);
                return rule.Value;
            }
            // Description 210 is always answered no; its log line calls this declining more
            // tributes.
            if (desc == 210)
            {
                Log("yes/no 210: no more tributes");
                return false;
            }
            return base.OnSelectYesNo(desc);
        }

        public override int OnSelectOption(IList<int> options)
        {
            if (options == null || options.Count == 0) return -1;
            // The first option the rules prefer wins.
            for (int i = 0; i < options.Count; i++)
            {
                if (Rules.responses.preferOptions.Contains(options[i]))
                {
                    Log("option " + options[i] + ": preferred by rule");
                    return i;
                }
            }
            // The first option's value shifted right by four bits is used as the card id for the
            // rule index table. The index must fall within the option list.
            int cardId = options[0] >> 4;
            if (Rules.responses.options.TryGetValue(cardId, out int index) && index >= 0 && index < options.Count)
            {
                Log("option for " + cardId + ": rule index " + index);
                return index;
            }
            return base.OnSelectOption(options);
        }

        public override IList<ClientCard> OnSelectCard(IList<ClientCard> cards, int min, int max, int hint, bool cancelable)
        {
            // The base class answers first; this override only handles prompts it leaves open.
            IList<ClientCard> chosen = base.OnSelectCard(cards, min, max, hint, cancelable);
            if (chosen != null) return chosen;
            // These cases, and the hint 549, are left unanswered, as is an empty card list.
            if (Duel.Phase == DuelPhase.BattleStart) return null;
            if (AI.HaveSelectedCards()) return null;
            if (hint == 549) return null;
            if (cards == null || cards.Count == 0) return null;

            EffectPlan open = OpenModelledActivation();
            // A hint 528 prompt counts as a position prompt only while the open effect is a
            // modelled position change.
            bool positionPrompt = hint == 528 && open?.Model != null && open.Model.Kind == EffectKind.Position;
            bool forEnemy = Array.IndexOf(HintsForEnemy, hint) >= 0;
            bool forGain = Array.IndexOf(HintsForGain, hint) >= 0;
            bool forCost = Array.IndexOf(HintsForOwnCost, hint) >= 0;
            // Only enemy-target, gain, own-cost and position prompts are handled; any other hint
            // returns null.
            if (!(forEnemy || forGain || forCost || positionPrompt)) return null;
            // min and max are clamped to the offered count, so every branch can take max or min
            // cards without going past the list.
            if (max > cards.Count) max = cards.Count;
            if (min > max) min = max;

            var pool = new List<ClientCard>(cards);
            var picked = new List<ClientCard>();
            // For the hints listed as take-max, gain prompts take up to max cards instead of just
            // min.
            bool takeMax = Array.IndexOf(HintsForMax, hint) >= 0;

            // A modelled open effect picks by simulation first; a null result falls through to the
            // heuristics below.
            if (open != null && (positionPrompt || forEnemy || forCost))
            {
                IList<ClientCard> simulated = SimulatedSelection(open, cards, min, max, hint, cancelable, positionPrompt);
                if (simulated != null) return simulated;
            }
            // Position prompts have no heuristic fallback.
            if (positionPrompt) return null;

            // A simulated own-side boost or protect target is reused when the prompt needs at most
            // one card and offers it.
            if (open != null && open.Target != null && open.Target.Controller == 0 && min <= 1 && forGain
                && (open.Model.Kind == EffectKind.Boost || open.Model.Kind == EffectKind.Protect)
                && cards.Contains(open.Target))
            {
                picked.Add(open.Target);
                Log("select hint " + hint + " for " + Name(open.Card) + ": simulated target " + Name(open.Target));
                if (Journaling) JournalSelect(hint, picked, open, false);
                return picked;
            }

            // Enemy cards are taken by descending value up to max. If fewer than min are found,
            // the later branches fill the selection.
            if (forEnemy)
            {
                foreach (ClientCard card in pool.Where(c => c.Controller == 1).OrderByDescending(EnemyCardValue).ToList())
                {
                    if (picked.Count >= max) break;
                    picked.Add(card);
                    pool.Remove(card);
                }
                if (picked.Count > 0 && picked.Count >= min)
                {
                    LogSelection(hint, picked);
                    return picked;
                }
            }

            // Hint 518, named equip in HintWord, picks a face-up attacker worth boosting by 500,
            // best value first, then highest ATK.
            if (hint == 518)
            {
                ClientCard carrier = pool
                    .Where(c => c.Controller == 0 && c.IsFaceup() && c.IsAttack() && WorthBoosting(c, UnknownBoostAmount))
                    .OrderByDescending(c => BoostValue(c, UnknownBoostAmount))
                    .ThenByDescending(c => c.Attack)
                    .FirstOrDefault();
                // An empty list cancels the prompt when that is allowed and no carrier is worth
                // it.
                if (carrier == null && cancelable && min <= 1)
                {
                    if (Verbose) Log("equip: no worthy carrier among the legal targets, cancelling");
                    return picked;
                }
                // Without a worthy carrier, the strongest face-up attacker of ours is used, else
                // our most valuable card.
                if (carrier == null)
                    carrier = pool.Where(c => c.Controller == 0 && c.IsFaceup() && c.IsAttack())
                                  .OrderByDescending(c => c.Attack).FirstOrDefault()
                        ?? pool.Where(c => c.Controller == 0).OrderByDescending(OwnCardValue).FirstOrDefault();
                if (carrier != null && min <= 1)
                {
                    picked.Add(carrier);
                    LogSelection(hint, picked);
                    return picked;
                }
            }

            // Gains pick the highest-valued cards, which can include enemy cards in the pool.
            if (forGain)
            {
                foreach (ClientCard card in pool.OrderByDescending(OwnCardValue).ToList())
                {
                    if (picked.Count >= (takeMax ? max : min)) break;
                    picked.Add(card);
                    pool.Remove(card);
                }
                if (picked.Count >= min)
                {
                    LogSelection(hint, picked);
                    return picked;
                }
            }

            // Costs pick our own cards: unkept first, then cards that are not expensive field
            // material, then the lowest value.
            if (forCost)
            {
                foreach (ClientCard card in pool.Where(c => c.Controller == 0)
                    .OrderBy(c => KeptCost(hint, c))
                    .ThenBy(c => ExpensiveFieldMaterial(c) ? 1 : 0)
                    .ThenBy(OwnCardValue).ToList())
                {
                    if (picked.Count >= min) break;
                    picked.Add(card);
                    pool.Remove(card);
                }
            }

            // The remaining minimum is filled with kept cards last, our cheapest cards first and
            // the enemy's most valuable.
            foreach (ClientCard card in pool.OrderBy(c => KeptCost(hint, c))
                .ThenBy(c => c.Controller == 0 ? OwnCardValue(c) : -EnemyCardValue(c)).ToList())
            {
                if (picked.Count >= min) break;
                picked.Add(card);
                pool.Remove(card);
            }
            // Returns null when min cannot be met.
            if (picked.Count < min) return null;
            LogSelection(hint, picked);
            return picked;
        }

        // Picks the prompt's cards by simulating the open effect on each.
        IList<ClientCard> SimulatedSelection(EffectPlan open, IList<ClientCard> cards, int min, int max, int hint,
            bool cancelable = false, bool positionPrompt = false)
        {
            // The selection is aimed at the enemy when the hint is an enemy hint or a position
            // prompt and enemy cards are offered. Otherwise the prompt is treated as paying from
            // our side.
            EffectModel model = open.Model;
            bool enemyOffered = cards.Any(o => o != null && o.Controller == 1);
            bool aimed = Array.IndexOf(HintsForEnemy, hint) >= 0 || positionPrompt;
            bool atEnemy = aimed && enemyOffered;
            // A self-scoped model offered enemy targets gives no simulated answer.
            if (atEnemy && model.Scope == EffectScope.Self) return null;

            // An enemy-scoped removal or position change with no enemy target cancels when
            // allowed. Otherwise it takes the least harmful cards of our own.
            if (aimed && !enemyOffered && (model.IsRemoval || model.Kind == EffectKind.Position)
                && model.Scope == EffectScope.Enemy)
            {
                if (cancelable && min <= 1)
                {
                    Log("select hint " + hint + " for " + Name(open.Card) + " (" + model
                        + "): scope enemy, no enemy target, cancelling");
                    return new List<ClientCard>();
                }
                IEnumerable<ClientCard> own = cards.Where(c => c != null && c.Controller == 0);
                List<ClientCard> forced;
                if (model.Kind == EffectKind.Position)
                {
                    BoardView board = BoardView.From(Bot, Enemy, unknownDefense);
                    float baseline = evaluator.Score(board);
                    // A forced position change goes to our monster whose flip or turn helps the
                    // board most, cheapest first on ties.
                    forced = own.OrderByDescending(c => PositionFlipDelta(board, baseline, c))
                        .ThenBy(OwnCardValue).Take(min).ToList();
                }
                else
                {
                    forced = own.OrderBy(OwnCardValue).Take(min).ToList();
                }
                // If our own cards cannot meet min, the heuristics get the prompt.
                if (forced.Count < min) return null;
                Log("select hint " + hint + " for " + Name(open.Card) + " (" + model
                    + "): scope enemy, no enemy target, FORCED onto our own " + string.Join(", ", forced.Select(Name)));
                if (Journaling) JournalSelect(hint, forced, open, true);
                return forced;
            }

            BoardView view = BoardView.From(Bot, Enemy, unknownDefense);
            EffectContext ctx = EffectContextNow(null);
            // Enemy targets are measured against the never-resolves baseline; our own cards
            // against the current board.
            float before = evaluator.Score(EffectSimulator.Baseline(view, ctx));
            float now = evaluator.Score(view);
            var scored = new List<(ClientCard card, float worth)>();
            foreach (ClientCard card in cards)
            {
                if (card == null) continue;
                bool ours = card.Controller == 0;
                // Cards on the side the selection is not aimed at are skipped.
                if (atEnemy == ours) continue;
                // Enemy targets are limited to monster zone, spell zone and hand.
                if (atEnemy && card.Location != CardLocation.MonsterZone
                    && card.Location != CardLocation.SpellZone
                    && card.Location != CardLocation.Hand) continue;
                float worth;
                if (atEnemy)
                {
                    ctx.Target = card;
                    worth = evaluator.Score(EffectSimulator.Apply(view, model, Bot, Enemy, ctx)) - before;
                }
                else
                {
                    // An own card's worth is the board change if it were gone, so the cheapest
                    // loss scores highest.
                    worth = evaluator.Score(WithoutOwnCard(view, card)) - now;
                }
                // Card value is added at a thousandth, only to break near ties.
                worth += ours ? -OwnCardValue(card) * 0.001f : EnemyCardValue(card) * 0.001f;
                // Kept cards sink by KeepPenalty but stay pickable.
                if (KeptCost(hint, card) > 0) worth -= KeepPenalty;
                scored.Add((card, worth));
            }
            if (scored.Count == 0) return null;
            // Paying a cost: spare expensive field material when enough other
            // cards can pay.
            if (!atEnemy && scored.Count > min
                && scored.Count(s => !OnOurField(s.card)) >= min)
                scored.RemoveAll(s => ExpensiveFieldMaterial(s.card));
            // Sorted by worth, best first.
            scored.Sort((a, b) => b.worth.CompareTo(a.worth));
            // Enemy picks may go up to max, but stop past min at the first negative worth. Cost
            // picks are exactly min.
            int take = atEnemy ? Math.Max(max, min) : min;
            var picked = new List<ClientCard>();
            for (int i = 0; i < scored.Count && picked.Count < take; i++)
            {
                if (atEnemy && picked.Count >= min && scored[i].worth < 0f) break;
                picked.Add(scored[i].card);
            }
            if (picked.Count == 0 || picked.Count < min) return null;
            // The worths live only for the log and journal calls below.
            selectionWorths = new Dictionary<ClientCard, float>();
            foreach (var s in scored)
                selectionWorths[s.card] = s.worth;
            // The plan's target is updated when the first simulated pick replaces it.
            if (open.Target == null || !picked.Contains(open.Target))
                open.Target = picked[0];
            Log("select hint " + hint + " for " + Name(open.Card) + " (" + model + "): "
                + string.Join(", ", picked.Select(c => Name(c) + " " + selectionWorths[c].ToString("0"))));
            if (Journaling) JournalSelect(hint, picked, open, false);
            selectionWorths = null;
            return picked;
        }

        int KeptCost(int hint, ClientCard c)
        {
            // Only our own cards, in own-cost hints, that the rules mark as kept.
            if (c == null || c.Controller != 0 || Array.IndexOf(HintsForOwnCost, hint) < 0 || !Rules.IsKept(c.Id))
                return 0;
            return 1;
        }

        float PositionFlipDelta(BoardView board, float baseline, ClientCard c)
        {
            // A face-down monster is modelled as flipped to face-up attack, a face-up one as
            // turned to the other position. A card not on the board scores 0.
            if (c == null) return float.NegativeInfinity;
            int i = board.IndexOfBot(c);
            if (i < 0) return 0f;
            BoardView copy = board.Clone();
            MonsterView mv = copy.Bot[i];
            if (!mv.FaceUp)
            {
                mv.FaceUp = true;
                mv.AttackPos = true;
            }
            else
            {
                mv.AttackPos = !mv.AttackPos;
            }
            copy.Bot[i] = mv;
            return evaluator.Score(copy) - baseline;
        }

        static BoardView WithoutOwnCard(BoardView view, ClientCard c)
        {
            // Removes the card from the part of the view its location counts in; other locations
            // change nothing.
            BoardView copy = view.Clone();
            if (c.Location == CardLocation.MonsterZone)
            {
                int i = copy.IndexOfBot(c);
                if (i >= 0) copy.Bot.RemoveAt(i);
            }
            else if (c.Location == CardLocation.SpellZone)
            {
                // Removing a face-up floodgate spell also lowers the floodgate count.
                copy.BotBackrow = Math.Max(0, copy.BotBackrow - 1);
                if (c.IsFaceup() && c.Id != 0 && WindBot.Game.AI.CardExtension.IsFloodgate(c))
                    copy.BotFloodgateSpells = Math.Max(0, copy.BotFloodgateSpells - 1);
            }
            else if (c.Location == CardLocation.Hand)
            {
                copy.BotHand = Math.Max(0, copy.BotHand - 1);
            }
            return copy;
        }

        static bool OnOurField(ClientCard c)
        {
            // Only our monster and spell zones count as on the field.
            return c != null && c.Controller == 0
                && (c.Location == CardLocation.MonsterZone || c.Location == CardLocation.SpellZone);
        }

        bool ExpensiveFieldMaterial(ClientCard c)
        {
            // Face-up monsters in our zone with priority at least FieldMaterialFloor.
            return c != null && c.Controller == 0 && c.Location == CardLocation.MonsterZone
                && c.IsFaceup() && c.IsMonster() && Rules.PriorityOf(c.Id) >= FieldMaterialFloor;
        }

        float OwnCardValue(ClientCard c)
        {
            // Example: a priority 1 monster of 1800/1200 on the field with no threat is worth 1000
            // + 900 + 200 = 2100; a token loses 400.
            float v = Rules.PriorityOf(c.Id) * 1000f;
            if (c.IsMonster())
            {
                v += Math.Max(Atk(c), Def(c)) * 0.5f;
                if (c.Location == CardLocation.MonsterZone)
                    v += 200f + BoardEvaluator.ThreatOf(c) * 500f;
                if (c.HasType(CardType.Token))
                    v -= 400f;
            }
            else
            {
                // Non-monsters get 300, plus 200 for a face-up continuous or field spell in the
                // zone.
                v += 300f;
                if (c.Location == CardLocation.SpellZone && c.IsFaceup()
                    && (c.HasType(CardType.Continuous) || c.HasType(CardType.Field)))
                    v += 200f;
            }
            // Deck cards lose 150, and graveyard or banished ones lose 500.
            if (c.Location == CardLocation.Deck)
                v -= 150f;
            if (c.Location == CardLocation.Grave || c.Location == CardLocation.Removed)
                v -= 500f;
            return v;
        }

        static float EnemyCardValue(ClientCard c)
        {
            // An unknown card is worth 700 in a monster zone, else 350.
            if (c.Id == 0)
                return c.Location == CardLocation.MonsterZone ? 700f : 350f;
            // Threat weighs 3000 per unit. A face-up monster adds 300 plus half its defense power,
            // so 2000 gives 1300 with no threat.
            float v = BoardEvaluator.ThreatOf(c) * 3000f;
            if (c.IsMonster())
                v += 300f + c.GetDefensePower() * 0.5f;
            else if (c.IsFaceup() && (c.HasType(CardType.Continuous) || c.HasType(CardType.Field) || c.HasType(CardType.Equip)))
                v += 500f;
            else
                v += 350f;
            // A card in hand is always 250, whatever came before.
            if (c.Location == CardLocation.Hand)
                v = 250f;
            return v;
        }

        // -------- ranking ------------------------------------------------

        List<Candidate> IdleCandidates(IList<ClientCard> source)
        {
            // The whole list is ranked only when the offer is fresh and contains the asked card.
            var list = new List<Candidate>();
            if (source != null && IdleFresh() && source.Contains(Card))
            {
                foreach (ClientCard c in source)
                    list.Add(new Candidate { Card = c, Desc = -1 });
            }
            // Otherwise the asked card stands alone, so the gate still answers.
            if (list.Count == 0)
                list.Add(new Candidate { Card = Card, Desc = -1 });
            return list;
        }

        bool AskedFirst(List<Candidate> candidates)
        {
            // True when the asked card is the first offered, so holds are logged once per offer.
            return candidates.Count > 0 && ReferenceEquals(candidates[0].Card, Card);
        }

        static List<Candidate> Rank(List<Candidate> candidates, Scorer score)
        {
            // Each struct is copied and passed by reference, so the scorer can fill in Why and
            // Plan.
            var ranked = new List<Candidate>(candidates.Count);
            foreach (Candidate candidate in candidates)
            {
                Candidate c = candidate;
                c.Score = score(ref c);
                ranked.Add(c);
            }
            // Sorted from best to worst; negative infinity sorts last.
            ranked.Sort((a, b) => b.Score.CompareTo(a.Score));
            return ranked;
        }

        float Noise(ClientCard card)
        {
            // No noise below Easy, and none for a null card.
            if (noiseSigma <= 0f || card == null) return 0f;
            if (!noiseCache.TryGetValue(card, out float n))
            {
                // 1 - NextDouble keeps u1 in (0, 1], so the log is always finite.
                double u1 = 1d - rng.NextDouble();
                double u2 = rng.NextDouble();
                // A Box-Muller draw scaled by sigma: with 250, about two thirds of draws fall
                // within ±250.
                n = (float) (Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2d * Math.PI * u2)) * noiseSigma;
                noiseCache[card] = n;
            }
            return n;
        }

        // -------- lookahead planner --------------------------------------

        public bool YGOL_WantsPlan()
        {
            // Plans only on our own Main 1 with a live oracle.
            if (Lookahead <= 0 || lookaheadOracle == null || !lookaheadOracle.Available) return false;
            if (Duel == null || Duel.Player != 0 || Duel.Phase != DuelPhase.Main1) return false;
            MainPhase mp = Duel.MainPhase;
            if (mp == null) return false;
            // Counts every idle action offered.
            int offered = mp.ActivableCards.Count + mp.SummonableCards.Count + mp.SpecialSummonableCards.Count
                + mp.MonsterSetableCards.Count + mp.SpellSetableCards.Count + mp.ReposableCards.Count;
            // A plan needs at least one action, plus a second action or a phase exit to weigh it
            // against.
            return offered >= 1 && (offered >= 2 || mp.CanBattlePhase || mp.CanEndPhase);
        }

        public int? YGOL_PlanIdle(MainPhase main, Func<Func<MainPhaseAction, bool>, MainPhaseAction> walk)
        {
            // Returning null leaves the static order to decide.
            if (!YGOL_WantsPlan() || walk == null) return null;
            var ranked = new List<int>();
            var veto = new HashSet<int>();
            // Walk the gates in probe mode to collect the static ranking.
            plannerProbe = true;
            // Each walk runs the gates in probe mode and returns the action they would take,
            // excluding ones already ranked.
            try
            {
                for (int i = 0; i < LookaheadCandidates; i++)
                {
                    // The offer is made fresh before each walk, so the gates rank the whole offer
                    // again.
                    idleStale = false;
                    MainPhaseAction action = walk(a => !veto.Contains(a.ToValue()));
                    if (action == null) break;
                    int value = action.ToValue();
                    // A repeated action ends the walk.
                    if (!veto.Add(value)) break;
                    ranked.Add(value);
                    // ToEndPhase ends the list, since nothing after it could be played.
                    if (action.Action == MainPhaseAction.MainAction.ToEndPhase) break;
                }
            }
            finally
            {
                // Probe mode and freshness are restored even if a walk throws, and noise is
                // redrawn for the real answer.
                plannerProbe = false;
                idleStale = false;
                noiseCache.Clear();
            }
            // Fewer than two candidates leave nothing to compare.
            if (ranked.Count < 2) return null;

            int budget = LookaheadMs;
            DateTime start = DateTime.UtcNow;
            int bestIndex = 0;
            float bestScore = float.NegativeInfinity;
            StringBuilder sb = Chatty ? new StringBuilder() : null;
            for (int m = 0; m < ranked.Count; m++)
            {
                // Example with three candidates, 300 points and weight 1: the first gets 600 +
                // (0.55 - 0.5) * 2000 = 700 and the second 300 + (0.70 - 0.5) * 2000 = 700. The
                // strict comparison keeps the first on a tie.
                float score = (ranked.Count - 1 - m) * LookaheadRankPoints;
                float simulated = float.NaN;
                // A budget of 0 means no limit; otherwise each evaluation gets the time that is
                // left.
                int left = budget <= 0 ? 0 : budget - (int) (DateTime.UtcNow - start).TotalMilliseconds;
                if (budget <= 0 || left > 0)
                {
                    // NaN means no verdict, and the candidate keeps only its rank points.
                    simulated = lookaheadOracle.Evaluate(ranked[m], Lookahead, LookaheadTurns, budget <= 0 ? 0 : left);
                    if (!float.IsNaN(simulated))
                        score += LookaheadWeight * (simulated - 0.5f) * 2000f;
                }
                sb?.Append(m == 0 ? string.Empty : ", ").Append(IdleActionName(ranked[m])).Append(' ')
                    .Append(float.IsNaN(simulated) ? "-" : simulated.ToString("0.00")).Append('/')
                    .Append(score.ToString("0"));
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = m;
                }
            }
            if (sb != null)
                Log("lookahead: " + sb + " -> " + IdleActionName(ranked[bestIndex])
                    + (lookaheadOracle.LastNote != null ? " (" + lookaheadOracle.LastNote + ")" : string.Empty));
            // The counters track how often the simulation overruled the static first choice.
            lookaheadDecisions++;
            if (bestIndex != 0) lookaheadOverrides++;
            return ranked[bestIndex];
        }

        static string IdleActionName(int value)
        {
            // The low 16 bits hold the action and the next 16 bits the index.
            return ((MainPhaseAction.MainAction) (value & 0xFFFF)).ToString() + "#" + ((value >> 16) & 0xFFFF);
        }

        // -------- card data helpers --------------------------------------

        // A printed ATK that stands for a value computed in play.
        static bool VariableAtk(NamedCard data)
        {
            // A card with no data is never variable.
            if (data == null) return false;
            // A negative printed ATK counts as variable.
            if (data.Attack < 0) return true;
            // A 0/0 Fusion, Synchro, Xyz or Link monster also counts; any other 0/0 card does not.
            if (data.Attack != 0 || data.Defense != 0) return false;
            return (data.Type & (int) CardType.Monster) != 0
                && (data.Type & (int) (CardType.Fusion | CardType.Synchro | CardType.Xyz | CardType.Link)) != 0;
        }

        static bool VariableAtk(ClientCard c)
        {
            return c != null && c.Data != null && VariableAtk(c.Data);
        }

        int LiveAtkOf(int cardId, out int liveDef)
        {
            // Returns the first face-up copy of ours with positive ATK, or -1 when there is none.
            liveDef = -1;
            if (cardId == 0) return -1;
            foreach (ClientCard m in Bot.GetMonsters())
            {
                if (m != null && m.Id == cardId && m.IsFaceup() && m.Attack > 0)
                {
                    liveDef = m.Defense;
                    return m.Attack;
                }
            }
            return -1;
        }

        static int Atk(ClientCard c)
        {
            // Off the field the printed data is used, on the field the live value.
            if (c.Location != CardLocation.MonsterZone && c.Data != null) return c.Data.Attack;
            return c.Attack;
        }

        static int Def(ClientCard c)
        {
            if (c.Location != CardLocation.MonsterZone && c.Data != null) return c.Data.Defense;
            return c.Defense;
        }

        static int Level(ClientCard c)
        {
            // A non-positive live level falls back to the printed one.
            if (c.Level <= 0 && c.Data != null) return c.Data.Level;
            return c.Level;
        }

        static bool PreferAttack(int atk, int def) { return atk >= def; }

        static int EstimateMaterials(ClientCard c)
        {
            // A Link uses its link count, else its data level, else 2. Xyz, Synchro and Fusion
            // count 2 and Ritual 1.
            NamedCard data = c.Data;
            if (c.HasType(CardType.Link) || (data != null && data.HasType(CardType.Link)))
                return Math.Max(1, c.LinkCount > 0 ? c.LinkCount : data != null ? data.Level : 2);
            if (c.HasType(CardType.Xyz) || (data != null && data.HasType(CardType.Xyz))) return 2;
            if (c.HasType(CardType.Synchro) || (data != null && data.HasType(CardType.Synchro))) return 2;
            if (c.HasType(CardType.Fusion) || (data != null && data.HasType(CardType.Fusion))) return 2;
            if (c.HasType(CardType.Ritual) || (data != null && data.HasType(CardType.Ritual))) return 1;
            return 0;
        }

        static string Name(ClientCard c)
        {
            // Falls back to the id, and to "?" for id 0.
            if (c == null) return "null";
            if (c.Name != null) return c.Name;
            return c.Id == 0 ? "?" : c.Id.ToString();
        }

        // -------- logging ------------------------------------------------

        bool Chatty { get { return !Muted && (Verbose || verboseKnob); } }

        void Log(string message)
        {
            // Silent unless Chatty.
            if (!Chatty) return;
            BotHost.Log.Info(LogPrefix + (CharacterId ?? "smart") + " T" + Duel.Turn + " " + Duel.Phase + ": " + message);
        }

        void LogRanked(string head, List<Candidate> ranked)
        {
            if (!Chatty) return;
            var sb = new StringBuilder(head);
            sb.Append(" | top:");
            // Up to three candidates, with the description's low four bits and "x" for a veto.
            for (int i = 0; i < Math.Min(3, ranked.Count); i++)
            {
                Candidate c = ranked[i];
                sb.Append(' ').Append(Name(c.Card));
                if (c.Desc > 0) sb.Append('#').Append(c.Desc & 15);
                sb.Append('=').Append(float.IsNegativeInfinity(c.Score) ? "x" : c.Score.ToString("0"));
                if (c.Why != null) sb.Append('(').Append(c.Why).Append(')');
            }
            Log(sb.ToString());
        }

        void LogSelection(int hint, List<ClientCard> selected)
        {
            // Journaled even when the log is silent.
            if (Journaling) JournalSelect(hint, selected, null, false);
            if (!Chatty) return;
            Log("select hint " + hint + ": " + string.Join(", ", selected.Select(Name)));
        }

        // -------- journal ------------------------------------------------

        bool Journaling { get { return journalFile != null && !plannerProbe; } }

        void JournalOffered(IList<ClientCard> cards)
        {
            // Only our own cards with known ids are recorded.
            if (cards == null) return;
            for (int i = 0; i < cards.Count; i++)
                if (cards[i] != null && cards[i].Controller == 0 && cards[i].Id != 0)
                    journalOffered.Add(cards[i].Id);
        }

        void JournalOpen()
        {
            // A failure to create the directory is logged and journaling continues; writes log
            // their own failures.
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(journalFile));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch (Exception e)
            {
                BotHost.Log.Warning(LogPrefix + "journal: cannot create " + journalFile + ": " + e.Message);
            }
            // Subscribed to a static event, which OnJournalDuelResult later releases.
            GameBehavior.YGOL_DuelResult += OnJournalDuelResult;
            var line = new Dictionary<string, object>();
            // The start line carries turn 0, no phase and no LP fields.
            line["id"] = (CharacterId ?? "smart") + "-" + journalDuel + "-" + (++journalSeq);
            line["duel"] = journalDuel;
            line["turn"] = 0;
            line["phase"] = null;
            line["player"] = AI?.Game?.Username ?? CharacterId ?? "smart";
            line["kind"] = "start";
            line["deck"] = DeckPath;
            line["character"] = CharacterId;
            line["difficulty"] = Difficulty.ToString();
            line["seed"] = Seed;
            line["rules"] = Rules.IsEmpty ? null : Rules.source;
            JournalWrite(line);
        }

        void OnJournalDuelResult(string username, int result, int turn)
        {
            // Only the first matching result closes the journal.
            if (!Journaling || journalDuelEnded) return;
            string me = AI?.Game?.Username;
            // Only the result for this bot's own username closes its journal. Without a username
            // none ever will, so the handler lets go at the first result.
            if (me == null) { GameBehavior.YGOL_DuelResult -= OnJournalDuelResult; return; }
            // Results for other usernames are ignored.
            if (!string.Equals(me, username, StringComparison.Ordinal)) return;
            journalDuelEnded = true;
            GameBehavior.YGOL_DuelResult -= OnJournalDuelResult;
            try
            {
                JournalFlushLp();
                var line = JournalLine("duelEnd");
                // Result 0 is a win, 1 a loss, any other value a draw.
                line["result"] = result == 0 ? "win" : result == 1 ? "lose" : "draw";
                line["turns"] = turn;
                var field = new List<object>();
                foreach (ClientCard m in Bot.GetMonsters())
                {
                    field.Add(new Dictionary<string, object>
                    {
                        ["card"] = m.Id,
                        ["name"] = m.Name,
                        ["position"] = PositionWord(m.Position),
                        ["atk"] = JAtk(m),
                        ["setTurn"] = setTurns.TryGetValue(m, out int monsterSet) ? (object) monsterSet : null
                    });
                }
                line["field"] = field;
                var backrow = new List<object>();
                foreach (ClientCard s in Bot.GetSpells())
                {
                    backrow.Add(new Dictionary<string, object>
                    {
                        ["card"] = s.Id,
                        ["name"] = s.Name,
                        ["faceup"] = s.IsFaceup(),
                        ["cardType"] = CardTypeWord(s),
                        ["setTurn"] = setTurns.TryGetValue(s, out int spellSet) ? (object) spellSet : null
                    });
                }
                line["backrow"] = backrow;
                line["offered"] = new List<int>(journalOffered);
                JournalWrite(line);
            }
            catch (Exception e)
            {
                BotHost.Log.Warning(LogPrefix + "journal duelEnd: " + e.Message);
            }
        }

        Dictionary<string, object> JournalLine(string kind)
        {
            // Every line carries the ids, the phase and a snapshot of LP, hands and monster
            // counts.
            var line = new Dictionary<string, object>();
            line["id"] = (CharacterId ?? "smart") + "-" + journalDuel + "-" + (++journalSeq);
            line["duel"] = journalDuel;
            line["turn"] = Duel.Turn;
            line["phase"] = Duel.Phase.ToString();
            line["player"] = AI?.Game?.Username ?? CharacterId ?? "smart";
            line["kind"] = kind;
            line["botLp"] = Bot.LifePoints;
            line["enemyLp"] = Enemy.LifePoints;
            line["botHand"] = Bot.GetHandCount();
            line["botMonsters"] = Bot.GetMonsterCount();
            line["enemyMonsters"] = Enemy.GetMonsterCount();
            line["enemyBestAtk"] = BoardEvaluator.BestEnemyAttack(Enemy);
            line["enemyBestPower"] = BoardEvaluator.BestEnemyPower(Enemy);
            return line;
        }

        void JournalWrite(Dictionary<string, object> line)
        {
            string json;
            try
            {
                // Serialized outside the lock, so only the file append is serialized.
                json = JsonConvert.SerializeObject(line, Formatting.None);
            }
            catch (Exception e)
            {
                BotHost.Log.Warning(LogPrefix + "journal serialize: " + e.Message);
                return;
            }
            // The lock is static, so every executor writing to a shared journal file appends whole
            // lines.
            lock (journalLock)
            {
                try
                {
                    File.AppendAllText(journalFile, json + "\n");
                }
                catch (Exception e)
                {
                    BotHost.Log.Warning(LogPrefix + "journal write: " + e.Message);
                }
            }
        }

        static object JScore(float? score)
        {
            // JSON cannot hold infinity or NaN, so those become null; finite scores are rounded to
            // one decimal.
            if (!score.HasValue || float.IsInfinity(score.Value) || float.IsNaN(score.Value)) return null;
            return (float) Math.Round(score.Value, 1);
        }

        static int JAtk(ClientCard c)
        {
            if (c == null) return 0;
            // A non-positive live value falls back to the printed one.
            if (c.Attack <= 0 && c.Data != null) return c.Data.Attack;
            return c.Attack;
        }

        static int JDef(ClientCard c)
        {
            if (c == null) return 0;
            if (c.Defense <= 0 && c.Data != null) return c.Data.Defense;
            return c.Defense;
        }

        static string PositionWord(int position)
        {
            // Any face-down bit gives "set" before attack is checked.
            if ((position & (int) (CardPosition.FaceDownAttack | CardPosition.FaceDownDefence)) != 0) return "set";
            if ((position & (int) (CardPosition.FaceUpAttack | CardPosition.FaceDownAttack)) != 0) return "attack";
            return "defense";
        }

        static string CardTypeWord(ClientCard c)
        {
            if (c == null) return null;
            // Trap is checked before spell and monster.
            if (c.IsTrap()) return "trap";
            if (c.IsSpell()) return "spell";
            if (c.IsMonster()) return "monster";
            return "other";
        }

        // Reads an unmodelled card's text: a removal that finds no enemy target,
        // or a field-wide one that hits at least as much of ours, is refused.
        bool RemovalScopeOk(ClientCard card, out string why)
        {
            why = null;
            // Text without destroy, return or banish always passes.
            string text = card?.Data?.Description;
            if (string.IsNullOrEmpty(text)) return true;
            text = text.ToLowerInvariant();
            if (!(text.Contains("destroy") || text.Contains("return") || text.Contains("banish"))) return true;
            // An opponent-only effect is checked only for enemy targets.
            bool opponentOnly = text.Contains("your opponent controls") || text.Contains("opponent's") || text.Contains("they control");
            // Example: "destroy all monsters on the field" with two enemy and three own monsters
            // is refused, since 3 ≥ 2.
            bool wipe = !opponentOnly && text.Contains("all ") && text.Contains("on the field");
            bool field = !opponentOnly && !wipe && text.Contains("on the field");
            if (!opponentOnly && !wipe && !field) return true;
            bool monsters = text.Contains("monster");
            bool backrow = text.Contains("spell") || text.Contains("trap");
            // Text naming neither monsters nor spells or traps counts both.
            if (!monsters && !backrow) monsters = backrow = true;
            int theirs = (monsters ? Enemy.GetMonsterCount() : 0) + (backrow ? Enemy.GetSpellCount() : 0);
            int ours = (monsters ? Bot.GetMonsterCount() : 0) + (backrow ? Bot.GetSpellCount() : 0);
            // A card in our spell zone does not count itself among the losses.
            if (backrow && card.Location == CardLocation.SpellZone && ours > 0) ours--;
            if (theirs == 0)
            {
                why = "removal: no enemy target";
                return false;
            }
            if (wipe && ours >= theirs)
            {
                why = "removal: hits us " + ours + " vs " + theirs;
                return false;
            }
            return true;
        }

        // A summoning effect whose body is hopeless against the enemy's best
        // attacker is not worth it, unless the bot faces lethal.
        bool SummonBodyWorthIt(EffectModel m, out string why)
        {
            why = null;
            // Non-summon effects, and summons from the deck, always pass.
            if (m == null || !m.IsSummon) return true;
            if (m.What == EffectWhat.Deck) return true;
            // ATK comes from the model's atk or its amount, and DEF defaults to ATK.
            int atk = Math.Max(0, m.atk ?? (int) Math.Round(m.amount));
            int def = Math.Max(0, m.def ?? atk);
            int body = Math.Max(atk, def);
            if (body <= 0) return true;
            int best = BoardEvaluator.BestEnemyAttack(Enemy);
            // Passes when the enemy has no attacker or the body clears the margin.
            if (best <= 0 || body > best - HopelessBodyMargin) return true;
            // Facing lethal, any body is worth it.
            if (BoardEvaluator.EnemyAttackTotal(Enemy) >= Bot.LifePoints) return true;
            why = "summon: body " + body + " is hopeless against " + best + " (and we are not facing lethal)";
            return false;
        }

        static List<string> EffectTags(ClientCard c)
        {
            // Substring matches, so "destroyed" also tags destroy.
            var tags = new List<string>();
            string text = c?.Data?.Description;
            if (string.IsNullOrEmpty(text)) return tags;
            text = text.ToLowerInvariant();
            foreach (string verb in EffectVerbs)
                if (text.Contains(verb)) tags.Add(verb);
            return tags;
        }

        static bool SelfScopedRemoval(ClientCard card)
        {
            // A removal whose text names neither the opponent nor the field is taken as scoped to
            // our own side.
            string text = card?.Data?.Description;
            if (string.IsNullOrEmpty(text)) return false;
            text = text.ToLowerInvariant();
            if (!(text.Contains("destroy") || text.Contains("return") || text.Contains("banish"))) return false;
            return !text.Contains("your opponent controls") && !text.Contains("opponent's")
                && !text.Contains("they control") && !text.Contains("on the field");
        }

        static string OwnerWord(int controller) { return controller != 0 ? "enemy" : "bot"; }

        static Dictionary<string, object> CardRef(ClientCard c)
        {
            // Position only in the monster zone, and ATK only for face-up monsters there.
            return new Dictionary<string, object>
            {
                ["card"] = c?.Id ?? 0,
                ["name"] = c?.Name,
                ["owner"] = c == null ? null : OwnerWord(c.Controller),
                ["location"] = c != null ? c.Location.ToString() : null,
                ["position"] = c == null || c.Location != CardLocation.MonsterZone ? null
                    : c.IsFacedown() ? "set" : c.IsAttack() ? "attack" : "defense",
                ["atk"] = c != null && c.Location == CardLocation.MonsterZone && !c.IsFacedown()
                    ? (int?) c.Attack : null
            };
        }

        void JournalTurn()
        {
            // Pending and rejected summon state from the previous turn is cleared.
            JournalFlushLp();
            journalSummonedThisTurn = false;
            rejectedSummon = null;
            pendingSummon = null;
            var line = JournalLine("turn");
            line["whose"] = Duel.Player == 0 ? "bot" : "enemy";
            // The enemy hand is recorded only with hand-level insight that is available.
            if (Insight.Level >= InsightLevel.Hand && Insight.Available)
                line["enemyHandKnown"] = Insight.Hand;
            JournalWrite(line);
        }

        void JournalPhase()
        {
            DuelPhase previous = journalPhase;
            journalPhase = Duel.Phase;
            // LP changes are credited to the phase they happened in.
            JournalFlushLp(previous);
            // The endturn line is written only in our own End Phase.
            if (Duel.Phase == DuelPhase.End && Duel.Player == 0)
            {
                var line = JournalLine("endturn");
                line["rejected"] = rejectedSummon;
                line["summonedThisTurn"] = journalSummonedThisTurn;
                JournalWrite(line);
            }
        }

        void JournalRejectedSummon(Candidate best)
        {
            // Rejected candidates without a card are not recorded.
            if (best.Card == null) return;
            rejectedSummon = new Dictionary<string, object>
            {
                ["card"] = best.Card.Id,
                ["name"] = best.Card.Name,
                ["score"] = JScore(best.Score),
                ["why"] = best.Why,
                ["atk"] = JAtk(best.Card),
                ["def"] = JDef(best.Card)
            };
        }

        void JournalPendingSummon(string kind, ClientCard card, float? score, string why)
        {
            if (card == null) return;
            // Via is "gate" when a score exists, "combo" when it is null.
            pendingSummon = new PendingSummon
            {
                Kind = kind,
                CardId = card.Id,
                Score = score,
                Why = why,
                Via = score.HasValue ? "gate" : "combo"
            };
        }

        void JournalSet(ClientCard card, float? score, string why)
        {
            // Missing cards write no line.
            if (card == null) return;
            var line = JournalLine("set");
            line["card"] = card.Id;
            line["cardName"] = card.Name;
            line["cardType"] = CardTypeWord(card);
            line["score"] = JScore(score);
            line["why"] = why;
            JournalWrite(line);
        }

        void JournalActivate(ClientCard card, int desc, float? score, string why, EffectPlan plan = null)
        {
            if (card == null) return;
            // Lines are labelled "chain" when answering a chain, else "activate".
            var line = JournalLine(CurrentTiming >= 0 ? "chain" : "activate");
            line["card"] = card.Id;
            line["cardName"] = card.Name;
            line["cardType"] = CardTypeWord(card);
            line["desc"] = desc;
            line["location"] = card.Location.ToString();
            line["tags"] = EffectTags(card);
            line["selfScoped"] = SelfScopedRemoval(card);
            line["score"] = JScore(score);
            line["why"] = why;
            EffectModel model = plan?.Model ?? Rules.EffectFor(card.Id, desc);
            line["modelled"] = model != null;
            line["effect"] = model?.ToString();
            line["effectKind"] = model?.Kind.ToString().ToLowerInvariant();
            line["effectDelta"] = plan == null ? null : JScore(plan.Delta);
            line["effectTarget"] = plan?.Target == null ? null : CardRef(plan.Target);
            line["effectTargetWorth"] = plan == null || plan.Target == null ? null : JScore(plan.BestTargetWorth);
            line["effectCandidates"] = plan == null ? (int?) null : plan.Candidates;
            JournalWrite(line);
        }

        void JournalRepos(ClientCard card, string why)
        {
            if (card == null) return;
            var line = JournalLine("repos");
            line["card"] = card.Id;
            line["cardName"] = card.Name;
            line["from"] = PositionWord(card.Position);
            // The target position is worked out from the position before the change.
            line["to"] = card.IsFacedown() ? "attack" : card.IsAttack() ? "defense" : "attack";
            line["why"] = why;
            JournalWrite(line);
        }

        void JournalFlipHeld(ClientCard card, string why)
        {
            if (card == null) return;
            // Example: an id of 123 on turn 5 gives the key 1230005.
            long key = card.Id * 10000L + Duel.Turn;
            if (!flipHeldLogged.Add(key)) return;
            var line = JournalLine("flipHeld");
            line["card"] = card.Id;
            line["cardName"] = card.Name;
            line["atk"] = JAtk(card);
            line["def"] = JDef(card);
            line["why"] = why;
            JournalWrite(line);
        }

        CardPosition JournalPosition(int cardId, CardPosition pos, string why)
        {
            // Off the journal, the position passes through unchanged.
            if (!Journaling) return pos;
            pendingPositionWhy = why;
            var line = JournalLine("position");
            line["card"] = cardId;
            line["cardName"] = NamedCard.Get(cardId)?.Name;
            line["position"] = PositionWord((int) pos);
            line["why"] = why;
            JournalWrite(line);
            return pos;
        }

        void JournalAttack(AttackPlan plan)
        {
            // An attack without an attacker writes nothing.
            if (plan?.Attacker == null) return;
            JournalFlushLp();
            var line = JournalLine("attack");
            line["card"] = plan.Attacker.Id;
            line["cardName"] = plan.Attacker.Name;
            line["atk"] = JAtk(plan.Attacker);
            line["target"] = plan.Defender?.Id;
            line["targetName"] = plan.Defender?.Name;
            line["targetOwner"] = plan.Defender == null ? null : "enemy";
            line["targetAtk"] = plan.Defender == null ? null : (object) JAtk(plan.Defender);
            line["targetDef"] = plan.Defender == null ? null : (object) JDef(plan.Defender);
            line["targetPos"] = plan.Defender == null ? null : PositionWord(plan.Defender.Position);
            line["outcome"] = plan.Outcome.ToString();
            line["expectedAttackerDies"] = plan.Outcome.AttackerDies;
            line["expectedDefenderDies"] = plan.Outcome.DefenderDies;
            line["score"] = JScore(plan.Delta);
            JournalWrite(line);
        }

        void JournalSelect(int hint, List<ClientCard> selected, EffectPlan plan = null, bool forcedSelfPick = false)
        {
            // Empty selections write nothing.
            if (selected == null || selected.Count == 0) return;
            var line = JournalLine("select");
            line["hint"] = hint;
            line["hintName"] = HintWord(hint);
            var cardsOut = new List<object>();
            bool ours = false, theirs = false;
            foreach (ClientCard c in selected)
            {
                var entry = CardRef(c);
                if (selectionWorths != null && selectionWorths.TryGetValue(c, out float worth))
                    entry["worth"] = JScore(worth);
                cardsOut.Add(entry);
                if (c.Controller == 0) ours = true;
                else theirs = true;
            }
            line["cards"] = cardsOut;
            line["targetOwner"] = ours && theirs ? "both" : ours ? "bot" : "enemy";
            // Without a plan, the newest own activation names the source card.
            ActivationTrack track = activationTracks.Count > 0 ? activationTracks[activationTracks.Count - 1] : null;
            ClientCard source = plan?.Card ?? track?.Card;
            line["forCard"] = source?.Id;
            line["forCardName"] = source?.Name;
            line["forCardSelfScoped"] = source != null && SelfScopedRemoval(source);
            line["forcedSelfPick"] = forcedSelfPick ? (object) true : null;
            line["modelled"] = plan != null;
            line["effect"] = plan?.Model?.ToString();
            line["effectKind"] = plan?.Model?.Kind.ToString().ToLowerInvariant();
            line["singleRemoval"] = plan?.Model?.IsSingleRemoval;
            // A single own monster picked for hint 518 or a boost gets a label: self for a monster
            // source, then wins-fight, strong or forced by boost value.
            if ((hint == 518 || plan?.Model?.Kind == EffectKind.Boost)
                && selected.Count == 1 && selected[0].Controller == 0
                && selected[0].Location == CardLocation.MonsterZone)
            {
                ClientCard carrier = selected[0];
                int amount = plan?.Model != null ? (int) plan.Model.amount : UnknownBoostAmount;
                int boost = BoostValue(carrier, amount);
                line["boostCarrier"] = source != null && source.HasType(CardType.Monster) ? "self"
                    : boost >= 2 ? "wins-fight" : boost == 1 ? "strong" : "forced";
            }
            // The worth of every candidate is recorded, with the picked ones flagged.
            if (selectionWorths != null)
            {
                var candidates = new List<object>();
                foreach (var kv in selectionWorths)
                {
                    var entry = CardRef(kv.Key);
                    entry["worth"] = JScore(kv.Value);
                    entry["picked"] = selected.Contains(kv.Key);
                    candidates.Add(entry);
                }
                line["candidates"] = candidates;
            }
            JournalWrite(line);
        }

        static string HintWord(int hint)
        {
            // Names used in the journal for these hints; other hints are written as numbers.
            switch (hint)
            {
                case 502: return "destroy";
                case 503: return "banish";
                case 505: return "return";
                case 507: return "toDeck";
                case 504: return "toGrave";
                case 500: return "release";
                case 501: return "discard";
                case 573: return "negate";
                case 509: return "spsummon";
                case 506: return "addToHand";
                case 531: return "tribute";
                case 518: return "equip";
                default: return hint.ToString();
            }
        }

        void JournalChaining(int player, ClientCard card)
        {
            JournalFlushLp();
            // Only our own links are tracked, under one past the chain's current length.
            if (player != 0 || card == null) return;
            activationTracks.Add(new ActivationTrack { Card = card, ChainIndex = Duel.CurrentChain.Count + 1 });
        }

        void JournalChainSolved(int chainIndex)
        {
            JournalFlushLp();
            // The newest matching link is written and removed, then the method returns.
            for (int i = activationTracks.Count - 1; i >= 0; i--)
            {
                ActivationTrack track = activationTracks[i];
                if (track.ChainIndex != chainIndex) continue;
                activationTracks.RemoveAt(i);
                var line = JournalLine("resolved");
                line["card"] = track.Card.Id;
                line["cardName"] = track.Card.Name;
                line["cardType"] = CardTypeWord(track.Card);
                line["tags"] = EffectTags(track.Card);
                var targets = new List<object>();
                bool ours = false, theirs = false;
                foreach (ClientCard t in Duel.LastChainTargets)
                {
                    if (t == null || ReferenceEquals(t, track.Card)) continue;
                    targets.Add(CardRef(t));
                    if (t.Controller == 0) ours = true;
                    else theirs = true;
                }
                line["targets"] = targets;
                line["targetOwner"] = ours && theirs ? "both" : ours ? "bot" : theirs ? "enemy" : null;
                line["ourLost"] = track.OurLost;
                line["enemyLost"] = track.EnemyLost;
                JournalWrite(line);
                return;
            }
        }

        void JournalChainEnd()
        {
            JournalFlushLp();
            // Tracks that are still open are dropped when the chain ends.
            activationTracks.Clear();
        }

        // Our monsters that left the field without a move of their own were
        // used up as material for the card that just moved.
        void JournalVanished(ClientCard movedCard)
        {
            // Compared by reference with the live field; the moved card itself is skipped.
            for (int i = 0; i < journalOurMonsters.Count; i++)
            {
                ClientCard gone = journalOurMonsters[i];
                if (gone == null || ReferenceEquals(gone, movedCard)) continue;
                bool still = false;
                foreach (ClientCard m in Bot.GetMonsters())
                {
                    if (ReferenceEquals(m, gone))
                    {
                        still = true;
                        break;
                    }
                }
                if (still) continue;
                setTurns.Remove(gone);
                var line = JournalLine("material");
                line["card"] = gone.Id;
                line["cardName"] = gone.Name;
                line["owner"] = "bot";
                line["holder"] = movedCard?.Id;
                line["holderName"] = movedCard?.Name;
                JournalWrite(line);
            }
            // The snapshot is retaken after each move.
            journalOurMonsters.Clear();
            foreach (ClientCard m in Bot.GetMonsters())
                if (m != null) journalOurMonsters.Add(m);
        }

        void JournalMove(ClientCard card, int previousControler, int previousLocation,
            int currentControler, int currentLocation)
        {
            JournalFlushLp();
            JournalVanished(card);
            const int monsterZone = (int) CardLocation.MonsterZone;
            const int spellZone = (int) CardLocation.SpellZone;
            // Field means the monster or spell zone bits.
            bool wasOnField = (previousLocation & (monsterZone | spellZone)) != 0;
            bool onField = (currentLocation & (monsterZone | spellZone)) != 0;

            // A card entering our monster zone from elsewhere is journaled as a summon.
            if (card != null && currentControler == 0
                && (currentLocation & monsterZone) != 0 && (previousLocation & monsterZone) == 0)
            {
                PendingSummon? pending = pendingSummon;
                // The pending summon is claimed only by a card with the same id.
                bool claimed = pending.HasValue && pending.Value.CardId == card.Id;
                if (claimed) pendingSummon = null;
                bool facedown = card.IsFacedown();
                // An unclaimed arrival is labelled spsummon by effect.
                string kind = claimed ? pending.Value.Kind : "spsummon";
                // The recorded kind follows the face the card actually shows.
                if (kind == "summon" && facedown) kind = "set";
                if (kind == "set" && !facedown) kind = "summon";
                // Face-down arrivals record their set turn.
                if (facedown) setTurns[card] = Duel.Turn;
                journalSummonedThisTurn = true;
                var summonLine = JournalLine(kind);
                summonLine["card"] = card.Id;
                summonLine["cardName"] = card.Name;
                summonLine["position"] = PositionWord(card.Position);
                int atk = JAtk(card);
                int def = JDef(card);
                bool atkKnown = true;
                if (card.Attack <= 0 && VariableAtk(card))
                {
                    int live = LiveAtkOf(card.Id, out int liveDef);
                    if (live > 0)
                    {
                        atk = live;
                        def = Math.Max(0, liveDef);
                    }
                    else atkKnown = false;
                }
                summonLine["atk"] = atk;
                summonLine["def"] = def;
                if (!atkKnown) summonLine["atkKnown"] = false;
                summonLine["level"] = Level(card);
                summonLine["from"] = ((CardLocation) previousLocation).ToString();
                summonLine["score"] = claimed ? JScore(pending.Value.Score) : null;
                summonLine["why"] = claimed ? pending.Value.Why : "not chosen by a gate (effect / WindBot default)";
                summonLine["via"] = claimed ? pending.Value.Via : "effect";
                summonLine["positionWhy"] = pendingPositionWhy;
                pendingPositionWhy = null;
                JournalWrite(summonLine);
                return;
            }
            // Cards set face-down in our spell zone record their set turn too.
            if (card != null && currentControler == 0 && (currentLocation & spellZone) != 0 && card.IsFacedown())
                setTurns[card] = Duel.Turn;
            // Only cards leaving the field go on from here.
            if (card == null || !wasOnField || onField) return;

            setTurns.Remove(card);
            // The loss is charged to the newest own activation, unless the card leaving is that
            // activation's own card.
            ActivationTrack track = activationTracks.Count > 0 ? activationTracks[activationTracks.Count - 1] : null;
            if (track != null && !ReferenceEquals(track.Card, card))
            {
                (previousControler == 0 ? track.OurLost : track.EnemyLost).Add(new Dictionary<string, object>
                {
                    ["card"] = card.Id,
                    ["name"] = card.Name,
                    ["cardType"] = CardTypeWord(card),
                    ["to"] = ((CardLocation) currentLocation).ToString()
                });
            }
            // Only monsters leaving the monster zone get a destroyed line.
            if ((previousLocation & monsterZone) == 0) return;

            var line = JournalLine("destroyed");
            line["card"] = card.Id;
            line["cardName"] = card.Name;
            line["owner"] = OwnerWord(previousControler);
            line["position"] = PositionWord(card.Position);
            line["to"] = ((CardLocation) currentLocation).ToString();
            ClientField loser = previousControler == 0 ? Bot : Enemy;
            ClientField other = previousControler == 0 ? Enemy : Bot;
            // An open chain credits the solving link, else the newest one. Otherwise it is a
            // battle when the lost card was battling, else "other".
            if (Duel.CurrentChain.Count > 0)
            {
                ClientCard by = Duel.SolvingChainIndex > 0 && Duel.SolvingChainIndex <= Duel.CurrentChain.Count
                    ? Duel.CurrentChain[Duel.SolvingChainIndex - 1]
                    : Duel.CurrentChain[Duel.CurrentChain.Count - 1];
                line["reason"] = "effect";
                line["by"] = by?.Id;
                line["byName"] = by?.Name;
                line["byOwner"] = by == null ? null : OwnerWord(by.Controller);
            }
            else if (ReferenceEquals(loser.BattlingMonster, card) && other.BattlingMonster != null)
            {
                line["reason"] = "battle";
                line["by"] = other.BattlingMonster.Id;
                line["byName"] = other.BattlingMonster.Name;
                line["byOwner"] = OwnerWord(1 - previousControler);
            }
            else
            {
                line["reason"] = "other";
                line["by"] = null;
                line["byName"] = null;
                line["byOwner"] = null;
            }
            JournalWrite(line);
        }

        void JournalFlushLp()
        {
            JournalFlushLp(Duel.Phase);
        }

        void JournalFlushLp(DuelPhase phaseHint)
        {
            int botLp = Bot.LifePoints;
            int enemyLp = Enemy.LifePoints;
            // The first call sets the baseline without writing a line.
            if (journalBotLp < 0 && journalEnemyLp < 0)
            {
                journalBotLp = botLp;
                journalEnemyLp = enemyLp;
                return;
            }
            // Unchanged LP writes nothing.
            if (botLp == journalBotLp && enemyLp == journalEnemyLp) return;
            var line = JournalLine("lpDelta");
            line["phase"] = phaseHint.ToString();
            line["botDelta"] = botLp - journalBotLp;
            line["enemyDelta"] = enemyLp - journalEnemyLp;
            journalBotLp = botLp;
            journalEnemyLp = enemyLp;
            // The turn player's battling monster is taken as the attacker.
            ClientField attacking = Duel.Player == 0 ? Bot : Enemy;
            ClientField defending = Duel.Player == 0 ? Enemy : Bot;
            bool inBattle = attacking.BattlingMonster != null;
            line["inBattle"] = inBattle;
            line["attacker"] = inBattle ? (object) attacking.BattlingMonster.Id : null;
            line["attackerName"] = inBattle ? attacking.BattlingMonster.Name : null;
            line["attackerOwner"] = inBattle ? OwnerWord(Duel.Player) : null;
            line["defender"] = inBattle && defending.BattlingMonster != null ? (object) defending.BattlingMonster.Id : null;
            line["defenderName"] = inBattle && defending.BattlingMonster != null ? defending.BattlingMonster.Name : null;
            JournalWrite(line);
        }

        // -------- tables -------------------------------------------------

        static readonly int[] BuiltinNever = { 7902349, 8124921, 44519536, 70903634, 33396948 };
        /// <summary>
        /// Enemy-target hints; several values also appear in HintsForOwnCost, so such prompts can
        /// be handled either way.
        /// </summary>
        static readonly int[] HintsForEnemy = { 500, 502, 503, 504, 505, 507, 573 };
        /// <summary>
        /// Hints treated as paying from our own cards; KeptCost and the cost branch read them.
        /// </summary>
        static readonly int[] HintsForOwnCost = { 500, 501, 504, 503, 507, 531, 511, 512, 513, 533, 505 };
        /// <summary>
        /// Hints treated as gains, picking the highest-valued cards.
        /// </summary>
        static readonly int[] HintsForGain = { 509, 506, 508, 527, 518 };
        /// <summary>
        /// Hints for which gains take up to max cards.
        /// </summary>
        static readonly int[] HintsForMax = { 509, 506, 502 };
        /// <summary>
        /// Shared by every executor so appends never interleave.
        /// </summary>
        static readonly object journalLock = new object();
        /// <summary>
        /// Matched as substrings of lower-cased card text.
        /// </summary>
        static readonly string[] EffectVerbs = { "destroy", "return", "banish", "negate", "discard", "tribute", "shuffle" };

        // -------- nested types -------------------------------------------

        sealed class EffectPlan
        {
            /// <summary>
            /// Delta is measured against the never-resolves baseline, BestTargetWorth against the
            /// current board; Why explains a refusal.
            /// </summary>
            public ClientCard Card;
            public EffectModel Model;
            public ClientCard Target;
            public float Delta;
            public float BestTargetWorth;
            public int Candidates;
            public string Why;
        }

        class AttackPlan
        {
            /// <summary>
            /// Delta is the board change the plan was ranked by, noise and the always bonus
            /// included.
            /// </summary>
            public ClientCard Attacker;
            public ClientCard Defender;
            public BattleOutcome Outcome;
            public float Delta;

            /// <summary>
            /// Used in battle logs.
            /// </summary>
            public string Label
            {
                get
                {
                    return Name(Attacker) + " -> " + (Defender == null ? "direct" : Name(Defender))
                        + " (" + Outcome + ")";
                }
            }
        }

        sealed class ActivationTrack
        {
            /// <summary>
            /// ChainIndex is matched in JournalChainSolved; the lists gather the cards each side
            /// lost while it was open.
            /// </summary>
            public ClientCard Card;
            public int ChainIndex;
            public readonly List<object> OurLost = new List<object>();
            public readonly List<object> EnemyLost = new List<object>();
        }

        struct Candidate
        {
            /// <summary>
            /// A struct, so Rank works on copies; Desc -1 means no particular description.
            /// </summary>
            public ClientCard Card;
            public int Desc;
            public float Score;
            public string Why;
            public EffectPlan Plan;
        }

        struct PendingSummon
        {
            /// <summary>
            /// Held until JournalMove sees the card arrive.
            /// </summary>
            public string Kind;
            public int CardId;
            public float? Score;
            public string Why;
            public string Via;
        }

        /// <summary>
        /// Takes the candidate by reference so the scorer can fill in Why and Plan.
        /// </summary>
        delegate float Scorer(ref Candidate c);
    }
}
