/*
 * Immutable payload forms for lobby and duel messages, each built once through its constructor and
 * read through get-only properties. Strings and lists are null-normalized to empty values, so
 * consumers can read them without null checks. A few forms also interpret their input. TypeChange
 * and PlayerChange keep only the low four bits of position and state, and PlayerChange classifies
 * its state into a PlayerChangeKind. CoinTossAnnounce reports whether a face exists, and
 * TagPartnerCards separates a face-up flag from card codes.
 */
using System;
using System.Collections.Generic;

namespace ZalriLin.Protocol.Contracts
{
    /// <summary>
    /// Attaches the seat a payload relates to without changing the payload's type; both values are
    /// stored as given.
    /// </summary>
    public readonly struct Stamped<T>
    {
        public int Seat { get; }
        public T Payload { get; }
        public Stamped(int seat, T payload) { Seat = seat; Payload = payload; }
    }

    public readonly struct ExternalAddress
    {
        public string Host { get; }
        public ExternalAddress(string host) { Host = host ?? string.Empty; }
    }

    public readonly struct PlayerInfo
    {
        public string Name { get; }
        public PlayerInfo(string name) { Name = name ?? string.Empty; }
    }

    public readonly struct JoinGame
    {
        public ushort Version { get; }
        public string Password { get; }
        public JoinGame(ushort version, string password) { Version = version; Password = password ?? string.Empty; }
    }

    public readonly struct Chat
    {
        public string Text { get; }
        public Chat(string text) { Text = text ?? string.Empty; }
    }

    public readonly struct Kick
    {
        public byte Position { get; }
        public Kick(byte position) { Position = position; }
    }

    public readonly struct UpdateDeck
    {
        public IReadOnlyList<int> Main { get; }
        public IReadOnlyList<int> Extra { get; }
        public IReadOnlyList<int> Side { get; }
        /// <summary>
        /// The three lists are kept by reference, not copied, and a null list is replaced by one
        /// shared empty array.
        /// </summary>
        public UpdateDeck(IReadOnlyList<int> main, IReadOnlyList<int> extra, IReadOnlyList<int> side)
        {
            Main = main ?? None; Extra = extra ?? None; Side = side ?? None;
        }
        private static readonly int[] None = Array.Empty<int>();
    }

    public readonly struct ErrorMsg
    {
        public byte Msg { get; }
        public int Code { get; }
        public ErrorMsg(byte msg, int code) { Msg = msg; Code = code; }
    }

    public readonly struct HandResultAnnounce
    {
        public byte First { get; }
        public byte Second { get; }
        public HandResultAnnounce(byte first, byte second) { First = first; Second = second; }
    }

    public readonly struct CoinTossAnnounce
    {
        public const byte CurrentVersion = 1;
        public const byte Heads = 0;
        public const byte Tails = 1;
        /// <summary>No face exists yet: the chooser is announced before the flip.</summary>
        public const byte NoFace = 255;

        public byte Version { get; }
        public byte ChooserSeat { get; }
        public byte Face { get; }
        public byte ChooseSeconds { get; }

        /// <summary>
        /// Stamps CurrentVersion; pass NoFace as the face when announcing the chooser before a
        /// flip.
        /// </summary>
        public CoinTossAnnounce(byte chooserSeat, byte face, byte chooseSeconds)
            : this(CurrentVersion, chooserSeat, face, chooseSeconds) {}

        public CoinTossAnnounce(byte version, byte chooserSeat, byte face, byte chooseSeconds)
        {
            Version = version;
            ChooserSeat = chooserSeat;
            Face = face;
            ChooseSeconds = chooseSeconds;
        }

        /// <summary>
        /// False only for NoFace. Any other byte counts as tossed, including values other than
        /// Heads and Tails.
        /// </summary>
        public bool Tossed { get => Face != NoFace; }
    }

    public readonly struct HostInfo
    {
        public uint Lflist { get; }
        public byte Rule { get; }
        public byte Mode { get; }
        public byte DuelRule { get; }
        public bool NoCheckDeck { get; }
        public bool NoShuffleDeck { get; }
        public int StartLp { get; }
        public byte StartHand { get; }
        public byte DrawCount { get; }
        public ushort TimeLimit { get; }

        /// <summary>
        /// Every setting is stored unchanged; no range is checked on any of them.
        /// </summary>
        public HostInfo(uint lflist, byte rule, byte mode, byte duelRule, bool noCheckDeck, bool noShuffleDeck, int startLp, byte startHand, byte drawCount, ushort timeLimit)
        {
            Lflist = lflist; Rule = rule; Mode = mode; DuelRule = duelRule;
            NoCheckDeck = noCheckDeck; NoShuffleDeck = noShuffleDeck; StartLp = startLp; StartHand = startHand; DrawCount = drawCount; TimeLimit = timeLimit;
        }
    }

    /// <summary>
    /// The position is masked down to its low four bits.
    /// </summary>
    public readonly struct TypeChange
    {
        public byte Position { get; }
        public bool IsHost { get; }
        /// <summary>
        /// Example: position 0x13 is stored as 3, because the high nibble is discarded.
        /// </summary>
        public TypeChange(byte position, bool isHost) { Position = (byte)(position & 0x0F); IsHost = isHost; }
    }

    public readonly struct TimeLimit
    {
        public byte Player { get; }
        public ushort LeftTime { get; }
        public TimeLimit(byte player, ushort leftTime) { Player = player; LeftTime = leftTime; }
    }

    public readonly struct ServerChat
    {
        public ushort Player { get; }
        public string Text { get; }
        public ServerChat(ushort player, string text) { Player = player; Text = text ?? string.Empty; }
    }

    public readonly struct PlayerEnter
    {
        public string Name { get; }
        public byte Position { get; }
        public PlayerEnter(string name, byte position) { Name = name ?? string.Empty; Position = position; }
    }

    public readonly struct PlayerChange
    {
        public const byte ObserveState = 8;
        public const byte ReadyState = 9;
        public const byte NotReadyState = 10;
        public const byte LeaveState = 11;

        public byte Position { get; }
        public byte State { get; }
        public PlayerChangeKind Kind { get; }
        public byte TargetSeat { get; }

        /// <summary>
        /// Both bytes are masked before classification, so state 0x19 becomes 9 and reads as Ready.
        /// TargetSeat is the masked state only for a move, so state 0x03 gives MoveTo with
        /// TargetSeat 3, and every other kind gives zero. A move to seat 0 also yields zero, so
        /// check Kind rather than TargetSeat.
        /// </summary>
        public PlayerChange(byte position, byte state)
        {
            Position = (byte)(position & 0x0F);
            State = (byte)(state & 0x0F);
            Kind = KindOf(State);
            TargetSeat = Kind == PlayerChangeKind.MoveTo ? State : (byte)0;
        }

        /// <summary>A state below 8 is a move to that seat; anything else a named transition.</summary>
        public static PlayerChangeKind KindOf(byte state)
        {
            // After masking, states 12 to 15 fall through to Unknown. KindOf itself does not mask,
            // so a direct call with 0x19 returns Unknown rather than Ready.
            if (state < ObserveState) return PlayerChangeKind.MoveTo;
            switch (state)
            {
                case ObserveState: return PlayerChangeKind.Observe;
                case ReadyState: return PlayerChangeKind.Ready;
                case NotReadyState: return PlayerChangeKind.NotReady;
                case LeaveState: return PlayerChangeKind.Leave;
                default: return PlayerChangeKind.Unknown;
            }
        }
    }

    public readonly struct WatchChange
    {
        public ushort Count { get; }
        public WatchChange(ushort count) { Count = count; }
    }

    public readonly struct DeckCount
    {
        public short Main0 { get; }
        public short Extra0 { get; }
        public short Side0 { get; }
        public short Main1 { get; }
        public short Extra1 { get; }
        public short Side1 { get; }
        /// <summary>
        /// Six counts, one main/extra/side triple for each of the suffixes 0 and 1, all stored as
        /// given with no range checks.
        /// </summary>
        public DeckCount(short main0, short extra0, short side0, short main1, short extra1, short side1)
        {
            Main0 = main0; Extra0 = extra0; Side0 = side0; Main1 = main1; Extra1 = extra1; Side1 = side1;
        }
    }

    /// <summary>A frozen deck snapshot, one per participant.</summary>
    public readonly struct DeckList
    {
        public const byte CurrentVersion = 1;
        public const int MaxCards = 250;
        public byte Version { get; }
        public byte Side { get; }
        public DeckListKind Kind { get; }
        public int[] Codes { get; }

        /// <summary>
        /// Stamps CurrentVersion. Codes are kept by reference with null becoming empty, and
        /// MaxCards is not enforced here.
        /// </summary>
        public DeckList(byte side, DeckListKind kind, int[] codes)
            : this(CurrentVersion, side, kind, codes) {}

        public DeckList(byte version, byte side, DeckListKind kind, int[] codes)
        {
            Version = version;
            Side = side;
            Kind = kind;
            Codes = codes ?? Array.Empty<int>();
        }
    }

    /// <summary>
    /// A teammate's cards. `Hand` and `Extra` entries may carry `FaceUpBit` in the high bit;
    /// `CodeOf` strips it and `IsFaceUp` reads it.
    /// </summary>
    public readonly struct TagPartnerCards
    {
        public const byte CurrentVersion = 1;
        public const int MaxDeckCards = 250; // main + extra + side
        public const uint FaceUpBit = 0x80000000u;

        public byte Version { get; }
        public byte Side { get; }
        public uint[] Hand { get; }
        public uint[] Extra { get; }
        public int[] Deck { get; }

        public TagPartnerCards(byte side, uint[] hand, uint[] extra, int[] deck)
            : this(CurrentVersion, side, hand, extra, deck) {}

        /// <summary>
        /// Arrays are kept by reference and nulls become empty. Only Hand and Extra are uint so
        /// they can carry FaceUpBit; Deck holds plain codes.
        /// </summary>
        public TagPartnerCards(byte version, byte side, uint[] hand, uint[] extra, int[] deck)
        {
            Version = version;
            Side = side;
            Hand = hand ?? Array.Empty<uint>();
            Extra = extra ?? Array.Empty<uint>();
            Deck = deck ?? Array.Empty<int>();
        }

        /// <summary>
        /// Clears the top bit only. Raw 0x80000123 yields 0x123 (291) with IsFaceUp true, and
        /// 0x00000123 yields the same code with IsFaceUp false.
        /// </summary>
        public static int CodeOf(uint raw) => (int)(raw & 0x7FFFFFFFu);
        public static bool IsFaceUp(uint raw) => (raw & FaceUpBit) != 0;
    }
}
