/*
 * Server-to-client codecs for an error notice, a hand-result announcement, a coin toss, a deck
 * list and a tag partner's cards. The error and hand-result readers tolerate short bodies by
 * defaulting trailing fields to zero. The coin-toss, deck-list and partner-card readers call
 * StocCodecs.Require first and throw EndOfStreamException when bytes are missing. The two list
 * readers read a fixed header carrying counts, check the counts against limits and confirm that
 * four bytes per card remain before allocating arrays, so a corrupt count fails before any
 * allocation.
 */
using System;
using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs;

public sealed class ErrorMsgCodec : IStocCodec<ErrorMsg>
{
    public StocMessage Id => StocMessage.ErrorMsg;

    public ErrorMsg Read(BinaryReader reader)
    {
        var msg = reader.ReadByte();
        // SkipPadding stops at the buffer end, so a one-byte body still yields an ErrorMsg with
        // code 0; a five-byte body skips 3 and leaves 1, which is too few for the code.
        StocCodecs.SkipPadding(reader, 3);
        var code = StocCodecs.Remaining(reader) >= 4 ? reader.ReadInt32() : 0;
        return new ErrorMsg(msg, code);
    }

    public void Write(BinaryWriter writer, ErrorMsg payload)
    {
        writer.Write(payload.Msg);
        StocCodecs.WritePadding(writer, 3);
        writer.Write(payload.Code);
    }
}

public sealed class HandResultAnnounceCodec : IStocCodec<HandResultAnnounce>
{
    public StocMessage Id => StocMessage.HandResult;

    public HandResultAnnounce Read(BinaryReader reader)
    {
        var first = reader.ReadByte();
        // A one-byte body gives Second = 0, although Write always emits both bytes.
        var second = StocCodecs.Remaining(reader) >= 1 ? reader.ReadByte() : (byte)0;
        return new HandResultAnnounce(first, second);
    }

    public void Write(BinaryWriter writer, HandResultAnnounce payload)
    {
        writer.Write(payload.First);
        writer.Write(payload.Second);
    }
}

public sealed class CoinTossCodec : IStocCodec<CoinTossAnnounce>
{
    public const int Size = 4;

    public StocMessage Id => StocMessage.CoinToss;

    public CoinTossAnnounce Read(BinaryReader reader)
    {
        StocCodecs.Require(reader, Size, Id);
        return new CoinTossAnnounce(reader.ReadByte(), reader.ReadByte(),
            reader.ReadByte(), reader.ReadByte());
    }

    public void Write(BinaryWriter writer, CoinTossAnnounce payload)
    {
        writer.Write(payload.Version);
        writer.Write(payload.ChooserSeat);
        writer.Write(payload.Face);
        writer.Write(payload.ChooseSeconds);
    }
}

public sealed class DeckListCodec : IStocCodec<DeckList>
{
    public const int HeaderSize = 5;

    public StocMessage Id => StocMessage.DeckList;

    public DeckList Read(BinaryReader reader)
    {
        StocCodecs.Require(reader, HeaderSize, Id);
        var version = reader.ReadByte();
        var side = reader.ReadByte();
        var kind = (DeckListKind)reader.ReadByte();
        var count = reader.ReadUInt16();
        // The limit check comes before the size check and the allocation, so a count above
        // DeckList.MaxCards throws InvalidDataException without reading further.
        if (count > DeckList.MaxCards)
            throw new InvalidDataException(
                $"STOC {Id}: {count} cards, at most {DeckList.MaxCards}");
        // Each code takes four bytes, so a count of 40 needs 160 more bytes.
        StocCodecs.Require(reader, count * 4, Id);

        var codes = new int[count];
        for (var i = 0; i < count; i++)
            codes[i] = (int)reader.ReadUInt32();
        return new DeckList(version, side, kind, codes);
    }

    public void Write(BinaryWriter writer, DeckList payload)
    {
        writer.Write(payload.Version);
        writer.Write(payload.Side);
        writer.Write((byte)payload.Kind);
        writer.Write((ushort)payload.Codes.Length);
        foreach (var code in payload.Codes)
            writer.Write((uint)code);
    }
}

public sealed class TagPartnerCardsCodec : IStocCodec<TagPartnerCards>
{
    public const int HeaderSize = 7;

    public StocMessage Id => StocMessage.TagPartnerCards;

    public TagPartnerCards Read(BinaryReader reader)
    {
        StocCodecs.Require(reader, HeaderSize, Id);
        var version = reader.ReadByte();
        var side = reader.ReadByte();
        var hand = reader.ReadByte();
        var extra = reader.ReadByte();
        // A reserved byte; Write emits 0 in this position.
        _ = reader.ReadByte();
        var deck = reader.ReadUInt16();
        if (deck > TagPartnerCards.MaxDeckCards)
            throw new InvalidDataException(
                $"STOC {Id}: {deck} deck cards, at most {TagPartnerCards.MaxDeckCards}");
        // Hand and extra are single bytes and get no limit check of their own, so each is at most
        // 255; for example 5 hand, 15 extra and 40 deck need 240 bytes.
        StocCodecs.Require(reader, (hand + extra + deck) * 4, Id);

        var handIds = new uint[hand];
        for (var i = 0; i < hand; i++)
            handIds[i] = reader.ReadUInt32();
        var extraIds = new uint[extra];
        for (var i = 0; i < extra; i++)
            extraIds[i] = reader.ReadUInt32();
        var deckIds = new int[deck];
        for (var i = 0; i < deck; i++)
            deckIds[i] = (int)reader.ReadUInt32();

        // The body follows the header in hand, extra, deck order.
        return new TagPartnerCards(version, side, handIds, extraIds, deckIds);
    }

    public void Write(BinaryWriter writer, TagPartnerCards payload)
    {
        writer.Write(payload.Version);
        writer.Write(payload.Side);
        writer.Write((byte)payload.Hand.Length);
        writer.Write((byte)payload.Extra.Length);
        writer.Write((byte)0);
        writer.Write((ushort)payload.Deck.Length);
        foreach (var card in payload.Hand) writer.Write(card);
        foreach (var card in payload.Extra) writer.Write(card);
        foreach (var card in payload.Deck) writer.Write((uint)card);
    }
}
