/*
 * Tests Condition.Holds, which decides whether a combo's "when" block applies. It checks a bot
 * field, an enemy field and a Duel against card lists, count bounds, life points, flags and phase
 * names. The constructor builds one fixed position: a bot turn 3 in Main1. Check asserts that a
 * condition built from the first value holds and one built from the second fails. Tests change the
 * duel or a field in place before checking again.
 */
using WindBot.Game;
using Xunit;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;

namespace ZalriLin.Tests.Brains
{
    /// <summary>Combo conditions on a duel built by hand: the bot holds 21 and 28, fields 9 and 30,
    /// has 1 in the graveyard, 2 banished, 18 in the extra deck; the enemy fields 15 and a set 32.</summary>
    public sealed class ComboConditionTests
    {
        /// <summary>
        /// Player 0 is the bot, so the duel starts in the bot's turn. The phase tests change both
        /// Player and Phase.
        /// </summary>
        private readonly Duel duel = new Duel { Turn = 3, Player = 0, Phase = DuelPhase.Main1 };
        private ClientField Bot => duel.Fields[0];
        private ClientField Enemy => duel.Fields[1];

        /// <summary>
        /// This turns short numbers into real card ids. For example, 21 becomes 90010021.
        /// </summary>
        private static int[] Ids(params int[] n) => n.Select(i => 90010000 + i).ToArray();

        private static ClientCard Card(int n, CardLocation where, int seq = 0, CardPosition pos = CardPosition.FaceUpAttack)
            => new ClientCard(90010000 + n, where, seq, (int)pos);

        public ComboConditionTests()
        {
            GameRoot.Load();
            Bot.Init(30, 2);
            Enemy.Init(30, 0);
            Bot.LifePoints = Enemy.LifePoints = 8000;
            Bot.Hand.Add(Card(21, CardLocation.Hand));
            Bot.Hand.Add(Card(28, CardLocation.Hand, 1));
            Bot.MonsterZone[0] = Card(9, CardLocation.MonsterZone);
            Bot.SpellZone[1] = Card(30, CardLocation.SpellZone, 1);
            Bot.Graveyard.Add(Card(1, CardLocation.Grave));
            Bot.Banished.Add(Card(2, CardLocation.Removed));
            Bot.ExtraDeck[0] = Card(18, CardLocation.Extra);
            Enemy.MonsterZone[2] = Card(15, CardLocation.MonsterZone, 2);
            // The enemy cards are given controller 1 to match the side they sit on.
            Enemy.MonsterZone[2].Controller = 1;
            // The enemy's set card is face-down, but the enemy field checks below still count it.
            Enemy.SpellZone[0] = Card(32, CardLocation.SpellZone, 0, CardPosition.FaceDownDefence);
            Enemy.SpellZone[0].Controller = 1;
        }

        private bool Holds(Condition c) => c.Holds(Bot, Enemy, duel);

        /// <summary>The condition made with the first value holds; made with the second, it fails.</summary>
        private void Check<T>(Func<T, Condition> make, T holds, T fails)
        {
            Assert.True(Holds(make(holds)));
            Assert.False(Holds(make(fails)));
        }

        [Fact]
        public void Holds_ChecksEachCardListAgainstItsOwnPile()
        {
            // A condition with no limits holds, and empty lists add no limit.
            Assert.True(Holds(new Condition()));
            Assert.True(Holds(new Condition { handHas = new int[0], fieldLacks = new int[0] }));
            // Every listed card must be present: 21 and 28 are in hand, but 9 is on the field, so
            // the second list fails.
            Check(ids => new Condition { handHas = ids }, Ids(21, 28), Ids(21, 9));
            // Any listed card that is present makes handLacks fail. 28 is in hand, so the second
            // list fails.
            Check(ids => new Condition { handLacks = ids }, Ids(9, 1), Ids(1, 28));
            // The monster zones and the spell/trap zones are both the field.
            Check(ids => new Condition { fieldHas = ids }, Ids(9, 30), Ids(9, 21));
            // Only the bot's own field counts. 15 is on the enemy's field, so fieldLacks 15 still
            // holds.
            Check(ids => new Condition { fieldLacks = ids }, Ids(21, 15), Ids(30));
            // handOrFieldHas accepts 21 from the hand, 9 from a monster zone and 30 from a spell
            // zone. 1 is in the graveyard, so the second list fails.
            Check(ids => new Condition { handOrFieldHas = ids }, Ids(21, 9, 30), Ids(21, 1));
            Check(ids => new Condition { graveHas = ids }, Ids(1), Ids(2));
            Check(ids => new Condition { graveLacks = ids }, Ids(2), Ids(1));
            Check(ids => new Condition { banishedHas = ids }, Ids(2), Ids(1));
            Check(ids => new Condition { extraHas = ids }, Ids(18), Ids(1));
            Check(ids => new Condition { enemyFieldHas = ids }, Ids(15, 32), Ids(9));
            // The face-down 32 still counts as on the enemy field.
            Check(ids => new Condition { enemyFieldLacks = ids }, Ids(9), Ids(32));
        }

        [Fact]
        public void Holds_CountBoundsAreInclusive()
        {
            // Hand 2, bot monsters 1, enemy monsters 1, enemy backrow 1, turn 3.
            Check(n => new Condition { handMin = n }, 2, 3);
            Check(n => new Condition { handMax = n }, 2, 1);
            Check(n => new Condition { botMonstersMin = n }, 1, 2);
            Check(n => new Condition { botMonstersMax = n }, 1, 0);
            Check(n => new Condition { enemyMonstersMin = n }, 1, 2);
            Check(n => new Condition { enemyMonstersMax = n }, 1, 0);
            // enemyBackrowMax counts the set card 32, so 1 holds and 0 fails.
            Check(n => new Condition { enemyBackrowMax = n }, 1, 0);
            Check(n => new Condition { turnMin = n }, 3, 4);
            Check(n => new Condition { turnMax = n }, 3, 2);
        }

        [Fact]
        public void Holds_LifeBoundsAreStrictAndTheDuelFlagsMatch()
        {
            (Bot.LifePoints, Enemy.LifePoints, duel.IsFirst) = (1000, 2000, true);
            // The life bounds are strict: 1000 is below 1001 but not below 1000.
            Check(n => new Condition { lpBelow = n }, 1001, 1000);
            Check(n => new Condition { enemyLpBelow = n }, 2001, 2000);
            // goingFirst must equal duel.IsFirst. False would hold only on a duel where the bot
            // went second.
            Check(b => new Condition { goingFirst = b }, true, false);
            // Only the bot's own summon spoils noSummonYet, and false asks nothing.
            Assert.True(Holds(new Condition { noSummonYet = true }));
            duel.LastSummonPlayer = 1;
            Assert.True(Holds(new Condition { noSummonYet = true }));
            duel.LastSummonPlayer = 0;
            // After the bot's own summon, noSummonYet true fails. False holds whatever the last
            // summon was.
            Check(b => new Condition { noSummonYet = b }, false, true);
        }

        [Fact]
        public void Holds_LethalWeighsTheSwingAgainstTheEnemysLife()
        {
            // 9 (1400) cannot get past 15 (2400); alone against 1400 life, it can.
            Check(b => new Condition { lethal = b }, false, true);
            Enemy.MonsterZone[2] = null;
            Enemy.LifePoints = 1400;
            // With 15 gone, 1400 ATK against exactly 1400 life counts as lethal.
            Check(b => new Condition { lethal = b }, true, false);
        }

        [Fact]
        public void Holds_PhaseNamesTheTurnAndThePhase()
        {
            // "main1" and "main2" hold only in the bot's turn, and "main" covers both main phases.
            // "battle" covers every battle phase in either player's turn, and "enemy" holds in any
            // enemy phase. The name is trimmed and read without case. The unknown "whenever" holds
            // in its one case.
            var cases = new (string phase, int player, DuelPhase at, bool holds)[]
            {
                (" MAIN1 ", 0, DuelPhase.Main1, true), ("main1", 1, DuelPhase.Main1, false), ("main1", 0, DuelPhase.Main2, false),
                ("main2", 0, DuelPhase.Main2, true), ("main2", 1, DuelPhase.Main2, false), ("main2", 0, DuelPhase.Main1, false),
                ("main", 0, DuelPhase.Main1, true), ("main", 0, DuelPhase.Main2, true), ("main", 1, DuelPhase.Main1, false),
                ("main", 0, DuelPhase.End, false), ("battle", 1, DuelPhase.BattleStart, true), ("battle", 1, DuelPhase.BattleStep, true),
                ("battle", 0, DuelPhase.Damage, true), ("battle", 0, DuelPhase.DamageCal, true), ("battle", 0, DuelPhase.Battle, true),
                ("battle", 0, DuelPhase.Main2, false), ("enemy", 1, DuelPhase.End, true), ("enemy", 0, DuelPhase.End, false),
                ("whenever", 1, DuelPhase.Draw, true),
            };
            foreach (var c in cases)
            {
                (duel.Player, duel.Phase) = (c.player, c.at);
                // The case tuple is the failure message, so a failed assert shows which row broke.
                Assert.True(c.holds == Holds(new Condition { phase = c.phase }), c.ToString());
            }
        }
    }
}
