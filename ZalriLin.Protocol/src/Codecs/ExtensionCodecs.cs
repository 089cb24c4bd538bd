/*
 * Converts protocol messages to and from fixed binary layouts using BinaryReader and BinaryWriter,
 * which both use little-endian order. Every class here is a codec with an Id that tags its
 * message. It has a Write method that emits the fields in a set order, and a Read method that
 * takes them back in that same order. The IStocCodec classes wrap their payload in Stamped<T>,
 * with a two-byte seat value in front, and check the remaining stream length before parsing. Ids
 * and tokens go through SeatIds.Fixed on write and come back as SeatPlan.IdBytes raw bytes. Text
 * fields use UnicodeCodec fixed-width runs. The attack-preview result codec reuses the query
 * codec's pair helpers, so both directions share one four-byte pair layout.
 */
namespace ZalriLin.Protocol.Codecs;

using System.Buffers.Binary;
using ZalriLin.Protocol.Contracts;

public sealed class HandResultCodec : ICtosCodec<HandResult>
{
    public CtosMessage Id => CtosMessage.HandResult;
    /// <summary>
    /// The Result value goes on the wire unchanged, and Read rebuilds it from a single byte.
    /// </summary>
    public void Write(System.IO.BinaryWriter writer, HandResult payload) => writer.Write(payload.Result);
    public HandResult Read(System.IO.BinaryReader reader) => new(reader.ReadByte());
}

public sealed class TpResultCodec : ICtosCodec<TpResult>
{
    public CtosMessage Id => CtosMessage.TpResult;
    /// <summary>
    /// The bool is written as exactly 1 or 0. Read treats any non-zero byte as true, so a received
    /// 0x02 also means GoFirst.
    /// </summary>
    public void Write(System.IO.BinaryWriter writer, TpResult payload) => writer.Write((byte)(payload.GoFirst ? 1 : 0));
    public TpResult Read(System.IO.BinaryReader reader) => new(reader.ReadByte() != 0);
}

public sealed class CapabilityCodec : ICtosCodec<Capability>
{
    /// <summary>
    /// Read takes a two-byte unsigned value followed by a four-byte unsigned value, giving 2 + 4 =
    /// 6 bytes.
    /// </summary>
    public const int Size = 6; // u16 + u32, LE
    /// <summary>
    /// Across these codecs StampedSize is always Size plus two, the same width as the seat value
    /// that the STOC codecs read first.
    /// </summary>
    public const int StampedSize = 8;
    public CtosMessage Id => CtosMessage.Capability;
    public void Write(System.IO.BinaryWriter writer, Capability payload)
    {
        writer.Write(payload.Protocol);
        writer.Write(payload.Flags);
    }
    /// <summary>
    /// C# evaluates arguments left to right, so the first two bytes become the first constructor
    /// argument and the next four become the second.
    /// </summary>
    public Capability Read(System.IO.BinaryReader reader) => new(reader.ReadUInt16(), reader.ReadUInt32());
}

public sealed class AppearanceCodec : ICtosCodec<AppearanceState>
{
    public const int Size = 352; // card[8]i32 + 3 x utf16 arrays
    public const int StampedSize = 354;
    public CtosMessage Id => CtosMessage.Appearance;
    public void Write(System.IO.BinaryWriter writer, AppearanceState payload)
    {
        for (int i = 0; i < AppearanceState.ItemCount; i++)
            writer.Write(payload.Items is not null && i < payload.Items.Length ? payload.Items[i] : 0);
        UnicodeCodec.WriteFixed(writer, payload.DeckName, AppearanceState.DeckNameChars);
        UnicodeCodec.WriteFixed(writer, payload.CharacterId, AppearanceState.CharacterIdChars);
        UnicodeCodec.WriteFixed(writer, payload.DeckGroup, AppearanceState.DeckGroupChars);
    }
    public AppearanceState Read(System.IO.BinaryReader reader)
    {
        var items = new int[AppearanceState.ItemCount];
        for (int i = 0; i < items.Length; i++) items[i] = reader.ReadInt32();
        var deckName = UnicodeCodec.ReadFixed(reader, AppearanceState.DeckNameChars);
        var characterId = UnicodeCodec.ReadFixed(reader, AppearanceState.CharacterIdChars);
        var deckGroup = UnicodeCodec.ReadFixed(reader, AppearanceState.DeckGroupChars);
        return new AppearanceState(items, deckName, characterId, deckGroup);
    }
}

public sealed class DialogueCodec : ICtosCodec<DialogueLine>
{
    public const int Size = 204;
    public const int StampedSize = 206;
    /// <summary>
    /// Only the low bit of the flags byte carries meaning on read.
    /// </summary>
    private const byte TargetFaceDownFlag = 1;
    public CtosMessage Id => CtosMessage.Dialogue;
    public void Write(System.IO.BinaryWriter writer, DialogueLine payload)
    {
        writer.Write(payload.Version);
        // Write sets only the TargetFaceDown bit in the flags byte and leaves every other bit
        // zero.
        writer.Write((byte)(payload.TargetFaceDown ? 1 : 0));
        writer.Write(payload.Index);
        writer.Write(payload.CardCode);
        writer.Write(payload.TargetCode);
        UnicodeCodec.WriteFixed(writer, payload.CorpusKey, DialogueLine.KeyChars);
        UnicodeCodec.WriteFixed(writer, payload.EventKey, DialogueLine.KeyChars);
    }
    public DialogueLine Read(System.IO.BinaryReader reader)
    {
        byte version = reader.ReadByte();
        byte flags = reader.ReadByte();
        short index = reader.ReadInt16();
        uint card = reader.ReadUInt32();
        uint target = reader.ReadUInt32();
        var corpus = UnicodeCodec.ReadFixed(reader, DialogueLine.KeyChars);
        var eventKey = UnicodeCodec.ReadFixed(reader, DialogueLine.KeyChars);
        // The flags byte is masked, so a value of 0x03 still reads as face-down and a value of
        // 0x02 reads as not face-down.
        return new DialogueLine(version, (flags & TargetFaceDownFlag) != 0, index, card, target, corpus, eventKey);
    }
}

public sealed class SeatPlanCodec : ICtosCodec<SeatPlan>
{
    /// <summary>
    /// The byte count is 16 for the id, 4 for the deadline, 2 for the revision, 1 for the count, 4
    /// kind bytes and 4 tokens of 16 bytes: 16 + 4 + 2 + 1 + 4 + 64 = 91.
    /// </summary>
    public const int Size = 91; // 16B restartId + u32 + u16 + u8 + u8[4] + bytes[16][4]
    public CtosMessage Id => CtosMessage.SeatPlan;
    public void Write(System.IO.BinaryWriter writer, SeatPlan payload)
    {
        writer.Write(SeatIds.Fixed(payload.RestartId));
        writer.Write(payload.DeadlineMs);
        writer.Write(payload.Revision);
        writer.Write(payload.SeatCount);
        // All MaxSeats slots are written regardless of SeatCount, so a plan using two seats still
        // emits kinds for every slot.
        for (int slot = 0; slot < SeatPlan.MaxSeats; slot++) writer.Write((byte)payload.Kind(slot));
        // When Tokens is null, the null-conditional passes null for every slot, and SeatIds.Fixed
        // handles that value.
        for (int slot = 0; slot < SeatPlan.MaxSeats; slot++) writer.Write(SeatIds.Fixed(payload.Tokens?[slot]));
    }
    public SeatPlan Read(System.IO.BinaryReader reader)
    {
        // BinaryReader.ReadBytes returns fewer bytes than asked for when the stream ends early, so
        // a truncated frame can yield a shorter id array instead of throwing.
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        uint deadline = reader.ReadUInt32();
        ushort revision = reader.ReadUInt16();
        // The count is stored as given. Kinds and tokens are still read for every MaxSeats slot,
        // because the layout does not shrink with the count.
        byte count = reader.ReadByte();
        var kinds = new SeatPlanKind[SeatPlan.MaxSeats];
        for (int slot = 0; slot < SeatPlan.MaxSeats; slot++) kinds[slot] = (SeatPlanKind)reader.ReadByte();
        var tokens = new byte[SeatPlan.MaxSeats][];
        for (int slot = 0; slot < SeatPlan.MaxSeats; slot++) tokens[slot] = reader.ReadBytes(SeatPlan.IdBytes);
        return new SeatPlan(restart, deadline, revision, count, kinds, tokens);
    }
}

public sealed class SeatRequestCodec : ICtosCodec<SeatRequest>
{
    /// <summary>
    /// The byte count is 2 for the protocol, 16 for the restart id, 1 for the seat and 16 for the
    /// token: 35.
    /// </summary>
    public const int Size = 35;
    public CtosMessage Id => CtosMessage.SeatRequest;
    public void Write(System.IO.BinaryWriter writer, SeatRequest payload)
    {
        writer.Write(payload.Protocol);
        writer.Write(SeatIds.Fixed(payload.RestartId));
        writer.Write(payload.Seat);
        writer.Write(SeatIds.Fixed(payload.Token));
    }
    public SeatRequest Read(System.IO.BinaryReader reader)
    {
        ushort proto = reader.ReadUInt16();
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        byte seat = reader.ReadByte();
        var token = reader.ReadBytes(SeatPlan.IdBytes);
        return new SeatRequest(proto, restart, seat, token);
    }
}

public sealed class SeatSwapCodec : ICtosCodec<SeatSwap>
{
    public const int Size = 2;
    public CtosMessage Id => CtosMessage.SeatSwap;
    public void Write(System.IO.BinaryWriter writer, SeatSwap payload) { writer.Write(payload.First); writer.Write(payload.Second); }
    /// <summary>
    /// Arguments are evaluated left to right, so the first byte on the wire becomes First and the
    /// second becomes Second.
    /// </summary>
    public SeatSwap Read(System.IO.BinaryReader reader) => new(reader.ReadByte(), reader.ReadByte());
}

public sealed class SeatMoveCodec : ICtosCodec<SeatMove>
{
    public const int Size = 2;
    public CtosMessage Id => CtosMessage.SeatMove;
    public void Write(System.IO.BinaryWriter writer, SeatMove payload) { writer.Write(payload.From); writer.Write(payload.To); }
    /// <summary>
    /// From is the first byte and To is the second, matching the order Write uses.
    /// </summary>
    public SeatMove Read(System.IO.BinaryReader reader) => new(reader.ReadByte(), reader.ReadByte());
}

public sealed class SeatStateCodec : ICtosCodec<SeatState>
{
    /// <summary>
    /// Read expects a version byte, a kind byte and a two-byte value: 1 + 1 + 2 = 4.
    /// </summary>
    public const int Size = 4;
    public const int StampedSize = 6;
    public CtosMessage Id => CtosMessage.SeatState;
    public void Write(System.IO.BinaryWriter writer, SeatState payload)
    {
        writer.Write(payload.Version);
        writer.Write((byte)payload.Kind);
        writer.Write(payload.Value);
    }
    public SeatState Read(System.IO.BinaryReader reader)
    {
        byte version = reader.ReadByte();
        var kind = (SeatStateKind)reader.ReadByte();
        // The two-byte value is read inline as the last constructor argument, after the kind byte.
        return new SeatState(version, kind, reader.ReadUInt16());
    }
}

public sealed class ProfileCodec : ICtosCodec<ProfileState>
{
    public const int Size = 98; // 2 + 32 utf16 + 16 utf16
    public const int StampedSize = 100;
    public CtosMessage Id => CtosMessage.Profile;
    public void Write(System.IO.BinaryWriter writer, ProfileState payload)
    {
        writer.Write(payload.Version);
        // This reserved byte pads the header to two bytes. Read skips over it without checking its
        // value.
        writer.Write((byte)0); // reserved
        UnicodeCodec.WriteFixed(writer, payload.AvatarId, ProfileState.AvatarIdChars);
        UnicodeCodec.WriteFixed(writer, payload.FrameId, ProfileState.FrameIdChars);
    }
    public ProfileState Read(System.IO.BinaryReader reader)
    {
        byte version = reader.ReadByte();
        // The reserved byte is consumed only to keep the strings aligned with what Write emits.
        reader.ReadByte();
        var avatar = UnicodeCodec.ReadFixed(reader, ProfileState.AvatarIdChars);
        var frame = UnicodeCodec.ReadFixed(reader, ProfileState.FrameIdChars);
        return new ProfileState(version, avatar, frame);
    }
}

public sealed class AttackPreviewQueryCodec : ICtosCodec<AttackPreviewQuery>
{
    public const int HeaderSize = 2; // u8 version + u8 count
    public CtosMessage Id => CtosMessage.AttackPreview;
    public void Write(System.IO.BinaryWriter writer, AttackPreviewQuery payload)
    {
        // Pairs beyond MaxPairs are silently left out, and the header count reflects only the
        // pairs actually written. An empty Pairs array produces the two header bytes alone.
        int count = payload.Pairs.Length > AttackPreviewQuery.MaxPairs ? AttackPreviewQuery.MaxPairs : payload.Pairs.Length;
        writer.Write(payload.Version);
        writer.Write((byte)count);
        for (int i = 0; i < count; i++) WritePair(writer, payload.Pairs[i]);
    }
    public AttackPreviewQuery Read(System.IO.BinaryReader reader)
    {
        byte version = reader.ReadByte();
        // The count comes from one byte, so a query can announce anywhere from 0 to 255 pairs. The
        // array is sized to exactly that count.
        int count = reader.ReadByte();
        var pairs = new AttackPreviewPair[count];
        for (int i = 0; i < count; i++) pairs[i] = ReadPair(reader);
        return new AttackPreviewQuery(version, pairs);
    }
    /// <summary>One pair as four raw bytes, no header.</summary>
    public static void WritePair(System.IO.BinaryWriter writer, AttackPreviewPair pair)
    {
        writer.Write(pair.AttackerLocation);
        writer.Write(pair.AttackerSequence);
        writer.Write(pair.TargetLocation);
        writer.Write(pair.TargetSequence);
    }
    /// <summary>
    /// The bytes are read as attacker location, attacker sequence, target location and target
    /// sequence, in the order WritePair emits them.
    /// </summary>
    public static AttackPreviewPair ReadPair(System.IO.BinaryReader reader) =>
        new(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
}

public sealed class RestartPrepareCodec : ICtosCodec<RestartPrepare>
{
    /// <summary>
    /// The byte count is 16 for the restart id, 4 for the timeout, 1 for the count, 4 seat tokens
    /// of 16 bytes and a 16-byte observer token: 16 + 4 + 1 + 64 + 16 = 101.
    /// </summary>
    public const int Size = 101;
    public CtosMessage Id => CtosMessage.RestartPrepare;
    public void Write(System.IO.BinaryWriter writer, RestartPrepare payload)
    {
        writer.Write(SeatIds.Fixed(payload.RestartId));
        writer.Write(payload.TimeoutMs);
        writer.Write(payload.SeatCount);
        // Every MaxSeats token slot is written whatever SeatCount says. A null SeatTokens array
        // sends null to SeatIds.Fixed for each slot.
        for (int slot = 0; slot < SeatPlan.MaxSeats; slot++) writer.Write(SeatIds.Fixed(payload.SeatTokens?[slot]));
        writer.Write(SeatIds.Fixed(payload.ObserverToken));
    }
    public RestartPrepare Read(System.IO.BinaryReader reader)
    {
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        uint timeout = reader.ReadUInt32();
        byte count = reader.ReadByte();
        var tokens = new byte[SeatPlan.MaxSeats][];
        for (int slot = 0; slot < SeatPlan.MaxSeats; slot++) tokens[slot] = reader.ReadBytes(SeatPlan.IdBytes);
        var observer = reader.ReadBytes(SeatPlan.IdBytes);
        return new RestartPrepare(restart, timeout, count, tokens, observer);
    }
}

public sealed class RestartAckCodec : ICtosCodec<RestartAck>
{
    /// <summary>
    /// The layout is a 16-byte restart id followed by one phase byte.
    /// </summary>
    public const int Size = 17;
    public CtosMessage Id => CtosMessage.RestartAck;
    public void Write(System.IO.BinaryWriter writer, RestartAck payload) { writer.Write(SeatIds.Fixed(payload.RestartId)); writer.Write((byte)payload.Phase); }
    public RestartAck Read(System.IO.BinaryReader reader) => new(reader.ReadBytes(SeatPlan.IdBytes), (RestartPhase)reader.ReadByte());
}

public sealed class RestartControlCodec : ICtosCodec<RestartControl>
{
    /// <summary>
    /// The layout is a 16-byte restart id followed by one byte that Write takes from Action.
    /// </summary>
    public const int Size = 17;
    public CtosMessage Id => CtosMessage.RestartControl;
    public void Write(System.IO.BinaryWriter writer, RestartControl payload) { writer.Write(SeatIds.Fixed(payload.RestartId)); writer.Write((byte)payload.Action); }
    public RestartControl Read(System.IO.BinaryReader reader) => new(reader.ReadBytes(SeatPlan.IdBytes), (RestartPhase)reader.ReadByte());
}

public sealed class SeatResumeCodec : ICtosCodec<SeatResume>
{
    /// <summary>
    /// The layout is a 16-byte restart id, an action byte and a reason byte: 16 + 1 + 1 = 18.
    /// </summary>
    public const int Size = 18;
    public CtosMessage Id => CtosMessage.SeatResume;
    public void Write(System.IO.BinaryWriter writer, SeatResume payload) { writer.Write(SeatIds.Fixed(payload.RestartId)); writer.Write((byte)payload.Action); writer.Write(payload.Reason); }
    public SeatResume Read(System.IO.BinaryReader reader) => new(reader.ReadBytes(SeatPlan.IdBytes), (SeatResumeAction)reader.ReadByte(), reader.ReadByte());
}

public sealed class RestartOpenCodec : ICtosCodec<RestartOpen>
{
    /// <summary>
    /// The layout is two 16-byte ids back to back, the restart id first and then the observer
    /// token.
    /// </summary>
    public const int Size = 32;
    public CtosMessage Id => CtosMessage.RestartOpen;
    public void Write(System.IO.BinaryWriter writer, RestartOpen payload) { writer.Write(SeatIds.Fixed(payload.RestartId)); writer.Write(SeatIds.Fixed(payload.ObserverToken)); }
    public RestartOpen Read(System.IO.BinaryReader reader) => new(reader.ReadBytes(SeatPlan.IdBytes), reader.ReadBytes(SeatPlan.IdBytes));
}

public sealed class RoomRestartingCodec : IStocCodec<Stamped<RoomRestarting>>
{
    /// <summary>
    /// The seat stamp adds two bytes on top of the 38-byte payload, giving 40.
    /// </summary>
    public const int PayloadSize = 38; // u8 + bytes[16] + u8 + bytes[16] + u32
    public const int Size = 40;
    public StocMessage Id => StocMessage.RoomRestarting;
    public Stamped<RoomRestarting> Read(System.IO.BinaryReader reader)
    {
        // The stream is checked against the full stamped Size before the first field is read.
        StocCodecs.Require(reader, Size, Id);
        ushort seat = reader.ReadUInt16();
        var phase = (RestartPhase)reader.ReadByte();
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        byte target = reader.ReadByte();
        var token = reader.ReadBytes(SeatPlan.IdBytes);
        // The four-byte timeout is the last field on the wire, and it is read inline as the last
        // constructor argument.
        return new Stamped<RoomRestarting>(seat, new RoomRestarting(phase, restart, target, token, reader.ReadUInt32()));
    }
    public void Write(System.IO.BinaryWriter writer, Stamped<RoomRestarting> payload)
    {
        // The stamp seat is narrowed to two bytes, matching the ReadUInt16 in Read.
        writer.Write((ushort)payload.Seat);
        writer.Write((byte)payload.Payload.Phase);
        writer.Write(SeatIds.Fixed(payload.Payload.RestartId));
        // This is the payload's own Seat byte, which is separate from the two-byte stamp written
        // first.
        writer.Write(payload.Payload.Seat);
        writer.Write(SeatIds.Fixed(payload.Payload.Token));
        writer.Write(payload.Payload.TimeoutMs);
    }
}

public sealed class RestartStatusCodec : IStocCodec<Stamped<RestartStatus>>
{
    /// <summary>
    /// The seat stamp adds two bytes on top of the 21-byte payload, giving 23.
    /// </summary>
    public const int PayloadSize = 21; // u8 + bytes[16] + u8 + u8 + bool + u8
    public const int Size = 23;
    public StocMessage Id => StocMessage.RestartStatus;
    public Stamped<RestartStatus> Read(System.IO.BinaryReader reader)
    {
        StocCodecs.Require(reader, Size, Id);
        ushort seat = reader.ReadUInt16();
        var phase = (RestartPhase)reader.ReadByte();
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        byte acked = reader.ReadByte();
        byte expected = reader.ReadByte();
        // Any non-zero byte means complete, and Write only ever emits 1 or 0.
        bool complete = reader.ReadByte() != 0;
        var reason = (RestartReason)reader.ReadByte();
        return new Stamped<RestartStatus>(seat, new RestartStatus(phase, restart, acked, expected, complete, reason));
    }
    public void Write(System.IO.BinaryWriter writer, Stamped<RestartStatus> payload)
    {
        writer.Write((ushort)payload.Seat);
        writer.Write((byte)payload.Payload.Phase);
        writer.Write(SeatIds.Fixed(payload.Payload.RestartId));
        writer.Write(payload.Payload.Acked);
        writer.Write(payload.Payload.Expected);
        writer.Write((byte)(payload.Payload.Complete ? 1 : 0));
        writer.Write((byte)payload.Payload.Reason);
    }
}

public sealed class SeatResumeResultCodec : IStocCodec<Stamped<SeatResumeResult>>
{
    /// <summary>
    /// The byte count is a 16-byte id plus three single bytes for accepted, selected seat and
    /// reason: 19. The stamp brings it to 21.
    /// </summary>
    public const int PayloadSize = 19;
    public const int Size = 21;
    public StocMessage Id => StocMessage.SeatResumeResult;
    public Stamped<SeatResumeResult> Read(System.IO.BinaryReader reader)
    {
        StocCodecs.Require(reader, Size, Id);
        ushort seat = reader.ReadUInt16();
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        bool accepted = reader.ReadByte() != 0;
        byte selected = reader.ReadByte();
        // The reason byte is read last, as the final constructor argument.
        return new Stamped<SeatResumeResult>(seat, new SeatResumeResult(restart, accepted, selected, reader.ReadByte()));
    }
    public void Write(System.IO.BinaryWriter writer, Stamped<SeatResumeResult> payload)
    {
        writer.Write((ushort)payload.Seat);
        writer.Write(SeatIds.Fixed(payload.Payload.RestartId));
        writer.Write((byte)(payload.Payload.Accepted ? 1 : 0));
        writer.Write(payload.Payload.Seat);
        writer.Write(payload.Payload.Reason);
    }
}

public sealed class RestartOpenedCodec : IStocCodec<Stamped<RestartOpened>>
{
    /// <summary>
    /// The byte count is a 16-byte restart id plus one opened flag: 17. The stamp brings it to 19.
    /// </summary>
    public const int PayloadSize = 17;
    public const int Size = 19;
    public StocMessage Id => StocMessage.RestartOpen;
    public Stamped<RestartOpened> Read(System.IO.BinaryReader reader)
    {
        StocCodecs.Require(reader, Size, Id);
        ushort seat = reader.ReadUInt16();
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        return new Stamped<RestartOpened>(seat, new RestartOpened(restart, reader.ReadByte() != 0));
    }
    public void Write(System.IO.BinaryWriter writer, Stamped<RestartOpened> payload)
    {
        writer.Write((ushort)payload.Seat);
        writer.Write(SeatIds.Fixed(payload.Payload.RestartId));
        writer.Write((byte)(payload.Payload.Opened ? 1 : 0));
    }
}

public sealed class MatchOverCodec : IStocCodec<Stamped<MatchOver>>
{
    /// <summary>
    /// The byte count is version, count and one flag byte per seat. A total of 6 leaves room for
    /// exactly four MaxSeats flags.
    /// </summary>
    public const int PayloadSize = 6;
    public const int Size = 8;
    public StocMessage Id => StocMessage.MatchOver;
    public Stamped<MatchOver> Read(System.IO.BinaryReader reader)
    {
        StocCodecs.Require(reader, Size, Id);
        ushort seat = reader.ReadUInt16();
        byte version = reader.ReadByte();
        byte count = reader.ReadByte();
        var occupied = new bool[MatchOver.MaxSeats];
        // Each seat slot is read, and any non-zero byte marks that seat as occupied.
        for (int i = 0; i < MatchOver.MaxSeats; i++) occupied[i] = reader.ReadByte() != 0;
        return new Stamped<MatchOver>(seat, new MatchOver(version, count, occupied));
    }
    public void Write(System.IO.BinaryWriter writer, Stamped<MatchOver> payload)
    {
        writer.Write((ushort)payload.Seat);
        writer.Write(payload.Payload.Version);
        writer.Write(payload.Payload.SeatCount);
        // Every seat slot is written as 1 or 0, independent of SeatCount.
        for (int i = 0; i < MatchOver.MaxSeats; i++) writer.Write((byte)(payload.Payload.Occupied(i) ? 1 : 0));
    }
}

/// <summary>Seat-plan snapshot; tokens are not carried on this wire.</summary>
public sealed class SeatPlanStateCodec : IStocCodec<Stamped<SeatPlan>>
{
    /// <summary>
    /// The byte count is 16 + 2 + 1 + 4 = 23, and the two-byte seat stamp brings it to 25.
    /// </summary>
    public const int PayloadSize = 23; // bytes16 + u16 + u8 + u8[4]
    public const int Size = 25;
    public StocMessage Id => StocMessage.SeatPlan;
    public Stamped<SeatPlan> Read(System.IO.BinaryReader reader)
    {
        // The remaining length is checked directly here. A 20-byte frame, for example, throws with
        // the message "STOC SeatPlan: 20 bytes, expected 25".
        long remaining = StocCodecs.Remaining(reader);
        if (remaining < Size)
            throw new System.IO.EndOfStreamException($"STOC {Id}: {remaining} bytes, expected {Size}");
        ushort seat = reader.ReadUInt16();
        var restart = reader.ReadBytes(SeatPlan.IdBytes);
        ushort revision = reader.ReadUInt16();
        byte count = reader.ReadByte();
        var kinds = new SeatPlanKind[SeatPlan.MaxSeats];
        for (int i = 0; i < SeatPlan.MaxSeats; i++) kinds[i] = (SeatPlanKind)reader.ReadByte();
        // Deadline and tokens are not on this wire, so the rebuilt plan gets a zero deadline and a
        // null token array.
        return new Stamped<SeatPlan>(seat, new SeatPlan(restart, 0u, revision, count, kinds, null));
    }
    public void Write(System.IO.BinaryWriter writer, Stamped<SeatPlan> payload)
    {
        writer.Write((ushort)payload.Seat);
        writer.Write(SeatIds.Fixed(payload.Payload.RestartId));
        writer.Write(payload.Payload.Revision);
        writer.Write(payload.Payload.SeatCount);
        // DeadlineMs and Tokens are left out, so a Write followed by a Read through this codec
        // loses both fields.
        for (int i = 0; i < SeatPlan.MaxSeats; i++) writer.Write((byte)payload.Payload.Kind(i));
    }
}

/// <summary>Attack-preview answer: a version/count header plus that many
/// 28-byte entries (a four-byte pair followed by a 24-byte answer).</summary>
public sealed class AttackPreviewResultCodec : IStocCodec<AttackPreviewResult>
{
    public const int HeaderSize = 2;
    public StocMessage Id => StocMessage.AttackPreview;
    public AttackPreviewResult Read(System.IO.BinaryReader reader)
    {
        // The header is checked on its own first, because the size of the body depends on the
        // count byte inside it.
        StocCodecs.Require(reader, HeaderSize, Id);
        byte version = reader.ReadByte();
        int count = reader.ReadByte();
        // The body is checked in one step before any entry is built. With a count of 3 and the
        // 28-byte entries described above, this requires 84 more bytes.
        StocCodecs.Require(reader, count * AttackPreviewEntry.Size, Id);
        var entries = new AttackPreviewEntry[count];
        for (int i = 0; i < count; i++)
        {
            // Each entry starts with the same four-byte pair layout as the query, followed by
            // AnswerBytes bytes of raw answer.
            var pair = AttackPreviewQueryCodec.ReadPair(reader);
            entries[i] = new AttackPreviewEntry(pair, reader.ReadBytes(AttackPreviewEntry.AnswerBytes));
        }
        return new AttackPreviewResult(version, entries);
    }
    public void Write(System.IO.BinaryWriter writer, AttackPreviewResult payload)
    {
        // The count must fit in one byte, so at most 255 entries are sent and any further ones are
        // dropped.
        int count = payload.Entries.Length > 255 ? 255 : payload.Entries.Length;
        writer.Write(payload.Version);
        writer.Write((byte)count);
        for (int i = 0; i < count; i++)
        {
            AttackPreviewQueryCodec.WritePair(writer, payload.Entries[i].Pair);
            // Exactly AnswerBytes bytes are copied from the start of Answer. Extra bytes are
            // ignored, and BinaryWriter throws if the array is shorter than that.
            writer.Write(payload.Entries[i].Answer, 0, AttackPreviewEntry.AnswerBytes);
        }
    }
}
