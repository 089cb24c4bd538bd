using ZalriLin.Protocol;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

/// <summary>
/// The size of the seat prefix a stamped message carries.
/// </summary>
public static class StampedCodec
{
    public const int SeatBytes = 2;
}
