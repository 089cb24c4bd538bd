using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

/// <summary>The server relay shape shared by Capability, Appearance,
/// Dialogue, SeatState and Profile: the producer's seat, followed by that
/// producer's own request body.</summary>
public sealed class StampedCodec<T> : IStocCodec<Stamped<T>>
{
    private readonly ICtosCodec<T> _payload;

    public StocMessage Id { get; }

    /// <summary>The exact body size a server emits and a client requires,
    /// the relayed seat header included.</summary>
    public int Size { get; }

    /// <summary>
    /// Size adds the two-byte seat to the inner body: SeatState's 4 bytes make 6.
    /// </summary>
    public StampedCodec(StocMessage id, ICtosCodec<T> payload, int payloadSize)
    {
        Id = id;
        _payload = payload;
        Size = StampedCodec.SeatBytes + payloadSize;
    }

    public Stamped<T> Read(BinaryReader reader)
    {
        // Checks the whole Size up front, so the inner codec cannot run out of bytes partway.
        var remaining = StocCodecs.Remaining(reader);
        if (remaining < Size)
            throw new EndOfStreamException(
                $"STOC {Id}: {remaining} bytes, expected {Size}");

        var seat = reader.ReadUInt16();
        return new Stamped<T>(seat, _payload.Read(reader));
    }

    public void Write(BinaryWriter writer, Stamped<T> payload)
    {
        // The seat goes out as 16 bits to match ReadUInt16; a larger value loses its high bits.
        writer.Write((ushort)payload.Seat);
        _payload.Write(writer, payload.Payload);
    }
}

/// <summary>
/// The size of the seat prefix a stamped message carries.
/// </summary>
public static class StampedCodec
{
    public const int SeatBytes = 2;
}
