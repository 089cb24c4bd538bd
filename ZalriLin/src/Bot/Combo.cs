/*
 * Declares combos, ordered lists of steps that each name a card, an action and an optional prompt
 * description, together with Condition, a set of optional checks on both fields and on duel state.
 * Combo.Normalize drops null steps and steps with card 0, then parses each step's action string
 * into a RuleAction. Condition.Holds runs its checks in order and returns false at the first one
 * that fails; unset checks are skipped, so an empty Condition holds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using WindBot.Game;
using WindBot.Game.AI;
using YGOSharp.OCGWrapper.Enums;

namespace ZalriLin.Bot
{
    /// A declarative multi-card line.
    public class Combo
    {
        public string name;

        public List<ComboStep> steps = new List<ComboStep>();

        public Condition when;

        public bool oncePerTurn = true;

        public bool oncePerDuel;

        public void Normalize()
        {
            if (steps == null) steps = new List<ComboStep>();
            // Card 0 steps are removed because a step without a card cannot be played.
            steps.RemoveAll(delegate (ComboStep s) { return s == null || s.card == 0; });
            foreach (ComboStep s in steps) s.Normalize();
        }
    }

    /// One play inside a combo. Each step can carry its own condition.
    public class ComboStep
    {
        public int card;

        public string action = "Activate"; // Summon, SpSummon, Set, Activate, Repos

        public int desc = -1;

        public Condition when;

        public bool optional;

        [JsonIgnore]
        public RuleAction Action { get; private set; }

        public void Normalize()
        {
            Action = ParseAction(action);
        }

        /// <summary>
        /// Null, empty and unrecognised actions all fall back to Activate, so a misspelled "summon"
        /// is treated as an activation; "flip" maps to Repos.
        /// </summary>
        public static RuleAction ParseAction(string s)
        {
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "summon": return RuleAction.Summon;
                case "spsummon":
                case "specialsummon": return RuleAction.SpSummon;
                case "set": return RuleAction.Set;
                case "repos":
                case "reposition":
                case "flip": return RuleAction.Repos;
                default: return RuleAction.Activate;
            }
        }
    }

    public class Condition
    {
        public int[] handHas;

        public int[] handLacks;

        public int[] fieldHas;

        public int[] fieldLacks;

        /// Card is in hand OR on field.
        public int[] handOrFieldHas;

        /// Cards in the Graveyard / banished / in the Extra Deck.
        public int[] graveHas;
        public int[] graveLacks;
        public int[] banishedHas;
        public int[] extraHas;

        /// What the opponent controls.
        public int[] enemyFieldHas;
        public int[] enemyFieldLacks;

        public int? handMin;

        public int? handMax;

        public int? botMonstersMin;

        public int? botMonstersMax;

        public int? enemyMonstersMin;

        public int? enemyMonstersMax;

        public int? enemyBackrowMax;

        public int? turnMin;

        public int? turnMax;

        /// "main1" / "main2" / "main" (either) / "battle" / "enemy".
        public string phase;

        public int? lpBelow;

        public int? enemyLpBelow;

        public bool? goingFirst;

        public bool? noSummonYet;

        public bool? lethal;

        /// <summary>
        /// bot, enemy and duel are used without null checks. Id lists are checked first, then
        /// counts, turn, life points, duel flags and finally the phase.
        /// </summary>
        public bool Holds(ClientField bot, ClientField enemy, Duel duel)
        {
            if (!All(handHas, delegate (int id) { return bot.HasInHand(id); })) return false;
            // Fails as soon as any listed id is in hand.
            if (!None(handLacks, delegate (int id) { return bot.HasInHand(id); })) return false;
            if (!All(fieldHas, delegate (int id) { return OnField(bot, id); })) return false;
            if (!None(fieldLacks, delegate (int id) { return OnField(bot, id); })) return false;
            // Each id may be satisfied by either place on its own, so one card can be in hand
            // while another is on the field.
            if (!All(handOrFieldHas, delegate (int id) { return bot.HasInHand(id) || OnField(bot, id); })) return false;

            if (!All(graveHas, delegate (int id) { return bot.HasInGraveyard(id); })) return false;
            if (!None(graveLacks, delegate (int id) { return bot.HasInGraveyard(id); })) return false;
            if (!All(banishedHas, delegate (int id) { return bot.HasInBanished(id); })) return false;
            if (!All(extraHas, delegate (int id) { return bot.HasInExtra(id); })) return false;
            if (!All(enemyFieldHas, delegate (int id) { return OnField(enemy, id); })) return false;
            if (!None(enemyFieldLacks, delegate (int id) { return OnField(enemy, id); })) return false;

            int hc = bot.GetHandCount();
            if (handMin.HasValue && hc < handMin.Value) return false;
            if (handMax.HasValue && hc > handMax.Value) return false;
            int mc = bot.GetMonsterCount();
            if (botMonstersMin.HasValue && mc < botMonstersMin.Value) return false;
            if (botMonstersMax.HasValue && mc > botMonstersMax.Value) return false;
            int ec = enemy.GetMonsterCount();
            if (enemyMonstersMin.HasValue && ec < enemyMonstersMin.Value) return false;
            if (enemyMonstersMax.HasValue && ec > enemyMonstersMax.Value) return false;
            // Backrow is measured with GetSpellCount on the opponent's field.
            if (enemyBackrowMax.HasValue && enemy.GetSpellCount() > enemyBackrowMax.Value) return false;
            if (turnMin.HasValue && duel.Turn < turnMin.Value) return false;
            if (turnMax.HasValue && duel.Turn > turnMax.Value) return false;

            // The bounds are strict: lpBelow 1000 fails at exactly 1000 LP.
            if (lpBelow.HasValue && bot.LifePoints >= lpBelow.Value) return false;
            if (enemyLpBelow.HasValue && enemy.LifePoints >= enemyLpBelow.Value) return false;
            if (goingFirst.HasValue && duel.IsFirst != goingFirst.Value) return false;
            // Only a true value is checked; it fails when duel.LastSummonPlayer is 0, and
            // noSummonYet false imposes nothing.
            if (noSummonYet.HasValue && noSummonYet.Value && duel.LastSummonPlayer == 0) return false;
            // Compares the estimated swing damage with the opponent's LP; lethal false requires
            // the swing to stay below that LP.
            if (lethal.HasValue && (BoardEvaluator.SwingDamage(bot, enemy, BoardEvaluator.DefaultUnknownPower) >= enemy.LifePoints) != lethal.Value) return false;

            // The main-phase values also require duel.Player to be 0, and "enemy" requires
            // duel.Player 1; any unrecognised phase string imposes no check.
            if (!string.IsNullOrEmpty(phase))
            {
                switch (phase.Trim().ToLowerInvariant())
                {
                    case "main1":
                        if (duel.Player != 0 || duel.Phase != DuelPhase.Main1) return false;
                        break;
                    case "main2":
                        if (duel.Player != 0 || duel.Phase != DuelPhase.Main2) return false;
                        break;
                    case "main":
                        if (duel.Player != 0 || (duel.Phase != DuelPhase.Main1 && duel.Phase != DuelPhase.Main2)) return false;
                        break;
                    case "battle":
                        if (!IsBattle(duel.Phase)) return false;
                        break;
                    case "enemy":
                        if (duel.Player != 1) return false;
                        break;
                }
            }
            return true;
        }

        private static bool IsBattle(DuelPhase p)
        {
            return p == DuelPhase.BattleStart || p == DuelPhase.BattleStep
                || p == DuelPhase.Damage || p == DuelPhase.DamageCal || p == DuelPhase.Battle;
        }

        private static bool OnField(ClientField field, int id)
        {
            return field.HasInMonstersZone(id, false, false, false) || field.HasInSpellZone(id, false, false);
        }

        /// <summary>
        /// A null list passes both All and None, which is how an unset check is skipped.
        /// </summary>
        private static bool All(int[] ids, Func<int, bool> test)
        {
            if (ids == null) return true;
            foreach (int id in ids) if (!test(id)) return false;
            return true;
        }

        private static bool None(int[] ids, Func<int, bool> test)
        {
            if (ids == null) return true;
            foreach (int id in ids) if (test(id)) return false;
            return true;
        }
    }
}
