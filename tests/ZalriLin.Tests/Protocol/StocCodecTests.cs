/*
 * Round-trips the server-to-client codecs and pins their byte layouts by offset. Each codec
 * handles a cut body in its own way: some read the missing tail as zero, others throw
 * EndOfStreamException. The list codecs throw InvalidDataException past 250 deck entries. Stamped
 * relays carry a seat ahead of their payload and are checked against each codec's stated size
 * through Wire.SizedStoc. Setup pairs are covered both as a message and as a length-prefixed
 * replay block.
 */
using Xunit;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Tests.Protocol;

/// <summary>The server-to-client codecs of StocMessages.cs and ErrorMsgCodec.cs, the stamped
/// relays and the setup pairs.</summary>
public class StocCodecTests
{
    [Fact]
    public void HostInfo_is_twenty_bytes_with_padding_and_throws_on_a_short_body()
    {
        var info = new HostInfo(0xA1B2C3D4, 5, 2, 4, true, false, 8000, 5, 1, 180);
        var bytes = Wire.Write(StocCodecs.JoinGame, info);

        Assert.Equal(20, bytes.Length);
        // Bytes 7 and 8 are the two flags, true then false. Bytes 9 to 11 are padding before the
        // 32-bit 8000 at offset 12.
        Assert.Equal(new byte[] { 1, 0, 0, 0, 0 }, bytes[7..12]);
        Assert.Equal(8000, BitConverter.ToInt32(bytes, 12));
        Assert.Equal(info, Wire.ReadAll(StocCodecs.JoinGame, bytes));

        bytes[8] = 7; // any nonzero flag byte reads as true
        Assert.True(StocCodecs.JoinGame.Read(Wire.Reader(bytes)).NoShuffleDeck);

        // Twelve bytes stop right before the 32-bit value, so the read throws instead of
        // defaulting it.
        Assert.Throws<EndOfStreamException>(() => StocCodecs.JoinGame.Read(Wire.Reader(bytes[..12])));
    }

    [Fact]
    public void TypeChange_and_PlayerChange_pack_two_nibbles()
    {
        // One byte holds two nibbles: the low one is the position and the high one the host flag.
        // 0x83 reads as host and 0x05 does not.
        Assert.Equal(new byte[] { 0x12 }, Wire.Write(StocCodecs.TypeChange, new TypeChange(2, true)));
        var typeChange = StocCodecs.TypeChange.Read(Wire.Reader(0x83));
        Assert.Equal(3, typeChange.Position);
        Assert.True(typeChange.IsHost);
        Assert.False(StocCodecs.TypeChange.Read(Wire.Reader(0x05)).IsHost);

        // PlayerChange packs the other way round, with position in the high nibble and kind in the
        // low. So 0x29 is position 2 with kind 9, which reads as Ready.
        Assert.Equal(new byte[] { 0x13 }, Wire.Write(StocCodecs.HsPlayerChange, new PlayerChange(1, 3)));
        var change = Wire.ReadAll(StocCodecs.HsPlayerChange, new byte[] { 0x29 });
        Assert.Equal(2, change.Position);
        Assert.Equal(PlayerChangeKind.Ready, change.Kind);
    }

    [Fact]
    public void TimeLimit_reads_a_missing_time_as_zero()
    {
        var bytes = Wire.Write(StocCodecs.TimeLimit, new TimeLimit(1, 300));
        // A player byte, one padding byte, then 300 as little-endian 16-bit 2C 01.
        Assert.Equal(new byte[] { 1, 0, 0x2C, 0x01 }, bytes);
        Assert.Equal(new TimeLimit(1, 300), Wire.ReadAll(StocCodecs.TimeLimit, bytes));
        // Three bytes hold only half of the time field, and it reads as 0 rather than throwing.
        Assert.Equal(new TimeLimit(1, 0), StocCodecs.TimeLimit.Read(Wire.Reader(bytes[..3])));
    }

    [Fact]
    public void Chat_and_PlayerEnter_carry_their_text_fields()
    {
        var chat = Wire.Write(StocCodecs.Chat, new ServerChat(3, "hi"));
        // The player is a 16-bit field, 3 0, ahead of terminated UTF-16 text.
        Assert.Equal(new byte[] { 3, 0, (byte)'h', 0, (byte)'i', 0, 0, 0 }, chat);
        Assert.Equal(new ServerChat(3, "hi"), Wire.ReadAll(StocCodecs.Chat, chat));

        var enter = Wire.Write(StocCodecs.HsPlayerEnter, new PlayerEnter("Lin", 2));
        // A fixed name field of NameChars units, followed by a one-byte position.
        Assert.Equal(StocCodecs.NameChars * 2 + 1, enter.Length);
        Assert.Equal(new PlayerEnter("Lin", 2), Wire.ReadAll(StocCodecs.HsPlayerEnter, enter));
        // A missing position byte reads as 0.
        Assert.Equal(new PlayerEnter("Lin", 0), StocCodecs.HsPlayerEnter.Read(Wire.Reader(enter[..^1])));
    }

    [Fact]
    public void DeckCount_and_WatchChange_keep_their_sixteen_bit_fields_in_order()
    {
        var counts = new DeckCount(40, 15, 14, 41, 13, 12);
        var bytes = Wire.Write(StocCodecs.DeckCount, counts);
        Assert.Equal(12, bytes.Length);
        // Six 16-bit counts in constructor order, so offsets 4 and 6 hold the third and fourth
        // values.
        Assert.Equal(14, BitConverter.ToInt16(bytes, 4));
        Assert.Equal(41, BitConverter.ToInt16(bytes, 6));
        Assert.Equal(counts, Wire.ReadAll(StocCodecs.DeckCount, bytes));

        var watch = Wire.Write(StocCodecs.HsWatchChange, new WatchChange(300));
        Assert.Equal(new byte[] { 0x2C, 0x01 }, watch);
        Assert.Equal(300, Wire.ReadAll(StocCodecs.HsWatchChange, watch).Count);
    }

    [Fact]
    public void ErrorMsg_and_HandResult_tolerate_a_cut_tail()
    {
        var error = Wire.Write(StocCodecs.ErrorMsg, new ErrorMsg(2, 0x1348));
        // A one-byte type, three padding bytes, then the 32-bit code 0x1348 as 48 13 00 00.
        Assert.Equal(new byte[] { 2, 0, 0, 0, 0x48, 0x13, 0, 0 }, error);
        Assert.Equal(new ErrorMsg(2, 0x1348), Wire.ReadAll(StocCodecs.ErrorMsg, error));
        // Cut to five bytes, the code is partly present, yet the whole code reads as 0 rather than
        // throwing.
        Assert.Equal(new ErrorMsg(2, 0), StocCodecs.ErrorMsg.Read(Wire.Reader(error[..5])));

        var hand = Wire.Write(StocCodecs.HandResult, new HandResultAnnounce(1, 3));
        Assert.Equal(new HandResultAnnounce(1, 3), Wire.ReadAll(StocCodecs.HandResult, hand));
        // One byte gives the first field and defaults the second to 0, but an empty body still
        // throws.
        Assert.Equal(new HandResultAnnounce(1, 0), StocCodecs.HandResult.Read(Wire.Reader(1)));
        Assert.Throws<EndOfStreamException>(() => StocCodecs.HandResult.Read(Wire.Reader()));
    }

    [Fact]
    public void CoinToss_is_four_bytes_checked_up_front()
    {
        var toss = new CoinTossAnnounce(1, 1, CoinTossAnnounce.NoFace, 10);
        var back = Wire.SizedStoc(StocCodecs.CoinToss, toss, CoinTossCodec.Size);
        Assert.Equal(toss, back);
        // NoFace goes out as 255, and the four fields keep constructor order.
        Assert.Equal(new byte[] { 1, 1, 255, 10 }, Wire.Write(StocCodecs.CoinToss, toss));
    }

    [Fact]
    public void DeckList_round_trips_and_refuses_more_than_250_cards_or_a_short_body()
    {
        var list = new DeckList(1, 2, DeckListKind.Ordered, new[] { 10, 20, -5 });
        var bytes = Wire.Write(StocCodecs.DeckList, list);
        // The header is followed by 4 bytes per code, and the negative code -5 round-trips
        // unchanged.
        Assert.Equal(DeckListCodec.HeaderSize + 3 * 4, bytes.Length);
        var back = Wire.ReadAll(StocCodecs.DeckList, bytes);
        Assert.Equal((1, 2, DeckListKind.Ordered), (back.Version, back.Side, back.Kind));
        Assert.Equal(list.Codes, back.Codes);

        // 250 codes read back, while 251 throw InvalidDataException. Bodies one byte short, or cut
        // to four bytes, throw EndOfStreamException.
        var full = Wire.Write(StocCodecs.DeckList, new DeckList(0, DeckListKind.Sorted, new int[250]));
        Assert.Equal(250, Wire.ReadAll(StocCodecs.DeckList, full).Codes.Length);
        var tooMany = Wire.Write(StocCodecs.DeckList, new DeckList(0, DeckListKind.Sorted, new int[251]));
        Assert.Throws<InvalidDataException>(() => StocCodecs.DeckList.Read(Wire.Reader(tooMany)));

        Assert.Throws<EndOfStreamException>(() => StocCodecs.DeckList.Read(Wire.Reader(bytes[..^1])));
        Assert.Throws<EndOfStreamException>(() => StocCodecs.DeckList.Read(Wire.Reader(bytes[..4])));
    }

    [Fact]
    public void TagPartnerCards_round_trips_and_refuses_more_than_250_deck_cards_or_a_short_body()
    {
        var cards = new TagPartnerCards(1, 2, new[] { 0x80000001u, 5u }, new[] { 7u }, new[] { 100, 200, 300 });
        var bytes = Wire.Write(StocCodecs.TagPartnerCards, cards);
        // The header starts with the version and side bytes. After it, hand, extra and deck hold 2
        // + 1 + 3 codes of 4 bytes each.
        Assert.Equal(TagPartnerCardsCodec.HeaderSize + 6 * 4, bytes.Length);
        Assert.Equal(new byte[] { 1, 2 }, bytes[..2]);

        var back = Wire.ReadAll(StocCodecs.TagPartnerCards, bytes);
        Assert.Equal((1, 2), (back.Version, back.Side));
        // The high bit of 0x80000001 survives, since hand and extra are unsigned codes.
        Assert.Equal(cards.Hand, back.Hand);
        Assert.Equal(cards.Extra, back.Extra);
        Assert.Equal(cards.Deck, back.Deck);

        // Null hand and extra with 251 deck codes still trip the cap on deck cards.
        var tooMany = Wire.Write(StocCodecs.TagPartnerCards, new TagPartnerCards(0, null, null, new int[251]));
        Assert.Throws<InvalidDataException>(() => StocCodecs.TagPartnerCards.Read(Wire.Reader(tooMany)));
        Assert.Throws<EndOfStreamException>(() => StocCodecs.TagPartnerCards.Read(Wire.Reader(bytes[..^1])));
        Assert.Throws<EndOfStreamException>(() => StocCodecs.TagPartnerCards.Read(Wire.Reader(bytes[..6])));
    }

    [Fact]
    public void Stamped_relays_put_the_seat_first_and_require_their_whole_size()
    {
        var capability = new Capability(Capability.ProtocolVersion, FeatureFlags.All);
        var cap = Wire.SizedStoc(StocCodecs.Capability, new Stamped<Capability>(3, capability), CapabilityCodec.StampedSize);
        Assert.Equal(3, cap.Seat);
        Assert.Equal(capability, cap.Payload);
        // The seat, 3, leads the encoding in the first two bytes, ahead of the Capability payload.
        Assert.Equal(new byte[] { 3, 0, 9, 0 }, Wire.Write(StocCodecs.Capability, cap)[..4]);
        Assert.True(cap.Payload.Has(FeatureFlags.SetupPairs));

        var look = Wire.SizedStoc(StocCodecs.Appearance,
            new Stamped<AppearanceState>(1, new AppearanceState(new[] { 1, 2, 3 }, "deck", "char", "group")),
            AppearanceCodec.StampedSize).Payload;
        // Three items come back padded with zeros to eight.
        Assert.Equal(new[] { 1, 2, 3, 0, 0, 0, 0, 0 }, look.Items);
        Assert.Equal(("deck", "char", "group"), (look.DeckName, look.CharacterId, look.DeckGroup));

        var line = new DialogueLine(1, true, -2, 123, 456, "corpus", "event");
        Assert.Equal(line, Wire.SizedStoc(StocCodecs.Dialogue, new Stamped<DialogueLine>(0, line), DialogueCodec.StampedSize).Payload);

        var seat = new SeatState(SeatStateKind.PickingDeck, 30);
        Assert.Equal(seat, Wire.SizedStoc(StocCodecs.SeatState, new Stamped<SeatState>(2, seat), SeatStateCodec.StampedSize).Payload);

        var profile = new ProfileState("avatar", "frame");
        Assert.Equal(profile, Wire.SizedStoc(StocCodecs.Profile, new Stamped<ProfileState>(1, profile), ProfileCodec.StampedSize).Payload);
    }

    [Fact]
    public void SetupPairs_carry_a_seat_and_length_prefixed_tokens()
    {
        IReadOnlyList<SetupPair> pairs = new[] { new SetupPair("lp", "8000"), SetupPair.FromToken("mirror") };
        var bytes = Wire.Write(StocCodecs.SetupPairs, new Stamped<IReadOnlyList<SetupPair>>(1, pairs));
        // Seat 1 and a pair count of 2 come first as 16-bit values. Then each token follows as a
        // 16-bit length and its bytes: 7 for lp=8000.
        Assert.Equal(new byte[] { 1, 0, 2, 0, 7, 0, (byte)'l', (byte)'p', (byte)'=' }, bytes[..9]);

        var back = Wire.ReadAll(StocCodecs.SetupPairs, bytes);
        Assert.Equal(1, back.Seat);
        // FromToken("mirror") reads back as key mirror with an empty value.
        Assert.Equal(new[] { ("lp", "8000"), ("mirror", "") }, back.Payload.Select(p => (p.Key, p.Value)));

        Assert.Throws<EndOfStreamException>(() => StocCodecs.SetupPairs.Read(Wire.Reader(bytes[..^1])));

        var none = Wire.Write(StocCodecs.SetupPairs, new Stamped<IReadOnlyList<SetupPair>>(0, null));
        // A null payload writes only the seat and the count, 4 bytes, and reads back as an empty
        // list.
        Assert.Equal(4, none.Length);
        Assert.Empty(Wire.ReadAll(StocCodecs.SetupPairs, none).Payload);
    }

    [Fact]
    public void The_replay_setup_block_is_length_prefixed_and_read_within_its_length()
    {
        IReadOnlyList<SetupPair> pairs = new[] { new SetupPair("a", "1"), new SetupPair("b", "2") };
        var plain = Wire.Bytes(w => SetupPairsCodec.WriteBlock(w, pairs));
        var replay = Wire.Bytes(w => SetupPairsCodec.WriteReplayBlock(w, pairs));
        // The replay block is the plain block behind a 32-bit length of that block.
        Assert.Equal((uint)plain.Length, BitConverter.ToUInt32(replay, 0));
        Assert.Equal(plain, replay[4..]);

        // Bytes inside the prefixed length but past the pairs are skipped with the block.
        var padded = plain.Concat(new byte[] { 0xEE, 0xEE }).ToArray();
        // The 0x42 after the block shows where the reader has to stand once ReadReplayBlock
        // returns.
        var stream = BitConverter.GetBytes((uint)padded.Length).Concat(padded).Append((byte)0x42).ToArray();
        var reader = Wire.Reader(stream);
        Assert.Equal(new[] { "a=1", "b=2" }, SetupPairsCodec.ReadReplayBlock(reader).Select(p => p.Token));
        Assert.Equal(0x42, reader.ReadByte());

        // A block one byte shorter than its prefix throws.
        Assert.Throws<EndOfStreamException>(() => SetupPairsCodec.ReadReplayBlock(Wire.Reader(replay[..^1])));
    }
}
