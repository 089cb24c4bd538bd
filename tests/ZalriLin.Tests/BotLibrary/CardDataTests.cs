using Xunit;
using YGOSharp.OCGWrapper;
using ZalriLin.Bots;

namespace ZalriLin.Tests.BotLibrary
{
    public sealed class CardDataTests : IDisposable
    {
        private const int Monster = 0x1, Link = 0x4000000, Pendulum = 0x1000000;
        private readonly ExpansionCards expansions = new ExpansionCards();

        public void Dispose() => expansions.Dispose();

        [Fact]
        public void InitDatas_LoadsTheLocaleDatabaseThenEachExpansionALaterOneWinning()
        {
            string first = expansions.Database(
                new Row(90020001, Monster, 1000, Name: "Early Wisp"),
                new Row(90010004, Monster, 2222, 1000, 3, Name: "Patchcloak Knight, Reforged"));
            string second = expansions.Database(new Row(90020001, Monster, 1100, Name: "Late Wisp"));
            expansions.Load(first, second);
            Assert.Equal("Rillpebble Sprite", NamedCard.Get(90010001).Name);
            Assert.Equal("Destroy 1 monster your opponent controls.", NamedCard.Get(90010028).Description);
            Assert.Equal(2222, NamedCard.Get(90010004).Attack);
            Assert.Equal("Late Wisp", NamedCard.Get(90020001).Name);
            Assert.Null(NamedCard.Get(90029999));
            // A new load replaces the table: the expansion's cards are gone without it.
            expansions.Load();
            Assert.Null(NamedCard.Get(90020001));
            Assert.Equal(1200, NamedCard.Get(90010004).Attack);
        }

        [Fact]
        public void ReadCard_TakesEachColumnAndSplitsScalesAndLinkMarkers()
        {
            expansions.Load(expansions.Database(
                new Row(90020001, Monster | Pendulum, 1800, 1500, (1 << 24) | (8 << 16) | 4, Race: 0x2, Attribute: 0x20,
                    Alias: 90020009, Setcode: 0x12340000_0056L, Name: null, Desc: null),
                new Row(90020002, Monster | Link, 2300, 0x28, 2, Race: 0x1000000, Attribute: 0x10)));
            Card.CardData pendulum = NamedCard.Get(90020001).Data;
            Assert.Equal((90020009, 0x12340000_0056L, Monster | Pendulum), (pendulum.Alias, pendulum.Setcode, pendulum.Type));
            Assert.Equal((1800, 1500, 0x2, 0x20), (pendulum.Attack, pendulum.Defense, pendulum.Race, pendulum.Attribute));
            Assert.Equal((4, 1, 8, 0), (pendulum.Level, pendulum.LScale, pendulum.RScale, pendulum.LinkMarker));
            Assert.Null(NamedCard.Get(90020001).Name);
            Assert.Null(NamedCard.Get(90020001).Description);
            Card.CardData link = NamedCard.Get(90020002).Data;
            Assert.Equal((2, 0, 0x28, 0, 0), (link.Level, link.Defense, link.LinkMarker, link.LScale, link.RScale));
        }

        [Fact]
        public void InitDatas_WithoutAHostCardDatabaseFailsNamingItAndKeepsTheLoadedCards()
        {
            BotHost.Cards = null;
            var e = Assert.Throws<InvalidOperationException>(() => WindBot.Program.InitDatas("cards.cdb"));
            Assert.Contains("BotHost.Cards", e.Message);
            Assert.Equal("Rillpebble Sprite", NamedCard.Get(90010001).Name);
        }
    }
}
