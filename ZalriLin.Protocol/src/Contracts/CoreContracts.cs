namespace ZalriLin.Protocol.Contracts;

/// <summary>How a deck list is ordered.</summary>
public enum DeckListKind : byte
{
    Sorted = 0,

    Ordered = 1,

    Submitted = 2,
}

/// <summary>
/// The compatibility bits the handshake negotiates on, one bit each.
/// </summary>
public static class FeatureFlags
{
    public const uint Appearance     = 0x1u;
    public const uint Dialogue       = 0x2u;
    public const uint All            = 0x27FFu;
    public const uint SetupPairs     = 0x4u;
    public const uint SeatPlan       = 0x8u;
    public const uint RulesRestart   = 0x10u;
    public const uint SeatState      = 0x20u;
    public const uint LobbyAfterMatch = 0x40u;
    public const uint CoinToss       = 0x80u;
    public const uint DeckList       = 0x100u;
    public const uint Profile        = 0x200u;
    public const uint AttackPreview  = 0x400u;
    public const uint TagPartnerCards = 0x2000u;
    public const uint RoomHost       = 0x80000000u;
}

/// <summary>
/// What kind of transition one STOC_PLAYER_CHANGE entry is.
/// </summary>
public enum PlayerChangeKind
{
    MoveTo,
    Observe,
    Ready,
    NotReady,
    Leave,

    /// <summary>
    /// Any wire value without one of the names above.
    /// </summary>
    Unknown,
}

/// <summary>The duel creation flags the handshake carries.</summary>
public static class ReplayFlags
{
    /// <summary>Setup pairs present.</summary>
    public const int SetupPairs = 0x40000000;

    /// <summary>Side record present.</summary>
    public const int SideLp = 0x20000000;
}

/// <summary>
/// Which phase of the restart exchange one STOC_RESTART body belongs to.
/// </summary>
public enum RestartPhase : byte
{
    None = 0,
    Prepare = 1,
    Commit = 2,
    Abort = 3,
}

/// <summary>
/// The reason a restart rejection reports.
/// </summary>
public enum RestartReason : byte
{
    None = 0,
    IncompatiblePeer = 1,
    AckTimeout = 2,
    NotInLobby = 3,
    NotHost = 4,
    Busy = 5,
}

/// <summary>
/// The kind one seat-plan entry carries.
/// </summary>
public enum SeatPlanKind : byte
{
    Open = 0,
    Cpu = 1,
    Reserved = 2,
}

/// <summary>
/// The action a seat-state update names.
/// </summary>
public enum SeatResumeAction : byte
{
    Complete = 1,
    Release = 2,
}

/// <summary>What a seat's countdown is for.</summary>
public enum SeatStateKind : byte
{
    None = 0,
    PickingDeck = 1,
}
