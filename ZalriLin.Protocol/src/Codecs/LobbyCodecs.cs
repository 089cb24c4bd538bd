/*
 * Holds the UTF-16 field lengths that the client-to-server codecs pass to UnicodeCodec, plus one
 * shared instance per message codec. The shown codecs keep no state that changes after
 * construction, so one instance of each can be reused by every caller. StocCodecs builds its
 * stamped relay codecs from the Capability, Appearance, Dialogue, SeatState and Profile instances
 * here, so changing those codecs also changes the server-side relay format.
 */
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

/// <summary>Field sizes and shared instances of the client-to-server
/// codecs.</summary>
public static class LobbyCodecs
{
    /// <summary>The player name field, in UTF-16 units.</summary>
    public const int NameChars = 20;

    /// <summary>The JoinGame password field, in UTF-16 units.</summary>
    public const int PasswordChars = 20;

    /// <summary>The external-address host, in UTF-16 units.</summary>
    public const int HostChars = 256;

    /// <summary>Lobby chat, in UTF-16 units.</summary>
    public const int ChatChars = 256;

    public static readonly ExternalAddressCodec ExternalAddress = new();
    public static readonly PlayerInfoCodec PlayerInfo = new();
    public static readonly JoinGameCodec JoinGame = new();
    public static readonly UpdateDeckCodec UpdateDeck = new();
    public static readonly ChatCodec Chat = new();
    public static readonly KickCodec HsKick = new();

    /// <summary>
    /// One EmptyPayloadCodec class serves all six body-less messages, and each instance differs
    /// only in the CtosMessage id it reports.
    /// </summary>
    public static readonly EmptyPayloadCodec LeaveGame =
        new(CtosMessage.LeaveGame);
    public static readonly EmptyPayloadCodec HsToDuelist =
        new(CtosMessage.HsToDuelist);
    public static readonly EmptyPayloadCodec HsToObserver =
        new(CtosMessage.HsToObserver);
    public static readonly EmptyPayloadCodec HsReady =
        new(CtosMessage.HsReady);
    public static readonly EmptyPayloadCodec HsNotReady =
        new(CtosMessage.HsNotReady);
    public static readonly EmptyPayloadCodec HsStart =
        new(CtosMessage.HsStart);

    /// <summary>
    /// Several of these instances also act as the payload codecs inside the StocCodecs stamped
    /// relays.
    /// </summary>
    public static readonly CapabilityCodec Capability = new();
    public static readonly AppearanceCodec Appearance = new();
    public static readonly DialogueCodec Dialogue = new();
    public static readonly SeatPlanCodec SeatPlan = new();
    public static readonly SeatRequestCodec SeatRequest = new();
    public static readonly SeatSwapCodec SeatSwap = new();
    public static readonly SeatMoveCodec SeatMove = new();
    public static readonly RestartPrepareCodec RestartPrepare = new();
    public static readonly RestartAckCodec RestartAck = new();
    public static readonly RestartControlCodec RestartControl = new();
    public static readonly SeatResumeCodec SeatResume = new();
    public static readonly RestartOpenCodec RestartOpen = new();
    public static readonly SeatStateCodec SeatState = new();
    public static readonly ProfileCodec Profile = new();
    public static readonly AttackPreviewQueryCodec AttackPreview = new();
}
