/*
 * Client-to-server codecs for the player name, the join request and the deck upload. Names and
 * passwords use fixed-width UTF-16 fields from LobbyCodecs, so their byte size does not depend on
 * the text. UpdateDeck carries two int32 counts followed by int32 card ids, and its reader checks
 * each count against the bytes left before allocating.
 */
using System;
using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

public sealed class PlayerInfoCodec : ICtosCodec<PlayerInfo>
{
    public CtosMessage Id => CtosMessage.PlayerInfo;

    public void Write(BinaryWriter writer, PlayerInfo payload)
        => UnicodeCodec.WriteFixed(writer, payload.Name,
            LobbyCodecs.NameChars);

    public PlayerInfo Read(BinaryReader reader)
        => new(UnicodeCodec.ReadFixed(reader, LobbyCodecs.NameChars));
}

public sealed class JoinGameCodec : ICtosCodec<JoinGame>
{
    public CtosMessage Id => CtosMessage.JoinGame;

    public void Write(BinaryWriter writer, JoinGame payload)
    {
        writer.Write(payload.Version);
        // These two bytes fill the UInt16 that Read discards as clientver, so their value is not
        // kept on read.
        writer.Write((byte)204);
        writer.Write((byte)204);
        writer.Write(0u); // gameid
        UnicodeCodec.WriteFixed(writer, payload.Password,
            LobbyCodecs.PasswordChars);
    }

    public JoinGame Read(BinaryReader reader)
    {
        var version = reader.ReadUInt16();
        _ = reader.ReadUInt16(); // clientver
        _ = reader.ReadUInt32();
        return new JoinGame(version, UnicodeCodec.ReadFixed(reader,
            LobbyCodecs.PasswordChars));
    }
}

public sealed class UpdateDeckCodec : ICtosCodec<UpdateDeck>
{
    public CtosMessage Id => CtosMessage.UpdateDeck;

    public void Write(BinaryWriter writer, UpdateDeck payload)
    {
        // Main and extra share the first count, so Read returns them merged in its first list and
        // passes null for extra.
        writer.Write(payload.Main.Count + payload.Extra.Count);
        writer.Write(payload.Side.Count);
        WriteIds(writer, payload.Main);
        WriteIds(writer, payload.Extra);
        WriteIds(writer, payload.Side);
    }

    public UpdateDeck Read(BinaryReader reader)
    {
        var main = reader.ReadInt32();
        var side = reader.ReadInt32();
        var deckMain = ReadIds(reader, main);
        var deckSide = ReadIds(reader, side);
        return new UpdateDeck(deckMain, null, deckSide);
    }

    private static void WriteIds(BinaryWriter writer,
        System.Collections.Generic.IReadOnlyList<int> ids)
    {
        for (var i = 0; i < ids.Count; i++)
            writer.Write(ids[i]);
    }

    private static int[] ReadIds(BinaryReader reader, int count)
    {
        // A negative count, or one needing more bytes than remain, throws InvalidDataException.
        // The long cast keeps count * 4 from overflowing, for example with 600000000 cards.
        if (count < 0 || (long)count * 4 > StocCodecs.Remaining(reader))
            throw new InvalidDataException(
                $"CTOS {CtosMessage.UpdateDeck}: {count} cards, " +
                $"{StocCodecs.Remaining(reader)} bytes left");
        var ids = new int[count];
        for (var i = 0; i < count; i++)
            ids[i] = reader.ReadInt32();
        return ids;
    }
}
