/*
 * Server-to-client codecs for room settings, seat and host flags, turn timers, chat, player entry
 * and seat changes, observer count and per-player deck counts. Each Read follows the byte order
 * its Write emits, including zero padding that keeps later fields at fixed offsets. Several
 * readers unpack two four-bit fields from one byte. A few default a trailing field to zero when
 * the body ends early instead of throwing.
 */
using System;
using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

public sealed class HostInfoCodec : IStocCodec<HostInfo>
{
    public StocMessage Id => StocMessage.JoinGame;

    public HostInfo Read(BinaryReader reader)
    {
        var lflist = reader.ReadUInt32();
        var rule = reader.ReadByte();
        var mode = reader.ReadByte();
        var duelRule = reader.ReadByte();
        var noCheckDeck = reader.ReadByte() != 0;
        var noShuffleDeck = reader.ReadByte() != 0;
        // Three padding bytes put StartLp at offset 12; if fewer bytes are left, SkipPadding stops
        // early and the following ReadInt32 throws.
        StocCodecs.SkipPadding(reader, 3);
        var startLp = reader.ReadInt32();
        var startHand = reader.ReadByte();
        var drawCount = reader.ReadByte();
        var timeLimit = reader.ReadUInt16();
        return new HostInfo(lflist, rule, mode, duelRule, noCheckDeck,
            noShuffleDeck, startLp, startHand, drawCount, timeLimit);
    }

    public void Write(BinaryWriter writer, HostInfo payload)
    {
        writer.Write(payload.Lflist);
        writer.Write(payload.Rule);
        writer.Write(payload.Mode);
        writer.Write(payload.DuelRule);
        writer.Write((byte)(payload.NoCheckDeck ? 1 : 0));
        writer.Write((byte)(payload.NoShuffleDeck ? 1 : 0));
        StocCodecs.WritePadding(writer, 3);
        writer.Write(payload.StartLp);
        writer.Write(payload.StartHand);
        writer.Write(payload.DrawCount);
        writer.Write(payload.TimeLimit);
    }
}

public sealed class TypeChangeCodec : IStocCodec<TypeChange>
{
    public StocMessage Id => StocMessage.TypeChange;

    public TypeChange Read(BinaryReader reader)
    {
        var packed = reader.ReadByte();
        // The low nibble is the position and the high nibble the host flag, so 0x13 reads as
        // position 3 with host true.
        return new TypeChange((byte)(packed & 0xF), ((packed >> 4) & 0xF) != 0);
    }

    public void Write(BinaryWriter writer, TypeChange payload)
        => writer.Write((byte)((payload.Position & 0xF) | (payload.IsHost ? 0x10 : 0)));
}

public sealed class TimeLimitCodec : IStocCodec<TimeLimit>
{
    public StocMessage Id => StocMessage.TimeLimit;

    public TimeLimit Read(BinaryReader reader)
    {
        var player = reader.ReadByte();
        StocCodecs.SkipPadding(reader, 1);
        // A body that ends right after the player byte gives LeftTime 0.
        var leftTime = StocCodecs.Remaining(reader) >= 2 ? reader.ReadUInt16() : (ushort)0;
        return new TimeLimit(player, leftTime);
    }

    public void Write(BinaryWriter writer, TimeLimit payload)
    {
        writer.Write(payload.Player);
        StocCodecs.WritePadding(writer, 1);
        writer.Write(payload.LeftTime);
    }
}

public sealed class ServerChatCodec : IStocCodec<ServerChat>
{
    public StocMessage Id => StocMessage.Chat;

    public ServerChat Read(BinaryReader reader)
        => new(reader.ReadUInt16(),
               UnicodeCodec.ReadTerminated(reader, StocCodecs.ChatChars));

    public void Write(BinaryWriter writer, ServerChat payload)
    {
        writer.Write(payload.Player);
        UnicodeCodec.WriteTerminated(writer, payload.Text,
            StocCodecs.ChatChars);
    }
}

public sealed class PlayerEnterCodec : IStocCodec<PlayerEnter>
{
    public StocMessage Id => StocMessage.HsPlayerEnter;

    public PlayerEnter Read(BinaryReader reader)
    {
        var name = UnicodeCodec.ReadFixed(reader, StocCodecs.NameChars);
        // A body holding only the name gives position 0.
        var position = StocCodecs.Remaining(reader) >= 1 ? reader.ReadByte() : (byte)0;
        return new PlayerEnter(name, position);
    }

    public void Write(BinaryWriter writer, PlayerEnter payload)
    {
        UnicodeCodec.WriteFixed(writer, payload.Name, StocCodecs.NameChars);
        writer.Write(payload.Position);
    }
}

public sealed class PlayerChangeCodec : IStocCodec<PlayerChange>
{
    public StocMessage Id => StocMessage.HsPlayerChange;

    public PlayerChange Read(BinaryReader reader)
    {
        var packed = reader.ReadByte();
        // Here the high nibble is the position and the low nibble the state, the reverse of
        // TypeChange; 0x21 gives position 2, state 1.
        return new PlayerChange((byte)((packed >> 4) & 0xF), (byte)(packed & 0xF));
    }

    public void Write(BinaryWriter writer, PlayerChange payload)
        => writer.Write((byte)((payload.Position << 4) | (payload.State & 0xF)));
}

public sealed class WatchChangeCodec : IStocCodec<WatchChange>
{
    public StocMessage Id => StocMessage.HsWatchChange;

    public WatchChange Read(BinaryReader reader) => new(reader.ReadUInt16());

    public void Write(BinaryWriter writer, WatchChange payload) => writer.Write(payload.Count);
}

public sealed class DeckCountCodec : IStocCodec<DeckCount>
{
    public StocMessage Id => StocMessage.DeckCount;

    /// <summary>
    /// Reads the three 0-suffixed counts and then the three 1-suffixed ones, matching Write's
    /// order, each as a signed 16-bit value.
    /// </summary>
    public DeckCount Read(BinaryReader reader)
        => new(reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16(),
               reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16());

    public void Write(BinaryWriter writer, DeckCount payload)
    {
        writer.Write(payload.Main0);
        writer.Write(payload.Extra0);
        writer.Write(payload.Side0);
        writer.Write(payload.Main1);
        writer.Write(payload.Extra1);
        writer.Write(payload.Side1);
    }
}
