// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. Card classification read off the printed card text, and the threat finder.
using System;
using System.Linq;
using YGOSharp.OCGWrapper.Enums;

namespace WindBot.Game.AI
{
    public static class CardExtension
    {
        /// <summary>A face-up card whose text stops the other player from acting.</summary>
        public static bool IsFloodgate(this ClientCard card)
            => card.IsFaceup() && !card.IsDisabled() && !card.HasType(CardType.Equip) && Says(card, "cannot")
                && (Says(card, "activate") || Says(card, "summon") || Says(card, "declare an attack"));

        /// <summary>Attacking it is dangerous: its text punishes the attacker.</summary>
        public static bool IsMonsterDangerous(this ClientCard card)
            => card.IsFaceup() && !card.IsDisabled() && Says(card, "destroy the attacking");

        /// <summary>A face-up monster that cannot be destroyed by battle.</summary>
        public static bool IsMonsterInvincible(this ClientCard card)
            => card.IsFaceup() && !card.IsDisabled() && Says(card, "cannot be destroyed by battle");

        /// <summary>Targeting it is wasted: its text protects it.</summary>
        public static bool IsShouldNotBeTarget(this ClientCard card)
            => card.IsFaceup() && !card.IsDisabled() && Says(card, "cannot be targeted");

        private static bool Says(ClientCard card, string words)
            => card.Data?.Description?.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class AIUtil
    {
        private readonly Duel duel;

        public AIUtil(Duel duel) => this.duel = duel;

        /// <summary>
        /// An enemy card worth answering: a floodgate, a dangerous or battle-proof monster, or a
        /// monster at least <paramref name="attack"/> strong (when 0: stronger than all the bot's
        /// monsters); null when there is none. <paramref name="canBeTarget"/> skips cards that should
        /// not be targeted.
        /// </summary>
        public ClientCard GetProblematicEnemyCard(int attack = 0, bool canBeTarget = false)
        {
            ClientField bot = duel.Fields[0], enemy = duel.Fields[1];
            foreach (ClientCard spell in enemy.GetSpells())
                if (spell.IsFloodgate() && !(canBeTarget && spell.IsShouldNotBeTarget())) return spell;
            int best = bot.GetMonsters().Where(m => m.IsFaceup()).Select(m => m.Attack).DefaultIfEmpty(0).Max();
            foreach (ClientCard monster in enemy.GetMonsters().Where(m => m.IsFaceup()).OrderByDescending(m => m.Attack))
            {
                if (canBeTarget && monster.IsShouldNotBeTarget()) continue;
                if (monster.IsFloodgate() || monster.IsMonsterDangerous() || monster.IsMonsterInvincible()
                    || (attack > 0 ? monster.Attack >= attack : monster.Attack > best))
                    return monster;
            }
            return null;
        }
    }
}
