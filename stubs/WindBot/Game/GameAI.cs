// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. Turns each prompt into an answer: the seat's decision maker first, when it names
// one, else the executor's gates and hooks, else a plain default; then the engine's answer format.
using System;
using System.Collections.Generic;
using System.Linq;
using WindBot.Game.AI;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;
using ZalriLin.Bots.Decisions;

namespace WindBot.Game
{
    /// <summary>
    /// Answers each engine prompt for one seat, first by asking the seat's decision maker through a
    /// request that carries the numbered options and a snapshot of both fields, and uses its choice
    /// only when every index is in range, none repeats, and the count fits the prompt's bounds.
    /// Otherwise the executor's gates are tried in registration order, each asked about one offered
    /// card at a time after SetCard and skipped for cards of another code, then the executor's
    /// hooks, then a fixed default such as ending the phase or picking cards by a simple value
    /// score. Answers go back through the respond callback, either as a four-byte integer or, for
    /// card selections, as a count byte followed by one byte per chosen index; a battle attack by
    /// the third attacker, for example, is sent as (2 &lt;&lt; 16) + 1 = 131073. The target picked
    /// for an attack is kept until the next card selection, which may answer with it, and is
    /// cleared there and at each new battle prompt.
    /// </summary>
    public class GameAI
    {
        private const int HintRelease = 500, HintDiscard = 501, HintAttackTarget = 549;

        public GameClient Game { get; }
        public Duel Duel { get; }
        internal Executor Executor { get; set; }

        private readonly Action<byte[]> respond;
        private readonly IDecisionMaker maker;
        /// <summary>The attack target chosen with the last attack, for the selection that follows it.</summary>
        private ClientCard selectedTarget;

        internal GameAI(GameClient game, Duel duel, Action<byte[]> respond)
        {
            Game = game;
            Duel = duel;
            this.respond = respond;
            WindBotInfo info = game.Info;
            maker = DecisionMakers.For(new DecisionSeat
            {
                name = game.Username, executor = info.Deck, deck = game.DeckFile, character = info.Character, decisions = info.Decisions,
            });
        }

        // ---- battle answers, for the executors --------------------------------------------------

        /// <summary>Attack <paramref name="defender"/> with <paramref name="attacker"/>; a null defender attacks directly.</summary>
        public BattlePhaseAction Attack(ClientCard attacker, ClientCard defender)
            => new BattlePhaseAction(BattlePhaseAction.BattleAction.Attack, Duel.BattlePhase?.AttackableCards.IndexOf(attacker) ?? -1, defender);

        public BattlePhaseAction ToMainPhase2() => new BattlePhaseAction(BattlePhaseAction.BattleAction.ToMainPhaseTwo);

        public BattlePhaseAction ToEndPhase() => new BattlePhaseAction(BattlePhaseAction.BattleAction.ToEndPhase);

        /// <summary>An attack target is waiting for the next selection.</summary>
        public bool HaveSelectedCards() => selectedTarget != null;

        // ---- idle -------------------------------------------------------------------------------

        internal void OnSelectIdleCmd(MainPhase main)
        {
            Duel.MainPhase = main;
            var options = new List<(string action, ClientCard card, int value)>();
            void Offer(string action, IList<ClientCard> cards, MainPhaseAction.MainAction kind)
            {
                for (int i = 0; i < cards.Count; i++) options.Add((action, cards[i], new MainPhaseAction(kind, i).ToValue()));
            }
            Offer("summon", main.SummonableCards, MainPhaseAction.MainAction.Summon);
            Offer("spsummon", main.SpecialSummonableCards, MainPhaseAction.MainAction.SpSummon);
            Offer("repos", main.ReposableCards, MainPhaseAction.MainAction.Repos);
            Offer("mset", main.MonsterSetableCards, MainPhaseAction.MainAction.SetMonster);
            Offer("sset", main.SpellSetableCards, MainPhaseAction.MainAction.SetSpell);
            Offer("activate", main.ActivableCards, MainPhaseAction.MainAction.Activate);
            if (main.CanBattlePhase) options.Add(("battle", null, (int)MainPhaseAction.MainAction.ToBattlePhase));
            if (main.CanEndPhase) options.Add(("end", null, (int)MainPhaseAction.MainAction.ToEndPhase));
            int? decided = Decide("idle", options, 1, 1, false, o => o.value);
            if (decided != null) { Respond(decided.Value); return; }

            if (Executor is IIdlePlanner planner && planner.YGOL_WantsPlan())
            {
                int? planned = planner.YGOL_PlanIdle(main, filter => Walk(main, filter));
                if (planned != null) { Respond(planned.Value); return; }
            }
            MainPhaseAction action = Walk(main, a => true);
            Respond(action?.ToValue() ?? (int)(main.CanBattlePhase ? MainPhaseAction.MainAction.ToBattlePhase : MainPhaseAction.MainAction.ToEndPhase));
        }

        /// <summary>The first action the gates take, in registration order, that <paramref name="filter"/> accepts.</summary>
        private MainPhaseAction Walk(MainPhase main, Func<MainPhaseAction, bool> filter)
        {
            foreach (CardExecutor gate in Executor.Executors.ToList())
            {
                if (gate.Type == ExecutorType.SummonOrSet)
                {
                    foreach (ClientCard card in main.SummonableCards.Concat(main.MonsterSetableCards).Distinct().ToList())
                    {
                        if (!Asks(gate, card, -1, -1)) continue;
                        int set = main.MonsterSetableCards.IndexOf(card), summon = main.SummonableCards.IndexOf(card);
                        MainPhaseAction action = (Executor.OnSelectMonsterSummonOrSet(card) && set >= 0) || summon < 0
                            ? new MainPhaseAction(MainPhaseAction.MainAction.SetMonster, set)
                            : new MainPhaseAction(MainPhaseAction.MainAction.Summon, summon);
                        if (filter(action)) return action;
                    }
                    continue;
                }
                IList<ClientCard> cards = OfferFor(main, gate.Type, out MainPhaseAction.MainAction kind);
                for (int i = 0; i < cards.Count; i++)
                {
                    int desc = gate.Type == ExecutorType.Activate ? main.ActivableDescs[i] : -1;
                    if (!Asks(gate, cards[i], desc, -1)) continue;
                    var action = new MainPhaseAction(kind, i);
                    if (filter(action)) return action;
                }
            }
            return null;
        }

        private static IList<ClientCard> OfferFor(MainPhase main, ExecutorType type, out MainPhaseAction.MainAction kind)
        {
            switch (type)
            {
                case ExecutorType.Summon: kind = MainPhaseAction.MainAction.Summon; return main.SummonableCards;
                case ExecutorType.SpSummon: kind = MainPhaseAction.MainAction.SpSummon; return main.SpecialSummonableCards;
                case ExecutorType.Repos: kind = MainPhaseAction.MainAction.Repos; return main.ReposableCards;
                case ExecutorType.MonsterSet: kind = MainPhaseAction.MainAction.SetMonster; return main.MonsterSetableCards;
                case ExecutorType.SpellSet: kind = MainPhaseAction.MainAction.SetSpell; return main.SpellSetableCards;
                default: kind = MainPhaseAction.MainAction.Activate; return main.ActivableCards;
            }
        }

        /// <summary>Asks one gate about one card; a gate for another card is not asked.</summary>
        private bool Asks(CardExecutor gate, ClientCard card, int desc, int timing)
        {
            if (gate.CardId > 0 && !card.IsCode(gate.CardId)) return false;
            Executor.SetCard(card, desc, timing);
            return gate.Func();
        }

        // ---- battle -----------------------------------------------------------------------------

        internal void OnSelectBattleCmd(BattlePhase battle)
        {
            Duel.BattlePhase = battle;
            selectedTarget = null;
            IList<ClientCard> attackers = battle.AttackableCards;
            var options = new List<(string action, ClientCard card, int value)>();
            for (int i = 0; i < battle.ActivableCards.Count; i++) options.Add(("activate", battle.ActivableCards[i], i << 16));
            for (int i = 0; i < attackers.Count; i++) options.Add(("attack", attackers[i], (i << 16) + 1));
            if (battle.CanMainPhaseTwo) options.Add(("main2", null, 2));
            if (battle.CanEndPhase) options.Add(("end", null, 3));
            int? decided = Decide("battle", options, 1, 1, false, o => o.value);
            if (decided != null) { Respond(decided.Value); return; }

            foreach (CardExecutor gate in Executor.Executors.Where(g => g.Type == ExecutorType.Activate).ToList())
                for (int i = 0; i < battle.ActivableCards.Count; i++)
                    if (Asks(gate, battle.ActivableCards[i], battle.ActivableDescs[i], -1)) { Respond(i << 16); return; }

            List<ClientCard> defenders = Duel.Fields[1].GetMonsters();
            BattlePhaseAction action = Executor.OnBattle(attackers, defenders);
            if (action == null)
            {
                ClientCard attacker = Executor.OnSelectAttacker(attackers, defenders);
                action = attacker != null
                    ? Executor.OnSelectAttackTarget(attacker, defenders) ?? DefaultAttack(attacker, defenders)
                    : attackers.OrderByDescending(a => a.Attack).Select(a => DefaultAttack(a, defenders)).FirstOrDefault(a => a != null);
            }
            if (action == null || action.Index < 0) action = battle.CanMainPhaseTwo ? ToMainPhase2() : ToEndPhase();
            selectedTarget = action.Action == BattlePhaseAction.BattleAction.Attack ? action.Target : null;
            Respond(action.ToValue());
        }

        /// <summary>A direct attack when there is no defender, else the strongest defender the attacker beats.</summary>
        private BattlePhaseAction DefaultAttack(ClientCard attacker, IList<ClientCard> defenders)
        {
            if (defenders.Count == 0) return attacker.CanDirectAttack ? Attack(attacker, null) : null;
            ClientCard best = null;
            foreach (ClientCard defender in defenders)
            {
                attacker.RealPower = attacker.Attack;
                defender.RealPower = defender.GetDefensePower();
                if (!Executor.OnPreBattleBetween(attacker, defender) || attacker.RealPower <= defender.RealPower) continue;
                if (best == null || defender.RealPower > best.RealPower) best = defender;
            }
            return best != null ? Attack(attacker, best) : null;
        }

        // ---- selections -------------------------------------------------------------------------

        internal void OnSelectCard(IList<ClientCard> cards, int min, int max, int hint, bool cancelable, string kind)
        {
            var options = cards.Select(c => (kind, c, 0)).ToList();
            List<int> decided = DecideMany(kind, options, min, max, cancelable, hint);
            if (decided == null)
            {
                IList<ClientCard> chosen = Executor.OnSelectCard(cards, min, max, hint, cancelable);
                if (chosen == null && selectedTarget != null && cards.Contains(selectedTarget)) chosen = new[] { selectedTarget };
                decided = chosen?.Select(c => cards.IndexOf(c)).Where(i => i >= 0).Distinct().Take(max).ToList();
                if (decided == null || (decided.Count < min && !(decided.Count == 0 && cancelable)))
                    decided = DefaultSelection(cards, min, max, hint);
            }
            selectedTarget = null;
            if (decided.Count == 0 && cancelable) { Respond(-1); return; }
            var answer = new byte[decided.Count + 1];
            answer[0] = (byte)decided.Count;
            for (int i = 0; i < decided.Count; i++) answer[i + 1] = (byte)decided[i];
            respond(answer);
        }

        /// <summary>Own costs and attack targets take the least valuable cards; other picks among the enemy's
        /// take the most valuable.</summary>
        private static List<int> DefaultSelection(IList<ClientCard> cards, int min, int max, int hint)
        {
            int n = Math.Min(Math.Max(min, 1), Math.Min(max, cards.Count));
            IEnumerable<int> order = Enumerable.Range(0, cards.Count);
            if (hint == HintRelease || hint == HintDiscard || hint == HintAttackTarget) order = order.OrderBy(i => Value(cards[i]));
            else if (cards.All(c => c.Controller == 1)) order = order.OrderByDescending(i => Value(cards[i]));
            return order.Take(n).ToList();
        }

        private static int Value(ClientCard card) => card.IsMonster() ? Math.Max(card.Attack, card.Defense) + card.Level * 100 : 1000;

        internal void OnSelectChain(IList<ClientCard> cards, IList<int> descs, IList<bool> forced, int timing)
        {
            if (cards.Count == 0) { Respond(-1); return; }
            bool mustChain = forced.Contains(true);
            List<int> decided = DecideMany("chain", cards.Select(c => ("chain", c, 0)).ToList(), 1, 1, !mustChain, 0, forced);
            if (decided != null) { Respond(decided.Count > 0 ? decided[0] : -1); return; }

            Executor.OnSelectChain(cards);
            foreach (CardExecutor gate in Executor.Executors.Where(g => g.Type == ExecutorType.Activate).ToList())
                for (int i = 0; i < cards.Count; i++)
                    if (Asks(gate, cards[i], descs[i], Math.Max(0, timing))) { Respond(i); return; }
            Respond(mustChain ? forced.IndexOf(true) : -1);
        }

        internal void OnSelectYesNo(int desc)
        {
            var options = new List<(string, ClientCard, int)> { ("yes", null, 1), ("no", null, 0) };
            Respond(Decide("yesno", options, 1, 1, false, o => o.Item3, desc) ?? (Executor.OnSelectYesNo(desc) ? 1 : 0));
        }

        internal void OnSelectOption(IList<int> values)
        {
            var options = values.Select((v, i) => ("option", (ClientCard)null, i)).ToList();
            int chosen = Decide("option", options, 1, 1, false, o => o.Item3) ?? Executor.OnSelectOption(values);
            Respond(Math.Max(0, chosen));
        }

        internal void OnSelectPosition(int code, IList<CardPosition> positions)
        {
            var options = positions.Select(p => ("position", (ClientCard)null, (int)p)).ToList();
            Respond(Decide("position", options, 1, 1, false, o => o.Item3, code) ?? (int)Executor.OnSelectPosition(code, positions));
        }

        private void Respond(int value) => respond(BitConverter.GetBytes(value));

        // ---- the decision maker -----------------------------------------------------------------

        /// <summary>The maker's single choice turned into its answer value; null leaves the prompt to the executor.</summary>
        private int? Decide(string kind, List<(string action, ClientCard card, int value)> options, int min, int max, bool cancelable,
            Func<(string action, ClientCard card, int value), int> value, long description = 0)
        {
            List<int> chosen = DecideMany(kind, options, min, max, cancelable, 0, null, description);
            return chosen != null && chosen.Count == 1 ? value(options[chosen[0]]) : (int?)null;
        }

        /// <summary>The maker's chosen option indices, checked against the bounds; null when there is no
        /// maker, it declines, or its answer does not fit the prompt.</summary>
        private List<int> DecideMany(string kind, List<(string action, ClientCard card, int value)> options, int min, int max,
            bool cancelable, int hint, IList<bool> forced = null, long description = 0)
        {
            if (maker == null) return null;
            var request = new DecisionRequest
            {
                kind = kind, seat = Game.Username, cancelable = cancelable, hint = hint, description = description,
                min = min, max = max, duel = View(),
            };
            for (int i = 0; i < options.Count; i++)
                request.options.Add(new DecisionOption
                {
                    index = i, action = options[i].action, card = options[i].card == null ? null : View(options[i].card),
                    value = options[i].value, player = options[i].card?.Controller ?? 0, forced = forced != null && forced[i],
                    direct = options[i].card?.CanDirectAttack ?? false,
                });
            Decision decision = maker.Decide(request);
            List<int> chosen = decision?.choose;
            if (chosen == null || chosen.Any(i => i < 0 || i >= options.Count) || chosen.Distinct().Count() != chosen.Count) return null;
            if (chosen.Count == 0 ? !cancelable : chosen.Count < min || chosen.Count > max) return null;
            return chosen;
        }

        private DuelView View() => new DuelView
        {
            turn = Duel.Turn,
            phase = Duel.Phase.ToString(),
            myTurn = Duel.Player == 0,
            me = View(Duel.Fields[0]),
            opponent = View(Duel.Fields[1]),
            chain = Duel.CurrentChain.Select(View).ToList(),
        };

        private static PlayerView View(ClientField field) => new PlayerView
        {
            lp = field.LifePoints,
            deckCount = field.Deck?.Count ?? 0,
            extraCount = field.ExtraDeck?.Count ?? 0,
            hand = (field.Hand ?? new List<ClientCard>()).Select(View).ToList(),
            monsters = field.GetMonsters().Select(View).ToList(),
            spells = field.GetSpells().Select(View).ToList(),
            graveyard = (field.Graveyard ?? new List<ClientCard>()).Select(View).ToList(),
            banished = (field.Banished ?? new List<ClientCard>()).Select(View).ToList(),
            extra = (field.ExtraDeck ?? new List<ClientCard>()).Select(View).ToList(),
        };

        private static CardView View(ClientCard card) => new CardView
        {
            code = card.Id, name = card.Name, controller = card.Controller, location = card.Location.ToString(),
            sequence = card.Sequence, position = ((CardPosition)card.Position).ToString(), type = card.Type,
            attribute = card.Attribute, race = card.Race, level = card.Level, rank = card.Rank, link = card.LinkCount,
            attack = card.Attack, defense = card.Defense, disabled = card.IsDisabled(),
        };
    }
}
