using System;
using WindBot.Game;
using WindBot.Game.AI;

namespace ZalriLin.Bot
{
    /// <summary>The outcome of two monsters meeting under the game's own damage rules.</summary>
    public struct BattleOutcome
    {
        public bool Allowed;          // false when there is no attacker or the PreBattle check forbids the attack
        public bool Direct;           // attacked a player directly
        public bool AttackerDies;
        public bool DefenderDies;
        public int BotLpDelta;        // negative = the bot takes damage
        public int EnemyLpDelta;      // negative = the enemy takes damage
        public bool Uncertain;        // the defender's stats were not known (facedown or unseen)

        public bool IsLosingTrade { get { return AttackerDies && !DefenderDies; } }
        public bool IsEvenTrade { get { return AttackerDies && DefenderDies; } }

        public override string ToString()
        {
            if (!Allowed) return "forbidden";
            if (Direct) return "direct " + (-EnemyLpDelta);
            string s = AttackerDies && DefenderDies ? "both die" : DefenderDies ? "defender dies" :
                       AttackerDies ? "attacker dies" : "bounce";
            if (EnemyLpDelta != 0) s += " enemy " + EnemyLpDelta;
            if (BotLpDelta != 0) s += " bot " + BotLpDelta;
            if (Uncertain) s += " (guess)";
            return s;
        }
    }

    /// <summary>
    /// Predicts a single attack's result with the game's battle damage rules.
    /// </summary>
    public static class BattlePredictor
    {
        /// <summary>What a battle costs and what it leaves behind.</summary>
        public static BattleOutcome Predict(ClientCard attacker, ClientCard defender,
            Func<ClientCard, ClientCard, bool> preBattle, int unknownDefense)
        {
            var o = new BattleOutcome { Allowed = true };
            if (attacker == null) { o.Allowed = false; return o; }
            // A direct attack skips the preBattle check. Negative attack deals 0.
            if (defender == null) { o.Direct = true; o.EnemyLpDelta = -Math.Max(0, attacker.Attack); return o; }

            // Id 0 means the card's identity is not known to this client.
            bool hidden = defender.Id == 0 || defender.IsFacedown();
            // RealPower is written onto both cards before preBattle, because the callback reads
            // and may change it. This mutates the passed cards.
            attacker.RealPower = attacker.Attack;
            defender.RealPower = hidden ? unknownDefense : defender.GetDefensePower();

            if (preBattle != null && !preBattle(attacker, defender))
            {
                o.Allowed = false;
                return o;
            }

            // Read after the callback so any adjustment it made applies to the outcome.
            int a = attacker.RealPower, d = defender.RealPower;
            o.Uncertain = hidden;

            // A hidden defender is treated as defence position whatever its real stance, so it
            // never yields damage to the enemy.
            if (!hidden && defender.IsAttack())
            {
                if (a > d)
                {
                    o.DefenderDies = true;
                    o.EnemyLpDelta = -(a - d);
                }
                else if (a == d)
                {
                    o.AttackerDies = true;
                    o.DefenderDies = true;
                }
                else
                {
                    o.AttackerDies = true;
                    // E.g. 1500 into a 2000 attack-position monster costs the bot 500.
                    o.BotLpDelta = -(d - a);
                }
            }
            else
            {
                // defence position, or an unknown defender defaulting to one: destruction only
                if (a > d) o.DefenderDies = true;
                else if (a < d) o.BotLpDelta = -(d - a); // else: a tie is a bounce, neither dies
            }

            return o;
        }

        /// <summary>The board after a predicted battle's outcome is applied.</summary>
        public static BoardView Apply(BoardView board, ClientCard attacker, ClientCard defender, BattleOutcome o)
        {
            var after = board.Clone();
            // A forbidden attack still returns a copy, never the original board.
            if (!o.Allowed) return after;

            after.BotLp += o.BotLpDelta;
            after.EnemyLp += o.EnemyLpDelta;
            if (o.AttackerDies)
            {
                // Found by reference. A card absent from the view removes nothing, but the life
                // changes above still apply.
                int i = after.IndexOfBot(attacker);
                if (i >= 0) after.Bot.RemoveAt(i);
            }
            if (o.DefenderDies && defender != null)
            {
                int i = after.IndexOfEnemy(defender);
                if (i >= 0) after.Enemy.RemoveAt(i);
            }
            return after;
        }
    }
}
