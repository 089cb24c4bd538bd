// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The base of the project's executors: default hook answers and one gate per staple
// card, each a short judgement of whether to use that card now.
using System.Linq;
using YGOSharp.OCGWrapper.Enums;

namespace WindBot.Game.AI
{
    public abstract class DefaultExecutor : Executor
    {
        private const int Dark = 0x20;

        protected DefaultExecutor(GameAI ai, Duel duel) : base(ai, duel) { }

        /// <summary>Vetoes attacks on a battle-proof monster it cannot overpower, and on one that
        /// punishes its attacker.</summary>
        public override bool OnPreBattleBetween(ClientCard attacker, ClientCard defender)
        {
            if (defender.IsMonsterDangerous()) return false;
            return !defender.IsMonsterInvincible() || attacker.RealPower > defender.RealPower;
        }

        protected bool DefaultCheckWhetherCardIsNegated(ClientCard card) => card.IsDisabled();

        /// <summary>Traps are set; spells are kept for their activation.</summary>
        protected bool DefaultSpellSet() => Card.IsTrap();

        // ---- the situation the gates read -------------------------------------------------------

        private ClientCard LastChainCard => Duel.CurrentChain.Count > 0 ? Duel.CurrentChain[Duel.CurrentChain.Count - 1] : null;

        /// <summary>The opponent's card is the last link of the open chain.</summary>
        private bool EnemyChaining => Duel.LastChainPlayer == 1 && LastChainCard != null;

        private bool EnemyChainingFrom(CardLocation location) => EnemyChaining && LastChainCard.Location == location;

        /// <summary>The opponent is summoning or activating on their own turn.</summary>
        private bool EnemyActing => EnemyChaining || (Duel.Player == 1 && Duel.LastSummonPlayer == 1);

        private bool EnemyMonsterThreat => Bot.UnderAttack
            ? Enemy.BattlingMonster != null
            : Util.GetProblematicEnemyCard()?.Location == CardLocation.MonsterZone;

        private static int BestPower(ClientField field)
            => field.GetMonsters().Where(m => m.IsFaceup()).Select(m => m.Attack).DefaultIfEmpty(0).Max();

        private static int FieldCount(ClientField field) => field.GetMonsterCount() + field.GetSpellCount();

        private static bool Says(ClientCard card, string words)
            => card?.Data?.Description?.IndexOf(words, System.StringComparison.OrdinalIgnoreCase) >= 0;

        // ---- staple gates -------------------------------------------------------------------------

        protected bool DefaultMysticalSpaceTyphoon()
            => CurrentTiming >= 0 ? EnemyChainingFrom(CardLocation.SpellZone) : Enemy.GetSpellCount() > 0;

        protected bool DefaultCosmicCyclone() => Bot.LifePoints > 1000 && DefaultMysticalSpaceTyphoon();

        /// <summary>From the hand it hits a set card; from the graveyard a face-up one.</summary>
        protected bool DefaultGalaxyCyclone()
            => Card.Location == CardLocation.Grave ? Enemy.GetSpells().Any(c => c.IsFaceup()) : Enemy.GetSpells().Any(c => c.IsFacedown());

        protected bool DefaultBookOfMoon() => EnemyMonsterThreat;

        protected bool DefaultCompulsoryEvacuationDevice() => EnemyMonsterThreat;

        /// <summary>Revives a monster stronger than any the bot has out.</summary>
        protected bool DefaultCallOfTheHaunted()
            => Bot.GetMonsterCount() < 5 && Bot.GetGraveyardMonsters().Any(m => m.Attack > BestPower(Bot));

        protected bool DefaultScapegoat()
            => Duel.Player == 1 && Bot.GetMonsterCount() <= 1 && (Bot.UnderAttack || Duel.Phase == DuelPhase.End);

        protected bool DefaultMaxxC() => Duel.Player == 1 && Duel.LastSummonPlayer == 1;

        /// <summary>Answers an effect that reaches into the deck.</summary>
        protected bool DefaultAshBlossomAndJoyousSpring() => EnemyChaining && Says(LastChainCard, "deck");

        protected bool DefaultGhostOgreAndSnowRabbit()
            => EnemyChainingFrom(CardLocation.MonsterZone) || EnemyChainingFrom(CardLocation.SpellZone);

        /// <summary>Answers an effect that works from a graveyard.</summary>
        protected bool DefaultGhostBelleAndHauntedMansion() => EnemyChaining && Says(LastChainCard, "graveyard");

        protected bool DefaultEffectVeiler() => EnemyChainingFrom(CardLocation.MonsterZone);

        protected bool DefaultCalledByTheGrave() => EnemyChainingFrom(CardLocation.Grave);

        protected bool DefaultInfiniteImpermanence()
            => CurrentTiming >= 0 ? EnemyChainingFrom(CardLocation.MonsterZone) : EnemyMonsterThreat;

        protected bool DefaultBreakthroughSkill()
            => DefaultEffectVeiler() || (Card.Location == CardLocation.Grave && Duel.Player == 0 && Enemy.GetMonsters().Any(m => m.IsFaceup()));

        protected bool DefaultSolemnJudgment() => Bot.LifePoints > 3000 && EnemyActing;

        protected bool DefaultSolemnWarning() => Bot.LifePoints > 2000 && EnemyActing;

        protected bool DefaultSolemnStrike() => Bot.LifePoints > 1500 && EnemyActing;

        protected bool DefaultTorrentialTribute() => Enemy.GetMonsterCount() > Bot.GetMonsterCount();

        protected bool DefaultHeavyStorm() => Enemy.GetSpellCount() > Bot.GetSpellCount();

        protected bool DefaultHarpiesFeatherDusterFirst() => Enemy.GetSpellCount() > 0;

        /// <summary>It destroys the strongest attack-position monster: worth it when that one is the enemy's.</summary>
        protected bool DefaultHammerShot()
            => Bot.GetMonsters().Concat(Enemy.GetMonsters()).Where(m => m.IsFaceup() && m.IsAttack())
                .OrderByDescending(m => m.Attack).FirstOrDefault()?.Controller == 1;

        protected bool DefaultDarkHole()
            => Enemy.GetMonsterCount() > 0 && (Enemy.GetMonsterCount() > Bot.GetMonsterCount() || BestPower(Enemy) > BestPower(Bot));

        protected bool DefaultRaigeki() => Enemy.GetMonsterCount() > 0;

        protected bool DefaultSmashingGround() => Enemy.GetMonsterCount() > 0;

        /// <summary>Its cost banishes ten cards from the deck.</summary>
        protected bool DefaultPotOfDesires() => Bot.Deck.Count > 15;

        /// <summary>Worth it with a DARK monster to banish afterwards.</summary>
        protected bool DefaultAllureofDarkness() => Bot.Hand.Any(c => c != Card && c.IsMonster() && (c.Attribute & Dark) != 0);

        protected bool DefaultDimensionalBarrier() => Duel.Player == 1;

        protected bool DefaultInterruptedKaijuSlumber() => Enemy.GetMonsterCount() > Bot.GetMonsterCount();

        /// <summary>Tributes away the enemy monster that is a problem.</summary>
        protected bool DefaultKaijuSpsummon() => Util.GetProblematicEnemyCard()?.Location == CardLocation.MonsterZone;

        protected bool DefaultEvilswarmExcitonKnightSummon() => FieldCount(Enemy) > FieldCount(Bot);

        /// <summary>The knight itself counts on the bot's side.</summary>
        protected bool DefaultEvilswarmExcitonKnightEffect() => FieldCount(Enemy) > FieldCount(Bot) + 1;

        /// <summary>Needs no tribute on an empty field.</summary>
        protected bool DefaultTimelordSummon() => Bot.GetMonsterCount() == 0;
    }
}
