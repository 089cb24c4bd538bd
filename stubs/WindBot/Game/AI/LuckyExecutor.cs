// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. "Lucky", the executor the project names as its default: plain gates built on
// DefaultExecutor that summon, set and activate what they are offered.
using System.Linq;

namespace WindBot.Game.AI
{
    [Deck("Lucky", null, "Normal")]
    public class LuckyExecutor : DefaultExecutor
    {
        public LuckyExecutor(GameAI ai, Duel duel) : base(ai, duel)
        {
            AddExecutor(ExecutorType.Activate, () => !DefaultCheckWhetherCardIsNegated(Card));
            AddExecutor(ExecutorType.SpSummon, () => true);
            AddExecutor(ExecutorType.SummonOrSet, () => true);
            AddExecutor(ExecutorType.SpellSet, DefaultSpellSet);
            AddExecutor(ExecutorType.Repos, Reposition);
        }

        /// <summary>Flips a set monster or turns a defender to attack when it beats every enemy monster.</summary>
        private bool Reposition()
        {
            if (Card.IsAttack()) return false;
            int enemyBest = Enemy.GetMonsters().Select(m => m.IsFacedown() ? m.Defense : m.GetDefensePower()).DefaultIfEmpty(0).Max();
            return Card.IsFacedown() || Card.Attack > enemyBest;
        }
    }
}
