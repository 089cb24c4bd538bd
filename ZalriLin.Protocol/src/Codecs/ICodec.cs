namespace ZalriLin.Protocol.Codecs;

using System.IO;
using ZalriLin.Protocol.Contracts;

/// <summary>Codec for one CTOS client message.</summary>
public interface ICtosCodec<T>
{
    CtosMessage Id { get; }

    void Write(BinaryWriter writer, T payload);

    T Read(BinaryReader reader);
}

/// <summary>
/// Codec for one STOC server message.
/// </summary>
public interface IStocCodec<T>
{
    StocMessage Id { get; }

    T Read(BinaryReader reader);

    void Write(BinaryWriter writer, T payload);
}
