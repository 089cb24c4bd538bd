/*
 * Tests BoardEvaluator, which turns a BoardView into one float score for the bot. BoardView.From
 * reduces two client fields to life points, hand and backrow counts, floodgate counts and
 * per-monster views. Score then weighs life, monster values, attack matchups, counter-attack risk,
 * backrow, floodgates, hands and a bonus. The test class also checks the copying projections that
 * remove monsters, the value ranking helpers, and the field answers that count enemy attack and
 * likely swing damage. The expected numbers are traced from these weights.
 */
using WindBot.Game;
using Xunit;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;
using static ZalriLin.Tests.Brains.Board;

namespace ZalriLin.Tests.Brains
{
    public sealed class BoardEvaluatorTests
    {
        private readonly Board board = new Board();
        private readonly BoardEvaluator evaluator = new BoardEvaluator();

        [Fact]
        public void From_ReducesTheFieldsToWhatTheScoreReads()
        {
            board.Bot.LifePoints = 7000;
            board.Bot.Hand.Add(new ClientCard(90010001, CardLocation.Hand, 0));
            board.Monster(board.Bot, 2000, 1000);
            // 36's text locks summons: a floodgate only face-up and not disabled; every card is backrow.
            board.Spell(board.Bot, 90010036);
            board.Spell(board.Bot, 90010036, CardPosition.FaceDownDefence);
            // Status 1 marks a card as disabled. A disabled face-up copy still counts as backrow
            // but not as a floodgate.
            board.Spell(board.Bot, 90010036).Status = 1;
            // A face-down unseen monster reads at the assumed 1700 for both attack and defense
            // below, whatever its printed 400 and 300.
            board.Monster(board.Enemy, 400, 300, CardPosition.FaceDownDefence, 0);
            // 32's text destroys attackers: a dangerous card, unless disabled.
            board.Monster(board.Enemy, 1000, 1000, id: 90010032);
            // A disabled copy of the same card carries threat 0, while the active one carries 0.7.
            board.Monster(board.Enemy, 1000, 1000, id: 90010032).Status = 1;
            // 1700 is the power assumed for monsters whose stats are hidden.
            BoardView v = BoardView.From(board.Bot, board.Enemy, 1700);
            Assert.Equal((7000, 8000, 1, 0), (v.BotLp, v.EnemyLp, v.BotHand, v.EnemyHand));
            // All three spells count as backrow, but only the face-up, enabled one counts as a
            // floodgate.
            Assert.Equal((3, 1, 0, 0), (v.BotBackrow, v.BotFloodgateSpells, v.EnemyBackrow, v.EnemyFloodgateSpells));
            Assert.Equal((2000, 1000, true, true, true), (v.Bot[0].Atk, v.Bot[0].Def, v.Bot[0].AttackPos, v.Bot[0].FaceUp, v.Bot[0].Known));
            Assert.Equal((1700, 1700, false, false, false), (v.Enemy[0].Atk, v.Enemy[0].Def, v.Enemy[0].AttackPos, v.Enemy[0].FaceUp, v.Enemy[0].Known));
            Assert.Equal(new[] { 0f, 0.7f, 0f }, v.Enemy.Select(m => m.Threat));
        }

        [Fact]
        public void Score_WeighsLifeMonstersBackrowFloodgatesAndHands()
        {
            BoardView v = Of(new[] { V(2000) }, new MonsterView[0], 8000, 6000);
            v.BotBackrow = 2;
            v.EnemyBackrow = 1;
            v.BotFloodgateSpells = 1;
            v.BotHand = 3;
            v.EnemyHand = 1;
            // Bonus is added to the score as it is.
            v.Bonus = 10;
            // Life 4000 - 3000, the monster 250 + 700, unopposed 200, backrow 140, floodgate 400, hand 260, bonus 10.
            Assert.Equal(2960f, evaluator.Score(v));
        }

        [Fact]
        public void Score_EndsAtADeadPlayerAndShiftsLifeWeightWithAggression()
        {
            // At 0 enemy life points, the score is the fixed Lethal value instead of a weighted
            // sum.
            Assert.Equal(BoardEvaluator.Lethal, evaluator.Score(Of(new MonsterView[0], new MonsterView[0], 1, 0)));
            // The bot's own loss wins a tie: with both sides at 0, the score is -Lethal.
            Assert.Equal(-BoardEvaluator.Lethal, evaluator.Score(Of(new MonsterView[0], new MonsterView[0], 0, 0)));
            Assert.Equal(-BoardEvaluator.Lethal, evaluator.Score(Of(new MonsterView[0], new MonsterView[0], 0, 5)));
            // With empty boards only life counts. At aggression 0, 0.75 × 8000 - 0.25 × 6000 =
            // 4500; at 1, 0.25 × 8000 - 0.75 × 6000 = -2500.
            float At(float aggression) => new BoardEvaluator { Aggression = aggression }.Score(Of(new MonsterView[0], new MonsterView[0], 8000, 6000));
            Assert.Equal(4500f, At(0f));
            // Aggression is clamped: -3 scores like 0, and 7 scores like 1.
            Assert.Equal(4500f, At(-3f));
            Assert.Equal(-2500f, At(1f));
            Assert.Equal(-2500f, At(7f));
        }

        [Fact]
        public void Score_RewardsTheSideWhoseBestAttackerBeatsTheOtherBestBody()
        {
            // A monster is worth 250 + 0.35 power in its stance (never below 0), 50 more unseen, 600 per threat.
            Assert.Equal(1300f, BoardEvaluator.MonsterValue(V(1000, 2000, attack: false, known: false, threat: 0.5f)));
            // 250 + 0.35 × (-500) would be below 250, but the power term stops at 0, leaving 250.
            Assert.Equal(250f, BoardEvaluator.MonsterValue(V(-500)));
            // Values: 2000 power 950, 1800 880, 1000 600.
            Assert.Equal(270f, evaluator.Score(Of(new[] { V(2000) }, new[] { V(0, 1800, attack: false) })));
            // A face-down attacker does not count as one, but its power still holds off 1800.
            Assert.Equal(70f, evaluator.Score(Of(new[] { V(2000, faceUp: false) }, new[] { V(1800) })));
            // The defender is worth 600 and the 1800 attacker 880, which gives -280. The enemy's
            // attacker beats the bot's best body, 1000, which costs another 200, for -480.
            Assert.Equal(-480f, evaluator.Score(Of(new[] { V(0, 1000, attack: false) }, new[] { V(1800) })));
        }

        [Fact]
        public void Score_CounterAttackTakesWhatTheEnemysBestAttackerCouldDeal()
        {
            // Counter-attack weight 1 turns on the risk term, which the default scoring does not
            // include in these figures.
            var wary = new BoardEvaluator { CounterAttackWeight = 1f };
            // Against the weakest attacker: 2500 - 1800 = 700 at risk, half of it weighed.
            Assert.Equal(-795f, wary.Score(Of(new[] { V(1800) }, new[] { V(2500) })));
            // With no bot monster, the full 2500 is at risk, and half of it, 1250, is added to
            // -1125 - 200.
            Assert.Equal(-2575f, wary.Score(Of(new MonsterView[0], new[] { V(2500) })));
            // A board holding only a defense-position monster adds no counter-attack term: 600 -
            // 1125 - 200 = -725.
            Assert.Equal(-725f, wary.Score(Of(new[] { V(0, 1000, attack: false) }, new[] { V(2500) })));
        }

        [Fact]
        public void Projections_ChangeACopyOnlyAndBreakTiesToTheEarlier()
        {
            // Values tie on purpose: the two 500s are worth the same, and so are the two enemy
            // 3000s.
            BoardView v = Of(new[] { V(1000), V(500), V(500, faceUp: false), V(2000) }, new[] { V(1000), V(3000), V(3000), V(0) });
            BoardView cheaper = BoardEvaluator.WithoutCheapestBotMonsters(v, 1);
            // Of the tied 500s the earlier one goes, which the remaining face-down entry at
            // position 1 confirms.
            Assert.Equal(("1000, 500, 2000", false), (Atks(cheaper.Bot), cheaper.Bot[1].FaceUp));
            Assert.Equal(4, BoardEvaluator.WithoutCheapestBotMonsters(v, 0).Bot.Count);
            // Of the two 3000s, the earlier one is removed.
            Assert.Equal("1000, 3000, 0", Atks(BoardEvaluator.WithoutBestEnemyMonsters(v, 1).Enemy));
            Assert.Equal("1000, 3000, 3000", Atks(BoardEvaluator.WithoutEnemyMonster(v, 3).Enemy));
            // An index outside the list removes nothing.
            Assert.Equal((4, 4), (BoardEvaluator.WithoutEnemyMonster(v, 4).Enemy.Count, BoardEvaluator.WithoutEnemyMonster(v, -1).Enemy.Count));
            // None of the projections changed the original view.
            Assert.Equal((4, 4), (v.Bot.Count, v.Enemy.Count));
            // MostValuable breaks the 3000 tie toward index 1; the 0 at index 3 is the least
            // valuable.
            Assert.Equal((1, 3), (BoardEvaluator.MostValuable(v.Enemy), BoardEvaluator.LeastValuable(v.Enemy)));
            // An empty side gives -1 from both helpers, not an exception.
            Assert.Equal((-1, -1), (BoardEvaluator.MostValuable(new List<MonsterView>()), BoardEvaluator.LeastValuable(new List<MonsterView>())));
        }

        [Fact]
        public void FieldAnswers_CountOnlyWhatIsSeenFaceUp()
        {
            board.Monster(board.Enemy, 2500, 0);
            // A negative attack adds nothing to the total.
            board.Monster(board.Enemy, -1, 0);
            board.Monster(board.Enemy, 1000, 2800, CardPosition.FaceUpDefence);
            board.Monster(board.Enemy, 9000, 9000, CardPosition.FaceDownDefence);
            board.Monster(board.Enemy, 9000, 9000, CardPosition.FaceUpAttack, 0);
            // Only the 2500 counts: the defense-position, face-down and unseen monsters are left
            // out.
            Assert.Equal(2500, BoardEvaluator.EnemyAttackTotal(board.Enemy));
            Assert.Equal(2500, BoardEvaluator.BestEnemyAttack(board.Enemy));
            // Best power counts the face-up defender's 2800 defense, but not the hidden 9000s.
            Assert.Equal(2800, BoardEvaluator.BestEnemyPower(board.Enemy));
        }

        [Fact]
        public void SwingDamage_PairsTheStrongestAttackersWithTheStrongestBlockers()
        {
            board.Monster(board.Bot, 1800, 0);
            board.Monster(board.Bot, 2500, 0);
            // Neither the defense-position 5000 nor the face-down 5000 swings; only the 1800 and
            // 2500 attack.
            board.Monster(board.Bot, 5000, 0, CardPosition.FaceUpDefence);
            board.Monster(board.Bot, 5000, 0, CardPosition.FaceDownAttack);
            board.Monster(board.Enemy, 0, 2000, CardPosition.FaceUpDefence);
            // 2500 into 2000, 1800 straight through.
            Assert.Equal(2300, BoardEvaluator.SwingDamage(board.Bot, board.Enemy));
            Assert.Equal(2300, BoardEvaluator.SwingDamage(board.View()));
            // A hidden blocker absorbs the strongest attacker at the assumed power.
            board.Monster(board.Enemy, 0, 0, CardPosition.FaceDownDefence, 0);
            // The hidden blocker is taken at the passed 1500. Pairing 2500 with 2000 and 1800 with
            // 1500 gives 500 + 300.
            Assert.Equal(500 + 300, BoardEvaluator.SwingDamage(board.Bot, board.Enemy, 1500));
            // The view built with its default assumed power reaches the same 800.
            Assert.Equal(800, BoardEvaluator.SwingDamage(board.View()));
        }
    }
}
