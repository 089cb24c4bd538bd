/*
 * Tests EffectSimulator, which applies an effect model to a BoardView copy of the duel and scores
 * the result. Apply adds costs, source handling and any pending battle, and Baseline resolves the
 * pending battle alone. EnemyTargets and OwnTargets list the cards an effect can reach, and
 * PerCount and DeckBurn supply its multipliers and deck penalties. Every test starts from the one
 * Board built in the constructor. Do parses a lenient JSON model, normalises it and applies it to
 * a new view, so results never build up from one assert to the next.
 */
using Newtonsoft.Json;
using WindBot.Game;
using Xunit;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;
using static ZalriLin.Tests.Brains.Board;

namespace ZalriLin.Tests.Brains
{
    /// <summary>
    /// The bot: B1 2400 attack, B2 1200/1000 defense, a set spell, 3 cards in hand. The enemy: E1 3000,
    /// E2 1400, E3 an unseen face-down monster (1500 assumed), a face-up floodgate and a set card, 4 in hand.
    /// Monster values: B1 1090, B2 600; E1 1300, E3 825, E2 740.
    /// </summary>
    public sealed class EffectSimulatorTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so changes to cards (E2's equip, added monsters)
        /// stay inside one test.
        /// </summary>
        private readonly Board board = new Board();
        private readonly ClientCard B1, B2, BotSet, E1, E2, E3, EnemyLock, EnemySet;

        public EffectSimulatorTests()
        {
            B1 = board.Monster(board.Bot, 2400, 2000, CardPosition.FaceUpAttack, 90010015);
            B2 = board.Monster(board.Bot, 1200, 1000, CardPosition.FaceUpDefence, 90010004);
            BotSet = board.Spell(board.Bot, 90010031, CardPosition.FaceDownDefence);
            E1 = board.Monster(board.Enemy, 3000, 2500, CardPosition.FaceUpAttack, 90010018);
            E2 = board.Monster(board.Enemy, 1400, 1800, CardPosition.FaceUpAttack, 90010009);
            // E3 has id 0 and no stats, so filters and targets treat it as an unseen monster.
            E3 = board.Monster(board.Enemy, 0, 0, CardPosition.FaceDownDefence, 0);
            EnemyLock = board.Spell(board.Enemy, 90010036);
            EnemySet = board.Spell(board.Enemy, 0, CardPosition.FaceDownDefence);
            for (int i = 0; i < 3; i++) board.Bot.Hand.Add(new ClientCard(90010001 + i, CardLocation.Hand, i));
            for (int i = 0; i < 4; i++) board.Enemy.Hand.Add(new ClientCard(0, CardLocation.Hand, i));
        }

        private static EffectModel Model(string json)
        {
            // Newtonsoft's default reader accepts the unquoted names and single-quoted strings
            // used in the test JSON.
            var m = JsonConvert.DeserializeObject<EffectModel>(json);
            m.Normalize();
            return m;
        }

        /// <summary>
        /// A given view is used as it stands, so a test can change a view (threat, hand size, enemy
        /// life) before applying the model. A null context becomes an empty EffectContext.
        /// </summary>
        private BoardView Do(string json, EffectContext ctx = null, BoardView view = null)
            => EffectSimulator.Apply(view ?? board.View(), Model(json), board.Bot, board.Enemy, ctx ?? new EffectContext());

        private static EffectContext Target(ClientCard c) => new EffectContext { Target = c };

        /// <summary>
        /// The changed entry is written back into the list, and the same view is returned so the
        /// call can be passed inline.
        /// </summary>
        private static BoardView WithThreat(BoardView v, List<MonsterView> side, int i, float threat)
        {
            MonsterView m = side[i];
            m.Threat = threat;
            side[i] = m;
            return v;
        }

        [Fact]
        public void Removal_FollowsScopeTargetFilterAndCount()
        {
            // A chosen target goes whatever the filter says.
            Assert.Equal("3000, 1500", Atks(Do("{kind:'destroy', filter:{levelMin:7}}", Target(E2)).Enemy));
            // The unseen monster does not match a stat filter.
            Assert.Equal("3000, 1500", Atks(Do("{kind:'destroy', count:'all', filter:{race:'Warrior'}}").Enemy));
            // Count 2 removes the two most valuable: E1 (1300) and E3 (825), leaving E2 (740).
            Assert.Equal("1400", Atks(Do("{kind:'destroy', count:'2'}").Enemy));
            // On its own side the effect takes the cheapest.
            BoardView self = Do("{kind:'destroy', scope:'self'}");
            Assert.Equal(("2400", 3), (Atks(self.Bot), self.Enemy.Count));
            BoardView own = Do("{kind:'destroy', scope:'any'}", Target(B1));
            Assert.Equal(("1200", 3), (Atks(own.Bot), own.Enemy.Count));
            // Both sides lose one monster each: the bot's cheapest, B2, and the enemy's most
            // valuable, E1.
            BoardView both = Do("{kind:'destroy', scope:'both'}");
            Assert.Equal(("2400", "1400, 1500"), (Atks(both.Bot), Atks(both.Enemy)));
        }

        [Fact]
        public void Removal_BouncesToTheOwnersHandAndCountsBackrowHandAndEquips()
        {
            BoardView bounce = Do("{kind:'bounce'}");
            // Bouncing one enemy monster takes the enemy to 2 monsters and 5 cards in hand.
            Assert.Equal((2, 5), (bounce.Enemy.Count, bounce.EnemyHand));
            BoardView wipe = Do("{kind:'return', what:'backrow', count:'all'}");
            // Returning the whole backrow sends both enemy spells to the hand, 4 + 2 = 6, and
            // clears the floodgate count.
            Assert.Equal((0, 0, 6), (wipe.EnemyBackrow, wipe.EnemyFloodgateSpells, wipe.EnemyHand));
            BoardView one = Do("{kind:'destroy', what:'backrow'}");
            // Destroying one backrow card takes the floodgate and leaves the hand at 4.
            Assert.Equal((1, 0, 4), (one.EnemyBackrow, one.EnemyFloodgateSpells, one.EnemyHand));
            // Banishing 3 from a hand of 4 leaves 1, and "all" leaves 0.
            Assert.Equal(1, Do("{kind:'banish', what:'hand', count:'3'}").EnemyHand);
            Assert.Equal(0, Do("{kind:'remove', what:'hand', count:'all'}").EnemyHand);
            BoardView home = Do("{kind:'bounce', scope:'self'}");
            // Bouncing on its own side returns B2 (the cheapest) to a hand of 4.
            Assert.Equal((4, "2400"), (home.BotHand, Atks(home.Bot)));
            // A monster target of a field-wide removal costs the backrow nothing.
            BoardView hit = Do("{kind:'destroy', what:'any'}", Target(E2));
            Assert.Equal(("3000, 1500", 2), (Atks(hit.Enemy), hit.EnemyBackrow));
            // Removing an equip spell takes its boost off the equipped monster.
            ClientCard equip = board.Spell(board.Enemy, 90010030);
            (equip.Type, equip.EquipTarget) = ((int)(CardType.Spell | CardType.Equip), E2);
            E2.EquipCards.Add(equip);
            (E2.Attack, E2.BaseAttack, E2.BaseDefense) = (1900, 1400, 1800);
            BoardView unequipped = Do("{kind:'destroy', what:'backrow'}", Target(equip));
            // The equip made the backrow 3. Destroying it drops E2 from 1900 back to its base 1400
            // and leaves the backrow at 2.
            Assert.Equal(("3000, 1400, 1500", 2), (Atks(unequipped.Enemy), unequipped.EnemyBackrow));
        }

        [Fact]
        public void Negate_StopsAnAttackOrScoresTheNegatedCard()
        {
            var attack = new EffectContext { Attacker = E1 };
            // E1's direct attack deals 3000: 8000 - 3000 = 5000.
            Assert.Equal(5000, EffectSimulator.Baseline(board.View(), attack).BotLp);
            // Only a negate that carries the enemyattack trigger stops the attack.
            Assert.Equal(8000, Do("{kind:'negate', what:'backrow', trigger:'enemyattack'}", attack).BotLp);
            Assert.Equal(5000, Do("{kind:'negate', what:'backrow'}", attack).BotLp);
            // Negating E2 as the target does not stop E1's attack.
            Assert.Equal(5000, Do("{kind:'negate'}", new EffectContext { Attacker = E1, Target = E2 }).BotLp);
            BoardView threat = board.View();
            WithThreat(threat, threat.Enemy, 1, 0.5f);
            BoardView aimed = Do("{kind:'negate'}", Target(E2), threat);
            // Negating the aimed-at E2 scores 400 and clears its 0.5 threat.
            Assert.Equal((400f, 0f), (aimed.Bonus, aimed.Enemy[1].Threat));
            BoardView chain = Do("{kind:'negate', what:'backrow'}", new EffectContext { EnemyChainCard = EnemySet });
            // Negating the chained set card scores 250 and takes it off the backrow, 2 → 1.
            Assert.Equal((250f, 1), (chain.Bonus, chain.EnemyBackrow));
            // With no card named, the top threat is cleared for nothing.
            BoardView blind = Do("{kind:'negate'}", null, threat);
            Assert.Equal((0f, 0f), (blind.Bonus, blind.Enemy[1].Threat));
        }

        [Fact]
        public void DrawSearchBurnAndGain_MoveCardsAndLife()
        {
            (int, float) Hand(string json) { BoardView v = Do(json); return (v.BotHand, v.Bonus); }
            // Each drawn card adds 60: two cards take the hand 3 → 5 for 120.
            Assert.Equal((5, 120f), Hand("{kind:'draw', count:'2'}"));
            // "per: ownHand" multiplies by the hand size: 1 × 3 cards = 3 draws, 180.
            Assert.Equal((6, 180f), Hand("{kind:'draw', amount:1, per:'ownHand'}"));
            // The bot's graveyard is empty, so the per count is 0 and nothing is drawn.
            Assert.Equal((3, 0f), Hand("{kind:'draw', amount:1, per:'ownGraveMonsters'}"));
            // Each searched card is worth 50.
            Assert.Equal((5, 100f), Hand("{kind:'search', count:'2'}"));
            (int, int) Lp(string json) { BoardView v = Do(json); return (v.BotLp, v.EnemyLp); }
            Assert.Equal((8000, 7200), Lp("{kind:'burn', amount:800}"));
            Assert.Equal((7200, 8000), Lp("{kind:'damage', scope:'self', amount:800}"));
            Assert.Equal((7200, 7200), Lp("{kind:'burn', scope:'both', amount:800}"));
            // 500 × 3 enemy monsters = 1500, so 8000 - 1500 = 6500.
            Assert.Equal((8000, 6500), Lp("{kind:'burn', amount:500, per:'enemyMonsters'}"));
            // A negative amount changes nothing.
            Assert.Equal((8000, 8000), Lp("{kind:'burn', amount:-500}"));
            // Gain with no scope goes to the enemy. With scope "any" it goes to the bot.
            Assert.Equal((8000, 9000), Lp("{kind:'gain', amount:1000}"));
            Assert.Equal((9000, 8000), Lp("{kind:'heal', scope:'self', amount:1000}"));
            Assert.Equal((9000, 9000), Lp("{kind:'gain', scope:'both', amount:1000}"));
            Assert.Equal((9000, 8000), Lp("{kind:'gain', scope:'any', amount:1000}"));
        }

        [Fact]
        public void Boost_RaisesOwnAttackersAndLowersTheEnemys()
        {
            // Only the attack-position B1 gains the full 500, and the defence-position B2 is left
            // as it is.
            Assert.Equal("2900, 1200", Atks(Do("{kind:'boost', scope:'self', amount:500}").Bot));
            // A monster out of attack position gains an eighth.
            Assert.Equal("2400, 1262", Atks(Do("{kind:'boost', scope:'self', amount:500}", Target(B2)).Bot));
            // Only B2 passes the Warrior filter, so it alone gains the eighth.
            Assert.Equal("2400, 1262", Atks(Do("{kind:'equip', scope:'self', count:'all', amount:500, filter:{race:'Warrior'}}").Bot));
            // An enemy-side boost lowers only E1, 3000 → 2500.
            Assert.Equal("2500, 1400, 1500", Atks(Do("{kind:'boost', amount:500}").Enemy));
            BoardView both = Do("{kind:'boost', scope:'both', amount:500}");
            // With scope both, the amount is added on each side, so E1 also rises to 3500.
            Assert.Equal(("2900, 1200", "3500, 1400, 1500"), (Atks(both.Bot), Atks(both.Enemy)));
            BoardView any = Do("{kind:'boost', scope:'any', amount:5000}", Target(E2));
            // E2's 1400 - 5000 stops at 0 and does not go negative.
            Assert.Equal(("2400, 1200", "3000, 0, 1500"), (Atks(any.Bot), Atks(any.Enemy)));
            // def applies to B1, the first bot monster: 2000 + 300.
            Assert.Equal(2300, Do("{kind:'boost', scope:'self', def:300}").Bot[0].Def);
            // The pending battle is fought with the lowered ATK: E1 at 2000 falls to B1's 2400.
            BoardView weakened = Do("{kind:'boost', amount:1000}", new EffectContext { Attacker = E1, Defender = B1 });
            // The enemy takes 2400 - 2000 = 400, and only E1 is destroyed.
            Assert.Equal((8000, 7600, 2, 2), (weakened.BotLp, weakened.EnemyLp, weakened.Bot.Count, weakened.Enemy.Count));
        }

        [Fact]
        public void Protect_SavesTheDefenderOrRaisesAMonstersThreat()
        {
            var attack = new EffectContext { Attacker = E1, Defender = B1 };
            BoardView lost = EffectSimulator.Baseline(board.View(), attack);
            // E1 3000 against B1 2400 costs 600 life and destroys B1.
            Assert.Equal((7400, "1200"), (lost.BotLp, Atks(lost.Bot)));
            BoardView saved = Do("{kind:'protect', scope:'self'}", attack);
            // Protection keeps B1 on the field but the 600 damage still lands.
            Assert.Equal((7400, "2400, 1200"), (saved.BotLp, Atks(saved.Bot)));
            // With no target, the 0.3 threat goes to B1, the more valuable bot monster.
            Assert.Equal(new[] { 0.3f, 0f }, Do("{kind:'protect', scope:'self'}").Bot.Select(v => v.Threat));
            Assert.Equal(new[] { 0f, 0.3f }, Do("{kind:'protect', scope:'self'}", Target(B2)).Bot.Select(v => v.Threat));
            BoardView high = board.View();
            // 0.8 + 0.3 is capped at 1.
            Assert.Equal(1f, Do("{kind:'protect', scope:'self'}", null, WithThreat(high, high.Bot, 0, 0.8f)).Bot[0].Threat);
        }

        [Fact]
        public void Summon_AddsMonstersAndFusionPaysItsMaterials()
        {
            MonsterView added = Do("{kind:'summon', atk:2500}").Bot[2];
            // With no def given, def equals atk. The monster enters in face-up attack position as
            // the third bot monster.
            Assert.Equal((2500, 2500, true, true), (added.Atk, added.Def, added.AttackPos, added.FaceUp));
            added = Do("{kind:'spsummon', amount:1000, def:2000}").Bot[2];
            // amount gives ATK 1000. With def 2000 the new monster is not in attack position.
            Assert.Equal((1000, 2000, false), (added.Atk, added.Def, added.AttackPos));
            BoardView fromHand = Do("{kind:'summon', what:'hand', count:'2', atk:1000}");
            // Count 2 from the hand takes the hand 3 → 1 and adds two monsters.
            Assert.Equal((1, 4), (fromHand.BotHand, fromHand.Bot.Count));
            // "all" without a source pile adds a single monster.
            Assert.Equal(3, Do("{kind:'summon', count:'all', atk:1000}").Bot.Count);
            // Two materials by default, from the hand first and then the cheapest monsters.
            BoardView fusion = Do("{kind:'fusion', atk:3000}");
            Assert.Equal((1, "2400, 1200, 3000"), (fusion.BotHand, Atks(fusion.Bot)));
            BoardView shortHand = board.View();
            shortHand.BotHand = 1;
            BoardView costly = Do("{kind:'fusion', materials:3, atk:3000}", null, shortHand);
            // The one hand card pays first, and then the cheapest two, B2 and B1, cover the rest
            // of the three materials.
            Assert.Equal((0, "3000"), (costly.BotHand, Atks(costly.Bot)));
            BoardView field = Do("{kind:'fusionsummon', from:'field', materials:1, atk:3000}");
            // From the field with one material, the cheapest, B2, is used and the hand stays at 3.
            Assert.Equal((3, "2400, 3000"), (field.BotHand, Atks(field.Bot)));
            BoardView grave = Do("{kind:'fusion', from:'gy', atk:3000}");
            // Graveyard materials cost nothing on the board.
            Assert.Equal((3, "2400, 1200, 3000"), (grave.BotHand, Atks(grave.Bot)));
        }

        [Fact]
        public void Position_TurnsTheAttackerOrTheStrongestAttackerToDefense()
        {
            string Stances(List<MonsterView> side) => string.Join(", ", side.Select(v => v.AttackPos ? "atk" : "def"));
            BoardView stopped = Do("{kind:'position'}", new EffectContext { Attacker = E2 });
            // The attacker E2 turns to defence, so no damage is dealt.
            Assert.Equal((8000, "atk, def, def"), (stopped.BotLp, Stances(stopped.Enemy)));
            // With no attacker, the strongest attacker, E1, turns. E3 was already in defence.
            Assert.Equal("def, atk, def", Stances(Do("{kind:'position'}").Enemy));
            Assert.Equal("def, def, def", Stances(Do("{kind:'position', count:'all'}").Enemy));
            BoardView self = Do("{kind:'position', scope:'self'}");
            // Scope self turns B1, the bot's only attacker.
            Assert.Equal(("def, def", "atk, atk, def"), (Stances(self.Bot), Stances(self.Enemy)));
            BoardView mine = Do("{kind:'position', scope:'any'}", Target(B1));
            Assert.Equal(("def, def", "atk, atk, def"), (Stances(mine.Bot), Stances(mine.Enemy)));
        }

        [Fact]
        public void LevelChange_ScoresTheXyzItMakesAvailable()
        {
            using var cards = new ExpansionCards();
            // The two extra-deck cards are rank 4 at 2500 ATK and rank 3 at 3000 ATK. Disposing
            // cards at the end of the test disposes this database.
            string xyz = cards.Database(new Row(90020104, 0x800001, 2500, 2000, 4), new Row(90020103, 0x800001, 3000, 2500, 3));
            float Bonus(string json, params int[] monsters)
            {
                var b = new Board();
                // The database is loaded again for each new Board before monsters are placed, and
                // every placed monster is 1000/1000.
                cards.Load(xyz);
                foreach (int id in monsters) b.Monster(b.Bot, 1000, 1000, CardPosition.FaceUpAttack, id);
                b.Bot.ExtraDeck.Add(new ClientCard(90020104, CardLocation.Extra, 0));
                b.Bot.ExtraDeck.Add(new ClientCard(90020103, CardLocation.Extra, 1));
                return EffectSimulator.Apply(b.View(), Model(json), b.Bot, b.Enemy).Bonus;
            }
            const int L4 = 90010009, L3 = 90010004;
            Assert.Equal(700f, Bonus("{kind:'level', scope:'self'}", L4, L3));
            // The default enemy scope reaches none of the bot's monsters, so there is no bonus.
            Assert.Equal(0f, Bonus("{kind:'level'}", L4, L3));
            Assert.Equal(100f, Bonus("{kind:'level', scope:'self'}", L4));
            // 4+4 makes the 2500 rank 4; turning one 4 into a 3 makes the 3000 rank 3: half the gain.
            Assert.Equal(250f, Bonus("{kind:'level', scope:'self'}", L4, L4, L3));
            Assert.Equal(100f, Bonus("{kind:'level', scope:'self', level:5}", L4, L4, L3));
            // Lowering both 4s gives 3, 3, 3, which scores the same 250 as changing one of them.
            Assert.Equal(250f, Bonus("{kind:'level', scope:'self', count:'all', amount:-1, filter:{levelEq:4}}", L4, L4, L3));
            // Raising both 4s to 5 breaks the rank-4 pair and costs 700.
            Assert.Equal(-700f, Bonus("{kind:'level', scope:'self', count:'all', amount:1, filter:{levelEq:4}}", L4, L4, L3));
        }

        [Fact]
        public void EnemySide_ScoresTheEnemysDrawsMillsDiscardsGainsAndSummons()
        {
            BoardView after = Do("{kind:'other', enemyDraw:1, enemyMill:2, enemyDiscard:10, enemyGain:500, enemySummon:{atk:1000, def:500, count:2}}");
            // The hand goes 4 + 1 - 10 and stops at 0, and life goes 8000 + 500.
            Assert.Equal((0, 8500), (after.EnemyHand, after.EnemyLp));
            // The enemy's draw scores -60. The deck burn counts the draw from 30 cards, then the
            // two-card mill from the 29 left.
            Assert.Equal(-60.0 + EffectSimulator.DeckBurn(30, 1) + EffectSimulator.DeckBurn(29, 2), after.Bonus, 2);
            Assert.Equal(("3000, 1400, 1500, 1000, 1000", true), (Atks(after.Enemy), after.Enemy[4].AttackPos));
            // Taking 2 from 10 cards costs 400 + 4000 / 9 ≈ 844.44.
            Assert.Equal(400.0 + 4000.0 / 9, EffectSimulator.DeckBurn(10, 2), 2);
            // A deck of 1 cannot cover 2 cards, so the result is the flat 50000.
            Assert.Equal(50000f, EffectSimulator.DeckBurn(1, 2));
            // Taking no cards costs nothing.
            Assert.Equal(0f, EffectSimulator.DeckBurn(5, 0));
        }

        [Fact]
        public void DelayedCost_IsPaidUnlessTheSwingWinsFirst()
        {
            // The delayed 1000 life cost is paid in full: 7000.
            Assert.Equal(7000, Do("{kind:'other', delayed:{lp:1000}}").BotLp);
            BoardView open = board.View();
            open.Enemy.Clear();
            // With no enemy monsters, only 500 of the cost is counted, giving 7500.
            Assert.Equal(7500, Do("{kind:'other', delayed:{lp:1000}}", null, open).BotLp);
            open.EnemyLp = 2400;
            // B1's 2400 is lethal against 2400 life, so nothing is paid.
            Assert.Equal(8000, Do("{kind:'other', delayed:{lp:1000}}", null, open).BotLp);
            open.EnemyLp = 8000;
            // The summoned 2000 swings in first, then every bot monster is destroyed.
            BoardView gone = Do("{kind:'summon', atk:2000, endTurnDestroy:true}", null, open);
            // 8000 - 2000 = 6000, and then both bot monsters and the new one are destroyed.
            Assert.Equal((6000, 0), (gone.EnemyLp, gone.Bot.Count));
            BoardView some = Do("{kind:'summon', atk:2000, endTurnDestroy:true, filter:{ids:[90010015]}}", null, open);
            // With the ids filter, only B1 is destroyed.
            Assert.Equal("1200, 2000", Atks(some.Bot));
        }

        [Fact]
        public void PendingAttack_ResolvesWithTheBattleRules()
        {
            // The even and weak monsters take the enemy side to 5 monsters.
            ClientCard even = board.Monster(board.Enemy, 2400, 0), weak = board.Monster(board.Enemy, 800, 0);
            (int, int, int, int) Fight(ClientCard attacker, ClientCard defender)
            {
                BoardView v = EffectSimulator.Baseline(board.View(), new EffectContext { Attacker = attacker, Defender = defender });
                return (v.BotLp, v.EnemyLp, v.Bot.Count, v.Enemy.Count);
            }

            Assert.Equal((7400, 8000, 1, 5), Fight(E1, B1));
            // E2 1400 into B1 2400 destroys E2 and deals 1000 to the enemy.
            Assert.Equal((8000, 7000, 2, 4), Fight(E2, B1));
            // Equal ATK destroys both monsters with no damage.
            Assert.Equal((8000, 8000, 1, 4), Fight(even, B1));
            // Against the defence-position B2 (DEF 1000), E2 destroys it and neither side takes
            // damage.
            Assert.Equal((8000, 8000, 1, 5), Fight(E2, B2));
            // 800 into DEF 1000: nothing is destroyed, and the attacking enemy takes the 200
            // difference.
            Assert.Equal((8000, 7800, 2, 5), Fight(weak, B2));
            Assert.Equal((5000, 8000, 2, 5), Fight(E1, null));
            // An attacker or defender the view does not hold fights no battle.
            Assert.Equal((8000, 8000, 2, 5), Fight(new ClientCard(90010018, CardLocation.MonsterZone, 0, 1) { Attack = 3000 }, null));
            Assert.Equal((8000, 8000, 2, 5), Fight(E1, new ClientCard(90010004, CardLocation.MonsterZone, 0, 1)));
        }

        [Fact]
        public void Apply_PaysSourceAndCostsAndKeepsTheRowsSane()
        {
            BoardView none = EffectSimulator.Apply(board.View(), null, board.Bot, board.Enemy, new EffectContext { Attacker = E1 });
            // With no model, the pending direct attack still resolves and the hand stays at 3.
            Assert.Equal((5000, 3), (none.BotLp, none.BotHand));
            // A null context is accepted, and draw with no count draws 1.
            Assert.Equal(4, EffectSimulator.Apply(board.View(), Model("{kind:'draw'}"), board.Bot, board.Enemy, (EffectContext)null).BotHand);
            BoardView paid = Do("{kind:'other', cost:{lp:1000, discard:5, tribute:1}}");
            // Discarding 5 empties a hand of 3. Tributing 1 takes the cheapest monster, B2, which
            // leaves B1.
            Assert.Equal((7000, 0, "2400"), (paid.BotLp, paid.BotHand, Atks(paid.Bot)));
            // A continuous spell from hand stays on the field; a used spell leaves it.
            BoardView kept = Do("{kind:'other'}", new EffectContext { Source = new ClientCard(90010030, CardLocation.Hand, 0) });
            Assert.Equal((2, 2), (kept.BotHand, kept.BotBackrow));
            BoardView spent = Do("{kind:'other'}", new EffectContext { Source = new ClientCard(90010031, CardLocation.Hand, 0) });
            Assert.Equal((2, 1), (spent.BotHand, spent.BotBackrow));
            BoardView locked = board.View();
            locked.BotFloodgateSpells = 1;
            BoardView fromZone = Do("{kind:'other'}", new EffectContext { Source = BotSet }, locked);
            // An activation from the zone leaves the hand alone and removes the card from the
            // backrow along with its floodgate count, 1 → 0.
            Assert.Equal((3, 0, 0), (fromZone.BotHand, fromZone.BotBackrow, fromZone.BotFloodgateSpells));
        }

        [Fact]
        public void TargetsAndPerCount_ListWhatTheEffectReachesAndCountThePileItNames()
        {
            EffectModel big = Model("{kind:'destroy', what:'any', filter:{levelMin:5}}");
            // Spells pass the level filter, so both backrow cards are listed. E2 (level 4) and the
            // unseen E3 are not.
            Assert.Equal(new[] { E1, EnemyLock, EnemySet }, EffectSimulator.EnemyTargets(big, board.Enemy));
            Assert.Empty(EffectSimulator.EnemyTargets(Model("{kind:'destroy', scope:'self'}"), board.Enemy));
            Assert.Empty(EffectSimulator.EnemyTargets(Model("{kind:'destroy', what:'hand'}"), board.Enemy));
            // BotSet is passed in and is not among the listed targets.
            Assert.Equal(new[] { B1, B2 }, EffectSimulator.OwnTargets(Model("{kind:'boost', scope:'self', what:'any'}"), board.Bot, BotSet));
            // An own-target list for an enemy-scoped model is empty.
            Assert.Empty(EffectSimulator.OwnTargets(Model("{kind:'boost'}"), board.Bot));
            board.Bot.Graveyard.Add(new ClientCard(90010012, CardLocation.Grave, 0) { Race = 0 });     // printed Insect
            board.Bot.Graveyard.Add(new ClientCard(90010001, CardLocation.Grave, 1) { Race = 0x800 }); // made an Insect
            board.Bot.Graveyard.Add(new ClientCard(0, CardLocation.Grave, 2) { Type = 1, Race = 0x800 });
            // This card is the spell counted by "owngravespells".
            board.Bot.Graveyard.Add(new ClientCard(90010028, CardLocation.Grave, 3));
            int Per(string key) => EffectSimulator.PerCount(key, board.Bot, board.Enemy);
            // Three graveyard cards are monsters, and the id-0 card counts as one by its Type but
            // not as an Insect. Keys are trimmed and read without case. An unknown key or a null
            // key gives 1.
            Assert.Equal((3, 2, 1, 4, 1, 1), (Per("ownGraveMonsters"), Per(" OwnGraveInsects "), Per("owngravespells"), Per("owngrave"), Per("bogus"), Per(null)));
        }
    }
}
