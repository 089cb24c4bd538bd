/*
 * Holds the server-to-client field lengths, the bounds helpers the STOC readers share, and one
 * shared instance per server message codec. Remaining measures the bytes left in the reader's
 * stream. Require turns a shortfall into an EndOfStreamException that names the message, and
 * SkipPadding lets fixed-layout readers tolerate truncated bodies. Five entries wrap LobbyCodecs
 * client codecs in StampedCodec, each paired with that codec's declared Size, so the relay length
 * is checked before reading.
 */
using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

/// <summary>Field sizes, shared helpers and instances of the
/// server-to-client codecs.</summary>
public static class StocCodecs
{
    public const int NameChars = 20;
    public const int ChatChars = 256;

    /// <summary>
    /// This needs a seekable stream with a known Length, such as a MemoryStream holding one message
    /// body.
    /// </summary>
    internal static long Remaining(BinaryReader reader)
        => reader.BaseStream.Length - reader.BaseStream.Position;

    internal static void Require(BinaryReader reader, int size,
        StocMessage id)
    {
        var remaining = Remaining(reader);
        // Only checks; nothing is consumed, so callers read the fields afterwards.
        if (remaining < size)
            throw new EndOfStreamException(
                $"STOC {id}: {remaining} bytes, expected {size}");
    }

    /// <summary>Skips up to <paramref name="count"/> padding bytes,
    /// stopping early at the end of the buffer.</summary>
    internal static void SkipPadding(BinaryReader reader, int count)
    {
        var remaining = Remaining(reader);
        if (remaining <= 0) return;
        // Reads min(count, remaining): with 3 requested and 1 left, one byte is skipped and no
        // exception is thrown.
        reader.ReadBytes(count < remaining ? count : (int)remaining);
    }

    internal static void WritePadding(BinaryWriter writer, int count)
    {
        for (var i = 0; i < count; i++)
            writer.Write((byte)0);
    }

    public static readonly ErrorMsgCodec ErrorMsg = new();
    public static readonly HandResultAnnounceCodec HandResult = new();
    public static readonly HostInfoCodec JoinGame = new();
    public static readonly TypeChangeCodec TypeChange = new();
    public static readonly TimeLimitCodec TimeLimit = new();
    public static readonly ServerChatCodec Chat = new();
    public static readonly PlayerEnterCodec HsPlayerEnter = new();
    public static readonly PlayerChangeCodec HsPlayerChange = new();
    public static readonly WatchChangeCodec HsWatchChange = new();
    public static readonly DeckCountCodec DeckCount = new();
    /// <summary>
    /// The Size passed here is the wrapped body size only, and StampedCodec adds the two seat
    /// bytes.
    /// </summary>
    public static readonly StampedCodec<Capability> Capability =
        new(StocMessage.Capability, LobbyCodecs.Capability, CapabilityCodec.Size);
    public static readonly StampedCodec<AppearanceState> Appearance =
        new(StocMessage.Appearance, LobbyCodecs.Appearance, AppearanceCodec.Size);
    public static readonly StampedCodec<DialogueLine> Dialogue =
        new(StocMessage.Dialogue, LobbyCodecs.Dialogue, DialogueCodec.Size);
    public static readonly SetupPairsCodec SetupPairs = new();
    public static readonly SeatPlanStateCodec SeatPlan = new();
    public static readonly RoomRestartingCodec RoomRestarting = new();
    public static readonly RestartStatusCodec RestartStatus = new();
    public static readonly SeatResumeResultCodec SeatResumeResult = new();
    public static readonly RestartOpenedCodec RestartOpened = new();
    public static readonly StampedCodec<SeatState> SeatState =
        new(StocMessage.SeatState, LobbyCodecs.SeatState, SeatStateCodec.Size);
    public static readonly MatchOverCodec MatchOver = new();
    public static readonly CoinTossCodec CoinToss = new();
    public static readonly DeckListCodec DeckList = new();
    public static readonly StampedCodec<ProfileState> Profile =
        new(StocMessage.Profile, LobbyCodecs.Profile, ProfileCodec.Size);
    public static readonly AttackPreviewResultCodec AttackPreview = new();
    public static readonly TagPartnerCardsCodec TagPartnerCards = new();
}
