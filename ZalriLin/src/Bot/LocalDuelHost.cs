using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ZalriLin.Engine;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Bot
{
    /// <summary>
    /// Runs one full duel in this process between two in-memory seats, with no sockets. It owns the
    /// engine duel and speaks the STOC protocol to each seat through
    /// ZalriLin.Protocol codecs: GameClient never learns it is not on a socket.
    ///
    /// Every message is routed to the seats that may see it, blanked per seat, and a refresh re-reads
    /// each zone per viewer so a face-down card's code never travels to the seat that cannot see it —
    /// a per-player field snapshot, just held in Buffer.BlockCopy arrays instead of written to sockets.
    /// </summary>
    public sealed class LocalDuelHost
    {
        // The reader can fire from the core's thread. It never reads this instance's state: the lookups
        // are captured once at install and consulted only when the engine asks for a card.
        private static CardReader cardReaderFn;
        private static ScriptReader scriptReaderFn;
        private static Func<int, LocalCardData?> cardLookup;
        private static Func<string, byte[]> scriptLookup;
        /// <summary>
        /// Unmanaged memory that OnScriptReader hands to the engine. Every script read overwrites
        /// it, so its contents belong to the most recent script only.
        /// </summary>
        private static IntPtr scriptBuffer;
        private static int scriptBufferSize;

        private const byte STOC_GAME_MSG = 1;
        private const byte STOC_SELECT_TP = 4;
        private const byte STOC_TP_RESULT = 6;
        private const byte STOC_JOIN_GAME = 18;
        private const byte STOC_TYPE_CHANGE = 19;
        private const byte STOC_DUEL_START = 21;
        private const byte STOC_HS_PLAYER_ENTER = 32;
        private const byte STOC_HS_PLAYER_CHANGE = 33;
        private const byte STOC_COIN_TOSS = 91;

        private const byte COIN_TOSS_VERSION = 1;
        private const byte COIN_FACE_HEADS = 0;
        private const byte COIN_FACE_TAILS = 1;
        private const byte COIN_CHOOSE_SECONDS = 10;

        private const byte CTOS_RESPONSE = 1;
        private const byte CTOS_UPDATE_DECK = 2;
        private const byte CTOS_HAND_RESULT = 3;
        private const byte CTOS_TP_RESULT = 4;
        private const byte CTOS_JOIN_GAME = 18;
        private const byte CTOS_SURRENDER = 20;

        private const int LOCATION_DECK = 1;
        private const int LOCATION_HAND = 2;
        private const int LOCATION_MZONE = 4;
        private const int LOCATION_SZONE = 8;
        private const int LOCATION_GRAVE = 16;
        private const int LOCATION_REMOVED = 32;
        private const int LOCATION_EXTRA = 64;

        private const int POS_FACEDOWN = 10;
        private const int POS_FACEDOWN_DEFENCE = 8;

        private const int QUERY_MZONE = 0x91FFF;
        private const int QUERY_SZONE = 0x681FFF;
        private const int QUERY_HAND = 0x181FFF;
        private const int QUERY_PILE = 0x81FFF;

        /// <summary>
        /// Installs the engine's card and script readers once per process. Later calls only replace the
        /// lookups; the delegates capture no instance, so every later host simply re-reads them.
        /// </summary>
        public static unsafe void InstallReaders(Func<int, LocalCardData?> cards, Func<string, byte[]> scripts)
        {
            cardLookup = cards ?? throw new ArgumentNullException(nameof(cards));
            scriptLookup = scripts ?? throw new ArgumentNullException(nameof(scripts));
            // The readers are hooked up only on the first call. Static fields keep the delegates
            // reachable for the life of the process.
            if (cardReaderFn != null) return;
            cardReaderFn = OnCardReader;
            scriptReaderFn = OnScriptReader;
            // Starts at 1 MiB, and OnScriptReader grows it when a script does not fit.
            GrowScriptBuffer(1 << 20);
            EngineApi.set_card_reader(cardReaderFn);
            EngineApi.set_script_reader(scriptReaderFn);
        }

        /// <summary>
        /// The buffer survives for the process and is reused for every script. It only grows.
        /// </summary>
        private static void GrowScriptBuffer(int size)
        {
            // A block that is already large enough is kept as it is.
            if (scriptBuffer != IntPtr.Zero && scriptBufferSize >= size) return;
            // The old contents are dropped, not carried over, because callers copy their data in
            // after growing.
            if (scriptBuffer != IntPtr.Zero) Marshal.FreeHGlobal(scriptBuffer);
            scriptBufferSize = size;
            scriptBuffer = Marshal.AllocHGlobal(size);
        }

        private static unsafe uint OnCardReader(uint code, IntPtr pData)
        {
            LocalCardData card;
            // A null result and a throwing lookup both hand the engine a default record.
            try { card = cardLookup((int)code) ?? default; }
            catch (Exception) { card = default; } // an unknown code is an empty record, not a crash
            *(LocalCardData*)pData = card;
            // The requested code is returned even when the record written is empty.
            return code;
        }

        private static unsafe IntPtr OnScriptReader(string scriptName, int* len)
        {
            *len = 0;
            // A missing, empty or throwing lookup leaves *len at 0 and returns a null pointer.
            byte[] script = null;
            try { script = scriptLookup(scriptName); }
            catch (Exception) { }
            if (script == null || script.Length == 0) return IntPtr.Zero;
            // The buffer needs the script plus 16 bytes. Math.Max never asks for less than the
            // current size, so a small script causes no reallocation. A 2,097,152-byte script
            // against the 1 MiB buffer grows it to 2,097,168.
            GrowScriptBuffer(Math.Max(script.Length + 16, scriptBufferSize));
            Marshal.Copy(script, 0, scriptBuffer, script.Length);
            *len = script.Length;
            return scriptBuffer;
        }

        /// <summary>
        /// The duel options every duel runs with unless told otherwise. The bits above the low 16 are
        /// the byte the seats receive when they join and when the duel starts.
        /// </summary>
        public const uint DefaultDuelOptions = 5u << 16;

        private enum Verdict { Continue, Prompt, Finished }

        private enum PileHiding { None, NonPublic, All, FaceDown }

        public sealed class Options
        {
            public ILoopbackSeat SeatA;
            public ILoopbackSeat SeatB;

            public int StartLp = 8000;
            public int StartHand = 5;
            public int DrawCount = 1;
            public uint DuelOptions = DefaultDuelOptions;

            /// <summary>
            /// MainA and MainB must not be null, because StartDuel copies them into a List. A null
            /// extra deck means no extra deck.
            /// </summary>
            public IList<int> MainA, MainB, ExtraA, ExtraB;

            /// <summary>
            /// Zero gives an unseeded Random. Any other value repeats the coin toss, the shuffle
            /// and the core's duel seed.
            /// </summary>
            public int Seed;

            /// <summary>
            /// A hard stop on game turns, so a loop the rules themselves never end only costs this
            /// duel rather than its caller.
            /// </summary>
            public int TurnLimit = 200;

            /// <summary>A stop on transport messages, for the failure where the core keeps producing forever.</summary>
            public int MessageLimit = 500_000;

            /// <summary>Which seat goes first, 0 or 1; -1 lets the coin toss decide.</summary>
            public int ForcedFirstSeat = -1;

            public Action<string> Log;

            /// <summary>
            /// When true the chosen answer of every prompt is kept, in order, on the outcome.
            /// </summary>
            public bool RecordResponses;

            /// <summary>
            /// When set, prompts are answered by this recorded sequence rather than the seats, in
            /// order. Used to re-run a duel against its log.
            /// </summary>
            public IList<byte[]> ScriptedResponses;

            /// <summary>
            /// When non-zero, the duel ends without a winner the moment more than this many game turns
            /// have begun — the first of them is turn 1. Ordinary duels leave it zero and run to their
            /// own end.
            /// </summary>
            public int StopAfterTurn;
        }

        private readonly Options opt;
        /// <summary>
        /// Indexed by table seat: SeatA is 0 and SeatB is 1.
        /// </summary>
        private readonly ILoopbackSeat[] seats = new ILoopbackSeat[2];
        private readonly Random rng;
        /// <summary>
        /// Shared by every zone query. Query copies the bytes out before the next query reuses the
        /// buffer.
        /// </summary>
        private readonly byte[] queryBuffer = new byte[1 << 17];

        private IntPtr duel;
        /// <summary>
        /// The latest CTOS_RESPONSE. Dispatch clears it before sending a prompt, so only an answer
        /// drained after that prompt counts.
        /// </summary>
        private byte[] pendingResponse;
        private int scriptedIndex;
        private byte[] lastAnswer;
        /// <summary>
        /// The engine player of the current prompt, or -1 before the first one. MSG_RETRY then
        /// falls back to player 0's seat.
        /// </summary>
        private int pendingResponsePlayer = -1;
        private int lastPromptId = -1;
        private bool surrendered;
        private int surrenderSeat = -1;
        private int tpChoice = -1;
        private bool ran;

        // Engine seat ("player") i sits at table seat seatOfPlayer[i]; the coin toss elects the first
        // turn-player, after the handshake packets have already gone out.
        private readonly int[] seatOfPlayer = new int[2];
        private readonly int[] playerOfSeat = new int[2];
        private readonly LocalDuelOutcome outcome = new LocalDuelOutcome();

        public LocalDuelHost(Options options)
        {
            opt = options ?? throw new ArgumentNullException(nameof(options));
            seats[0] = opt.SeatA;
            seats[1] = opt.SeatB;
            rng = opt.Seed != 0 ? new Random(opt.Seed) : new Random();
            if (opt.RecordResponses) outcome.Responses = new List<byte[]>();
        }

        /// <summary>The outcome as it stands mid-duel, for a caller watching the duel live.</summary>
        public LocalDuelOutcome Live => outcome;

        /// <summary>
        /// Plays the duel to its end and returns the outcome. A failure ends this duel with its error
        /// on the outcome instead of escaping to the caller; the engine's duel is always released.
        /// </summary>
        public LocalDuelOutcome Run()
        {
            // One duel per instance, because the outcome, the flags and the engine handle are not
            // reset.
            if (ran) throw new InvalidOperationException("a LocalDuelHost plays one duel; build a new one");
            ran = true;
            var started = DateTime.UtcNow;
            try
            {
                Handshake();
                StartDuel();
                Loop();
            }
            catch (Exception ex)
            {
                // The outcome keeps only the type and message; the full exception goes to the log.
                if (outcome.Error == null) outcome.Error = ex.GetType().Name + ": " + ex.Message;
                opt.Log?.Invoke("[local host] " + ex);
            }
            finally
            {
                if (duel != IntPtr.Zero)
                {
                    try { EngineApi.end_duel(duel); }
                    catch (Exception) { }
                    duel = IntPtr.Zero;
                }
                // Covers the handshake and any failure, not just the played turns.
                outcome.Milliseconds = (int)(DateTime.UtcNow - started).TotalMilliseconds;
            }
            return outcome;
        }

        // =========================== handshake ===========================

        /// <summary>
        /// Brings both seats to the point a 1v1 LAN client is in after it has joined and announced a
        /// team of 1: both are in, both are ready, one of them is in the seat that chooses first or
        /// second. Then the duel starts.
        /// </summary>
        private void Handshake()
        {
            // Each seat flushes whatever it queued on construction before any packet reaches it.
            for (int i = 0; i < 2; i++) DrainSeat(i);

            for (int i = 0; i < 2; i++)
            {
                // Each seat joins and gets its type before the next one does. The TypeChange flag
                // is true only for seat 0.
                Send(i, JoinGamePacket());
                DrainSeat(i);
                Send(i, TypeChangePacket(i));
                DrainSeat(i);
            }

            Broadcast(PlayerEnterPacket(seats[0].SeatName, 0));
            Broadcast(PlayerEnterPacket(seats[1].SeatName, 1));
            Broadcast(PlayerChangePacket(0, PlayerChange.ReadyState));
            Broadcast(PlayerChangePacket(1, PlayerChange.ReadyState));
            DrainAll();

            // Must come before StartDuel, which reads seatOfPlayer to decide whose deck each
            // engine player gets.
            CoinToss();
            Broadcast(new byte[] { STOC_DUEL_START });
            DrainAll();
        }

        /// <summary>
        /// Flips the server's coin and elects the turn-player. Both seats are shown the same toss, and
        /// only the winner is then asked which order they want. A declined or silent choice falls back
        /// to going first.
        /// </summary>
        private void CoinToss()
        {
            // The winning face decides who chooses. Tails means seat 1 chooses.
            byte face = rng.Next(2) == 0 ? COIN_FACE_HEADS : COIN_FACE_TAILS;
            int chooser = face == COIN_FACE_HEADS ? 0 : 1; // heads: seat 0 chooses, tails: seat 1

            Broadcast(new byte[] { STOC_COIN_TOSS, COIN_TOSS_VERSION, (byte)chooser, face, COIN_CHOOSE_SECONDS });
            DrainAll();

            // Reset so that only a CTOS_TP_RESULT drained during this prompt counts.
            tpChoice = -1;
            Send(chooser, new byte[] { STOC_SELECT_TP });
            DrainSeat(chooser);
            // Neither a missing packet nor a TP packet without a payload byte changes tpChoice
            // from -1.
            if (tpChoice < 0)
            {
                opt.Log?.Invoke("[local host] seat " + chooser + " did not choose a turn order; FIRST, as the server's timer would");
                tpChoice = 1;
            }

            // ForcedFirstSeat overrides both the toss and the choice. Otherwise a non-zero choice
            // puts the chooser first: chooser 1 answering 0 makes seat 0 first.
            int first = opt.ForcedFirstSeat >= 0
                ? opt.ForcedFirstSeat
                : (tpChoice != 0 ? chooser : 1 - chooser);
            // The two maps are inverses, and engine player 0 is always the seat that goes first.
            seatOfPlayer[0] = first; playerOfSeat[first] = 0;
            seatOfPlayer[1] = 1 - first; playerOfSeat[1 - first] = 1;
            outcome.FirstSeat = first;

            // Byte 1 means the chooser asked to go first or gave no answer; 0 means the chooser
            // asked to go second.
            Broadcast(new byte[] { STOC_TP_RESULT, (byte)(tpChoice != 0 ? 1 : 0) });
        }

        private byte[] JoinGamePacket()
        {
            var w = NewPacket(STOC_JOIN_GAME);
            // The option byte is bits 16–23 of DuelOptions, the same byte the start message
            // carries.
            StocCodecs.JoinGame.Write(w, new HostInfo(0u, 5, 0, (byte)(opt.DuelOptions >> 16), false, false,
                opt.StartLp, (byte)opt.StartHand, (byte)opt.DrawCount, 180));
            return Finish(w);
        }

        private byte[] TypeChangePacket(int seat)
        {
            var w = NewPacket(STOC_TYPE_CHANGE);
            StocCodecs.TypeChange.Write(w, new TypeChange((byte)seat, seat == 0));
            return Finish(w);
        }

        private byte[] PlayerEnterPacket(string name, int pos)
        {
            var w = NewPacket(STOC_HS_PLAYER_ENTER);
            StocCodecs.HsPlayerEnter.Write(w, new PlayerEnter(name, (byte)pos));
            return Finish(w);
        }

        private byte[] PlayerChangePacket(int pos, int state)
        {
            var w = NewPacket(STOC_HS_PLAYER_CHANGE);
            StocCodecs.HsPlayerChange.Write(w, new PlayerChange((byte)pos, (byte)state));
            return Finish(w);
        }

        // ============================== duel =============================

        /// <summary>
        /// Creates the duel and hands out the two decks — main decks shuffled and dealt deepest card
        /// first, extra decks in their given order — then tells each seat its side, both life points
        /// and both field sizes before the core starts. start_duel's own messages then flow through
        /// the ordinary message loop.
        /// </summary>
        private void StartDuel()
        {
            // Drawn from rng, so a non-zero Seed also repeats the core's seed, which lies in
            // 100..99998.
            duel = EngineApi.create_duel((uint)rng.Next(100, 99999));
            if (duel == IntPtr.Zero) throw new Exception("create_duel returned null");
            EngineApi.set_player_info(duel, 0, opt.StartLp, opt.StartHand, opt.DrawCount);
            EngineApi.set_player_info(duel, 1, opt.StartLp, opt.StartHand, opt.DrawCount);
            outcome.Lp[0] = outcome.Lp[1] = opt.StartLp;

            for (int p = 0; p < 2; p++)
            {
                int seat = seatOfPlayer[p];
                // Copied so that Shuffle never reorders the caller's list.
                var main = new List<int>(seat == 0 ? opt.MainA : opt.MainB);
                var extra = seat == 0 ? opt.ExtraA : opt.ExtraB;

                Shuffle(main);
                // Walks backwards, so main[Count-1] enters the deck first and main[0] last.
                for (int i = main.Count - 1; i >= 0; i--)
                    EngineApi.new_card(duel, (uint)main[i], (byte)p, (byte)p, LOCATION_DECK, 0, POS_FACEDOWN_DEFENCE);

                if (extra != null)
                    foreach (int code in extra)
                        EngineApi.new_card(duel, (uint)code, (byte)p, (byte)p, LOCATION_EXTRA, 0, POS_FACEDOWN_DEFENCE);
            }

            // The start message: the receiving seat's side, the option byte, both life points, then
            // deck and extra counts for each player. The second seat gets the same bytes as side 1.
            byte[] startMsg = new byte[18];
            // The layout is 1 side byte, 1 option byte, 2 × 4 bytes of life points and 4 × 2 bytes
            // of counts: 18 bytes.
            using (var w = new BinaryWriter(new MemoryStream(startMsg)))
            {
                w.Write((byte)0);
                w.Write((byte)(opt.DuelOptions >> 16));
                w.Write(opt.StartLp); w.Write(opt.StartLp);
                // Read after the cards are added and before start_duel, so the counts are the
                // whole decks just dealt.
                w.Write((ushort)EngineApi.query_field_count(duel, 0, LOCATION_DECK)); // deck
                w.Write((ushort)EngineApi.query_field_count(duel, 0, LOCATION_EXTRA)); // extra
                w.Write((ushort)EngineApi.query_field_count(duel, 1, LOCATION_DECK));
                w.Write((ushort)EngineApi.query_field_count(duel, 1, LOCATION_EXTRA));
            }
            SendGameMsg(seatOfPlayer[0], 4, startMsg);
            // GameMsgPacket copies the body, so changing byte 0 leaves the first seat's packet
            // untouched.
            startMsg[0] = 1;
            SendGameMsg(seatOfPlayer[1], 4, startMsg);

            // The first full field view is sent before any core message is processed.
            EngineApi.start_duel(duel, opt.DuelOptions);
            RefreshAll();
            DrainAll();
        }

        private void Shuffle(List<int> cards)
        {
            for (int i = cards.Count - 1; i > 0; i--)
            {
                // Fisher–Yates: j lies in 0..i inclusive, so every order is equally likely.
                int j = rng.Next(i + 1);
                (cards[i], cards[j]) = (cards[j], cards[i]);
            }
        }

        /// <summary>
        /// The message loop: process until the core stops for input, answer it, repeat. A prompt's
        /// answer is collected from the seat that was prompted, and a surrender ends the duel at the
        /// top of the next round.
        /// </summary>
        private void Loop()
        {
            var buf = new byte[1 << 17];
            int idle = 0;
            while (true)
            {
                if (surrendered)
                {
                    // The surrendering seat's engine player loses with reason 4, and nothing more
                    // is processed.
                    int loserPlayer = playerOfSeat[surrenderSeat];
                    int winnerPlayer = 1 - loserPlayer;
                    Broadcast(GameMsgPacket((int)GameMessage.Win, new byte[] { (byte)winnerPlayer, 4 }));
                    DrainAll();
                    outcome.Winner = winnerPlayer;
                    outcome.Reason = 4;
                    return;
                }

                // The low 16 bits are taken as the byte length of the pending messages; 0 or less
                // means nothing was produced.
                int status = (int)EngineApi.process(duel) & 0xFFFF;
                if (status <= 0)
                {
                    // 1000 empty rounds in a row fail the duel. Any message resets the count.
                    if (++idle > 1000) throw new Exception("the core stopped producing messages");
                    continue;
                }
                idle = 0;
                if (status > buf.Length) throw new Exception("core message buffer overflow (" + status + " bytes)");

                EngineApi.get_message(duel, buf);
                switch (Route(buf, status))
                {
                    case Verdict.Finished: return;
                    case Verdict.Prompt:
                        AnswerPrompt();
                        // A surrender drained while answering ends the duel before the core runs
                        // again.
                        if (surrendered) continue;
                        break;
                }
            }
        }

        /// <summary>
        /// Follows the four messages that move a player's life points to keep a per-player count.
        /// Each body opens with the player byte and the i32 it changes. A body that does not carry the
        /// full 5 bytes is left alone rather than misread.
        /// </summary>
        private void TrackLifePoints(int id, byte[] buf, int bodyStart, int bodyEnd)
        {
            if (id != (int)GameMessage.Damage && id != (int)GameMessage.Recover && id != (int)GameMessage.Lpupdate && id != (int)GameMessage.PayLpcost) return;
            // The body needs the player byte plus an i32.
            if (bodyEnd - bodyStart < 5) return;
            int player = buf[bodyStart];
            // A player byte other than 0 or 1 is ignored.
            if (player < 0 || player > 1) return;
            int value = BitConverter.ToInt32(buf, bodyStart + 1);
            if (id == (int)GameMessage.Damage || id == (int)GameMessage.PayLpcost) outcome.Lp[player] -= value;
            else if (id == (int)GameMessage.Recover) outcome.Lp[player] += value;
            else outcome.Lp[player] = value; // Lpupdate is absolute
            // Floored at 0: 8000 life points minus 9000 reads 0.
            if (outcome.Lp[player] < 0) outcome.Lp[player] = 0;
        }

        /// <summary>
        /// Counts each player's monsters still on the field at the moment the duel ends, read from the
        /// core's own board.
        /// </summary>
        private void SnapshotPosition()
        {
            // If no duel exists yet, the counts stay 0.
            if (duel == IntPtr.Zero) return;
            for (int p = 0; p < 2; p++)
            {
                try { outcome.Monsters[p] = EngineApi.query_field_count(duel, (byte)p, LOCATION_MZONE); }
                catch (Exception) { outcome.Monsters[p] = 0; }
            }
        }

        private Verdict Route(byte[] buf, int len)
        {
            int offset = 0;
            while (offset < len)
            {
                int start = offset;
                byte type = buf[offset++];
                var info = MessageScan.Scan(buf, ref offset, type, len);

                // The body excludes the type byte. MessageScan.Scan has moved offset to the end of
                // this message.
                var msg = new byte[offset - start - 1];
                Buffer.BlockCopy(buf, start + 1, msg, 0, msg.Length);

                // Counted before routing, so the message that crosses MessageLimit is never
                // delivered.
                if (++outcome.Messages > opt.MessageLimit)
                    throw new Exception("message limit reached — the duel is not converging");

                if (info.NewTurn)
                {
                    outcome.Turns++;
                    // With StopAfterTurn 3, the fourth new turn ends the duel. Winner stays -1 and
                    // Horizon is set.
                    if (opt.StopAfterTurn > 0 && outcome.Turns > opt.StopAfterTurn)
                    {
                        // The horizon: the game has gone past turn StopAfterTurn. Keep who holds the
                        // field, so the duel can still be judged.
                        outcome.Horizon = true;
                        SnapshotPosition();
                        return Verdict.Finished;
                    }
                    // Checked after the horizon, so a horizon at or below TurnLimit ends the duel
                    // without an error.
                    if (outcome.Turns > opt.TurnLimit)
                        throw new Exception("turn limit reached (" + opt.TurnLimit + ") — the board is not resolving");
                }

                TrackLifePoints(type, buf, start + 1, offset);

                switch (type)
                {
                    case (byte)GameMessage.Retry:
                        // The core rejected the answer it was given. The prompted seat still sees the
                        // message, then the duel ends with what was asked and answered.
                        string retryDetail = RetryDetail();
                        try
                        {
                            // With no prompt seen yet, the message goes to engine player 0's seat.
                            SendGameMsg(seatOfPlayer[pendingResponsePlayer < 0 ? 0 : pendingResponsePlayer], type, msg);
                            DrainAll();
                        }
                        catch (Exception inner)
                        {
                            throw new Exception("MSG_RETRY (the core rejected a bot's answer): " + retryDetail
                                + " [seat threw: " + inner.Message + "]", inner);
                        }
                        // The duel always fails here, even when the seat took the message without
                        // throwing.
                        throw new Exception("MSG_RETRY (the core rejected a bot's answer): " + retryDetail);

                    case (byte)GameMessage.Win:
                        // Taken before the seats see the end, while the core's board is as it
                        // finished.
                        SnapshotPosition();
                        Broadcast(GameMsgPacket(type, msg));
                        DrainAll();
                        // Winner is an engine player, not a table seat; seatOfPlayer maps it back.
                        outcome.Winner = msg.Length > 0 ? msg[0] : -1;
                        outcome.Reason = msg.Length > 1 ? msg[1] : 0;
                        return Verdict.Finished;

                    default:
                        Dispatch(type, info, msg);
                        PostRefresh(type);
                        if (info.Prompt)
                        {
                            pendingResponsePlayer = info.Player;
                            lastPromptId = type;
                            return Verdict.Prompt;
                        }
                        break;
                }
            }
            return Verdict.Continue;
        }

        /// <summary>
        /// One message to the seat that may see it whole, or to both for a public one, each blanked for
        /// its viewer to keep a face-down card's code off the wire. Some hints go only to the other
        /// seat, and the remaining hints go to nobody.
        /// </summary>
        private void Dispatch(int id, MessageScan.MsgInfo info, byte[] msg)
        {
            if (info.Prompt || info.ToPlayerOnly)
            {
                // Cleared before the prompt goes out, so an answer left over from an earlier
                // prompt is never reused.
                if (info.Prompt) pendingResponse = null;
                SendGameMsg(seatOfPlayer[info.Player], id, MessageScan.Blank(id, msg, info, info.Player));
                DrainSeat(seatOfPlayer[info.Player]);
                return;
            }

            if (id == (int)GameMessage.Hint && msg.Length >= 2)
            {
                int hint = msg[0];
                if (hint == 4 || hint == 6 || hint == 7 || hint == 8 || hint == 9 || hint == 11)
                {
                    // These hints go to the opponent of the player in msg[1]: msg[1] = 0 sends
                    // them to player 1.
                    int recipient = 1 - (msg[1] & 1);
                    SendGameMsg(seatOfPlayer[recipient], id, MessageScan.Blank(id, msg, info, recipient));
                    DrainSeat(seatOfPlayer[recipient]);
                    return;
                }
                // Any other hint outside 10 and 21–24 is dropped and reaches neither seat.
                if (hint != 10 && (hint < 21 || hint > 24)) return;
            }

            // Each seat gets its own copy, blanked for that viewer.
            for (int i = 0; i < 2; i++)
                SendGameMsg(seatOfPlayer[i], id, MessageScan.Blank(id, msg, info, i));
            DrainAll();
        }

        /// <summary>
        /// What a MSG_RETRY means, in terms a log can print: the prompt the core was in when it refused,
        /// its decoded meaning, and the answer (hex, and — for the idle-command prompt — command +
        /// action index).
        /// </summary>
        private string RetryDetail()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("prompt ").Append(lastPromptId).Append(' ').Append(MessageScan.PromptName(lastPromptId));
            sb.Append(", seat ").Append(pendingResponsePlayer < 0 ? -1 : seatOfPlayer[pendingResponsePlayer]);
            if (lastAnswer == null || lastAnswer.Length == 0) { sb.Append(", answer <none>"); return sb.ToString(); }
            sb.Append(", answer");
            // At most the first 16 bytes are printed.
            for (int i = 0; i < lastAnswer.Length && i < 16; i++) sb.Append(' ').Append(lastAnswer[i].ToString("x2"));
            if (lastAnswer.Length >= 4)
            {
                // For prompt 11 the low 16 bits are the command and the high 16 the index:
                // 0x00020005 prints Activate index 2.
                int v = BitConverter.ToInt32(lastAnswer, 0);
                sb.Append(" (int32 ").Append(v);
                if (lastPromptId == (int)GameMessage.SelectIdlecmd)
                    sb.Append(" = idle command ").Append(IdleCommandName(v & 0xFFFF)).Append(" index ").Append((v >> 16) & 0xFFFF);
                sb.Append(')');
            }
            return sb.ToString();
        }

        private static string IdleCommandName(int command)
        {
            switch (command)
            {
                case 0: return "Summon";
                case 1: return "SpSummon";
                case 2: return "Reposition";
                case 3: return "MonsterSet";
                case 4: return "SpellSet";
                case 5: return "Activate";
                case 6: return "ToBattle";
                case 7: return "ToEndPhase";
                default: return "cmd" + command;
            }
        }

        /// <summary>
        /// Hands the prompted seat's answer to the core: a recorded response when one is scripted,
        /// otherwise the one the seat sent. A seat that does not answer is a defect that must end this
        /// duel, not stall its caller.
        /// </summary>
        private void AnswerPrompt()
        {
            // Scripted answers win over the seats' answers until the list runs out; after that the
            // seats answer.
            if (opt.ScriptedResponses != null && scriptedIndex < opt.ScriptedResponses.Count)
            {
                pendingResponse = opt.ScriptedResponses[scriptedIndex++]
                    ?? throw new Exception("scripted response " + (scriptedIndex - 1) + " is null");
            }

            if (pendingResponse == null)
            {
                // A seat that surrendered instead of answering sends nothing, and Loop ends the
                // duel.
                if (surrendered) return;
                throw new Exception("seat " + seatOfPlayer[pendingResponsePlayer] + " did not answer a prompt");
            }

            outcome.Responses?.Add(pendingResponse);
            var answer = pendingResponse;
            pendingResponse = null;
            lastAnswer = answer;

            // The answer goes over in a zeroed 256-byte buffer, at most 64 bytes of it, so a read past
            // a short answer finds zeros rather than whatever a previous response left in the tail.
            var padded = new byte[256];
            // An answer longer than 64 bytes passes only its first 64; a 70-byte answer loses its
            // last 6.
            Buffer.BlockCopy(answer, 0, padded, 0, Math.Min(answer.Length, 64));
            EngineApi.set_responseb(duel, padded);
        }

        // ====================== field snapshots ======================

        /// <summary>
        /// A move re-reads every zone whose cards that move may have changed and sends each seat a
        /// fresh view of it, per viewer.
        /// </summary>
        private void PostRefresh(int id)
        {
            switch (id)
            {
                case 32:
                case 33:
                case 34:
                case 35:
                case 36:
                case 37:
                case 38:
                case 39:
                case 41:
                case 54:
                case 61:
                case 63:
                case 65:
                case 71:
                case 73:
                case 74:
                case 75:
                case 76:
                case 90:
                case 111:
                case 114:
                    RefreshAll();
                    DrainAll();
                    break;
            }
        }

        private void RefreshAll()
        {
            for (int p = 0; p < 2; p++) RefreshField(p, LOCATION_MZONE, QUERY_MZONE, 7); // monsters
            for (int p = 0; p < 2; p++) RefreshField(p, LOCATION_SZONE, QUERY_SZONE, 8); // spell/trap
            for (int p = 0; p < 2; p++) RefreshPile(p, LOCATION_HAND, QUERY_HAND, PileHiding.NonPublic); // hand
            for (int p = 0; p < 2; p++) RefreshPile(p, LOCATION_GRAVE, QUERY_PILE, PileHiding.None); // graveyard: open cards
            for (int p = 0; p < 2; p++) RefreshPile(p, LOCATION_REMOVED, QUERY_PILE, PileHiding.FaceDown); // removed: face-up cards open
            for (int p = 0; p < 2; p++) RefreshPile(p, LOCATION_EXTRA, QUERY_PILE, PileHiding.All); // extra deck
        }

        private byte[] Query(int player, int location, int flag)
        {
            // The return value is the number of bytes written into queryBuffer.
            int len = EngineApi.query_field_card(duel, (byte)player, (byte)location, (uint)flag, queryBuffer, 0);
            var data = new byte[len];
            if (len > 0) Buffer.BlockCopy(queryBuffer, 0, data, 0, len);
            return data;
        }

        /// <summary>
        /// A field zone — monsters or spell/trap — split per viewer: the owner gets every card in its
        /// sequence slot as queried; the opponent gets the same walk, except that a face-down card is
        /// replaced by an empty record.
        /// </summary>
        private void RefreshField(int player, int location, int flag, int slots)
        {
            byte[] src = Query(player, location, flag);
            for (int viewer = 0; viewer < 2; viewer++)
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write((byte)player);
                w.Write((byte)location);

                int off = 0;
                for (int s = 0; s < slots; s++)
                {
                    // Once the source runs out, each remaining slot is written as an empty record
                    // of size 4.
                    if (off + 4 > src.Length) { w.Write(4); continue; }
                    int size = BitConverter.ToInt32(src, off);
                    // A size of 4 is an empty slot. A size running past the end is also written
                    // empty, and the walk steps over 4 bytes.
                    if (size == 4 || off + size > src.Length) { w.Write(4); off += 4; continue; }

                    // The position is read only when the record reaches byte 15; otherwise it is
                    // treated as 0.
                    int position = size > 15 ? src[off + 15] : 0;
                    // The owner always sees its own cards. Any POS_FACEDOWN bit counts as
                    // face-down to the opponent.
                    if (viewer != player && (position & POS_FACEDOWN) != 0)
                    {
                        // Face-down from the viewer's side: size 8 and a zero in place of the card's
                        // data — no code, no rank, nothing to leak.
                        w.Write(8);
                        w.Write(0);
                    }
                    else
                    {
                        w.Write(src, off, size);
                    }
                    off += size;
                }
                SendGameMsg(seatOfPlayer[viewer], 6, ms.ToArray());
            }
        }

        private void RefreshPile(int player, int location, int flag, PileHiding hiding)
        {
            byte[] query = Query(player, location, flag);
            for (int viewer = 0; viewer < 2; viewer++)
            {
                // Cloned only when blanking, so the owner's view is never altered by the
                // opponent's copy.
                byte[] src = viewer == player || hiding == PileHiding.None ? query : (byte[])query.Clone();
                if (viewer != player && hiding == PileHiding.FaceDown)
                    BlankFaceDownCodes(src);
                else if (viewer != player && hiding != PileHiding.None)
                    MessageScan.BlankPileCodes(src, hiding == PileHiding.All);

                // Two leading bytes, player and location, then the queried records unchanged in
                // length.
                var msg = new byte[src.Length + 2];
                msg[0] = (byte)player;
                msg[1] = (byte)location;
                Buffer.BlockCopy(src, 0, msg, 2, src.Length);
                SendGameMsg(seatOfPlayer[viewer], 6, msg);
            }
        }

        /// <summary>
        /// Zeroes the code of each face-down record. With QUERY_PILE the code is the first field
        /// and byte 15 holds the position, as RefreshField reads it.
        /// </summary>
        private static void BlankFaceDownCodes(byte[] src)
        {
            int size;
            for (int off = 0; off + 16 <= src.Length && (size = BitConverter.ToInt32(src, off)) >= 16; off += size)
                if ((src[off + 15] & POS_FACEDOWN) != 0) Array.Clear(src, off + 8, 4);
        }

        // ============================ transport ==========================

        private void Send(int seat, byte[] packet) => seats[seat].Deliver(packet);

        private void Broadcast(byte[] packet)
        {
            seats[0].Deliver(packet);
            seats[1].Deliver(packet);
        }

        /// <summary>{MSG_x + body} carried the way GameClient carries every engine message.</summary>
        private static byte[] GameMsgPacket(int id, byte[] body)
        {
            var packet = new byte[body.Length + 2];
            packet[0] = STOC_GAME_MSG;
            packet[1] = (byte)id;
            Buffer.BlockCopy(body, 0, packet, 2, body.Length);
            return packet;
        }

        private void SendGameMsg(int seat, int id, byte[] body) => seats[seat].Deliver(GameMsgPacket(id, body));

        private void DrainAll() { DrainSeat(0); DrainSeat(1); }

        /// <summary>
        /// Drains one seat's loopback and routes its uplink. A seat that has thrown is surfaced as a
        /// duel failure here rather than left to stall the duel: GameClient's own OnReceive catches
        /// and logs, so the exception is read back off the seat.
        /// </summary>
        private void DrainSeat(int seat)
        {
            seats[seat].Pump();
            byte[] packet;
            while (seats[seat].TryTakeCtos(out packet))
                HandleCtos(seat, packet);

            // Checked after the seat's packets are handled, so a seat that answered and then threw
            // still fails the duel.
            string failure = seats[seat].Failed;
            if (failure != null)
                throw new Exception("seat " + seat + " (" + seats[seat].SeatName + ") failed: " + failure);
        }

        private void HandleCtos(int seat, byte[] packet)
        {
            if (packet == null || packet.Length == 0) return;
            // CTOS ids not listed here are ignored.
            switch (packet[0])
            {
                case CTOS_RESPONSE:
                    // A packet holding only its id gives an empty answer, which reaches the core
                    // as an all-zero buffer.
                    var response = new byte[packet.Length - 1];
                    Buffer.BlockCopy(packet, 1, response, 0, response.Length);
                    pendingResponse = response;
                    break;

                case CTOS_TP_RESULT:
                    // A packet without a payload byte leaves tpChoice at -1, and the fallback to
                    // going first applies.
                    if (packet.Length > 1) tpChoice = packet[1];
                    break;

                case CTOS_SURRENDER:
                    surrendered = true;
                    surrenderSeat = seat;
                    break;

                // Nothing in this duel moves on these; they are accepted and ignored.
                case CTOS_UPDATE_DECK:
                case CTOS_HAND_RESULT:
                case CTOS_JOIN_GAME:
                    break;
            }
        }

        private static BinaryWriter NewPacket(byte stocId)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(stocId);
            return w;
        }

        private static byte[] Finish(BinaryWriter w) => ((MemoryStream)w.BaseStream).ToArray();
    }
}
