// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The base of every executor: the duel state, the gate registry and the hooks that
// GameAI asks at each prompt.
using System;
using System.Collections.Generic;
using YGOSharp.OCGWrapper.Enums;

namespace WindBot.Game.AI
{
    /// <summary>The prompt kind a gate is asked about.</summary>
    public enum ExecutorType
    {
        Summon = 0,
        SpSummon = 1,
        Repos = 2,
        MonsterSet = 3,
        SpellSet = 4,
        Activate = 5,
        SummonOrSet = 6,
    }

    /// <summary>One registered gate.</summary>
    public class CardExecutor
    {
        /// <summary>The card the gate is for; -1 for any card.</summary>
        public int CardId { get; }
        public ExecutorType Type { get; }
        public Func<bool> Func { get; }

        public CardExecutor(ExecutorType type, int cardId, Func<bool> func)
        {
            Type = type;
            CardId = cardId;
            Func = func;
        }
    }

    /// <summary>Registers an executor class under a name that WindBotInfo.Deck picks.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DeckAttribute : Attribute
    {
        public string Name { get; }
        public string File { get; }
        public string Level { get; }

        public DeckAttribute(string name, string file = null, string level = "Normal")
        {
            Name = name;
            File = file;
            Level = level;
        }
    }

    public abstract class Executor
    {
        public Duel Duel { get; }
        public GameAI AI { get; }
        public AIUtil Util { get; }
        /// <summary>The gates in registration order, which is the order GameAI asks them in.</summary>
        public IList<CardExecutor> Executors { get; } = new List<CardExecutor>();

        protected ClientField Bot { get; }
        protected ClientField Enemy { get; }
        /// <summary>The card the gate being asked is about.</summary>
        protected ClientCard Card { get; private set; }
        /// <summary>The description of the activation being asked about, or -1.</summary>
        protected int ActivateDescription { get; private set; } = -1;
        /// <summary>The chain's hint timing while answering a chain prompt; -1 otherwise.</summary>
        protected int CurrentTiming { get; private set; } = -1;

        protected Executor(GameAI ai, Duel duel)
        {
            AI = ai;
            Duel = duel;
            Util = new AIUtil(duel);
            Bot = duel.Fields[0];
            Enemy = duel.Fields[1];
        }

        public void AddExecutor(ExecutorType type, int cardId, Func<bool> func) => Executors.Add(new CardExecutor(type, cardId, func));

        public void AddExecutor(ExecutorType type, Func<bool> func) => Executors.Add(new CardExecutor(type, -1, func));

        /// <summary>Sets what the next gate is asked about.</summary>
        internal void SetCard(ClientCard card, int description, int timing)
        {
            Card = card;
            ActivateDescription = description;
            CurrentTiming = timing;
        }

        public virtual void OnNewTurn() { }
        public virtual void OnNewPhase() { }
        public virtual void OnChaining(int player, ClientCard card) { }
        public virtual void OnChainSolved(int chainIndex) { }
        public virtual void OnChainEnd() { }
        public virtual void OnMove(ClientCard card, int previousControler, int previousLocation, int currentControler, int currentLocation) { }
        /// <summary>The chain candidates, before the Activate gates are asked about them.</summary>
        public virtual void OnSelectChain(IList<ClientCard> cards) { }

        /// <summary>For a SummonOrSet gate: true sets the monster, false summons it. A flip monster, or one
        /// that defends better than it attacks, is set.</summary>
        public virtual bool OnSelectMonsterSummonOrSet(ClientCard card)
            => card.HasType(CardType.Flip) || card.Defense > card.Attack;

        /// <summary>Null lets GameAI decide.</summary>
        public virtual BattlePhaseAction OnBattle(IList<ClientCard> attackers, IList<ClientCard> defenders) => null;
        public virtual ClientCard OnSelectAttacker(IList<ClientCard> attackers, IList<ClientCard> defenders) => null;
        public virtual BattlePhaseAction OnSelectAttackTarget(ClientCard attacker, IList<ClientCard> defenders) => null;

        /// <summary>Weighs a battle whose RealPowers are set; false calls the attack off.</summary>
        public virtual bool OnPreBattleBetween(ClientCard attacker, ClientCard defender) => true;

        /// <summary>Null leaves the choice to GameAI; an empty list cancels.</summary>
        public virtual IList<ClientCard> OnSelectCard(IList<ClientCard> cards, int min, int max, int hint, bool cancelable) => null;

        /// <summary>The index of the option taken, -1 when there is none.</summary>
        public virtual int OnSelectOption(IList<int> options) => options.Count > 0 ? 0 : -1;

        public virtual CardPosition OnSelectPosition(int cardId, IList<CardPosition> positions) => positions[0];

        public virtual bool OnSelectYesNo(int desc) => true;
    }
}
