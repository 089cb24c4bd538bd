using WindBot.Game;
using Xunit;
using ZalriLin.Bots;

namespace ZalriLin.Tests.BotLibrary
{
    public sealed class DeckTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zl-ydk-" + Guid.NewGuid().ToString("N"));
        private readonly IDeckLimits limits;

        public DeckTests()
        {
            GameRoot.Load();
            limits = BotHost.DeckLimits;
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            BotHost.DeckLimits = limits;
            Directory.Delete(dir, true);
        }

        private sealed class Caps(int main, int extra, int side) : IDeckLimits
        {
            public DeckCaps For(string rulesetId) => new DeckCaps(main, extra, side);
        }

        /// <summary>Three main, one extra, one side card, with comments and codes the card table lacks.</summary>
        private string WriteDeck()
        {
            File.WriteAllLines(Path.Combine(dir, "mine.ydk"), new[]
            {
                "#created by a test", "90010001", "#main", "  90010002  ", "99999999", "90010002",
                "#extra", "90010018", "not a code", "!side", "90010027",
            });
            return Path.Combine(dir, "mine");
        }

        private static int[] Ids(IList<YGOSharp.OCGWrapper.NamedCard> cards) => cards.Select(c => c.Id).ToArray();

        [Fact]
        public void Load_ReadsAGameDeckByGroupAndNameInFileOrder()
        {
            Deck deck = Deck.Load("Starter/Vanguard");
            Assert.Equal(40, deck.Cards.Count);
            Assert.Equal(new[] { 90010004, 90010004, 90010004, 90010009 }, Ids(deck.Cards).Take(4));
            Assert.Equal(90010035, deck.Cards[39].Id);
            Assert.Empty(deck.ExtraCards);
            Assert.Empty(deck.SideCards);
        }

        [Fact]
        public void Load_SortsTheSectionsAndLeavesOutCommentsAndCodesWithoutCardData()
        {
            Deck deck = Deck.Load(WriteDeck());
            Assert.Equal(new[] { 90010001, 90010002, 90010002 }, Ids(deck.Cards));
            Assert.Equal(new[] { 90010018 }, Ids(deck.ExtraCards));
            Assert.Equal(new[] { 90010027 }, Ids(deck.SideCards));
        }

        [Fact]
        public void Load_ReturnsNullWithoutAFile()
        {
            Assert.Null(Deck.Load("Starter/Nowhere"));
            Assert.Null(Deck.Load(""));
            Assert.Null(Deck.Load(null));
        }

        [Theory]
        [InlineData(2, 1, 1, false)]
        [InlineData(3, 0, 1, false)]
        [InlineData(3, 1, 0, false)]
        [InlineData(3, 1, 1, true)]
        public void Load_ReturnsNullOverAnyOfTheHostsDeckCaps(int main, int extra, int side, bool loads)
        {
            BotHost.DeckLimits = new Caps(main, extra, side);
            Assert.Equal(loads, Deck.Load(WriteDeck()) != null);
        }
    }
}
