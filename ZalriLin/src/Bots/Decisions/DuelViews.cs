/*
 * Plain serializable records of the duel as one seat sees it, with no logic of their own. DuelView
 * holds the turn, phase, both PlayerViews and the chain; PlayerView holds life points, counts and
 * one CardView list per zone; CardView holds one card's fields. The lists start empty, so an empty
 * zone has a list, never null.
 */
namespace ZalriLin.Bots.Decisions
{
    using System;
    using System.Collections.Generic;

    /// <summary>The duel as one seat sees it.</summary>
    [Serializable]
    public class DuelView
    {
        public int turn;
        public string phase;
        public bool myTurn;
        /// <summary>
        /// me and opponent have no initial value and stay null until set.
        /// </summary>
        public PlayerView me;
        public PlayerView opponent;
        /// <summary>
        /// Cards on the chain, kept as the same CardView records used for zones.
        /// </summary>
        public List<CardView> chain = new List<CardView>();
    }

    /// <summary>One player's side of the duel.</summary>
    [Serializable]
    public class PlayerView
    {
        public int lp;
        public int deckCount;
        public int extraCount;
        public List<CardView> hand = new List<CardView>();
        public List<CardView> monsters = new List<CardView>();
        public List<CardView> spells = new List<CardView>();
        public List<CardView> graveyard = new List<CardView>();
        public List<CardView> banished = new List<CardView>();
        public List<CardView> extra = new List<CardView>();
    }

    /// <summary>One card as a seat sees it.</summary>
    [Serializable]
    public class CardView
    {
        public int code;
        public string name;
        public int controller;
        public string location;
        public int sequence;
        public string position;
        public int type;
        public int attribute;
        public int race;
        public int level;
        public int rank;
        public int link;
        public int attack;
        public int defense;
        public int overlays;
        public bool disabled;
    }
}
