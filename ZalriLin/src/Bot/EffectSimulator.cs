/*
 * Scores a card effect by applying it to a copy of a board snapshot and returning the changed
 * copy. Apply pays for the activating card and the listed costs, then handles the effect kind. It
 * then adds the effect's extras on the opponent's side and any delayed drawback, and clamps the
 * counts. Last, it resolves the opponent's pending attack from the EffectContext, unless a
 * removal, negation or position change stopped it. Baseline resolves the same attack with no
 * effect, so a caller can compare the two results. PerCount and the target lists read live
 * ClientField state and only supply multipliers and candidates.
 */
using System;
using System.Collections.Generic;
using YGOSharp.OCGWrapper;
using YGOSharp.OCGWrapper.Enums;
using WindBot.Game;

namespace ZalriLin.Bot
{
    /// <summary>
    /// Mirrors a parsed card effect (EffectModel) onto a BoardView so candidate
    /// plays and expected replies can be scored.
    ///
    /// This class is pure, deterministic and static: no randomness, no IO, no
    /// client mutation. Its only inputs are EffectModel and read-only ClientField
    /// views.
    /// </summary>
    public static class EffectSimulator
    {
        // Value of each card drawn.
        public const float DrawDigBonus = 60f;

        // A search picks the card, so it is worth more than a draw.
        public const float SearchBonus = 100f;

        // Threat added to a protected monster.
        public const float ProtectThreat = 0.3f;

        // Cap for the value of unlocking a stronger Xyz through a level change.
        public const float XyzEnableBonus = 700f;

        // Value of a level change that does not unlock a stronger Xyz.
        public const float LevelChangeSetupValue = 100f;

        // Scale of the deck-out pressure per card removed from a deck.
        public const float DeckBurnScale = 4000f;

        /// <summary>
        /// Wraps the chosen target in a new context with no attacker or defender, so no pending
        /// battle is resolved afterwards.
        /// </summary>
        public static BoardView Apply(BoardView view, EffectModel m, ClientField bot, ClientField enemy, ClientCard chosenTarget = null)
        {
            return Apply(view, m, bot, enemy, new EffectContext { Target = chosenTarget });
        }

        /// <summary>
        /// Costs are paid before the effect runs, so tributes remove the cheapest monsters of the
        /// original board, not monsters this effect is about to summon.
        /// </summary>
        public static BoardView Apply(BoardView view, EffectModel m, ClientField bot, ClientField enemy, EffectContext ctx)
        {
            // A null context acts as one with no target and no pending attack.
            if (ctx == null) ctx = new EffectContext();
            // Every change is made on this clone, so the incoming view stays the before-state that
            // ApplyDelayedCost compares against.
            var after = view.Clone();
            // With no model this gives the same result as Baseline.
            if (m == null)
                return ResolvePendingAttack(after, ctx, false, false);

            PaySource(after, ctx.Source);
            PayCosts(after, m);

            // Only a stopped attack makes the pending battle step fizzle.
            bool fizzledAttack = false;
            // Set only by Protect; it lets the defender survive a battle it would otherwise lose.
            bool savedDefender = false;

            // Kinds with no case here change the board only through costs, enemy-side extras,
            // delayed cost and the pending attack.
            switch (m.Kind)
            {
                case EffectKind.Destroy:
                case EffectKind.Bounce:
                case EffectKind.Banish:
                    fizzledAttack = ApplyRemoval(after, m, ctx);
                    break;

                case EffectKind.Negate:
                    fizzledAttack = ApplyNegate(after, m, ctx);
                    break;

                case EffectKind.Draw:
                {
                    // A positive amount is scaled by PerCount: amount 1 per "owngravespells" with
                    // 3 such spells gives 3 cards and a 180 bonus. Otherwise Count is used, with
                    // at least one card.
                    int n = m.amount > 0
                        ? (int)Math.Round(m.amount * PerCount(m.per, bot, enemy))
                        : Math.Max(1, m.Count);
                    after.BotHand += n;
                    after.Bonus += n * DrawDigBonus;
                    break;
                }

                case EffectKind.Search:
                {
                    // Search ignores the per multiplier, and its bonus is a flat 100 no matter how
                    // many cards are added.
                    int n = m.amount > 0 ? (int)Math.Round(m.amount) : Math.Max(1, m.Count);
                    after.BotHand += n;
                    after.Bonus += SearchBonus;
                    break;
                }

                case EffectKind.Burn:
                {
                    // Opponent, Both and Any burn the opponent, and Self and Both burn the bot. A
                    // result of zero or less does nothing.
                    int n = (int)Math.Round(m.amount * PerCount(m.per, bot, enemy));
                    if (n > 0)
                    {
                        if (m.Scope != EffectScope.Self) after.EnemyLp -= n;
                        if (m.Scope == EffectScope.Self || m.Scope == EffectScope.Both) after.BotLp -= n;
                    }
                    break;
                }

                case EffectKind.Gain:
                {
                    // Opponent heals only the opponent, Both heals both, and Self or Any heals
                    // only the bot.
                    int n = (int)Math.Round(m.amount * PerCount(m.per, bot, enemy));
                    if (n > 0)
                    {
                        if (m.Scope == EffectScope.Opponent) after.EnemyLp += n;
                        else after.BotLp += n;
                        if (m.Scope == EffectScope.Both) after.EnemyLp += n;
                    }
                    break;
                }

                case EffectKind.Boost:
                    ApplyBoost(after, m, ctx, bot, enemy);
                    break;

                case EffectKind.Protect:
                    savedDefender = ApplyProtect(after, m, ctx);
                    break;

                case EffectKind.Summon:
                case EffectKind.Fusion:
                {
                    // CountAll gives a single monster. Without explicit stats, amount 2500 gives
                    // 2500 ATK and 2500 DEF, and since ATK is not below DEF the monster is in
                    // attack position.
                    int n = m.CountAll ? 1 : Math.Max(1, m.Count);
                    int atk = Math.Max(0, m.atk ?? (int)Math.Round(m.amount));
                    int def = Math.Max(0, m.def ?? atk);
                    if (m.What == EffectWhat.Hand) after.BotHand = Math.Max(0, after.BotHand - n);
                    PayMaterials(after, m);
                    for (int i = 0; i < n; i++)
                        after = BoardEvaluator.WithBotMonster(after, atk, def, atk >= def, true);
                    break;
                }

                case EffectKind.Position:
                    fizzledAttack = ApplyPosition(after, m, ctx);
                    break;

                case EffectKind.LevelChange:
                    ApplyLevelChange(after, m, bot);
                    break;
            }

            // Runs after the main effect, so the delayed cost judges the finished board's swing
            // damage.
            ApplyEnemySide(after, m, enemy);
            ApplyDelayedCost(after, m, view);
            // Keep the mirrored rows sane.
            if (after.BotHand < 0) after.BotHand = 0;
            if (after.EnemyHand < 0) after.EnemyHand = 0;
            if (after.BotBackrow < 0) after.BotBackrow = 0;
            if (after.EnemyBackrow < 0) after.EnemyBackrow = 0;
            if (after.BotFloodgateSpells > after.BotBackrow) after.BotFloodgateSpells = after.BotBackrow;
            if (after.EnemyFloodgateSpells > after.EnemyBackrow) after.EnemyFloodgateSpells = after.EnemyBackrow;
            // The battle resolves last, on the board the effect has already changed.
            return ResolvePendingAttack(after, ctx, fizzledAttack, savedDefender);
        }

        /// <summary>
        /// An unknown opponent deck counts as 40 cards. An opponent draw costs 60 per card but adds
        /// deck-out pressure. A mill after it is measured from the reduced deck, so 3 draws then 2
        /// mills from 10 cards score the mill as DeckBurn(7, 2).
        /// </summary>
        static void ApplyEnemySide(BoardView after, EffectModel m, ClientField enemy)
        {
            if (m == null || !m.HasEnemySide) return;
            // The default of 40 applies when the opponent's field or deck is not available.
            int deckLeft = enemy?.Deck?.Count ?? 40;
            if (m.enemyDraw > 0)
            {
                after.EnemyHand += m.enemyDraw;
                after.Bonus -= m.enemyDraw * DrawDigBonus;   // enemy dig is good for THEM
                after.Bonus += DeckBurn(deckLeft, m.enemyDraw);   // they traded deck for hand
                deckLeft = Math.Max(0, deckLeft - m.enemyDraw);
            }
            if (m.enemyMill > 0)
            {
                after.Bonus += DeckBurn(deckLeft, m.enemyMill);
                deckLeft = Math.Max(0, deckLeft - m.enemyMill);
            }
            if (m.enemyDiscard > 0) after.EnemyHand -= m.enemyDiscard;
            if (m.enemyGain > 0) after.EnemyLp += m.enemyGain;
            if (m.enemySummon != null)
            {
                // The added monsters have no card, so a non-empty filter never matches them later.
                int a = m.enemySummon.atk, d = m.enemySummon.def;
                for (int i = 0; i < m.enemySummon.count; i++)
                    after.Enemy.Add(new MonsterView { Card = null, Atk = a, Def = d, AttackPos = a >= d, FaceUp = true, Known = true });
            }
        }

        /// <summary>
        /// Deck-out pressure. remaining = cards left BEFORE the drawing/milling.
        /// </summary>
        public static float DeckBurn(int remaining, int n)
        {
            if (n <= 0) return 0f;
            // Emptying the deck returns a flat 50000 instead of the per-card sum.
            if (remaining <= n) return 50000f; // the deck runs out
            float bonus = 0f;
            // The closer the deck is to empty, the more each card is worth: remaining 10, n 2
            // gives 4000/10 + 4000/9, about 844.
            for (int i = 0; i < n; i++)
                bonus += DeckBurnScale / Math.Max(1, remaining - i);
            return bonus;
        }

        /// <summary>
        /// Resolves the pending attack on a clone with no effect, as the reference result for
        /// Apply.
        /// </summary>
        public static BoardView Baseline(BoardView view, EffectContext ctx)
        {
            return ResolvePendingAttack(view.Clone(), ctx, false, false);
        }

        /// <summary>
        /// Monster candidates go through the model's filter, but backrow candidates do not. A
        /// Self-scoped model or a Hand-type What yields an empty list.
        /// </summary>
        public static List<ClientCard> EnemyTargets(EffectModel m, ClientField enemy)
        {
            var list = new List<ClientCard>();
            if (m == null || m.Scope == EffectScope.Self) return list;
            if (m.What == EffectWhat.Monster || m.What == EffectWhat.Any)
                foreach (var c in enemy.GetMonsters())
                    if (c != null && (m.filter == null || m.filter.Matches(c))) list.Add(c);
            if (m.What == EffectWhat.Backrow || m.What == EffectWhat.Any)
                foreach (var c in enemy.GetSpells()) if (c != null) list.Add(c);
            return list;
        }

        /// <summary>
        /// Mirrors EnemyTargets for the bot's side and leaves the activating card out of the
        /// backrow candidates.
        /// </summary>
        public static List<ClientCard> OwnTargets(EffectModel m, ClientField bot, ClientCard exceptSource = null)
        {
            var list = new List<ClientCard>();
            if (m == null || m.Scope == EffectScope.Opponent) return list;
            if (m.What == EffectWhat.Monster || m.What == EffectWhat.Any)
                foreach (var c in bot.GetMonsters())
                    if (c != null && (m.filter == null || m.filter.Matches(c))) list.Add(c);
            if (m.What == EffectWhat.Backrow || m.What == EffectWhat.Any)
                foreach (var c in bot.GetSpells()) if (c != null && c != exceptSource) list.Add(c);
            return list;
        }

        /// <summary>
        /// Keys are trimmed and case-insensitive. An empty or unknown key gives 1, a neutral
        /// multiplier. A known key with nothing counted gives 0, which makes scaled Draw, Burn,
        /// Gain and Boost amounts zero.
        /// </summary>
        public static int PerCount(string per, ClientField bot, ClientField enemy)
        {
            switch ((per ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "": return 1;
                case "owngravemonsters": return bot.GetGraveyardMonsters().Count;
                case "owngraveinsects": return CountRace(bot.GetGraveyardMonsters(), CardRace.Insect);
                case "owngravedragons": return CountRace(bot.GetGraveyardMonsters(), CardRace.Dragon);
                case "owngravespells": return bot.GetGraveyardSpells().Count;
                case "owngravetraps": return bot.GetGraveyardTraps().Count;
                case "owngrave": return bot.Graveyard.Count;
                case "ownmonsters": return bot.GetMonsterCount();
                case "enemymonsters": return enemy.GetMonsterCount();
                case "ownbackrow": return bot.GetSpellCount();
                case "enemybackrow": return enemy.GetSpellCount();
                case "ownhand": return bot.GetHandCount();
                case "enemyhand": return enemy.GetHandCount();
                case "enemygravemonsters": return enemy.GetGraveyardMonsters().Count;
                default: return 1;
            }
        }

        /// <summary>
        /// Skips null cards and cards with Id 0. A card counts when HasRace reports the race or the
        /// race bit is set in its Data.
        /// </summary>
        static int CountRace(List<ClientCard> cards, CardRace race)
        {
            int n = 0;
            foreach (var c in cards)
            {
                if (c == null || c.Id == 0) continue;
                if (c.HasRace(race) || (c.Data != null && (c.Data.Race & (int)race) != 0)) n++;
            }
            return n;
        }

        // ---- pieces ----

        static void PaySource(BoardView after, ClientCard source)
        {
            // No source card means nothing is paid for the activation itself.
            if (source == null) return;
            // Continuous/Field/Equip spells activated from hand stay on the field
            // and join the backrow; other spells leave the backrow when used.
            bool continuous = source.HasType(CardType.Continuous) || source.HasType(CardType.Equip) || source.HasType(CardType.Field);
            // A Field spell from hand gives hand -1 and backrow +1. A monster from hand gives hand
            // -1 only. A Normal spell already in the spell zone gives backrow -1.
            if (source.Location == CardLocation.Hand)
            {
                after.BotHand--;
                if (continuous && !source.IsMonster()) after.BotBackrow++;
            }
            else if (source.Location == CardLocation.SpellZone && !continuous)
                after.BotBackrow--;
        }

        /// <summary>
        /// Grave materials cost nothing on the board. Hand materials come from the hand, and Field
        /// materials remove the cheapest bot monsters. Any other source takes from the hand first
        /// and the field for the rest: with 3 materials and 1 card in hand, the hand drops to 0 and
        /// the 2 cheapest monsters are removed.
        /// </summary>
        static void PayMaterials(BoardView after, EffectModel m)
        {
            int n = m.MaterialCount;
            if (n <= 0) return;
            switch (m.From)
            {
                case EffectFrom.Grave: break;
                case EffectFrom.Hand: after.BotHand -= n; break;
                case EffectFrom.Field:
                {
                    // Only the Bot list is taken from the returned view, so every other field of
                    // after is kept.
                    var loss = BoardEvaluator.WithoutCheapestBotMonsters(after, n);
                    after.Bot = loss.Bot;
                    break;
                }
                default:
                {
                    int h = Math.Min(n, Math.Max(0, after.BotHand));
                    after.BotHand -= h;
                    int rest = n - h;
                    if (rest > 0)
                    {
                        var loss = BoardEvaluator.WithoutCheapestBotMonsters(after, rest);
                        after.Bot = loss.Bot;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Delayed drawback of an effect (LP payment, end-of-turn destruction),
        /// skipped when the swing damage already wins the game.
        /// </summary>
        static void ApplyDelayedCost(BoardView after, EffectModel m, BoardView before)
        {
            // Only models that declare a delayed cost are handled here.
            if (m == null || !m.HasDelayedCost) return;
            int incoming = BoardEvaluator.SwingDamage(after);
            // When the swing damage on the new board reaches the opponent's LP, the game is taken
            // to end before the drawback matters.
            if (incoming >= after.EnemyLp) return; // and the game ends first
            // With no enemy monsters the LP payment is halved by integer division, so 1000 becomes
            // 500.
            bool block = after.Enemy.Count == 0;
            if (m.delayed != null && m.delayed.lp > 0)
                after.BotLp -= block ? m.delayed.lp / 2 : m.delayed.lp;
            if (m.endTurnDestroy)
            {
                // First the opponent loses the extra swing damage this effect added: 1500 before
                // and 3000 after costs them 1500 LP. Then the matching bot monsters, or all of
                // them with an empty filter, are removed.
                after.EnemyLp -= Math.Max(0, incoming - BoardEvaluator.SwingDamage(before));
                var f = m.filter;
                for (int i = after.Bot.Count - 1; i >= 0; i--)
                    if (f == null || f.IsEmpty || (after.Bot[i].Card != null && f.Matches(after.Bot[i].Card)))
                        after.Bot.RemoveAt(i);
            }
        }

        /// <summary>
        /// LP, discards and tributes are taken as listed. Tributes remove the cheapest bot
        /// monsters.
        /// </summary>
        static void PayCosts(BoardView after, EffectModel m)
        {
            var c = m.cost;
            if (c == null) return;
            if (c.lp > 0) after.BotLp -= c.lp;
            if (c.discard > 0) after.BotHand -= c.discard;
            if (c.tribute > 0)
            {
                var loss = BoardEvaluator.WithoutCheapestBotMonsters(after, c.tribute);
                after.Bot = loss.Bot;
            }
        }

        // ---- removal: destroy / bounce / banish ----

        static bool ApplyRemoval(BoardView after, EffectModel m, EffectContext ctx)
        {
            // Scope decides the side. Opponent and Any hit the opponent, Self hits the bot and
            // Both hits both. Any switches to the bot's side only when the chosen target belongs
            // to the bot.
            bool stoppedAttack = false;
            bool targetsEnemy = m.Scope != EffectScope.Self;
            bool targetsOwn = m.Scope == EffectScope.Self || m.Scope == EffectScope.Both;
            if (m.Scope == EffectScope.Any && ctx.Target != null && ctx.Target.Controller == 0)
            { targetsEnemy = false; targetsOwn = true; }
            // Bounced cards return to the hand of the side they were removed from.
            int bounceIn;

            if (targetsEnemy)
            {
                bounceIn = 0;
                if (m.What == EffectWhat.Monster || m.What == EffectWhat.Any)
                    stoppedAttack |= RemoveMonsters(after.Enemy, m, ctx.Target, ctx.Attacker, true, out bounceIn);
                if (m.What == EffectWhat.Backrow || m.What == EffectWhat.Any)
                    bounceIn += RemoveBackrow(after, m, ctx.Target, true);
                // A hand removal discards Count cards, capped by the hand size, or the whole hand
                // with CountAll.
                if (m.What == EffectWhat.Hand)
                    after.EnemyHand -= m.CountAll ? after.EnemyHand : Math.Min(m.Count, after.EnemyHand);
                if (m.Kind == EffectKind.Bounce) after.EnemyHand += bounceIn;
            }

            if (targetsOwn)
            {
                bounceIn = 0;
                if (m.What == EffectWhat.Monster || m.What == EffectWhat.Any)
                    RemoveMonsters(after.Bot, m, ctx.Target, null, false, out bounceIn);
                if (m.What == EffectWhat.Backrow || m.What == EffectWhat.Any)
                    bounceIn += RemoveBackrow(after, m, ctx.Target, false);
                if (m.What == EffectWhat.Hand)
                    after.BotHand -= m.CountAll ? after.BotHand : Math.Min(m.Count, after.BotHand);
                if (m.Kind == EffectKind.Bounce) after.BotHand += bounceIn;
            }
            return stoppedAttack;
        }

        /// <summary>True when that side's expected battle attacker was removed.</summary>
        static bool RemoveMonsters(List<MonsterView> side, EffectModel m, ClientCard target, ClientCard attacker, bool best, out int removed)
        {
            removed = 0;
            bool killedAttacker = false;
            var filter = m.filter;
            bool Matches(MonsterView v)
            {
                // A null or empty filter matches everything. With a filter, views without a card
                // never match.
                return filter == null || filter.IsEmpty || (v.Card != null && filter.Matches(v.Card));
            }

            if (m.CountAll)
            {
                for (int i = side.Count - 1; i >= 0; i--)
                    if (Matches(side[i]))
                    {
                        if (attacker != null && side[i].Card == attacker) killedAttacker = true;
                        side.RemoveAt(i);
                        removed++;
                    }
                return killedAttacker;
            }

            // At least one monster is removed even when Count is zero.
            int todo = Math.Max(1, m.Count);
            if (target != null && target.Location == CardLocation.MonsterZone)
            {
                for (int i = 0; i < side.Count; i++)
                    if (side[i].Card == target)
                    {
                        if (attacker != null && target == attacker) killedAttacker = true;
                        side.RemoveAt(i);
                        removed++;
                        todo--;
                        break;
                    }
            }
            while (todo > 0 && side.Count > 0)
            {
                int pick = -1;
                float pickV = best ? float.MinValue : float.MaxValue;
                for (int i = 0; i < side.Count; i++)
                {
                    if (!Matches(side[i])) continue;
                    float v = BoardEvaluator.MonsterValue(side[i]);
                    if (best ? v > pickV : v < pickV) { pickV = v; pick = i; }
                }
                // Stops early when no matching monster is left.
                if (pick < 0) break;
                if (attacker != null && side[pick].Card == attacker) killedAttacker = true;
                side.RemoveAt(pick);
                removed++;
                todo--;
            }
            return killedAttacker;
        }

        /// <summary>
        /// The backrow is only a count. CountAll clears it all, and a spell-zone target on this
        /// side removes one. A monster-zone target removes none, since RemoveMonsters handles it.
        /// Otherwise Count cards are removed, capped by the backrow, and the floodgate count drops
        /// by the same number, never below zero.
        /// </summary>
        static int RemoveBackrow(BoardView after, EffectModel m, ClientCard target, bool enemySide)
        {
            int backrow = enemySide ? after.EnemyBackrow : after.BotBackrow;
            if (backrow <= 0) return 0;

            int n;
            if (m.CountAll) n = backrow;
            else if (target != null && target.Location == CardLocation.SpellZone && (target.Controller == 1) == enemySide) n = 1;
            else if (target != null && target.Location == CardLocation.MonsterZone) return 0;
            else n = Math.Min(Math.Max(1, m.Count), backrow);

            if (enemySide)
            {
                after.EnemyBackrow -= n;
                after.EnemyFloodgateSpells = Math.Max(0, after.EnemyFloodgateSpells - n);
                // Removing a face-up enemy Equip card returns its equipped monster to base stats.
                if (target != null && target.IsFaceup() && target.HasType(CardType.Equip) && target.EquipTarget != null)
                    RevertEquip(after.Enemy, target.EquipTarget);
            }
            else
            {
                after.BotBackrow -= n;
                after.BotFloodgateSpells = Math.Max(0, after.BotFloodgateSpells - n);
                // Clearing the bot's whole backrow returns every equipped bot monster to base
                // stats.
                if (m.CountAll)
                    for (int i = 0; i < after.Bot.Count; i++) RevertEquip(after.Bot, after.Bot[i].Card);
            }
            return n;
        }

        /// <summary>
        /// Acts only on a monster with equip cards. It restores Atk and Def to base values when at
        /// least one of the base stats is nonzero.
        /// </summary>
        static void RevertEquip(List<MonsterView> side, ClientCard equipped)
        {
            if (equipped == null || equipped.EquipCards == null || equipped.EquipCards.Count == 0) return;
            for (int i = 0; i < side.Count; i++)
                if (side[i].Card == equipped)
                {
                    var v = side[i];
                    if (equipped.BaseAttack > 0 || equipped.BaseDefense > 0)
                    { v.Atk = equipped.BaseAttack; v.Def = equipped.BaseDefense; side[i] = v; }
                    return;
                }
        }

        /// <summary>
        /// During an attack, a negation that fits attacks or monsters stops the attack unless it
        /// targets a different monster on the field. Otherwise it hits the target or the opponent's
        /// chain card. A negated enemy monster earns 200 + Threat × 400, so Threat 0.5 gives 400,
        /// and its threat is cleared. Any other enemy card earns 250 and, in the spell zone,
        /// removes one enemy backrow.
        /// </summary>
        static bool ApplyNegate(BoardView after, EffectModel m, EffectContext ctx)
        {
            if (ctx.Attacker != null)
            {
                if (m.Trigger == EffectTrigger.EnemyAttack || m.Trigger == EffectTrigger.Any || m.What == EffectWhat.Monster)
                {
                    if (ctx.Target == null || ctx.Target == ctx.Attacker || ctx.Target.Location != CardLocation.MonsterZone)
                        return true;
                }
            }

            ClientCard negated = ctx.Target ?? ctx.EnemyChainCard;
            if (negated != null && negated.Controller == 1)
            {
                if (negated.Location == CardLocation.MonsterZone)
                {
                    int monsterIndex = after.IndexOfEnemy(negated);
                    if (monsterIndex >= 0)
                    {
                        var targeted = after.Enemy[monsterIndex];
                        after.Bonus += 200f + targeted.Threat * 400f;
                        targeted.Threat = 0f;
                        after.Enemy[monsterIndex] = targeted;
                    }
                    // A negated monster not found on the board still counts as handled and earns
                    // no bonus.
                    return false;
                }
                after.Bonus += 250f;
                if (negated.Location == CardLocation.SpellZone && after.EnemyBackrow > 0)
                    after.EnemyBackrow--;
                return false;
            }
            // A backrow negation with no enemy card to hit does nothing.
            if (m.What == EffectWhat.Backrow) return false;

            // No known target: clear the threat of the most threatening enemy monster.
            int best = -1;
            float bestThreat = 0f;
            // Only a monster with Threat above zero is picked, and ties keep the first one.
            for (int i = 0; i < after.Enemy.Count; i++)
                if (after.Enemy[i].Threat > bestThreat)
                { bestThreat = after.Enemy[i].Threat; best = i; }
            if (best >= 0)
            {
                var v = after.Enemy[best];
                v.Threat = 0f;
                after.Enemy[best] = v;
            }
            return false;
        }

        /// <summary>
        /// Power up/down. For Both the same change applies to each side,
        /// otherwise the opponent's monsters get the opposite sign.
        /// </summary>
        static void ApplyBoost(BoardView after, EffectModel m, EffectContext ctx, ClientField bot, ClientField enemy)
        {
            // A positive amount on an Opponent scope becomes a loss there: amount 500 gives the
            // opponent's monster -500. DEF uses m.def directly and is not scaled. Both applies the
            // same signs to each side. Any goes to the opponent only when the target is theirs.
            int a = (int)Math.Round(m.amount * PerCount(m.per, bot, enemy));
            int d = m.def ?? 0;
            if (a == 0 && d == 0) return;
            bool own = m.Scope == EffectScope.Self || m.Scope == EffectScope.Both || m.Scope == EffectScope.Any;
            bool opp = m.Scope == EffectScope.Opponent || m.Scope == EffectScope.Both;
            if (m.Scope == EffectScope.Any && ctx.Target != null && ctx.Target.Controller == 1)
            { own = false; opp = true; }
            int oppA = m.Scope == EffectScope.Both ? a : -a;
            int oppD = m.Scope == EffectScope.Both ? d : -d;
            if (own) BoostSide(after.Bot, m, ctx.Target, a, d, true);
            if (opp) BoostSide(after.Enemy, m, ctx.Target, oppA, oppD, true);
        }

        /// <summary>
        /// A positive ATK boost on a face-down or defense-position monster counts only an eighth:
        /// 800 becomes 100. Losses apply in full, and the stats never go below zero. CountAll
        /// boosts every match. Otherwise a target on this side is boosted even if it fails the
        /// filter, else the highest-ATK match.
        /// </summary>
        static void BoostSide(List<MonsterView> side, EffectModel m, ClientCard target, int atk, int def, bool preferAttackers)
        {
            var filter = m.filter;
            bool Matches(MonsterView v)
            {
                return filter == null || filter.IsEmpty || (v.Card != null && filter.Matches(v.Card));
            }
            void Apply(int i)
            {
                var v = side[i];
                int power = atk;
                if (atk > 0 && (!v.AttackPos || !v.FaceUp)) power = atk / 8;
                v.Atk = Math.Max(0, v.Atk + power);
                v.Def = Math.Max(0, v.Def + def);
                side[i] = v;
            }

            if (m.CountAll)
            {
                for (int i = 0; i < side.Count; i++)
                    if (Matches(side[i]))
                        Apply(i);
                return;
            }
            if (target != null)
            {
                for (int i = 0; i < side.Count; i++)
                    if (side[i].Card == target) { Apply(i); return; }
            }

            int best = -1;
            int bestAtk = -1;
            // The first pass considers only face-up attack-position matches. The second pass runs
            // only if the first found none, and then any match qualifies.
            for (int pass = 0; pass < 2 && best < 0; pass++)
            {
                for (int i = 0; i < side.Count; i++)
                {
                    var v = side[i];
                    if (!Matches(v)) continue;
                    if (pass == 0 && preferAttackers && (!v.AttackPos || !v.FaceUp)) continue;
                    if (v.Atk > bestAtk) { bestAtk = v.Atk; best = i; }
                }
            }
            if (best >= 0) Apply(best);
        }

        /// <summary>True when the pending attack's defender is saved.</summary>
        static bool ApplyProtect(BoardView after, EffectModel m, EffectContext ctx)
        {
            // During an attack, shielding the defender, or naming a card the bot does not control,
            // saves the defender. Otherwise the target or the most valuable bot monster gains 0.3
            // threat, capped at 1, so 0.8 becomes 1.0.
            if (ctx.Attacker != null && ctx.Defender != null)
            {
                var shielded = ctx.Target ?? ctx.Defender;
                if (shielded == ctx.Defender || shielded.Controller != 0) return true;
            }
            int i = ctx.Target != null && ctx.Target.Controller == 0
                ? after.IndexOfBot(ctx.Target)
                : BoardEvaluator.MostValuable(after.Bot);
            if (i >= 0)
            {
                var v = after.Bot[i];
                v.Threat = Math.Min(1f, v.Threat + ProtectThreat);
                after.Bot[i] = v;
            }
            return false;
        }

        /// <summary>Switches the selected monsters out of attack position; true when the attacker was stopped.</summary>
        static bool ApplyPosition(BoardView after, EffectModel m, EffectContext ctx)
        {
            // Opponent, Any and Both act on the opponent, and Self and Both act on the bot. Any
            // acts only on the bot when the target is the bot's. The attack counts as stopped only
            // when the attacker is switched.
            bool stops = false;
            bool own = m.Scope == EffectScope.Self || m.Scope == EffectScope.Both;
            bool opp = m.Scope != EffectScope.Self;
            if (m.Scope == EffectScope.Any && ctx.Target != null && ctx.Target.Controller == 0)
            { own = true; opp = false; }
            var filter = m.filter;

            bool Matches(MonsterView v)
            {
                return filter == null || filter.IsEmpty || (v.Card != null && filter.Matches(v.Card));
            }
            // CountAll switches every match. Otherwise the pick is the target, then on the enemy
            // side the attacker, then the highest-ATK matching attack-position monster. The target
            // and attacker picks skip the filter.
            void SwitchToDefense(List<MonsterView> side, bool enemySide)
            {
                if (m.CountAll)
                {
                    for (int i = 0; i < side.Count; i++)
                        if (Matches(side[i]))
                        {
                            if (enemySide && ctx.Attacker != null && side[i].Card == ctx.Attacker) stops = true;
                            var v = side[i]; v.AttackPos = false; side[i] = v;
                        }
                    return;
                }
                int pick = -1;
                if (ctx.Target != null)
                {
                    for (int i = 0; i < side.Count; i++)
                        if (side[i].Card == ctx.Target) { pick = i; break; }
                }
                if (pick < 0 && enemySide && ctx.Attacker != null)
                    pick = after.IndexOfEnemy(ctx.Attacker);
                if (pick < 0)
                {
                    int best = -1;
                    for (int i = 0; i < side.Count; i++)
                        if (Matches(side[i]) && side[i].AttackPos && side[i].Atk > best)
                        { best = side[i].Atk; pick = i; }
                }
                if (pick < 0) return;
                if (enemySide && ctx.Attacker != null && side[pick].Card == ctx.Attacker) stops = true;
                var selected = side[pick];
                selected.AttackPos = false;
                side[pick] = selected;
            }

            if (opp) SwitchToDefense(after.Enemy, true);
            if (own) SwitchToDefense(after.Bot, false);
            return stops;
        }

        /// <summary>Scores a level change by the best Xyz it makes available from the extra deck.</summary>
        static void ApplyLevelChange(BoardView after, EffectModel m, ClientField bot)
        {
            // Gathers the levels of the bot's face-up non-Xyz monsters and marks which ones match
            // the filter. With fewer than two levels or no match it gives a flat 100. A gain over
            // the best Xyz the board could already make scores half the ATK difference, capped at
            // 700, and 700 outright if no Xyz was possible before.
            if (bot == null || m.Scope == EffectScope.Opponent) return;
            var ranks = ExtraXyzRanks(bot);
            if (ranks.Count == 0) return;
            var levels = new List<int>();
            var changed = new List<int>();
            foreach (var c in bot.GetMonsters())
            {
                if (c == null || c.Id == 0 || !c.IsFaceup() || c.HasType(CardType.Xyz)) continue;
                // Falls back to the card data's level when the live level is zero.
                int level = c.Level > 0 || c.Data == null ? c.Level : c.Data.Level;
                if (level <= 0) continue;
                if (m.filter == null || m.filter.IsEmpty || m.filter.Matches(c)) changed.Add(levels.Count);
                levels.Add(level);
            }
            // Example: levels 3 and 4 with a rank-4 Xyz of 2500 ATK. Setting the 3 to 4 gives 2500
            // against a before of 0, so the bonus is 700.
            if (levels.Count < 2 || changed.Count == 0) { after.Bonus += LevelChangeSetupValue; return; }
            int before = BestXyzAtk(levels, ranks);
            int afterAtk = before;
            if (m.CountAll)
            {
                var shifted = new List<int>(levels);
                foreach (int i in changed) shifted[i] = ShiftedLevel(levels[i], m);
                afterAtk = BestXyzAtk(shifted, ranks);
                // A CountAll shift that makes a weaker Xyz is penalised by half the loss, capped
                // at 700.
                if (afterAtk < before) { after.Bonus -= Math.Min(XyzEnableBonus, (before - afterAtk) * 0.5f); return; }
            }
            else
            {
                // Without a fixed level, try every Xyz rank as the new level.
                foreach (int i in changed)
                {
                    var test = new List<int>(levels);
                    // A fixed level or shift amount gives one candidate per monster. Otherwise
                    // every rank in the extra deck is tried as the new level.
                    if (m.level.HasValue || m.amount != 0f) { test[i] = ShiftedLevel(levels[i], m); afterAtk = Math.Max(afterAtk, BestXyzAtk(test, ranks)); continue; }
                    foreach (int level in ranks.Keys) { test[i] = level; afterAtk = Math.Max(afterAtk, BestXyzAtk(test, ranks)); }
                }
            }
            // When no better Xyz appears, the effect still earns the setup value.
            if (afterAtk <= before) { after.Bonus += LevelChangeSetupValue; return; }
            after.Bonus += before == 0 ? XyzEnableBonus : Math.Min(XyzEnableBonus, (afterAtk - before) * 0.5f);
        }

        /// <summary>
        /// A fixed level wins over the shift. The result is clamped to 1–12, so 4 with amount -1
        /// gives 3, and 11 with amount 3 gives 12.
        /// </summary>
        static int ShiftedLevel(int level, EffectModel m)
        {
            int v = m.level ?? level + (int)Math.Round(m.amount);
            return Math.Max(1, Math.Min(12, v));
        }

        /// <summary>
        /// A rank is usable when at least two levels equal it. The result is the highest ATK among
        /// usable ranks, or 0 when there is none.
        /// </summary>
        static int BestXyzAtk(List<int> levels, Dictionary<int, int> ranks)
        {
            int best = 0;
            foreach (var kv in ranks)
            {
                int count = 0;
                for (int i = 0; i < levels.Count; i++) if (levels[i] == kv.Key) count++;
                if (count >= 2 && kv.Value > best) best = kv.Value;
            }
            return best;
        }

        /// <summary>
        /// Maps each Xyz rank, read from the card's Level field, to the highest ATK found for it in
        /// the extra deck. Negative ATK counts as 0. Cards without loaded data are looked up by Id.
        /// </summary>
        static Dictionary<int, int> ExtraXyzRanks(ClientField bot)
        {
            var ranks = new Dictionary<int, int>();
            if (bot.ExtraDeck == null) return ranks;
            foreach (var c in bot.ExtraDeck)
            {
                if (c == null || c.Id == 0) continue;
                NamedCard d = c.Data ?? NamedCard.Get(c.Id);
                if (d == null || (d.Type & (int)CardType.Xyz) == 0 || d.Level <= 0) continue;
                int atk = Math.Max(0, d.Attack);
                if (!ranks.TryGetValue(d.Level, out int best) || atk > best) ranks[d.Level] = atk;
            }
            return ranks;
        }

        /// <summary>
        /// Resolves the pending enemy attack from the context, unless the effect
        /// stopped it. Without a defender the attack hits the bot directly.
        /// </summary>
        static BoardView ResolvePendingAttack(BoardView view, EffectContext ctx, bool stopped, bool saveDefender)
        {
            // Changes the given view in place. A stopped attack, or an attacker no longer on the
            // board (for example one removed by the effect), leaves it unchanged. With no
            // defender, the full attack hits the bot's LP.
            if (ctx == null || ctx.Attacker == null || stopped) return view;
            int attacker = view.IndexOfEnemy(ctx.Attacker);
            if (attacker < 0) return view;
            int atk = Math.Max(0, view.Enemy[attacker].Atk);
            if (ctx.Defender == null)
            {
                view.BotLp -= atk;
                return view;
            }
            int defender = view.IndexOfBot(ctx.Defender);
            // A defender that is no longer on the board cancels the battle.
            if (defender < 0) return view;
            MonsterView def = view.Bot[defender];
            int power = def.Power;
            // Against attack position: 2000 against 1500 costs the bot 500 and the defender, a tie
            // destroys both, and a weaker attacker is destroyed and the opponent takes the
            // difference. The defender survives whenever saveDefender is set.
            if (def.AttackPos)
            {
                if (atk > power)
                {
                    view.BotLp -= atk - power;
                    if (!saveDefender) view.Bot.RemoveAt(defender);
                }
                else if (atk == power)
                {
                    if (!saveDefender) view.Bot.RemoveAt(defender);
                    view.Enemy.RemoveAt(attacker);
                }
                else
                {
                    view.EnemyLp -= power - atk;
                    view.Enemy.RemoveAt(attacker);
                }
            }
            else if (atk > power)
            {
                if (!saveDefender) view.Bot.RemoveAt(defender);
            }
            else if (atk < power)
            {
                view.EnemyLp -= power - atk;
            }
            return view;
        }
    }
}
