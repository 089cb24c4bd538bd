// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. A .ydk deck list: "#main", "#extra" and "!side" sections, one card code a line.
using System.Collections.Generic;
using System.IO;
using YGOSharp.OCGWrapper;
using ZalriLin.Bots;

namespace WindBot.Game
{
    public class Deck
    {
        /// <summary>The main deck, one card per copy, in file order.</summary>
        public IList<NamedCard> Cards { get; } = new List<NamedCard>();
        public IList<NamedCard> ExtraCards { get; } = new List<NamedCard>();
        public IList<NamedCard> SideCards { get; } = new List<NamedCard>();

        /// <summary>
        /// Loads a deck by name or path, searching where the arena's Setup.ResolveDeckFile does;
        /// null when no file is found or the deck is over the deck limits. Codes with no card data
        /// are left out.
        /// </summary>
        public static Deck Load(string name)
        {
            string path = Find(name);
            if (path == null) return null;
            var deck = new Deck();
            IList<NamedCard> section = deck.Cards;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line == "#main") section = deck.Cards;
                else if (line == "#extra") section = deck.ExtraCards;
                else if (line == "!side") section = deck.SideCards;
                else if (int.TryParse(line, out int code) && NamedCard.Get(code) is NamedCard card) section.Add(card);
            }
            DeckCaps caps = BotHost.DeckLimits.For(null);
            if (deck.Cards.Count > caps.MainMax || deck.ExtraCards.Count > caps.ExtraMax || deck.SideCards.Count > caps.SideMax)
                return null;
            return deck;
        }

        private static string Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string file = name + ".ydk";
            foreach (string candidate in new[]
            {
                Path.Combine("Decks", file), name, Path.Combine("../", name), Path.Combine("../deck/", name),
                Path.Combine("../", file), Path.Combine("../deck/", file), Path.Combine("Data/Windbot/Decks", file),
                Path.Combine("Deck/", file),
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
