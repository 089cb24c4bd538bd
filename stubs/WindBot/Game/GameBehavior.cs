// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. Reads the server's packets into the seat's Duel, from the seat's own point of view,
// answers the lobby, and hands each prompt to GameAI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WindBot.Game.AI;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bots;
using ZalriLin.Engine;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;
using ZalriLin.Protocol.Routing;

namespace WindBot.Game
{
    public class GameBehavior
    {
        /// <summary>A bot saw the duel end: (username, 0 win / 1 lose / 2 draw from its side, turn).</summary>
        public static event Action<string, int, int> YGOL_DuelResult;

        /// <summary>A bot received the duel's replay: (username, the replay bytes).</summary>
        public static event Action<string, byte[]> YGOL_Replay;

        /// <summary>The executor classes by their [Deck] name.</summary>
        private static readonly Lazy<Dictionary<string, Type>> executors = new Lazy<Dictionary<string, Type>>(FindExecutors);

        public GameClient Game { get; }
        public GameAI AI { get; }
        public Duel Duel { get; } = new Duel();

        /// <summary>The mirrored duel, for a behaviour built by YGOL_CreateMirror.</summary>
        public Duel YGOL_MirrorDuel => Duel;

        private readonly bool mirror;
        private readonly StocRouter router = new StocRouter();
        /// <summary>The engine player this seat is, from MSG_START.</summary>
        private int side;
        /// <summary>What the next selection is for (MSG_HINT type 3), or 0.</summary>
        private int selectHint;

        internal GameBehavior(GameClient game) : this(game, (ai, duel) => CreateExecutor(game.Info.Deck, ai, duel), false) { }

        private GameBehavior(GameClient game, Func<GameAI, Duel, Executor> factory, bool mirror)
        {
            Game = game;
            this.mirror = mirror;
            AI = new GameAI(game, Duel, SendResponse);
            AI.Executor = factory(AI, Duel);
            RegisterPackets();
        }

        /// <summary>A behaviour that only follows the packets of <paramref name="client"/>'s seat and never sends.</summary>
        public static GameBehavior YGOL_CreateMirror(GameClient client, Func<GameAI, Duel, Executor> executorFactory)
            => new GameBehavior(client, executorFactory, true);

        /// <summary>Applies one STOC packet, the reader at its id byte.</summary>
        public void YGOL_MirrorPacket(BinaryReader packet) => Dispatch(packet);

        internal void OnPacket(byte[] packet)
        {
            using (var reader = new BinaryReader(new MemoryStream(packet, false)))
                Dispatch(reader);
        }

        private void Dispatch(BinaryReader reader) => router.Dispatch(reader, out StocMessage _);

        // ---- executors by name ------------------------------------------------------------------

        private static Dictionary<string, Type> FindExecutors()
        {
            var found = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in typeof(Executor).Assembly.GetTypes())
            {
                var deck = type.GetCustomAttribute<DeckAttribute>();
                if (deck != null && typeof(Executor).IsAssignableFrom(type) && !type.IsAbstract) found[deck.Name] = type;
            }
            return found;
        }

        /// <summary>The executor registered under <paramref name="name"/>; Lucky when none is named.</summary>
        private static Executor CreateExecutor(string name, GameAI ai, Duel duel)
        {
            if (!executors.Value.TryGetValue(string.IsNullOrEmpty(name) ? "Lucky" : name, out Type type))
                throw new ArgumentException("no executor named '" + name + "'");
            try { return (Executor)Activator.CreateInstance(type, ai, duel); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        // ---- lobby ------------------------------------------------------------------------------

        /// <summary>Announces the seat and joins the room the info names.</summary>
        internal void Join()
        {
            Send(LobbyCodecs.PlayerInfo, new PlayerInfo(Game.Username));
            Send(LobbyCodecs.JoinGame, new JoinGame((ushort)Game.Info.Version, Game.Info.HostInfo));
        }

        private void RegisterPackets()
        {
            router.OnUnknown = (id, bytes) => BotHost.Log.Warning("[" + Game.Username + "] unknown STOC " + id + " (" + bytes + " bytes)");
            router.Register(StocMessage.JoinGame, r => StocCodecs.JoinGame.Read(r));
            router.Register(StocMessage.TypeChange, r =>
            {
                // A duelist seat sends its deck and says it is ready; an observer does neither.
                if (StocCodecs.TypeChange.Read(r).Position < 4) SendDeck();
            });
            router.Register(StocMessage.ChangeSide, r => SendDeck());
            router.Register(StocMessage.HsPlayerEnter, r => StocCodecs.HsPlayerEnter.Read(r));
            router.Register(StocMessage.HsPlayerChange, r => StocCodecs.HsPlayerChange.Read(r));
            router.Register(StocMessage.CoinToss, r => StocCodecs.CoinToss.Read(r));
            router.Register(StocMessage.SelectHand, r =>
                Send(DuelCodecs.HandResult, new HandResult((byte)(Game.Info.Hand > 0 ? Game.Info.Hand : (Program.Rand ?? new Random()).Next(1, 4)))));
            // The answer is always to go first. WindBot instead asks its AI whether to go first
            // and sends what the AI returns.
            router.Register(StocMessage.SelectTp, r => Send(DuelCodecs.TpResult, new TpResult(true)));
            router.Register(StocMessage.TimeLimit, r =>
            {
                if (StocCodecs.TimeLimit.Read(r).Player == 0) Send(DuelCodecs.TimeConfirm, default(NoPayload));
            });
            router.Register(StocMessage.ErrorMsg, r =>
            {
                ErrorMsg error = StocCodecs.ErrorMsg.Read(r);
                Logger.WriteErrorLine("[" + Game.Username + "] server error " + error.Msg + " (" + error.Code + ")");
            });
            router.Register(StocMessage.Replay, r =>
            {
                byte[] data = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
                if (!mirror) YGOL_Replay?.Invoke(Game.Username, data);
            });
            router.Register(StocMessage.GameMsg, OnGameMessage);
            foreach (StocMessage quiet in new[] { StocMessage.TpResult, StocMessage.DuelStart, StocMessage.DuelEnd, StocMessage.HandResult,
                StocMessage.WaitingSide, StocMessage.DeckCount, StocMessage.HsWatchChange, StocMessage.Chat })
                router.Ignore(quiet);
        }

        private void SendDeck()
        {
            if (mirror) return;
            Deck deck = Deck.Load(Game.DeckFile ?? Game.Info.Deck)
                ?? throw new InvalidOperationException("could not load deck '" + (Game.DeckFile ?? Game.Info.Deck) + "'");
            Send(LobbyCodecs.UpdateDeck, new UpdateDeck(deck.Cards.Select(c => c.Id).ToArray(),
                deck.ExtraCards.Select(c => c.Id).ToArray(), deck.SideCards.Select(c => c.Id).ToArray()));
            Send(LobbyCodecs.HsReady, default(NoPayload));
        }

        private void Send<T>(ICtosCodec<T> codec, T payload)
        {
            if (mirror) return;
            BinaryWriter w = CtosPacket.Begin(codec.Id);
            codec.Write(w, payload);
            Game.Connection.Send(((MemoryStream)w.BaseStream).ToArray());
        }

        private void SendResponse(byte[] answer) => Send(DuelCodecs.Response, new Response(answer));

        // ---- game messages ----------------------------------------------------------------------

        /// <summary>Engine player to this seat's side: 0 itself, 1 the opponent.</summary>
        private int Local(int player) => player == side ? 0 : 1;

        private void OnGameMessage(BinaryReader r)
        {
            var id = (GameMessage)r.ReadByte();
            switch (id)
            {
                case GameMessage.Retry:
                    // Here a refused answer is only logged, and the seat keeps reading packets.
                    // WindBot also tells its AI and closes the connection.
                    BotHost.Log.Warning("[" + Game.Username + "] the engine refused the last answer");
                    break;
                case GameMessage.Hint:
                    int type = r.ReadByte();
                    r.ReadByte();
                    int data = r.ReadInt32();
                    if (type == 3) selectHint = data;
                    break;
                case (GameMessage)4: // MSG_START, which the host itself sends
                    OnStart(r);
                    break;
                case GameMessage.Win:
                    int winner = r.ReadByte();
                    if (!mirror) YGOL_DuelResult?.Invoke(Game.Username, winner == 2 ? 2 : Local(winner), Duel.Turn);
                    break;
                case (GameMessage)6: // MSG_UPDATE_DATA, which the host itself sends
                    OnUpdateData(r);
                    break;
                case GameMessage.NewTurn:
                    Duel.Turn++;
                    Duel.Player = Local(r.ReadByte());
                    AI.Executor.OnNewTurn();
                    break;
                case GameMessage.NewPhase:
                    Duel.Phase = (DuelPhase)r.ReadUInt16();
                    EndBattle();
                    AI.Executor.OnNewPhase();
                    break;
                case GameMessage.Move:
                    OnMove(r);
                    break;
                case GameMessage.PosChange:
                {
                    int code = r.ReadInt32();
                    ClientCard card = CardAt(Local(r.ReadByte()), r.ReadByte(), r.ReadByte());
                    r.ReadByte();
                    if (card == null) break;
                    card.Position = r.ReadByte();
                    if (code != 0) card.SetId(code);
                    break;
                }
                case GameMessage.Summoning:
                case GameMessage.Spsummoning:
                case GameMessage.Flipsummoning:
                {
                    int code = r.ReadInt32();
                    int controller = Local(r.ReadByte());
                    CardAt(controller, r.ReadByte(), r.ReadByte())?.SetId(code);
                    Duel.LastSummonPlayer = controller;
                    break;
                }
                case GameMessage.Chaining:
                {
                    int code = r.ReadInt32();
                    int controller = Local(r.ReadByte());
                    ClientCard card = CardAt(controller, r.ReadByte(), r.ReadByte());
                    if (card == null) break;
                    if (code != 0) card.SetId(code);
                    Duel.CurrentChain.Add(card);
                    Duel.LastChainPlayer = controller;
                    AI.Executor.OnChaining(controller, card);
                    break;
                }
                case GameMessage.ChainSolving:
                    Duel.SolvingChainIndex = r.ReadByte();
                    break;
                case GameMessage.ChainSolved:
                    AI.Executor.OnChainSolved(r.ReadByte());
                    Duel.SolvingChainIndex = 0;
                    break;
                case GameMessage.ChainEnd:
                    Duel.CurrentChain.Clear();
                    Duel.LastChainTargets.Clear();
                    Duel.LastChainPlayer = -1;
                    Duel.SolvingChainIndex = 0;
                    AI.Executor.OnChainEnd();
                    break;
                case GameMessage.Draw:
                {
                    ClientField field = Duel.Fields[Local(r.ReadByte())];
                    int count = r.ReadByte();
                    for (int i = 0; i < count; i++)
                    {
                        // The owner's codes come with their top bit cleared; the other seat's are 0.
                        int code = r.ReadInt32() & 0x7FFFFFFF;
                        ClientCard card = field.Deck.Count > 0 ? field.Deck[field.Deck.Count - 1] : new ClientCard(0, CardLocation.Deck, 0);
                        if (field.Deck.Count > 0) field.Deck.RemoveAt(field.Deck.Count - 1);
                        card.SetId(code);
                        Place(field, card, CardLocation.Hand, field.Hand.Count);
                    }
                    break;
                }
                case GameMessage.Damage:
                case GameMessage.PayLpcost:
                {
                    ClientField field = Duel.Fields[Local(r.ReadByte())];
                    field.LifePoints = Math.Max(0, field.LifePoints - r.ReadInt32());
                    break;
                }
                case GameMessage.Recover:
                    Duel.Fields[Local(r.ReadByte())].LifePoints += r.ReadInt32();
                    break;
                case GameMessage.Lpupdate:
                    Duel.Fields[Local(r.ReadByte())].LifePoints = r.ReadInt32();
                    break;
                case GameMessage.Attack:
                    OnAttack(r);
                    break;
                case GameMessage.DamageStepEnd:
                    EndBattle();
                    break;
                default:
                    if (!mirror) OnPrompt(id, r);
                    break;
            }
        }

        /// <summary>MSG_START: this seat's side, then both life points and deck sizes.</summary>
        private void OnStart(BinaryReader r)
        {
            side = r.ReadByte() & 0xF;
            r.ReadByte();
            int[] lp = { r.ReadInt32(), r.ReadInt32() };
            int[] deck = new int[2], extra = new int[2];
            for (int p = 0; p < 2; p++)
            {
                deck[p] = r.ReadInt16();
                extra[p] = r.ReadInt16();
            }
            Duel.IsFirst = side == 0;
            Duel.Turn = 0;
            for (int p = 0; p < 2; p++)
            {
                ClientField field = Duel.Fields[Local(p)];
                field.Init(deck[p], extra[p]);
                field.LifePoints = lp[p];
            }
        }

        private void OnPrompt(GameMessage id, BinaryReader r)
        {
            // Only these six prompt kinds get an answer here. Any other prompt the engine sends,
            // such as choosing a zone, a sum or an announced card, is read past with no response,
            // so the engine keeps waiting. WindBot answers those prompts too.
            switch (id)
            {
                case GameMessage.SelectBattlecmd: AI.OnSelectBattleCmd(ReadBattleOffer(r)); break;
                case GameMessage.SelectIdlecmd: AI.OnSelectIdleCmd(ReadIdleOffer(r)); break;
                case GameMessage.SelectCard:
                case GameMessage.SelectTribute:
                {
                    int hint = selectHint;
                    selectHint = 0;
                    r.ReadByte();
                    bool cancelable = r.ReadByte() != 0;
                    int min = r.ReadByte(), max = r.ReadByte();
                    var cards = new List<ClientCard>();
                    int count = r.ReadByte();
                    for (int i = 0; i < count; i++)
                    {
                        cards.Add(ReadCard(r));
                        r.ReadByte();
                    }
                    if (hint == 0 && id == GameMessage.SelectTribute) hint = 500;
                    AI.OnSelectCard(cards, min, max, hint, cancelable, id == GameMessage.SelectTribute ? "tribute" : "card");
                    break;
                }
                case GameMessage.SelectChain:
                {
                    r.ReadByte();
                    int count = r.ReadByte();
                    r.ReadByte();
                    int timing = r.ReadInt32();
                    r.ReadInt32();
                    var cards = new List<ClientCard>();
                    var descs = new List<int>();
                    var forced = new List<bool>();
                    for (int i = 0; i < count; i++)
                    {
                        r.ReadByte();
                        forced.Add(r.ReadByte() != 0);
                        cards.Add(ReadCard(r));
                        r.ReadByte();
                        descs.Add(r.ReadInt32());
                    }
                    AI.OnSelectChain(cards, descs, forced, timing);
                    break;
                }
                case GameMessage.SelectYesno:
                    r.ReadByte();
                    AI.OnSelectYesNo(r.ReadInt32());
                    break;
                case GameMessage.SelectOption:
                {
                    r.ReadByte();
                    var options = new List<int>();
                    for (int i = r.ReadByte(); i > 0; i--) options.Add(r.ReadInt32());
                    AI.OnSelectOption(options);
                    break;
                }
                case GameMessage.SelectPosition:
                {
                    r.ReadByte();
                    int code = r.ReadInt32();
                    int mask = r.ReadByte();
                    AI.OnSelectPosition(code, new[] { CardPosition.FaceUpAttack, CardPosition.FaceDownAttack, CardPosition.FaceUpDefence, CardPosition.FaceDownDefence }
                        .Where(p => (mask & (int)p) != 0).ToList());
                    break;
                }
            }
        }

        private MainPhase ReadIdleOffer(BinaryReader r)
        {
            r.ReadByte();
            var main = new MainPhase();
            foreach (IList<ClientCard> list in new[] { main.SummonableCards, main.SpecialSummonableCards, main.ReposableCards,
                main.MonsterSetableCards, main.SpellSetableCards })
                for (int i = r.ReadByte(); i > 0; i--) list.Add(ReadCard(r));
            for (int i = r.ReadByte(); i > 0; i--)
            {
                main.ActivableCards.Add(ReadCard(r));
                main.ActivableDescs.Add(r.ReadInt32());
            }
            main.CanBattlePhase = r.ReadByte() != 0;
            main.CanEndPhase = r.ReadByte() != 0;
            return main;
        }

        private BattlePhase ReadBattleOffer(BinaryReader r)
        {
            r.ReadByte();
            var battle = new BattlePhase();
            for (int i = r.ReadByte(); i > 0; i--)
            {
                battle.ActivableCards.Add(ReadCard(r));
                battle.ActivableDescs.Add(r.ReadInt32());
            }
            for (int i = r.ReadByte(); i > 0; i--)
            {
                ClientCard card = ReadCard(r);
                card.CanDirectAttack = r.ReadByte() != 0;
                battle.AttackableCards.Add(card);
            }
            battle.CanMainPhaseTwo = r.ReadByte() != 0;
            battle.CanEndPhase = r.ReadByte() != 0;
            return battle;
        }

        /// <summary>An offered card, code(4) con(1) loc(1) seq(1): the field's own object where it has one.</summary>
        private ClientCard ReadCard(BinaryReader r)
        {
            int code = r.ReadInt32();
            int controller = Local(r.ReadByte());
            int location = r.ReadByte(), sequence = r.ReadByte();
            ClientCard card = CardAt(controller, location, sequence)
                ?? new ClientCard(0, (CardLocation)location, sequence) { Controller = controller };
            if (code != 0) card.SetId(code);
            return card;
        }

        // ---- moving cards -----------------------------------------------------------------------

        private ClientCard CardAt(int controller, int location, int sequence)
        {
            ClientField field = Duel.Fields[controller];
            ClientCard[] slots = field.Slots((CardLocation)location);
            if (slots != null) return sequence < slots.Length ? slots[sequence] : null;
            IList<ClientCard> pile = field.Pile((CardLocation)location);
            return pile != null && sequence < pile.Count ? pile[sequence] : null;
        }

        /// <summary>MSG_MOVE: code(4), from and to as con loc seq pos, reason(4).</summary>
        private void OnMove(BinaryReader r)
        {
            int code = r.ReadInt32();
            int fromController = Local(r.ReadByte()), fromLocation = r.ReadByte(), fromSequence = r.ReadByte();
            r.ReadByte();
            int toController = Local(r.ReadByte()), toLocation = r.ReadByte(), toSequence = r.ReadByte(), toPosition = r.ReadByte();

            ClientCard card = Take(Duel.Fields[fromController], (CardLocation)fromLocation, fromSequence)
                ?? new ClientCard(0, (CardLocation)fromLocation, fromSequence);
            card.SetId(code);
            card.Position = toPosition;
            card.EquipTarget = null;
            Place(Duel.Fields[toController], card, (CardLocation)toLocation, toSequence);
            card.Controller = toController;
            AI.Executor.OnMove(card, fromController, fromLocation, toController, toLocation);
        }

        private static ClientCard Take(ClientField field, CardLocation location, int sequence)
        {
            ClientCard[] slots = field.Slots(location);
            if (slots != null)
            {
                if (sequence >= slots.Length) return null;
                ClientCard card = slots[sequence];
                slots[sequence] = null;
                return card;
            }
            IList<ClientCard> pile = field.Pile(location);
            if (pile == null || pile.Count == 0) return null;
            // The deck's sequence counts from its bottom; anything out of range is its top.
            int at = sequence < pile.Count ? sequence : pile.Count - 1;
            ClientCard taken = pile[at];
            pile.RemoveAt(at);
            return taken;
        }

        private static void Place(ClientField field, ClientCard card, CardLocation location, int sequence)
        {
            card.Location = location;
            card.Sequence = sequence;
            ClientCard[] slots = field.Slots(location);
            if (slots != null)
            {
                if (sequence < slots.Length) slots[sequence] = card;
                return;
            }
            IList<ClientCard> pile = field.Pile(location);
            if (pile == null) return;
            if (sequence < pile.Count) pile.Insert(sequence, card);
            else pile.Add(card);
        }

        // ---- battle -----------------------------------------------------------------------------

        /// <summary>MSG_ATTACK: attacker con loc seq pos, then the target's (zeros for a direct attack).</summary>
        private void OnAttack(BinaryReader r)
        {
            int attackerSide = Local(r.ReadByte());
            ClientCard attacker = CardAt(attackerSide, r.ReadByte(), r.ReadByte());
            r.ReadByte();
            int targetSide = Local(r.ReadByte());
            int location = r.ReadByte(), sequence = r.ReadByte();
            ClientCard target = location == 0 ? null : CardAt(targetSide, location, sequence);
            Duel.Fields[attackerSide].BattlingMonster = attacker;
            Duel.Fields[1 - attackerSide].BattlingMonster = target;
            Duel.Fields[1 - attackerSide].UnderAttack = true;
        }

        private void EndBattle()
        {
            foreach (ClientField field in Duel.Fields)
            {
                field.BattlingMonster = null;
                field.UnderAttack = false;
            }
        }

        // ---- field refresh ----------------------------------------------------------------------

        /// <summary>MSG_UPDATE_DATA: player, location, then one query record per slot (zones) or per card (piles).</summary>
        private void OnUpdateData(BinaryReader r)
        {
            ClientField field = Duel.Fields[Local(r.ReadByte())];
            var location = (CardLocation)r.ReadByte();
            if (field.Hand == null) return;
            ClientCard[] slots = field.Slots(location);
            IList<ClientCard> pile = field.Pile(location);
            int index = 0;
            while (r.BaseStream.Position + 4 <= r.BaseStream.Length)
            {
                int length = r.ReadInt32();
                byte[] record = r.ReadBytes(Math.Max(0, length - 4));
                if (slots != null)
                {
                    if (index < slots.Length) slots[index] = ApplyRecord(slots[index], record, location, index, field);
                }
                else if (pile != null)
                {
                    if (index >= pile.Count) pile.Add(new ClientCard(0, location, index));
                    ApplyRecord(pile[index], record, location, index, field);
                }
                index++;
            }
            // A pile's records are all its cards.
            while (pile != null && pile.Count > index) pile.RemoveAt(pile.Count - 1);
        }

        /// <summary>Applies one record's fields (flags, then one field per flag bit, ascending) to the card.</summary>
        private ClientCard ApplyRecord(ClientCard card, byte[] record, CardLocation location, int sequence, ClientField field)
        {
            // A bare length is an empty slot.
            if (record.Length < 4) return null;
            card = card ?? new ClientCard(0, location, sequence,
                location == CardLocation.MonsterZone ? (int)CardPosition.FaceDownDefence : (int)CardPosition.FaceDownAttack);
            card.Controller = Array.IndexOf(Duel.Fields, field);
            card.Location = location;
            card.Sequence = sequence;
            using (var q = new BinaryReader(new MemoryStream(record)))
            {
                int flags = q.ReadInt32();
                for (int bit = 1; bit != 0 && bit <= 0x800000 && q.BaseStream.Position + 4 <= record.Length; bit <<= 1)
                {
                    if ((flags & bit) == 0) continue;
                    int value = q.ReadInt32();
                    switch (bit)
                    {
                        case 0x1: card.SetId(value); break;
                        case 0x2: card.Position = (value >> 24) & 0xFF; break;
                        case 0x4: card.Alias = value; break;
                        case 0x8: card.Type = value; break;
                        case 0x10: card.Level = value; break;
                        case 0x20: card.Rank = value; break;
                        case 0x40: card.Attribute = value; break;
                        case 0x80: card.Race = value; break;
                        case 0x100: card.Attack = value; break;
                        case 0x200: card.Defense = value; break;
                        case 0x400: card.BaseAttack = value; break;
                        case 0x800: card.BaseDefense = value; break;
                        case 0x4000: Equip(card, value); break;
                        case 0x8000:
                            for (int i = 0; i < value; i++) q.ReadInt32();
                            break;
                        case 0x10000:
                        case 0x20000:
                            for (int i = 0; i < value; i++) q.ReadInt32();
                            break;
                        case 0x80000: card.Status = value; break;
                        case 0x800000:
                            card.LinkCount = value;
                            q.ReadInt32();
                            break;
                    }
                }
            }
            return card;
        }

        /// <summary>Equip card field: the equipped card's location, con | loc &lt;&lt; 8 | seq &lt;&lt; 16.</summary>
        private void Equip(ClientCard card, int location)
        {
            ClientCard target = location == 0 ? null : CardAt(Local(location & 0xFF), (location >> 8) & 0xFF, (location >> 16) & 0xFF);
            if (card.EquipTarget == target) return;
            card.EquipTarget?.EquipCards.Remove(card);
            card.EquipTarget = target;
            target?.EquipCards.Add(card);
        }
    }
}
