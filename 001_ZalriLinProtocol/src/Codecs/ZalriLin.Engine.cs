using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZalriLin.Protocol.Codecs;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs
{
    /// <summary>SetupPairs payload codec: a u16 seat, then a u16 count of ASCII
    /// tokens, each prefixed by its u16 byte length. The replay form puts a u32
    /// byte length in front of that token block.</summary>
    public sealed class SetupPairsCodec : IStocCodec<Stamped<IReadOnlyList<SetupPair>>>
    {
        public const int ReplayFlag = ReplayFlags.SetupPairs;

        public StocMessage Id => StocMessage.SetupPairs;

        public Stamped<IReadOnlyList<SetupPair>> Read(BinaryReader reader)
        {
            // Seat first, then the block, in the order Write emits them.
            return new Stamped<IReadOnlyList<SetupPair>>(reader.ReadUInt16(), ReadBlock(reader));
        }

        public void Write(BinaryWriter writer, Stamped<IReadOnlyList<SetupPair>> payload)
        {
            writer.Write((ushort)payload.Seat);
            WriteBlock(writer, payload.Payload);
        }

        public static IReadOnlyList<SetupPair> ReadBlock(BinaryReader reader)
        {
            var count = reader.ReadUInt16();
            var pairs = new List<SetupPair>(count);
            for (var i = 0; i < count; i++)
            {
                var length = reader.ReadUInt16();
                var bytes = reader.ReadBytes(length);
                // ReadBytes returns fewer bytes at end of stream instead of throwing.
                if (bytes.Length < length)
                {
                    throw new EndOfStreamException($"setup pair {i}: {bytes.Length} bytes, expected {length}");
                }
                // Bytes above 0x7F decode as '?'.
                pairs.Add(SetupPair.FromToken(Encoding.ASCII.GetString(bytes)));
            }
            return pairs;
        }

        public static void WriteBlock(BinaryWriter writer, IReadOnlyList<SetupPair> pairs)
        {
            // A null list writes a count of 0 and reads back as an empty list, not null.
            var count = pairs != null ? pairs.Count : 0;
            writer.Write((ushort)count);
            for (var i = 0; i < count; i++)
            {
                // Encoding.ASCII turns each non-ASCII char into '?', so the byte length equals the
                // char count.
                var bytes = Encoding.ASCII.GetBytes(pairs[i].Token);
                writer.Write((ushort)bytes.Length);
                writer.Write(bytes);
            }
        }

        public static IReadOnlyList<SetupPair> ReadReplayBlock(BinaryReader reader)
        {
            var length = reader.ReadUInt32();
            // checked turns a length above int.MaxValue into an OverflowException rather than a
            // negative count.
            var buffer = reader.ReadBytes(checked((int)length));
            // ReadBytes returns fewer bytes at end of stream instead of throwing.
            if (buffer.Length < length)
            {
                throw new EndOfStreamException($"replay setup pairs: {buffer.Length} bytes, expected {length}");
            }
            // The inner reader confines ReadBlock to the prefixed bytes. Anything left in them is
            // ignored, and the outer reader has already moved past the whole block.
            using (var inner = new BinaryReader(new MemoryStream(buffer)))
            {
                return ReadBlock(inner);
            }
        }

        public static void WriteReplayBlock(BinaryWriter writer, IReadOnlyList<SetupPair> pairs)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed, so its length
                // and bytes can still be taken below.
                using (var inner = new BinaryWriter(stream, Encoding.ASCII, true))
                {
                    WriteBlock(inner, pairs);
                }
                // The length prefix is known only once the block is fully written, which is why
                // the block is buffered first.
                writer.Write((uint)stream.Length);
                writer.Write(stream.ToArray());
            }
        }
    }

    /// UTF-16LE strings at fixed byte offsets.
    public static class UnicodeCodec
    {
        /// Write exactly chars*2 bytes, always leaving the last character as the
        /// terminating NUL. A string that does not fit is clipped to its head;
        /// the clipped text is still NUL-terminated.
        public static void WriteFixed(BinaryWriter writer, string text, int chars)
        {
            if (chars <= 0)
            {
                return;
            }
            // The buffer starts zeroed, so the terminator and all padding are NUL without being
            // written. With chars = 4 and "Hello", "Hel" fills 6 bytes and the last 2 stay zero.
            var buffer = new byte[chars * 2];
            // chars - 1 keeps room for the terminator.
            Encode(Clip(text, chars - 1), buffer);
            writer.Write(buffer);
        }

        public static void WriteTerminated(BinaryWriter writer, string text, int maxChars)
        {
            if (maxChars <= 0)
            {
                return;
            }
            var clipped = Clip(text, maxChars - 1);
            // Unlike WriteFixed, the length varies. maxChars = 3 and "abcd" write "ab" plus a NUL,
            // 6 bytes.
            var buffer = new byte[(clipped.Length + 1) * 2];
            Encode(clipped, buffer);
            writer.Write(buffer);
        }

        public static string ReadFixed(BinaryReader reader, int chars)
        {
            if (chars <= 0)
            {
                return string.Empty;
            }
            // ReadBytes can return fewer bytes at end of stream, and an odd trailing byte is
            // dropped. The whole field is consumed even when a NUL comes early, so the reader ends
            // up after the field.
            var buffer = reader.ReadBytes(chars * 2);
            var units = buffer.Length / 2;
            var text = new char[units];
            for (var i = 0; i < units; i++)
            {
                // Little-endian: the low byte comes first.
                var unit = (char)(buffer[2 * i] | (buffer[2 * i + 1] << 8));
                if (unit == 0)
                {
                    return new string(text, 0, i);
                }
                text[i] = unit;
            }
            // An unterminated field takes the whole fixed width.
            return new string(text);
        }

        /// Read units until a NUL or maxChars.
        public static string ReadTerminated(BinaryReader reader, int maxChars)
        {
            var builder = new StringBuilder();
            // The loop stops at maxChars without reading the next unit, so a NUL after a
            // full-length string stays in the stream. Text written by WriteTerminated with the
            // same maxChars is at most maxChars - 1 units, so its NUL is consumed. maxChars of 0
            // or less reads nothing.
            while (builder.Length < maxChars)
            {
                var buffer = reader.ReadBytes(2);
                // A lone trailing byte is consumed and dropped.
                if (buffer.Length < 2)
                {
                    break;
                }
                var unit = (char)(buffer[0] | (buffer[1] << 8));
                if (unit == 0)
                {
                    break;
                }
                builder.Append(unit);
            }
            return builder.ToString();
        }

        private static string Clip(string text, int maxUnits)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(text) || maxUnits <= 0)
            {
                return string.Empty;
            }
            if (text.Length <= maxUnits)
            {
                return text;
            }
            var keep = maxUnits;
            // Never split a surrogate pair.
            if (char.IsHighSurrogate(text[keep - 1]))
            {
                // Dropping the high half keeps its low half from being orphaned, so the result can
                // be one unit shorter than maxUnits. maxUnits 3 over "ab" followed by a pair keeps
                // only "ab".
                keep--;
            }
            return text.Substring(0, keep);
        }

        private static void Encode(string text, byte[] buffer)
        {
            // The buffer must hold 2 * text.Length bytes, and callers size it from the clipped
            // text.
            for (var i = 0; i < text.Length; i++)
            {
                buffer[2 * i] = (byte)text[i];
                buffer[2 * i + 1] = (byte)(text[i] >> 8);
            }
        }
    }
}

namespace ZalriLin.Engine
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint CardReader(uint code, IntPtr data);

    /// <summary>Stock engine build identity. The version string must equal the one reported by the native
    /// <c>ygol_engine_version</c> export; <see cref="CheckNative"/> enforces that.</summary>
    public static class EngineBinding
    {
        public const string Version = "v1.4.1";

        public static string CheckNative()
        {
            // PtrToStringAnsi returns null for a null pointer. Null never equals Version, so that
            // case also throws.
            var reported = Marshal.PtrToStringAnsi(EngineApi.ygol_engine_version());
            // String == is ordinal, so any difference, including case or whitespace, fails.
            return reported == Version
                ? reported
                : throw new InvalidOperationException(
                    $"ygol-engine reports version '{reported}' but the ZalriLin.Engine binding is '{Version}'; " +
                    "fetch the engine release whose tag equals the binding version.");
        }
    }

    /// <summary>Walks core messages to find their length, player and whether
    /// they prompt for an answer, and blanks card codes that an observer may
    /// not see.</summary>
    public static class MessageScan
    {
        private const int LOCATION_DECK = 0x01;
        private const int LOCATION_HAND = 0x02;
        private const int LOCATION_GRAVE = 0x10;
        private const int LOCATION_OVERLAY = 0x80;
        private const int POS_FACEDOWN = 0x0A; // FACEUPDEFENSE | FACEDOWNATTACK
        private const int QUERY_CODE = 0x01;
        private const int QUERY_IS_PUBLIC = 0x100000;

        public struct MsgInfo
        {
            public int Player;
            public bool Prompt;
            public bool ToPlayerOnly;
            public bool NewTurn;
        }

        /// Name of a prompt message for the trace, or "?" for one this layout
        /// table does not carry.
        public static string PromptName(int id)
        {
            // Scan also flags 21, 26, 132 and 140 to 143 as prompts, and those get "?" here.
            switch (id)
            {
                case 10: return "SELECT_BATTLECMD";
                case 11: return "SELECT_IDLECMD";
                case 12: return "SELECT_EFFECTYN";
                case 13: return "SELECT_YESNO";
                case 14: return "SELECT_OPTION";
                case 15: return "SELECT_CARD";
                case 16: return "SELECT_CHAIN";
                case 18: return "SELECT_PLACE";
                case 19: return "SELECT_POSITION";
                case 20: return "SELECT_TRIBUTE";
                case 22: return "SELECT_COUNTER";
                case 23: return "SELECT_SUM";
                case 24: return "SELECT_DISFIELD";
                case 25: return "SORT_CARD";
                default: return "?";
            }
        }

        /// Walk one message past its ID byte, returning what the transport needs
        /// to know about it. Unknown ids throw: an unmapped length would
        /// desynchronise the walk over the rest of the buffer.
        public static MsgInfo Scan(byte[] b, ref int pos, int id, int len)
        {
            // Fields a message does not set keep their defaults, so Player is 0 for messages that
            // name no player.
            var result = new MsgInfo();
            switch (id)
            {
                case 1:
                case 3:
                case 8:
                case 37:
                case 61:
                case 63:
                case 65:
                case 74:
                case 112:
                case 113:
                case 114:
                case 121:
                case 122:
                case 123:
                case 180:
                    break;
                case 2:
                    var hintType = b[pos];
                    result.Player = b[pos + 1];
                    pos += 6;
                    // Hint types 1, 2, 3 and 5 go to the named player only.
                    result.ToPlayerOnly = hintType == 1 || hintType == 2 || hintType == 3 || hintType == 5;
                    break;
                case 4:
                    pos += 18;
                    break;
                case 5:
                    pos += 2;
                    break;
                case 10: // SELECT_BATTLECMD
                    result.Player = b[pos];                       /* player */
                    pos += 1;
                    int n = b[pos++]; pos += n * 11;
                    int m = b[pos++]; pos += m * 8;
                    pos += 2;
                    result.Prompt = true;
                    break;
                case 11: // SELECT_IDLECMD
                    result.Player = b[pos];                       /* player */
                    pos += 1;
                    // Five lists of 7-byte entries, then one list of 11-byte entries, then 3
                    // trailing bytes.
                    for (int p = 0; p < 5; p++)
                    {
                        int q = b[pos++]; pos += q * 7;
                    }
                    int activateCount = b[pos++]; pos += activateCount * 11;
                    pos += 3;
                    result.Prompt = true;
                    break;
                case 12: // SELECT_EFFECTYN
                    result.Player = b[pos];
                    pos += 1 + 12;
                    result.Prompt = true;
                    break;
                case 13: // SELECT_YESNO
                    result.Player = b[pos];
                    pos += 1 + 4;
                    result.Prompt = true;
                    break;
                case 14: // SELECT_OPTION
                    result.Player = b[pos];
                    pos += 1;
                    int k = b[pos++];
                    pos += k * 4;
                    result.Prompt = true;
                    break;
                case 15: // SELECT_CARD
                case 20: // SELECT_TRIBUTE
                    result.Player = b[pos];
                    pos += 4;
                    int j = b[pos++];
                    pos += j * 8;
                    result.Prompt = true;
                    break;
                case 16: // SELECT_CHAIN
                    result.Player = b[pos];
                    // The count is the second byte and is read without moving pos, because the
                    // fixed 11 bytes already cover it. Two entries take 11 + 2 * 14 = 39 bytes.
                    int chainCount = b[pos + 1];
                    pos += 11 + chainCount * 14;
                    result.Prompt = true;
                    break;
                case 18: // SELECT_PLACE
                case 19: // SELECT_POSITION
                case 24: // SELECT_DISFIELD
                    result.Player = b[pos];
                    pos += 6;
                    result.Prompt = true;
                    break;
                case 22: // SELECT_COUNTER
                    result.Player = b[pos];
                    pos += 1 + 1 + 2 + 1;
                    int counterCardCount = b[pos++];
                    pos += counterCardCount * 9;
                    result.Prompt = true;
                    break;
                case 23: // SELECT_SUM
                    // Here the player is the second byte, not the first.
                    result.Player = b[pos + 1];
                    pos += 1 + 1 + 4 + 1 + 1;
                    int mustCount = b[pos++]; pos += mustCount * 11;
                    int selectableCount = b[pos++]; pos += selectableCount * 11;
                    result.Prompt = true;
                    break;
                case 21:
                case 25: // SORT_CARD
                    result.Player = b[pos];
                    pos += 1;
                    int sortCount = b[pos++];
                    pos += sortCount * 7;
                    result.Prompt = true;
                    break;
                case 26:
                    result.Player = b[pos];
                    pos += 1 + 1 + 1 + 1 + 1;
                    int selectCount = b[pos++];
                    pos += selectCount * 8;
                    int unselectCount = b[pos++];
                    pos += unselectCount * 8;
                    result.Prompt = true;
                    break;
                case 30:
                case 42:
                    result.Player = b[pos];
                    pos += 1;
                    int topCardCount = b[pos++];
                    pos += topCardCount * 7;
                    break;
                case 31:
                    result.Player = b[pos];
                    pos += 1 + 1;
                    int confirmCount = b[pos++];
                    pos += confirmCount * 7;
                    break;
                case 32:
                case 34:
                case 35:
                    result.Player = b[pos];
                    pos += 1;
                    break;
                case 33:
                case 39:
                case 90:
                    result.Player = b[pos];
                    pos += 1;
                    int codeCount = b[pos++];
                    pos += codeCount * 4;
                    break;
                case 36:
                    pos += 1;
                    int setCardCount = b[pos++];
                    pos += setCardCount * 8;
                    break;
                case 38:
                    result.Player = b[pos];
                    pos += 1 + 4 + 1;
                    break;
                case 40: // NEW_TURN
                    result.NewTurn = true;
                    pos += 1;
                    break;
                case 41:
                    pos += 2;
                    break;
                case 50:
                    pos += 16;
                    break;
                case 53:
                    pos += 9;
                    break;
                case 54:
                    pos += 8;
                    break;
                case 55:
                    pos += 16;
                    break;
                case 56:
                    pos += 4;
                    break;
                case 60:
                case 62:
                case 64:
                    pos += 8;
                    break;
                case 70:
                    pos += 16;
                    break;
                case 71:
                case 72:
                case 73:
                case 75:
                case 76:
                    pos += 1;
                    break;
                case 80:
                case 81:
                    pos += 1;
                    int selectedCount = b[pos++];
                    pos += selectedCount * 4;
                    break;
                case 83:
                    int targetCount = b[pos++];
                    pos += targetCount * 4;
                    break;
                case 91:
                case 92:
                case 94:
                case 100:
                    pos += 5;
                    break;
                case 93:
                    pos += 8;
                    break;
                case 95:
                    pos += 4;
                    break;
                case 96:
                case 97:
                    pos += 8;
                    break;
                case 101:
                case 102:
                    pos += 1 + 2 + 1 + 2 + 1;
                    break;
                case 110:
                    pos += 8;
                    break;
                case 111:
                    pos += 26;
                    break;
                case 120:
                    pos += 8;
                    break;
                case 130:
                case 131:                                        /* player + count */
                    result.Player = b[pos];
                    pos += 1;
                    int resultCount = b[pos++];
                    pos += resultCount;
                    break;
                case 132:
                    result.Player = b[pos];
                    pos += 1;
                    result.Prompt = true;
                    break;
                case 133:
                    pos += 2;
                    break;
                case 140:
                case 141:
                    result.Player = b[pos];
                    pos += 6;
                    result.Prompt = true;
                    break;
                case 142:
                case 143:
                    result.Player = b[pos];
                    pos += 1;
                    int announceCount = b[pos++];
                    pos += announceCount * 4;
                    result.Prompt = true;
                    break;
                case 160:
                    pos += 9;
                    break;
                case 163:
                case 164:
                {
                    // A little-endian u16 length, then the text, then one more byte. A length of 5
                    // consumes 2 + 5 + 1 = 8 bytes.
                    int textLength = b[pos] | (b[pos + 1] << 8);         /* length-prefixed */
                    pos += 2 + textLength + 1;
                    break;
                }
                case 165:
                    pos += 4 + 2;
                    break;
                case 170:
                    pos += 4;
                    break;
                case 162:
                    pos += 1;
                    for (int pi = 0; pi < 2; pi++) {
                        pos += 4;
                        // Per player: 4 fixed bytes, then 7 slots of a flag byte plus 2 more when
                        // the flag is nonzero, then 8 slots of a flag byte plus 1 more when
                        // nonzero, then 6 fixed bytes. A player with every slot empty takes 4 + 7
                        // + 8 + 6 = 25 bytes.
                        for (int si = 0; si < 7; si++) { if (b[pos++] > 0) pos += 2; }
                        for (int si = 0; si < 8; si++) { if (b[pos++] > 0) pos += 1; }
                        pos += 6;
                    }
                    // After both players comes a count byte and 15 bytes per entry.
                    int chainLinkCount = b[pos++]; pos += chainLinkCount * 15;
                    break;
                case 221:
                    pos += 3;
                    break;
                default:
                    // Throwing stops the walk from going on at a wrong offset.
                    throw new Exception(
                        "unknown core message " + id + " at offset " + (pos - 1) + " of " + len +
                        " — the host's layout table needs a case for it");
            }
            // This runs only after the walk. pos equal to len is a complete message, and a read
            // past the end of the array throws before this check is reached.
            if (pos > len)
            {
                throw new Exception(
                    "core message " + id + " overran its buffer (" + pos + " > " + len + ")");
            }
            return result;
        }

        /// The copy of a message for one recipient, with the codes that recipient
        /// may not know blanked; the original buffer when nothing is hidden.
        public static byte[] Blank(int id, byte[] msg, MsgInfo info, int recipient)
        {
            // The result may be msg itself, so writing into it changes the caller's buffer.
            switch (id)
            {
                // Offsets count from the byte after the ID, as in Scan: player, count, then 4-byte
                // codes from offset 2. The player in info gets the buffer unchanged.
                case 33:
                case 39:
                {
                    if (recipient == info.Player)
                    {
                        return msg;
                    }
                    var copy = (byte[])msg.Clone();
                    // A trailing piece shorter than 4 bytes is left as it is.
                    for (int p = 2; p + 4 <= copy.Length; p += 4)
                    {
                        copy[p] = copy[p + 1] = copy[p + 2] = copy[p + 3] = 0;
                    }
                    return copy;
                }
                case 90:
                {
                    // The owner keeps the codes with the top bit cleared;
                    // everyone else gets them zeroed.
                    var copyCards = (byte[])msg.Clone();
                    for (int p = 2; p + 4 <= copyCards.Length; p += 4)
                    {
                        if (recipient == info.Player)
                        {
                            // For the owner only the top bit of the fourth byte of each code
                            // changes.
                            copyCards[p + 3] &= 127; // clear 0x80
                        }
                        else
                        {
                            copyCards[p] = copyCards[p + 1] = copyCards[p + 2] = copyCards[p + 3] = 0;
                        }
                    }
                    return copyCards;
                }
                case 50:
                {
                    if (msg.Length < 16)
                    {
                        return msg;
                    }
                    // Offsets 8, 9 and 11 are the current player, location and position bytes of
                    // the 16-byte layout Scan walks for this id.
                    var curPlayer = msg[8]; var curLoc = msg[9];
                    var curPos = msg[11];
                    if (recipient == curPlayer)
                    {
                        return msg;
                    }
                    // Hidden when in deck or hand but in neither grave nor overlay, or when any
                    // POS_FACEDOWN bit is set. A face-down card is hidden wherever it lies.
                    var hidden = ((curLoc & (LOCATION_GRAVE | LOCATION_OVERLAY)) == 0 &&
                                  (curLoc & (LOCATION_DECK | LOCATION_HAND)) != 0) ||
                                 (curPos & POS_FACEDOWN) != 0;
                    if (!hidden)
                    {
                        return msg;
                    }
                    var copyMove = (byte[])msg.Clone();
                    copyMove[0] = copyMove[1] = copyMove[2] = copyMove[3] = 0;
                    return copyMove;
                }
                case 54:
                {
                    if (msg.Length < 4)
                    {
                        return msg;
                    }
                    // No recipient check: every recipient, the player in info included, gets the
                    // first four bytes zeroed.
                    var copySet = (byte[])msg.Clone();
                    copySet[0] = copySet[1] = copySet[2] = copySet[3] = 0;
                    return copySet;
                }
                default:
                    return msg;
            }
        }

        /// Blank the codes inside serialised pile queries. The block is
        /// [length:int32][flag:int32][data...] repeated over all piled fields.
        public static void BlankPileCodes(byte[] buf, bool all)
        {
            var offset = 0;
            while (offset + 8 <= buf.Length)
            {
                var itemLen = BitConverter.ToInt32(buf, offset);
                // A length of 4 or less, or one that runs past the buffer, skips max(length, 4)
                // bytes. Zero or negative still moves on by 4, and an overlong length ends the
                // loop.
                if (itemLen <= 4 || offset + itemLen > buf.Length)
                {
                    offset += System.Math.Max(itemLen, 4);
                    continue;
                }
                var flag = BitConverter.ToInt32(buf, offset + 4);
                if ((flag & QUERY_CODE) != 0)
                {
                    var hide = all;
                    if (!hide)
                    {
                        var pubOffset = FieldOffset(buf, offset, itemLen, flag, QUERY_IS_PUBLIC);
                        // A record without the public field, or one that cannot be walked to it,
                        // counts as not public.
                        hide = pubOffset < 0 || BitConverter.ToInt32(buf, pubOffset) == 0;
                    }
                    if (hide)
                    {
                        // The code is the first data field, 8 bytes into the record, because
                        // QUERY_CODE is the lowest bit and fields follow in ascending bit order.
                        buf[offset + 8] = buf[offset + 9] = buf[offset + 10] = buf[offset + 11] = 0;
                    }
                }
                offset += itemLen;
            }
        }

        // Offset of the wanted field within one query record, or -1 when it is
        // absent or the record cannot be walked to it.
        private static int FieldOffset(byte[] buf, int recordStart, int recordLen, int flag, int wanted)
        {
            var offset = recordStart + 8;
            var end = recordStart + recordLen;
            // Fields appear in ascending bit order up to bit 23. Higher bits are never walked, so
            // a wanted bit above 23 gives -1.
            for (var bit = 1; bit != 0 && bit <= (1 << 23); bit <<= 1)
            {
                if ((flag & bit) == 0)
                {
                    continue;
                }
                if (bit == wanted)
                {
                    // The wanted field needs four whole bytes before the record end.
                    return offset <= end - 4 ? offset : -1;
                }
                if (offset + 4 > end)
                {
                    return -1;
                }
                switch (bit)
                {
                    case 0x8000:  // count then u32 codes
                    case 0x10000:
                    case 0x20000:
                        // A count, then that many u32 codes. A count of 3 moves 4 + 3 * 4 = 16
                        // bytes.
                        offset += 4 + BitConverter.ToInt32(buf, offset) * 4;
                        break;
                    case 0x800000: // two u32
                        offset += 8;
                        break;
                    default:
                        offset += 4;
                        break;
                }
            }
            return -1;
        }
    }
}
