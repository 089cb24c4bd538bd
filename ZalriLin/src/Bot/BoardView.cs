using System;
using System.Collections.Generic;
using WindBot.Game;
using WindBot.Game.AI;

namespace ZalriLin.Bot
{
    /// <summary>Just the facts the evaluator needs about one monster.</summary>
    public struct MonsterView
    {
        public ClientCard Card;
        public int Atk;
        public int Def;
        public bool AttackPos;
        public bool FaceUp;       // false for a face-down monster
        public bool Known;        // false for an opponent's face-down card: stats are a guess
        public float Threat;      // 0..1, from the same Card* helpers the executors use

        /// <summary>What the monster fights with in its current stance.</summary>
        public int Power { get { return AttackPos ? Atk : Def; } }

        public static MonsterView Of(ClientCard card, int unknownPower)
        {
            // Id 0 means unknown: both Atk and Def take unknownPower.
            bool known = card.Id != 0;
            return new MonsterView
            {
                Card = card,
                Known = known,
                FaceUp = card.IsFaceup(),
                AttackPos = card.IsAttack(),
                Atk = known ? card.Attack : unknownPower,
                Def = known ? card.Defense : unknownPower,
                Threat = known && !card.IsDisabled() ? BoardEvaluator.ThreatOf(card) : 0f
            };
        }
    }

    /// <summary>
    /// What the evaluator scores: both players' life, both fields reduced to what battle depends
    /// on, and the backrow and hand counts. Replaces live ClientFields as the thing
    /// BoardEvaluator reads.
    /// </summary>
    public class BoardView
    {
        public int BotLp;
        public int EnemyLp;
        public int BotBackrow;
        public int EnemyBackrow;
        public int BotFloodgateSpells;   // face-up floodgate spells
        public int EnemyFloodgateSpells;
        public int BotHand;
        public int EnemyHand;
        public float Bonus;              // any absolute score the caller wants included

        public List<MonsterView> Bot = new List<MonsterView>();
        public List<MonsterView> Enemy = new List<MonsterView>();

        public static BoardView From(ClientField bot, ClientField enemy,
            int unknownPower = BoardEvaluator.DefaultUnknownPower)
        {
            var v = new BoardView
            {
                BotLp = bot.LifePoints,
                EnemyLp = enemy.LifePoints,
                BotHand = bot.GetHandCount(),
                EnemyHand = enemy.GetHandCount()
            };
            foreach (ClientCard c in bot.GetMonsters()) v.Bot.Add(MonsterView.Of(c, unknownPower));
            foreach (ClientCard c in enemy.GetMonsters()) v.Enemy.Add(MonsterView.Of(c, unknownPower));
            // Every spell-zone card counts as backrow. The floodgate bonus needs it face-up, known
            // and not disabled.
            foreach (ClientCard c in bot.GetSpells())
            {
                v.BotBackrow++;
                if (c.IsFaceup() && c.Id != 0 && c.IsFloodgate() && !c.IsDisabled()) v.BotFloodgateSpells++;
            }
            foreach (ClientCard c in enemy.GetSpells())
            {
                v.EnemyBackrow++;
                if (c.IsFaceup() && c.Id != 0 && c.IsFloodgate() && !c.IsDisabled()) v.EnemyFloodgateSpells++;
            }
            return v;
        }

        /// <summary>A copy with its own lists, so a caller can edit a copy without touching the
        /// observed field.</summary>
        public BoardView Clone()
        {
            // Counters are copied and the lists are new. MonsterView is a struct, so entries are
            // copies, but their Card references are shared.
            var copy = (BoardView)MemberwiseClone();
            copy.Bot = new List<MonsterView>(Bot);
            copy.Enemy = new List<MonsterView>(Enemy);
            return copy;
        }

        public int IndexOfBot(ClientCard card) { return IndexOf(Bot, card); }
        public int IndexOfEnemy(ClientCard card) { return IndexOf(Enemy, card); }

        private static int IndexOf(List<MonsterView> list, ClientCard card)
        {
            // Reference match only. A view with a null Card matches only a null argument.
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i].Card, card)) return i;
            return -1;
        }
    }

    /// <summary>
    /// Scores a position from the bot's point of view, and projects boards forward.
    /// </summary>
    public class BoardEvaluator
    {
        /// <summary>The power a face-down or unknown monster is assumed to have.</summary>
        public const int DefaultUnknownPower = 1500;

        /// <summary>Score of a won board; its negation is the score of a lost one.</summary>
        public const float Lethal = 100000f;

        /// <summary>Share of the enemy's possible counterattack taken off the score; 0 turns the
        /// term off.</summary>
        public float CounterAttackWeight;

        /// <summary>Scores two live fields through BoardView.From.</summary>
        public float Score(ClientField bot, ClientField enemy)
        {
            return Score(BoardView.From(bot, enemy));
        }

        /// <summary>Scores a set of facts from the bot's point of view.</summary>
        public float Score(BoardView v)
        {
            // Checked in this order, so a board where both players are at 0 scores as a loss.
            if (v.EnemyLp <= 0 && v.BotLp > 0) return Lethal;   // enemy dead: the best a board can do
            if (v.BotLp <= 0) return -Lethal;                   // bot dead: the worst

            // Aggression shifts weight from the bot's own life to the enemy's: 0 gives
            // 0.75 / 0.25, 0.5 gives 0.5 / 0.5, 1 gives 0.25 / 0.75.
            float a = Clamp01(Aggression);
            float lpWeight = 0.5f * (1.5f - a);
            float enemyLpWeight = 0.5f * (0.5f + a);

            // With lpWeight + enemyLpWeight always 1, e.g. 8000 vs 6000 at aggression 0.5 gives 4000
            // - 3000 = 1000.
            float score = v.BotLp * lpWeight - v.EnemyLp * enemyLpWeight;

            int botBestAtk = 0, botHighestPower = 0, enemyBestAtk = 0, enemyHighestPower = 0;
            int botLowestAtk = int.MaxValue;   // for the counterattack term: what the board can answer with

            foreach (MonsterView m in v.Bot)
            {
                score += MonsterValue(m);
                // Only face-up attack-position monsters count as attackers. The highest power uses
                // Power, including guessed face-down defence.
                if (m.AttackPos && m.FaceUp) botBestAtk = Math.Max(botBestAtk, m.Atk);
                botHighestPower = Math.Max(botHighestPower, m.Power);
                // Not filtered on FaceUp. It stays int.MaxValue when no bot monster is in attack
                // position.
                if (m.AttackPos) botLowestAtk = Math.Min(botLowestAtk, m.Atk);
            }
            foreach (MonsterView m in v.Enemy)
            {
                score -= MonsterValue(m);
                if (m.AttackPos && m.FaceUp) enemyBestAtk = Math.Max(enemyBestAtk, m.Atk);
                enemyHighestPower = Math.Max(enemyHighestPower, m.Power);
            }

            // whose strongest attacker beats the other side's best body, both ways
            if (v.Bot.Count > 0 && (v.Enemy.Count == 0 || botBestAtk > enemyHighestPower)) score += 200f;
            if (v.Enemy.Count > 0 && (v.Bot.Count == 0 || enemyBestAtk > botHighestPower)) score -= 200f;

            // plain backrow count, and face-up floodgates on top of it
            score += (v.BotBackrow - v.EnemyBackrow) * 140f;
            score += (v.BotFloodgateSpells - v.EnemyFloodgateSpells) * 400f;

            score += (v.BotHand - v.EnemyHand) * HandCardValue;

            score += v.Bonus;

            // what the enemy's strongest attacker could take from the bot on the swing back
            if (CounterAttackWeight > 0 && enemyBestAtk > 0)
            {
                // measured against the bot's weakest attack-position monster
                int atRisk;
                // E.g. an enemy best of 2500 against a weakest bot attacker of 1800 puts 700 at
                // risk, scaled by lpWeight and CounterAttackWeight. With monsters but none in
                // attack position, nothing is at risk.
                if (v.Bot.Count == 0) atRisk = enemyBestAtk;                    // direct attack: the whole number
                else if (botLowestAtk != int.MaxValue && botLowestAtk < enemyBestAtk) atRisk = enemyBestAtk - botLowestAtk;
                else atRisk = 0;
                score -= atRisk * lpWeight * CounterAttackWeight;
            }

            return score;
        }

        /// <summary>What one monster is worth on the board, independent of what pays for it.</summary>
        public static float MonsterValue(MonsterView m)
        {
            // E.g. a known 2000-power monster with no threat is worth 250 + 700 = 950. Negative
            // power counts as 0.
            float value = 250f + 0.35f * Math.Max(0, m.Power);
            if (!m.Known) value += 50f;     // an unknown body could be anything, including a lock piece
            value += m.Threat * 600f;
            return value;
        }

        /// <summary>How locked the game is if this card stays, 0..1: a floodgate outranks a
        /// boss. The same Card* helpers the executors use.</summary>
        public static float ThreatOf(ClientCard card)
        {
            if (card == null || card.Id == 0) return 0f;
            float t = 0f;
            // The highest matching tier wins. Tiers do not add up.
            if (card.IsFloodgate()) t = Math.Max(t, 1f);
            if (card.IsMonsterInvincible()) t = Math.Max(t, 0.8f);
            if (card.IsMonsterDangerous()) t = Math.Max(t, 0.7f);
            if (card.IsShouldNotBeTarget()) t = Math.Max(t, 0.3f);
            return t;
        }

        // -----------------------------------------------------------------
        // projections: copies with one thing changed
        // -----------------------------------------------------------------

        /// <summary>The board with a monster added to the bot's side; the added view carries
        /// no card.</summary>
        public static BoardView WithBotMonster(BoardView board, int atk, int def, bool attackPos, bool faceUp,
            float threat = 0f)
        {
            var after = board.Clone();
            // A null Card means IndexOfBot cannot find this monster later, so Apply cannot remove
            // it.
            after.Bot.Add(new MonsterView { Card = null, Atk = atk, Def = def, AttackPos = attackPos, FaceUp = faceUp, Known = true, Threat = threat });
            return after;
        }

        /// <summary>The board with the bot's <paramref name="count"/> cheapest monsters destroyed
        /// (a cost).</summary>
        public static BoardView WithoutCheapestBotMonsters(BoardView board, int count)
        {
            var after = board.Clone();
            // A count of 0 or less changes nothing. On a tie, the earlier monster is removed.
            for (int k = 0; k < count && after.Bot.Count > 0; k++)
            {
                int cheapest = 0;
                float cheapestValue = float.MaxValue;
                for (int j = 0; j < after.Bot.Count; j++)
                {
                    float value = MonsterValue(after.Bot[j]);
                    if (value < cheapestValue)
                    {
                        cheapestValue = value;
                        cheapest = j;
                    }
                }
                after.Bot.RemoveAt(cheapest);
            }
            return after;
        }

        /// <summary>The board with one enemy monster destroyed: removal.</summary>
        public static BoardView WithoutEnemyMonster(BoardView board, int index)
        {
            var after = board.Clone();
            // An out-of-range index leaves the copy unchanged.
            if (index >= 0 && index < after.Enemy.Count) after.Enemy.RemoveAt(index);
            return after;
        }

        /// <summary>The board with the enemy's <paramref name="count"/> most valuable monsters
        /// destroyed: the best case for a mass-removal effect.</summary>
        public static BoardView WithoutBestEnemyMonsters(BoardView board, int count)
        {
            var after = board.Clone();
            // The list is non-empty here, so MostValuable never returns -1.
            for (int k = 0; k < count && after.Enemy.Count > 0; k++) after.Enemy.RemoveAt(MostValuable(after.Enemy));
            return after;
        }

        /// <summary>Index of the most valuable monster in the list, or -1 if there are none.</summary>
        public static int MostValuable(List<MonsterView> list)
        {
            int best = -1;
            float bestValue = float.MinValue;
            for (int i = 0; i < list.Count; i++)
            {
                float value = MonsterValue(list[i]);
                // Strict comparison: on a tie, the earliest index wins.
                if (value > bestValue)
                {
                    bestValue = value;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>Index of the least valuable monster in the list, or -1 if there are none.</summary>
        public static int LeastValuable(List<MonsterView> list)
        {
            int best = -1;
            float bestValue = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                float value = MonsterValue(list[i]);
                // Strict comparison: on a tie, the earliest index wins.
                if (value < bestValue)
                {
                    bestValue = value;
                    best = i;
                }
            }
            return best;
        }

        // -----------------------------------------------------------------
        // field-level answers
        // -----------------------------------------------------------------

        /// <summary>What the enemy field can deal: the sum of its known face-up attack-position
        /// monsters' attack.</summary>
        public static int EnemyAttackTotal(ClientField enemy)
        {
            int total = 0;
            foreach (ClientCard card in enemy.GetMonsters())
            {
                // Unknown and face-down monsters add nothing. Negative attack counts as 0.
                if (card.Id == 0 || !card.IsFaceup() || !card.IsAttack()) continue;
                total += Math.Max(0, card.Attack);
            }
            return total;
        }

        /// <summary>The strongest known face-up attack-position enemy attack, or 0.</summary>
        public static int BestEnemyAttack(ClientField enemy)
        {
            int strongest = 0;
            foreach (ClientCard card in enemy.GetMonsters())
            {
                if (card.Id == 0 || !card.IsFaceup() || !card.IsAttack()) continue;
                strongest = Math.Max(strongest, card.Attack);
            }
            return strongest;
        }

        /// <summary>The strongest known face-up enemy monster by GetDefensePower, or 0; face-down
        /// cards are skipped.</summary>
        public static int BestEnemyPower(ClientField enemy)
        {
            int strongest = 0;
            foreach (ClientCard card in enemy.GetMonsters())
            {
                // Face-down monsters are skipped here, whereas SwingDamage counts them at
                // unknownPower.
                if (card.Id == 0 || !card.IsFaceup()) continue;
                strongest = Math.Max(strongest, card.GetDefensePower());
            }
            return strongest;
        }

        // -----------------------------------------------------------------
        // swing damage
        // -----------------------------------------------------------------

        /// <summary>The damage the bot's face-up attack-position monsters deal when each, strongest
        /// first, meets the strongest blocker not yet used, and the rest attack directly. A
        /// face-down or unknown enemy monster counts as <paramref name="unknownPower"/>.</summary>
        public static int SwingDamage(ClientField bot, ClientField enemy,
            int unknownPower = DefaultUnknownPower)
        {
            var attackers = new List<int>();
            foreach (ClientCard card in bot.GetMonsters())
            {
                if (card == null || !card.IsFaceup() || !card.IsAttack()) continue;
                attackers.Add(Math.Max(0, card.Attack));
            }
            var blockers = new List<int>();
            foreach (ClientCard card in enemy.GetMonsters())
            {
                if (card == null) continue;
                // A face-down or unknown blocker still absorbs an attacker, at the assumed power.
                blockers.Add(card.Id == 0 || !card.IsFaceup()
                    ? unknownPower
                    : Math.Max(0, card.GetDefensePower()));
            }
            return SwingDamage(attackers, blockers);
        }

        /// <summary>The same swing damage over a projected board.</summary>
        public static int SwingDamage(BoardView view)
        {
            var attackers = new List<int>();
            foreach (MonsterView m in view.Bot)
            {
                if (m.FaceUp && m.AttackPos) attackers.Add(Math.Max(0, m.Atk));
            }
            var blockers = new List<int>();
            foreach (MonsterView m in view.Enemy)
            {
                // Unknown enemy views already hold unknownPower from MonsterView.Of.
                blockers.Add(Math.Max(0, m.Power));
            }
            return SwingDamage(attackers, blockers);
        }

        /// <summary>
        /// Greedy pairing: e.g. attackers 2500 and 1800 against one 2000 blocker deal 500 + 1800 =
        /// 2300. A weaker attacker adds 0, and recoil is ignored. Sorts the given lists in place.
        /// </summary>
        private static int SwingDamage(List<int> attackers, List<int> blockers)
        {
            if (attackers.Count == 0) return 0;
            attackers.Sort();
            attackers.Reverse();
            blockers.Sort();
            blockers.Reverse();
            int damage = 0;
            for (int i = 0; i < attackers.Count; i++)
            {
                if (i < blockers.Count)
                    damage += Math.Max(0, attackers[i] - blockers[i]);
                else
                    damage += attackers[i];
            }
            return damage;
        }

        /// <summary>Clamps a value to 0..1.</summary>
        public static float Clamp01(float f)
        {
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        /// <summary>
        /// Clamped to 0..1 when read in Score.
        /// </summary>
        public float Aggression = 0.5f;
        public float HandCardValue = 130f;

        /// <summary>A shared instance with the default weights.</summary>
        public static readonly BoardEvaluator Default = new BoardEvaluator();
    }
}
