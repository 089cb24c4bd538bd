// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. Printed card data, read from the card databases by WindBot.Program.InitDatas.
using System.Collections.Generic;
using YGOSharp.OCGWrapper.Enums;

namespace YGOSharp.OCGWrapper
{
    public class Card
    {
        /// <summary>One row of the card database, as the engine's card reader copies it.</summary>
        public struct CardData
        {
            public int Code;
            public int Alias;
            public long Setcode;
            public int Type;
            public int Level;
            public int Attribute;
            public int Race;
            public int Attack;
            public int Defense;
            public int LScale;
            public int RScale;
            public int LinkMarker;
        }

        public int Id => Data.Code;
        public int Alias => Data.Alias;
        public int Type => Data.Type;
        /// <summary>Level, rank or link rating.</summary>
        public int Level => Data.Level;
        public int Attribute => Data.Attribute;
        public int Race => Data.Race;
        /// <summary>Negative means "?".</summary>
        public int Attack => Data.Attack;
        public int Defense => Data.Defense;
        public CardData Data { get; }

        protected Card(CardData data) => Data = data;

        public bool HasType(CardType type) => (Type & (int)type) != 0;

        public bool IsExtraCard() => (Type & (int)(CardType.Fusion | CardType.Synchro | CardType.Xyz | CardType.Link)) != 0;
    }

    public class NamedCard : Card
    {
        private static volatile Dictionary<int, NamedCard> cards = new Dictionary<int, NamedCard>();

        public string Name { get; }
        public string Description { get; }

        internal NamedCard(CardData data, string name, string description) : base(data)
        {
            Name = name;
            Description = description;
        }

        /// <summary>The card with this code, or null. Safe from the engine's card-reader callback.</summary>
        public static NamedCard Get(int id) => cards.TryGetValue(id, out NamedCard card) ? card : null;

        /// <summary>Replaces the loaded cards at once, so readers never see a half-filled table.</summary>
        internal static void Load(Dictionary<int, NamedCard> loaded) => cards = loaded;
    }
}
