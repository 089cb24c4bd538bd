namespace ZalriLin.Protocol.Contracts;

/// <summary>
/// Server-to-client message ids. The standard ids are the ones the host already speaks; the
/// extension ids sit in 0x40-0x5F, apart from every standard id, with CoinToss at 91.
/// </summary>
public enum StocMessage : byte
{
    GameMsg = 0x01,
    ErrorMsg = 0x02,
    SelectHand = 0x03,
    SelectTp = 0x04,
    HandResult = 0x05,
    TpResult = 0x06,
    ChangeSide = 0x07,
    WaitingSide = 0x08,
    DeckCount = 0x09,
    JoinGame = 0x12,
    TypeChange = 0x13,
    DuelStart = 0x15,
    DuelEnd = 0x16,
    Replay = 0x17,
    TimeLimit = 0x18,
    Chat = 0x19,
    HsPlayerEnter = 0x20,
    HsPlayerChange = 0x21,
    HsWatchChange = 0x22,

    Capability = 0x40,
    Appearance = 0x41,
    Dialogue = 0x42,
    SetupPairs = 0x43,
    SeatPlan = 0x44,
    RoomRestarting = 0x45,
    RestartStatus = 0x46,
    SeatResumeResult = 0x47,
    RestartOpen = 0x48,
    SeatState = 0x49,
    MatchOver = 0x4A,
    DeckList = 0x4B,
    Profile = 0x4C,
    AttackPreview = 0x4D,
    TagPartnerCards = 0x4E,
    CoinToss = 0x5B,
}

/// <summary>
/// Client-to-server message ids: the standard ids, then the extension ids in 0x40-0x4E.
/// </summary>
public enum CtosMessage : byte
{
    Response = 0x01,
    UpdateDeck = 0x02,
    HandResult = 0x03,
    TpResult = 0x04,
    PlayerInfo = 0x10,
    JoinGame = 0x12,
    LeaveGame = 0x13,
    Surrender = 0x14,
    TimeConfirm = 0x15,
    Chat = 0x16,
    ExternalAddress = 0x17,
    HsToDuelist = 0x20,
    HsToObserver = 0x21,
    HsReady = 0x22,
    HsNotReady = 0x23,
    HsKick = 0x24,
    HsStart = 0x25,

    Capability = 0x40,
    Appearance = 0x41,
    Dialogue = 0x42,
    SeatPlan = 0x43,
    SeatRequest = 0x44,
    SeatSwap = 0x45,
    SeatMove = 0x46,
    SeatState = 0x47,
    Profile = 0x48,
    AttackPreview = 0x49,
    RestartPrepare = 0x4A,
    RestartAck = 0x4B,
    RestartControl = 0x4C,
    SeatResume = 0x4D,
    RestartOpen = 0x4E,
}

/// <summary>The body of a message that carries none.</summary>
public readonly struct NoPayload
{
}
