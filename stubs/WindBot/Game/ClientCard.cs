// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. One card as one seat sees it; the object keeps its identity while the card stays put.
using System.Collections.Generic;
using YGOSharp.OCGWrapper;
using YGOSharp.OCGWrapper.Enums;

namespace WindBot.Game
{
    public class ClientCard
    {
        /// <summary>The card's code; 0 while this seat cannot see it.</summary>
        public int Id { get; private set; }
        public NamedCard Data { get; private set; }
        public string Name => Data?.Name;
        public int Alias { get; set; }
        public int Type { get; set; }
        public int Level { get; set; }
        public int Rank { get; set; }
        public int LinkCount { get; set; }
        public int Attribute { get; set; }
        public int Race { get; set; }
        public int Attack { get; set; }
        public int Defense { get; set; }
        public int BaseAttack { get; set; }
        public int BaseDefense { get; set; }
        /// <summary>Scratch battle power, written by whoever weighs a battle.</summary>
        public int RealPower { get; set; }
        /// <summary>0 for this seat, 1 for the opponent.</summary>
        public int Controller { get; set; }
        public CardLocation Location { get; set; }
        public int Sequence { get; set; }
        /// <summary>The engine's position bits.</summary>
        public int Position { get; set; }
        public int Status { get; set; }
        /// <summary>Set when the last battle offer allowed this card a direct attack.</summary>
        public bool CanDirectAttack { get; set; }
        public ClientCard EquipTarget;
        public List<ClientCard> EquipCards { get; } = new List<ClientCard>();

        public ClientCard(int id, CardLocation location, int sequence, int position = 0)
        {
            SetId(id);
            Location = location;
            Sequence = sequence;
            Position = position;
        }

        /// <summary>Learns (or forgets, with 0) the card's code and takes its printed values.</summary>
        public void SetId(int id)
        {
            if (Id == id) return;
            Id = id;
            Data = id == 0 ? null : NamedCard.Get(id);
            if (Data == null) return;
            Alias = Data.Alias;
            Type = Data.Type;
            Level = Data.Level;
            Attribute = Data.Attribute;
            Race = Data.Race;
            Attack = BaseAttack = Data.Attack;
            Defense = BaseDefense = Data.Defense;
        }

        public bool HasType(CardType type) => (Type & (int)type) != 0;
        public bool HasRace(CardRace race) => (Race & (int)race) != 0;
        public bool IsCode(int id) => Id == id || (Alias != 0 && Alias == id);
        public bool IsMonster() => HasType(CardType.Monster);
        public bool IsSpell() => HasType(CardType.Spell);
        public bool IsTrap() => HasType(CardType.Trap);
        public bool IsExtraCard() => (Type & (int)(CardType.Fusion | CardType.Synchro | CardType.Xyz | CardType.Link)) != 0;
        public bool IsFaceup() => (Position & (int)(CardPosition.FaceUpAttack | CardPosition.FaceUpDefence)) != 0;
        public bool IsFacedown() => (Position & (int)(CardPosition.FaceDownAttack | CardPosition.FaceDownDefence)) != 0;
        public bool IsAttack() => (Position & (int)(CardPosition.FaceUpAttack | CardPosition.FaceDownAttack)) != 0;
        public bool IsDefense() => (Position & (int)(CardPosition.FaceUpDefence | CardPosition.FaceDownDefence)) != 0;
        /// <summary>The engine's STATUS_DISABLED bit.</summary>
        public bool IsDisabled() => (Status & 0x1) != 0;
        public int GetDefensePower() => IsAttack() ? Attack : Defense;
    }
}
