/*
 * Tests the battle outcome predictor and the way outcomes are applied to a board view. Predict
 * takes an attacker, a defender or null for a direct attack, an optional check run before battle,
 * and the power to assume for a defender whose stats are hidden. It reports who is destroyed, the
 * life-point changes and whether the battle is allowed. Apply takes such an outcome and returns a
 * changed copy of a BoardView. The Board helper supplies real fields for the Apply test.
 */
using WindBot.Game;
using Xunit;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;

namespace ZalriLin.Tests.Brains
{
    public sealed class BattlePredictorTests
    {
        private readonly Board board = new Board();

        /// <summary>
        /// Cards are made in the monster zone in attack position unless told otherwise. Id 0 makes
        /// a card whose identity is unseen.
        /// </summary>
        private static ClientCard Card(int atk, int def, CardPosition pos = CardPosition.FaceUpAttack, int id = 90010004)
            => new ClientCard(id, CardLocation.MonsterZone, 0, (int)pos) { Attack = atk, Defense = def };

        private static (bool, bool, int, int) Result(BattleOutcome o) => (o.AttackerDies, o.DefenderDies, o.BotLpDelta, o.EnemyLpDelta);

        /// <summary>
        /// The attacker's defense is 0, and 1800 is the power assumed for a hidden defender.
        /// </summary>
        private static BattleOutcome Fight(int atk, ClientCard defender, Func<ClientCard, ClientCard, bool> preBattle = null)
            => BattlePredictor.Predict(Card(atk, 0), defender, preBattle, 1800);

        [Fact]
        public void Predict_FollowsTheDamageRulesForEitherPosition()
        {
            // 2000 against an attack-position 1500 destroys it and deals the 500 difference to the
            // enemy; the defender's 2500 defense is ignored.
            Assert.Equal((false, true, 0, -500), Result(Fight(2000, Card(1500, 2500))));
            // Equal attack values destroy both monsters and deal no damage.
            Assert.Equal((true, true, 0, 0), Result(Fight(2000, Card(2000, 0))));
            Assert.Equal((true, false, -500, 0), Result(Fight(1500, Card(2000, 0))));
            // Against defense position: destruction without damage, or recoil on the attacker.
            Assert.Equal((false, true, 0, 0), Result(Fight(2000, Card(3000, 1500, CardPosition.FaceUpDefence))));
            // 2000 against a 2000 defense is a draw: nothing is destroyed and nobody takes damage.
            Assert.Equal((false, false, 0, 0), Result(Fight(2000, Card(0, 2000, CardPosition.FaceUpDefence))));
            // 1500 into a 2000 defense costs the bot the 500 difference, and the attacker
            // survives.
            Assert.Equal((false, false, -500, 0), Result(Fight(1500, Card(0, 2000, CardPosition.FaceUpDefence))));
        }

        [Fact]
        public void Predict_AHiddenDefenderIsAGuessInDefensePosition()
        {
            // Face-down in attack position, and an unseen card face-up: both fight at the guess, 1800.
            ClientCard faceDown = Card(100, 100, CardPosition.FaceDownAttack);
            // The defender's printed 100 is ignored. It fights as a defense-position 1800, and
            // 2000 beats that without dealing damage. Uncertain marks the result as a guess.
            BattleOutcome o = Fight(2000, faceDown);
            Assert.Equal((false, true, 0, 0, true), (o.AttackerDies, o.DefenderDies, o.BotLpDelta, o.EnemyLpDelta, o.Uncertain));
            // Predict writes the assumed power into the card's RealPower.
            Assert.Equal(1800, faceDown.RealPower);
            // An unseen card (id 0) also fights as a defense-position 1800, so 1500 takes 300 in
            // recoil.
            Assert.Equal((false, false, -300, 0), Result(Fight(1500, Card(100, 100, CardPosition.FaceUpAttack, 0))));
        }

        [Fact]
        public void Predict_DirectAttacksTheForbiddenAndThePreBattleAdjustment()
        {
            // The check throws if it is called, so this line also shows that direct attacks skip
            // it. The full 1700 reaches the enemy.
            BattleOutcome direct = Fight(1700, null, (a, d) => throw new InvalidOperationException("asked"));
            Assert.Equal((true, true, -1700), (direct.Allowed, direct.Direct, direct.EnemyLpDelta));
            // A negative attack deals no direct damage instead of healing the enemy.
            Assert.Equal(0, Fight(-1, null).EnemyLpDelta);
            Assert.False(BattlePredictor.Predict(null, Card(0, 0), null, 1500).Allowed);
            // A check that returns false forbids the attack.
            Assert.False(Fight(3000, Card(0, 0), (a, d) => false).Allowed);
            // The check may change the powers the battle is fought with.
            BattleOutcome raised = Fight(1500, Card(2000, 0), (a, d) => { a.RealPower = 2500; return true; });
            // The check raises the attacker's RealPower to 2500, and the fight uses that value:
            // 2500 beats 2000 by 500.
            Assert.Equal((false, true, 0, -500), Result(raised));
        }

        [Fact]
        public void Apply_TakesTheLossesOnACopy()
        {
            // Apply matches cards to entries in the view, so the attacker and defender come from
            // the same fields the view is built from.
            ClientCard attacker = board.Monster(board.Bot, 1500, 0);
            ClientCard defender = board.Monster(board.Enemy, 2000, 0);
            board.Monster(board.Enemy, 1000, 0);
            BoardView view = board.View();
            // 1500 loses to 2000, so the copy loses the bot's monster and 500 life points, while
            // the enemy keeps both of its monsters.
            BoardView after = BattlePredictor.Apply(view, attacker, defender, BattlePredictor.Predict(attacker, defender, null, 1500));
            Assert.Equal((7500, 0, 2), (after.BotLp, after.Bot.Count, after.Enemy.Count));
            // The original view keeps its 8000 life points and its monster.
            Assert.Equal((8000, 1), (view.BotLp, view.Bot.Count));
            BoardView both = BattlePredictor.Apply(view, attacker, defender, new BattleOutcome { Allowed = true, AttackerDies = true, DefenderDies = true });
            Assert.Equal("1000", Board.Atks(both.Enemy));
            Assert.Empty(both.Bot);
            // The outcome is not Allowed, so its losses are ignored, yet Apply still returns a new
            // object.
            BoardView forbidden = BattlePredictor.Apply(view, attacker, defender, new BattleOutcome { AttackerDies = true, BotLpDelta = -500 });
            Assert.NotSame(view, forbidden);
            Assert.Equal((8000, 1), (forbidden.BotLp, forbidden.Bot.Count));
            // A card the view does not hold removes nothing; the life change still counts.
            BoardView stranger = BattlePredictor.Apply(view, Card(1500, 0), null, new BattleOutcome { Allowed = true, AttackerDies = true, BotLpDelta = -500 });
            Assert.Equal((7500, 1), (stranger.BotLp, stranger.Bot.Count));
        }
    }
}
