using Xunit;
using ZalriLin.Protocol.Framing;

namespace ZalriLin.Tests.Protocol;

public class FramingTests
{
    private static byte[] Frame(byte id, byte[] payload) => Wire.Bytes(w => FrameCodec.Write(w, id, payload));

    [Fact]
    public void Write_prefixes_a_little_endian_length_that_counts_the_id()
    {
        var payload = new byte[260];
        payload[0] = 0xAA;
        payload[^1] = 0xBB;
        var wire = Frame(0x19, payload);

        Assert.Equal(2 + 1 + 260, wire.Length);
        Assert.Equal(new byte[] { 0x05, 0x01 }, wire[..2]);
        Assert.Equal(261, FrameCodec.ReadLength(wire));
        Assert.Equal(new byte[] { 0x19, 0xAA }, wire[2..4]);
        Assert.Equal(0xBB, wire[^1]);

        // The packet form (id already in front) puts the same bytes on the wire.
        var packet = new byte[] { 0x19 }.Concat(payload).ToArray();
        Assert.Equal(wire, Wire.Bytes(w => FrameCodec.Write(w, packet)));
        // A missing payload leaves a frame holding only the id.
        Assert.Equal(new byte[] { 1, 0, 0x15 }, Frame(0x15, null));
    }

    [Fact]
    public void Extractor_holds_a_frame_fed_in_pieces_until_its_last_byte_arrives()
    {
        var wire = Frame(0x13, new byte[] { 1, 2, 3 });
        var extractor = new FrameExtractor();
        for (int i = 0; i < wire.Length - 1; i++)
        {
            // Only `count` bytes of the chunk are taken: the trailing 0xEE never enters.
            extractor.Feed(new[] { wire[i], (byte)0xEE }, 1);
            Assert.False(extractor.TryTake(out _));
        }
        Assert.Equal(wire.Length - 1, extractor.Buffered);

        extractor.Feed(new[] { wire[^1] }, 1);
        Assert.True(extractor.TryTake(out var packet));
        Assert.Equal(new byte[] { 0x13, 1, 2, 3 }, packet);
        Assert.Equal(0, extractor.Buffered);
        Assert.False(extractor.TryTake(out _));
    }

    [Fact]
    public void Extractor_splits_several_frames_from_one_chunk_and_keeps_the_partial_tail()
    {
        var first = Frame(1, new byte[] { 10 });
        var second = Frame(2, null);
        var third = Frame(3, new byte[] { 30, 31, 32 });
        var chunk = first.Concat(second).Concat(third[..3]).ToArray();

        var extractor = new FrameExtractor();
        extractor.Feed(chunk, chunk.Length + 100); // a count past the chunk is clamped
        Assert.True(extractor.TryTake(out var a));
        Assert.True(extractor.TryTake(out var b));
        Assert.False(extractor.TryTake(out _));
        Assert.Equal(new byte[] { 1, 10 }, a);
        Assert.Equal(new byte[] { 2 }, b);
        Assert.Equal(3, extractor.Buffered);

        extractor.Feed(third[3..], third.Length - 3);
        Assert.True(extractor.TryTake(out var c));
        Assert.Equal(new byte[] { 3, 30, 31, 32 }, c);
    }

    [Fact]
    public void Extractor_keeps_every_byte_while_its_buffer_grows_and_compacts()
    {
        // Frames larger than the starting buffer, fed in 3000-byte slices, make the extractor
        // grow its buffer and later slide live bytes to the front.
        var random = new Random(7);
        var payloads = new[] { 5000, 3000, 4000, 100, 9000 }
            .Select(n => { var p = new byte[n]; random.NextBytes(p); return p; }).ToArray();
        var stream = payloads.SelectMany((p, i) => Frame((byte)i, p)).ToArray();

        var extractor = new FrameExtractor();
        var taken = new List<byte[]>();
        for (int offset = 0; offset < stream.Length; offset += 3000)
        {
            int n = Math.Min(3000, stream.Length - offset);
            extractor.Feed(stream[offset..(offset + n)], n);
            while (extractor.TryTake(out var packet)) taken.Add(packet);
        }

        Assert.Equal(payloads.Length, taken.Count);
        for (int i = 0; i < payloads.Length; i++)
        {
            Assert.Equal(i, taken[i][0]);
            Assert.Equal(payloads[i], taken[i][1..]);
        }
        Assert.Equal(0, extractor.Buffered);
    }

    [Fact]
    public void Extractor_drops_and_counts_empty_frames()
    {
        var chunk = new byte[] { 0, 0, 0, 0 }.Concat(Frame(7, new byte[] { 1 })).Concat(new byte[] { 0, 0 }).ToArray();
        var extractor = new FrameExtractor();
        extractor.Feed(chunk, chunk.Length);

        // Both leading empty frames are skipped within the one call that returns the real frame.
        Assert.True(extractor.TryTake(out var packet));
        Assert.Equal(new byte[] { 7, 1 }, packet);
        Assert.Equal(2, extractor.DroppedEmpty);

        Assert.False(extractor.TryTake(out _));
        Assert.Equal(3, extractor.DroppedEmpty);
        Assert.Equal(0, extractor.Buffered);
    }

    [Fact]
    public void Writer_refuses_an_oversized_frame_before_writing_anything()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // 65534 payload bytes + the id make 65535, one past the ceiling.
        Assert.Throws<ArgumentException>(() => FrameCodec.Write(writer, 1, new byte[FrameCodec.MaxFrame]));
        Assert.Throws<ArgumentException>(() => FrameCodec.Write(writer, new byte[FrameCodec.MaxFrame + 1]));
        Assert.Throws<ArgumentException>(() => FrameCodec.Write(writer, Array.Empty<byte>()));
        writer.Flush();
        Assert.Equal(0, stream.Length);

        // The largest frame is written, and the extractor accepts it whole.
        FrameCodec.Write(writer, 1, new byte[FrameCodec.MaxFrame - 1]);
        writer.Flush();
        var wire = stream.ToArray();
        Assert.Equal(new byte[] { 0xFE, 0xFF }, wire[..2]);
        var extractor = new FrameExtractor();
        extractor.Feed(wire, wire.Length);
        Assert.True(extractor.TryTake(out var packet));
        Assert.Equal(FrameCodec.MaxFrame, packet.Length);
    }

    [Fact]
    public void Extractor_faults_for_good_on_an_oversized_length()
    {
        var good = Frame(1, new byte[] { 9 });
        var chunk = good.Concat(new byte[] { 0xFF, 0xFF, 1, 2 }).ToArray();
        var extractor = new FrameExtractor();
        extractor.Feed(chunk, chunk.Length);

        // The frame ahead of the bad header is still delivered.
        Assert.True(extractor.TryTake(out _));
        Assert.False(extractor.TryTake(out _));
        Assert.True(extractor.Faulted);

        // Later input is ignored and no frame is ever taken again.
        int buffered = extractor.Buffered;
        extractor.Feed(good, good.Length);
        Assert.False(extractor.TryTake(out _));
        Assert.True(extractor.Faulted);
        Assert.Equal(buffered, extractor.Buffered);
    }
}
