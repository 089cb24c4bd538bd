// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. One side of the field as one seat sees it.
using System.Collections.Generic;
using System.Linq;
using YGOSharp.OCGWrapper.Enums;

namespace WindBot.Game
{
    public class ClientField
    {
        /// <summary>Null until the duel starts.</summary>
        public IList<ClientCard> Hand { get; private set; }
        /// <summary>Seven slots: 0-4 main, 5-6 extra; null is empty.</summary>
        public ClientCard[] MonsterZone { get; private set; }
        /// <summary>Eight slots: 0-4 spell/trap, 5 field, 6-7 scales; null is empty.</summary>
        public ClientCard[] SpellZone { get; private set; }
        public IList<ClientCard> Graveyard { get; private set; }
        public IList<ClientCard> Banished { get; private set; }
        public IList<ClientCard> Deck { get; private set; }
        public IList<ClientCard> ExtraDeck { get; private set; }

        public int LifePoints;
        public ClientCard BattlingMonster;
        public bool UnderAttack;

        /// <summary>Sets the field up for a new duel: a face-down deck and extra deck, empty zones.</summary>
        public void Init(int deck, int extra)
        {
            Hand = new List<ClientCard>();
            MonsterZone = new ClientCard[7];
            SpellZone = new ClientCard[8];
            Graveyard = new List<ClientCard>();
            Banished = new List<ClientCard>();
            Deck = new List<ClientCard>();
            ExtraDeck = new List<ClientCard>();
            for (int i = 0; i < deck; i++) Deck.Add(new ClientCard(0, CardLocation.Deck, i));
            for (int i = 0; i < extra; i++) ExtraDeck.Add(new ClientCard(0, CardLocation.Extra, i));
        }

        public int GetHandCount() => Hand?.Count ?? 0;
        public int GetMonsterCount() => MonsterZone?.Count(c => c != null) ?? 0;
        public int GetSpellCount() => SpellZone?.Count(c => c != null) ?? 0;
        public List<ClientCard> GetMonsters() => MonsterZone?.Where(c => c != null).ToList() ?? new List<ClientCard>();
        public List<ClientCard> GetSpells() => SpellZone?.Where(c => c != null).ToList() ?? new List<ClientCard>();
        public List<ClientCard> GetGraveyardMonsters() => InGrave(CardType.Monster);
        public List<ClientCard> GetGraveyardSpells() => InGrave(CardType.Spell);
        public List<ClientCard> GetGraveyardTraps() => InGrave(CardType.Trap);

        public bool HasInHand(int cardId) => Has(Hand, cardId);
        public bool HasInGraveyard(int cardId) => Has(Graveyard, cardId);
        public bool HasInBanished(int cardId) => Has(Banished, cardId);
        public bool HasInExtra(int cardId) => Has(ExtraDeck, cardId);

        public bool HasInMonstersZone(int cardId, bool notDisabled = false, bool hasXyzMaterial = false, bool faceUp = false)
            => MonsterZone != null && MonsterZone.Any(c => c != null && c.IsCode(cardId)
                && (!notDisabled || !c.IsDisabled()) && (!faceUp || c.IsFaceup()));

        public bool HasInSpellZone(int cardId, bool notDisabled = false, bool faceUp = false)
            => SpellZone != null && SpellZone.Any(c => c != null && c.IsCode(cardId)
                && (!notDisabled || !c.IsDisabled()) && (!faceUp || c.IsFaceup()));

        /// <summary>The list or slot array that holds a location, or null for a slot zone.</summary>
        internal IList<ClientCard> Pile(CardLocation location)
        {
            switch (location)
            {
                case CardLocation.Deck: return Deck;
                case CardLocation.Hand: return Hand;
                case CardLocation.Grave: return Graveyard;
                case CardLocation.Removed: return Banished;
                case CardLocation.Extra: return ExtraDeck;
                default: return null;
            }
        }

        internal ClientCard[] Slots(CardLocation location)
            => location == CardLocation.MonsterZone ? MonsterZone : location == CardLocation.SpellZone ? SpellZone : null;

        private List<ClientCard> InGrave(CardType type) => Graveyard?.Where(c => c.HasType(type)).ToList() ?? new List<ClientCard>();

        private static bool Has(IList<ClientCard> cards, int cardId) => cards != null && cards.Any(c => c.IsCode(cardId));
    }
}
