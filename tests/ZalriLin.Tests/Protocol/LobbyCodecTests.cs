/*
 * Encodes each lobby and duel message, reads it back and pins the exact bytes. Text fields take
 * two bytes per character and counts are 32-bit little-endian. Several tests feed short or
 * inconsistent bodies to fix which exception each codec throws.
 */
using Xunit;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Tests.Protocol;

/// <summary>The client-to-server lobby and duel codecs.</summary>
public class LobbyCodecTests
{
    [Fact]
    public void PlayerInfo_is_a_fixed_width_name()
    {
        var bytes = Wire.Write(LobbyCodecs.PlayerInfo, new PlayerInfo("Zal"));
        // The name field is fixed width, NameChars units of two bytes each, however short the name
        // is.
        Assert.Equal(LobbyCodecs.NameChars * 2, bytes.Length);
        Assert.Equal("Zal", Wire.ReadAll(LobbyCodecs.PlayerInfo, bytes).Name);
    }

    [Fact]
    public void JoinGame_round_trips_version_and_password_and_throws_on_a_short_body()
    {
        var bytes = Wire.Write(LobbyCodecs.JoinGame, new JoinGame(0x1362, "pw"));
        Assert.Equal(2 + 2 + 4 + LobbyCodecs.PasswordChars * 2, bytes.Length);
        // 0x1362 goes out little-endian as 62 13. The next two bytes are 204 each and the four
        // after them are zero, all ahead of the fixed password field.
        Assert.Equal(new byte[] { 0x62, 0x13, 204, 204, 0, 0, 0, 0 }, bytes[..8]);

        var back = Wire.ReadAll(LobbyCodecs.JoinGame, bytes);
        Assert.Equal(0x1362, back.Version);
        Assert.Equal("pw", back.Password);

        // Three bytes end inside the second two-byte field, so the read runs off the stream.
        Assert.Throws<EndOfStreamException>(() => LobbyCodecs.JoinGame.Read(Wire.Reader(bytes[..3])));
    }

    [Fact]
    public void UpdateDeck_sends_main_and_extra_under_one_count_and_side_apart()
    {
        var deck = new UpdateDeck(new[] { 1, 2, 3 }, new[] { 40 }, new[] { 50, 60 });
        var bytes = Wire.Write(LobbyCodecs.UpdateDeck, deck);

        // Main and extra share the first count, 3 + 1 = 4, and side has the second, 2. Six 4-byte
        // codes follow.
        Assert.Equal(4 + 4 + 6 * 4, bytes.Length);
        Assert.Equal(4, BitConverter.ToInt32(bytes, 0));
        Assert.Equal(2, BitConverter.ToInt32(bytes, 4));

        var back = Wire.ReadAll(LobbyCodecs.UpdateDeck, bytes);
        // With one combined count on the wire, the extra code 40 reads back inside Main.
        Assert.Equal(new[] { 1, 2, 3, 40 }, back.Main);
        Assert.Empty(back.Extra);
        Assert.Equal(new[] { 50, 60 }, back.Side);
    }

    [Fact]
    public void UpdateDeck_refuses_counts_the_body_cannot_hold()
    {
        var deck = Wire.Write(LobbyCodecs.UpdateDeck, new UpdateDeck(new[] { 1 }, null, new[] { 2, 3 }));
        // Without the last four bytes the counts promise three codes but leave room for two. The
        // read throws InvalidDataException rather than running off the stream.
        Assert.Throws<InvalidDataException>(() => LobbyCodecs.UpdateDeck.Read(Wire.Reader(deck[..^4])));

        var negative = Wire.Bytes(w => { w.Write(-1); w.Write(0); });
        Assert.Throws<InvalidDataException>(() => LobbyCodecs.UpdateDeck.Read(Wire.Reader(negative)));

        // int.MaxValue * 4 would wrap negative in 32-bit arithmetic; it must still be refused
        // before anything is allocated.
        var huge = Wire.Bytes(w => { w.Write(int.MaxValue); w.Write(0); });
        Assert.Throws<InvalidDataException>(() => LobbyCodecs.UpdateDeck.Read(Wire.Reader(huge)));
    }

    [Fact]
    public void Chat_is_terminated_text_clipped_to_its_field()
    {
        var bytes = Wire.Write(LobbyCodecs.Chat, new Chat("gg"));
        // Terminated text is its text plus a two-byte NUL, so two characters give 6 bytes, not the
        // whole field.
        Assert.Equal(new byte[] { (byte)'g', 0, (byte)'g', 0, 0, 0 }, bytes);
        Assert.Equal("gg", Wire.ReadAll(LobbyCodecs.Chat, bytes).Text);

        var longText = new string('x', 300);
        var clipped = Wire.Write(LobbyCodecs.Chat, new Chat(longText));
        Assert.Equal(LobbyCodecs.ChatChars * 2, clipped.Length);
        // The output is clipped to ChatChars units, one of them the terminator, so ChatChars - 1
        // characters read back.
        Assert.Equal(longText[..(LobbyCodecs.ChatChars - 1)], Wire.ReadAll(LobbyCodecs.Chat, clipped).Text);
    }

    [Fact]
    public void Kick_and_external_address_keep_their_layouts()
    {
        var kick = Wire.Write(LobbyCodecs.HsKick, new Kick(3));
        Assert.Equal(new byte[] { 3 }, kick);
        Assert.Equal(3, Wire.ReadAll(LobbyCodecs.HsKick, kick).Position);

        var address = Wire.Write(LobbyCodecs.ExternalAddress, new ExternalAddress("h.example"));
        Assert.Equal(new byte[4], address[..4]);
        // Four zero bytes lead, then the host as terminated UTF-16: 4 + (9 + 1) * 2 = 24 bytes.
        Assert.Equal(4 + ("h.example".Length + 1) * 2, address.Length);
        Assert.Equal("h.example", Wire.ReadAll(LobbyCodecs.ExternalAddress, address).Host);
    }

    [Fact]
    public void Response_carries_its_bytes_verbatim_and_reads_every_byte_left()
    {
        var selection = new byte[] { 1, 0, 0, 0, 5 };
        Assert.Equal(selection, Wire.Write(DuelCodecs.Response, new Response(selection)));
        Assert.Empty(Wire.Write(DuelCodecs.Response, default(Response)));
        // The int overload writes a little-endian 32-bit value.
        Assert.Equal(new byte[] { 7, 0, 0, 0 }, Wire.Bytes(w => DuelCodecs.Response.Write(w, 7)));

        var reader = Wire.Reader(9, 1, 2, 3);
        reader.ReadByte(); // the id
        // Read takes every byte left after the id, here 1, 2, 3, leaving the position at 4.
        Assert.Equal(new byte[] { 1, 2, 3 }, DuelCodecs.Response.Read(reader).Bytes);
        Assert.Equal(4, reader.BaseStream.Position);
    }

    [Fact]
    public void HandResult_and_TpResult_are_one_byte()
    {
        var hand = Wire.Write(DuelCodecs.HandResult, new HandResult(2));
        Assert.Equal(new byte[] { 2 }, hand);
        Assert.Equal(2, Wire.ReadAll(DuelCodecs.HandResult, hand).Result);

        Assert.Equal(new byte[] { 1 }, Wire.Write(DuelCodecs.TpResult, new TpResult(true)));
        Assert.Equal(new byte[] { 0 }, Wire.Write(DuelCodecs.TpResult, new TpResult(false)));
        // Reading does not require exactly 1: a byte of 0x80 reads as going first.
        Assert.True(DuelCodecs.TpResult.Read(Wire.Reader(0x80)).GoFirst);
        Assert.False(DuelCodecs.TpResult.Read(Wire.Reader(0)).GoFirst);
    }
}
