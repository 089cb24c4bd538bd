// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The idle and battle offers a seat answers, and the answers themselves.
using System.Collections.Generic;

namespace WindBot.Game
{
    /// <summary>One MSG_SELECT_IDLECMD offer.</summary>
    public class MainPhase
    {
        public IList<ClientCard> SummonableCards { get; } = new List<ClientCard>();
        public IList<ClientCard> SpecialSummonableCards { get; } = new List<ClientCard>();
        public IList<ClientCard> ReposableCards { get; } = new List<ClientCard>();
        public IList<ClientCard> MonsterSetableCards { get; } = new List<ClientCard>();
        public IList<ClientCard> SpellSetableCards { get; } = new List<ClientCard>();
        public IList<ClientCard> ActivableCards { get; } = new List<ClientCard>();
        /// <summary>Paired by index with ActivableCards.</summary>
        public IList<int> ActivableDescs { get; } = new List<int>();
        public bool CanBattlePhase { get; set; }
        public bool CanEndPhase { get; set; }
    }

    /// <summary>An idle answer.</summary>
    public class MainPhaseAction
    {
        /// <summary>The idle command codes the engine reads.</summary>
        public enum MainAction
        {
            Summon = 0,
            SpSummon = 1,
            Repos = 2,
            SetMonster = 3,
            SetSpell = 4,
            Activate = 5,
            ToBattlePhase = 6,
            ToEndPhase = 7,
        }

        public MainAction Action { get; }
        /// <summary>The index of the card in the offer's list for the action.</summary>
        public int Index { get; }

        public MainPhaseAction(MainAction action, int index = 0)
        {
            Action = action;
            Index = index;
        }

        /// <summary>The idle response int: (index &lt;&lt; 16) + action.</summary>
        public int ToValue() => (Index << 16) + (int)Action;
    }

    /// <summary>One MSG_SELECT_BATTLECMD offer.</summary>
    public class BattlePhase
    {
        public IList<ClientCard> AttackableCards { get; } = new List<ClientCard>();
        public IList<ClientCard> ActivableCards { get; } = new List<ClientCard>();
        /// <summary>Paired by index with ActivableCards.</summary>
        public IList<int> ActivableDescs { get; } = new List<int>();
        public bool CanMainPhaseTwo { get; set; }
        public bool CanEndPhase { get; set; }
    }

    /// <summary>A battle answer; a chosen attack target rides along for the selection that follows.</summary>
    public class BattlePhaseAction
    {
        public enum BattleAction
        {
            Activate = 0,
            Attack = 1,
            ToMainPhaseTwo = 2,
            ToEndPhase = 3,
        }

        public BattleAction Action { get; }
        public int Index { get; }
        internal ClientCard Target { get; }

        internal BattlePhaseAction(BattleAction action, int index = 0, ClientCard target = null)
        {
            Action = action;
            Index = index;
            Target = target;
        }

        public int ToValue() => (Index << 16) + (int)Action;
    }
}
