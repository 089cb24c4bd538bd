/*
 * Client-to-server codecs for three lobby messages: chat text and an external host as UTF-16
 * strings bounded by LobbyCodecs limits, and a kick target as one byte. Each Write and Read pair
 * keeps the same field order, so changing one side means changing the other.
 */
using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

public sealed class ChatCodec : ICtosCodec<Chat>
{
    public CtosMessage Id => CtosMessage.Chat;

    public void Write(BinaryWriter writer, Chat payload)
        => UnicodeCodec.WriteTerminated(writer, payload.Text,
            LobbyCodecs.ChatChars);

    public Chat Read(BinaryReader reader)
        => new(UnicodeCodec.ReadTerminated(reader, LobbyCodecs.ChatChars));
}

public sealed class KickCodec : ICtosCodec<Kick>
{
    public CtosMessage Id => CtosMessage.HsKick;

    public void Write(BinaryWriter writer, Kick payload)
        => writer.Write(payload.Position);

    public Kick Read(BinaryReader reader)
        => new(reader.ReadByte());
}

public sealed class ExternalAddressCodec : ICtosCodec<ExternalAddress>
{
    public CtosMessage Id => CtosMessage.ExternalAddress;

    public void Write(BinaryWriter writer, ExternalAddress payload)
    {
        // Four zero bytes precede the host, and Read discards the same four bytes so both sides
        // stay aligned.
        writer.Write(0u);
        UnicodeCodec.WriteTerminated(writer, payload.Host,
            LobbyCodecs.HostChars);
    }

    public ExternalAddress Read(BinaryReader reader)
    {
        _ = reader.ReadUInt32();
        return new ExternalAddress(
            UnicodeCodec.ReadTerminated(reader, LobbyCodecs.HostChars));
    }
}
