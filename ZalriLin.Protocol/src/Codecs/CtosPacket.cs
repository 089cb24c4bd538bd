using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

/// <summary>Shared by the codecs that build a payload up in separate pieces
/// and then hand back bytes.</summary>
public static class CtosPacket
{
    /// <summary>
    /// Returns a writer whose stream already holds the one-byte message id, so the body written
    /// next follows it directly.
    /// </summary>
    public static BinaryWriter Begin(CtosMessage id)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)id);
        return w;
    }
}

/// <summary>A message whose body is empty.</summary>
public sealed class EmptyPayloadCodec : ICtosCodec<NoPayload>
{
    public CtosMessage Id { get; }

    public EmptyPayloadCodec(CtosMessage id) => Id = id;

    public void Write(BinaryWriter writer) { }
    public void Write(BinaryWriter writer, NoPayload payload) { }
    /// <summary>
    /// Reads nothing, so any bytes left in the body stay unread.
    /// </summary>
    public NoPayload Read(BinaryReader reader) => default;
}
