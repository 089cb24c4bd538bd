// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The duel as one seat sees it: field 0 and player 0 are always the seat itself.
using System.Collections.Generic;
using YGOSharp.OCGWrapper.Enums;

namespace WindBot.Game
{
    public class Duel
    {
        public ClientField[] Fields { get; } = { new ClientField(), new ClientField() };
        /// <summary>Turns begun, both players counted, from 1.</summary>
        public int Turn { get; set; }
        /// <summary>The turn player: 0 this seat, 1 the opponent.</summary>
        public int Player { get; set; }
        public DuelPhase Phase { get; set; }
        /// <summary>This seat took the first turn.</summary>
        public bool IsFirst { get; set; }
        /// <summary>The current idle offer, a new object for each offer.</summary>
        public MainPhase MainPhase { get; set; }
        /// <summary>The current battle offer, a new object for each offer.</summary>
        public BattlePhase BattlePhase { get; set; }
        /// <summary>The open chain, link 1 first.</summary>
        public IList<ClientCard> CurrentChain { get; } = new List<ClientCard>();
        /// <summary>Who activated the last chain link: 0, 1, or -1 for none.</summary>
        public int LastChainPlayer { get; set; } = -1;
        public IList<ClientCard> LastChainTargets { get; } = new List<ClientCard>();
        /// <summary>Who summoned last: 0, 1, or -1 for none.</summary>
        public int LastSummonPlayer { get; set; } = -1;
        /// <summary>The link being resolved, from 1; 0 when none is.</summary>
        public int SolvingChainIndex { get; set; }

        public ClientCard GetCurrentSolvingChainCard()
            => SolvingChainIndex > 0 && SolvingChainIndex <= CurrentChain.Count ? CurrentChain[SolvingChainIndex - 1] : null;
    }
}
