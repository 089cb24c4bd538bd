/*
 * Checks the SeatIds helpers, which bring byte ids of any length, or null, to a 16-byte form. It
 * also checks the one helper that tests an id for all zeros without truncating it first.
 */
using Xunit;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Tests.Protocol;

public class SeatIdsTests
{
    [Fact]
    public void Fixed_pads_or_truncates_to_sixteen_bytes_in_a_new_array()
    {
        Assert.Equal(new byte[] { 1, 2 }.Concat(new byte[14]), SeatIds.Fixed(new byte[] { 1, 2 }));
        Assert.Equal(Wire.Id(1), SeatIds.Fixed(Wire.Id(1).Concat(new byte[] { 99, 98 }).ToArray()));
        Assert.Equal(new byte[16], SeatIds.Fixed(null));

        var source = Wire.Id(1);
        // Fixed returns a new array even when the source is already 16 bytes, so writing to the
        // copy leaves the source alone.
        var copy = SeatIds.Fixed(source);
        copy[0] = 200;
        Assert.Equal(1, source[0]);
    }

    [Fact]
    public void Same_compares_normalised_ids()
    {
        Assert.True(SeatIds.Same(null, new byte[16]));
        Assert.True(SeatIds.Same(new byte[] { 7 }, new byte[] { 7, 0, 0 }));
        Assert.True(SeatIds.Same(Wire.Id(1), Wire.Id(1).Append((byte)5).ToArray()));

        var other = Wire.Id(1);
        // Wire.Id(1) ends in a nonzero byte, so clearing byte 15 gives a different id.
        other[15] = 0;
        Assert.False(SeatIds.Same(Wire.Id(1), other));
    }

    [Fact]
    public void IsZero_scans_the_whole_value()
    {
        Assert.True(SeatIds.IsZero(null));
        Assert.True(SeatIds.IsZero(Array.Empty<byte>()));
        Assert.True(SeatIds.IsZero(new byte[16]));

        var late = new byte[20];
        // Byte 19 lies past the 16 bytes that Fixed keeps, yet IsZero still sees it.
        late[19] = 1;
        Assert.False(SeatIds.IsZero(late));
    }

    [Fact]
    public void Hex_is_32_uppercase_digits_and_reads_back_only_at_that_length()
    {
        var id = new byte[] { 0x00, 0xAB, 0x0F, 0xF0 }.Concat(Wire.Id(1)).ToArray(); // truncated to 16
        var hex = SeatIds.ToHex(id);
        Assert.Equal("00AB0FF00102030405060708090A0B0C", hex);
        Assert.Equal(new string('0', 32), SeatIds.ToHex(null));

        Assert.Equal(SeatIds.Fixed(id), SeatIds.FromHex(hex));
        Assert.Equal(SeatIds.Fixed(id), SeatIds.FromHex(hex.ToLowerInvariant()));
        // FromHex returns null unless it gets exactly 32 hex digits; 30 digits, 34 digits and a
        // non-hex pair all fail.
        Assert.Null(SeatIds.FromHex(hex[..30]));
        Assert.Null(SeatIds.FromHex(hex + "00"));
        Assert.Null(SeatIds.FromHex("ZZ" + hex[2..]));
    }
}
