using Xunit;
using ZalriLin.Protocol.Codecs;

namespace ZalriLin.Tests.Protocol;

public class UnicodeCodecTests
{
    private static byte[] Fixed(string text, int chars) => Wire.Bytes(w => UnicodeCodec.WriteFixed(w, text, chars));
    private static byte[] Terminated(string text, int max) => Wire.Bytes(w => UnicodeCodec.WriteTerminated(w, text, max));

    [Fact]
    public void WriteFixed_fills_the_whole_width_and_clips_to_keep_a_terminator()
    {
        var clipped = Fixed("Hello", 4);
        Assert.Equal(new byte[] { (byte)'H', 0, (byte)'e', 0, (byte)'l', 0, 0, 0 }, clipped);
        Assert.Equal("Hel", UnicodeCodec.ReadFixed(Wire.Reader(clipped), 4));

        Assert.Equal(new byte[] { (byte)'H', 0, (byte)'i', 0, 0, 0, 0, 0 }, Fixed("Hi", 4));
        Assert.Equal(new byte[8], Fixed(null, 4));

        // UTF-16 little-endian: the euro sign U+20AC goes out as AC 20.
        var euro = Fixed("é€", 3);
        Assert.Equal(new byte[] { 0xE9, 0x00, 0xAC, 0x20, 0, 0 }, euro);
        Assert.Equal("é€", UnicodeCodec.ReadFixed(Wire.Reader(euro), 3));
    }

    [Fact]
    public void Clipping_never_splits_a_surrogate_pair()
    {
        const string text = "ab\U0001F600"; // "ab" + a surrogate pair: four UTF-16 units

        // Room for three units would cut the pair; the whole pair is dropped instead.
        Assert.Equal("ab", UnicodeCodec.ReadFixed(Wire.Reader(Fixed(text, 4)), 4));
        var terminated = Terminated(text, 4);
        Assert.Equal(6, terminated.Length);
        Assert.Equal("ab", UnicodeCodec.ReadTerminated(Wire.Reader(terminated), 4));

        // With room for four units the pair stays whole.
        Assert.Equal(text, UnicodeCodec.ReadFixed(Wire.Reader(Fixed(text, 5)), 5));
        Assert.Equal(text, UnicodeCodec.ReadTerminated(Wire.Reader(Terminated(text, 5)), 5));
    }

    [Fact]
    public void ReadFixed_always_consumes_its_whole_field()
    {
        var reader = Wire.Reader(Fixed("ab", 4).Append((byte)0x42).ToArray());
        Assert.Equal("ab", UnicodeCodec.ReadFixed(reader, 4));
        Assert.Equal(0x42, reader.ReadByte());

        // An unterminated field takes the whole width.
        var full = new byte[] { (byte)'w', 0, (byte)'x', 0, (byte)'y', 0 };
        Assert.Equal("wxy", UnicodeCodec.ReadFixed(Wire.Reader(full), 3));

        // A stream that ends early gives the text it holds; an odd trailing byte is dropped.
        Assert.Equal("wx", UnicodeCodec.ReadFixed(Wire.Reader(full[..5]), 3));
    }

    [Fact]
    public void Terminated_text_is_as_long_as_its_text_and_reads_up_to_its_nul()
    {
        var bytes = Terminated("abcd", 3);
        Assert.Equal(new byte[] { (byte)'a', 0, (byte)'b', 0, 0, 0 }, bytes);

        // The NUL is consumed, so the next field follows directly.
        var reader = Wire.Reader(Terminated("hi", 8).Append((byte)0x42).ToArray());
        Assert.Equal("hi", UnicodeCodec.ReadTerminated(reader, 8));
        Assert.Equal(0x42, reader.ReadByte());

        // Reading stops at maxChars, leaving whatever follows in the stream.
        var capped = Wire.Reader((byte)'a', 0, (byte)'b', 0, 0, 0);
        Assert.Equal("ab", UnicodeCodec.ReadTerminated(capped, 2));
        Assert.Equal(4, capped.BaseStream.Position);

        // The end of the stream ends the text without an error.
        Assert.Equal("a", UnicodeCodec.ReadTerminated(Wire.Reader((byte)'a', 0, (byte)'b'), 8));
    }
}
