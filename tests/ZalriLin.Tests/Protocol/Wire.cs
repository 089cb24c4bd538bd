using Xunit;
using ZalriLin.Protocol.Codecs;

namespace ZalriLin.Tests.Protocol;

/// <summary>Byte helpers shared by the protocol tests: they only drive the codecs, never encode
/// by themselves.</summary>
internal static class Wire
{
    public static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) write(writer);
        return stream.ToArray();
    }

    public static BinaryReader Reader(params byte[] bytes) => new(new MemoryStream(bytes));

    public static byte[] Write<T>(ICtosCodec<T> codec, T value) => Bytes(w => codec.Write(w, value));

    public static byte[] Write<T>(IStocCodec<T> codec, T value) => Bytes(w => codec.Write(w, value));

    /// <summary>Reads <paramref name="bytes"/> and checks that Read took exactly what Write gave.</summary>
    public static T ReadAll<T>(ICtosCodec<T> codec, byte[] bytes)
    {
        var reader = Reader(bytes);
        var value = codec.Read(reader);
        Assert.Equal(bytes.Length, reader.BaseStream.Position);
        return value;
    }

    public static T ReadAll<T>(IStocCodec<T> codec, byte[] bytes)
    {
        var reader = Reader(bytes);
        var value = codec.Read(reader);
        Assert.Equal(bytes.Length, reader.BaseStream.Position);
        return value;
    }

    /// <summary>For the STOC codecs that check their whole size up front: Write gives exactly
    /// <paramref name="size"/> bytes, Read gives the value back, and a body one byte short is
    /// refused with an EndOfStreamException naming the message before anything is read.</summary>
    public static T SizedStoc<T>(IStocCodec<T> codec, T value, int size)
    {
        var bytes = Write(codec, value);
        Assert.Equal(size, bytes.Length);
        var back = ReadAll(codec, bytes);
        var shortBody = Reader(bytes[..^1]);
        var error = Assert.Throws<EndOfStreamException>(() => codec.Read(shortBody));
        Assert.Contains(codec.Id.ToString(), error.Message);
        Assert.Equal(0, shortBody.BaseStream.Position);
        return back;
    }

    public static byte[] Id(int first) => Enumerable.Range(first, 16).Select(i => (byte)i).ToArray();
}
