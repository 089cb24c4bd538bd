/*
 * Walks core engine messages from a shared buffer and reports, for each, the player it concerns,
 * whether it prompts for an answer, and whether it goes only to that player or starts a new turn.
 * A caller passes each message's ID to Scan with a position just past the ID; Scan moves that
 * position to the start of the next message and throws on an unknown ID or an overrun. Blank then
 * gives each recipient its own copy with card codes hidden. BlankPileCodes does the same for
 * serialised query records, with FieldOffset finding a record's public field.
 */
using System;

namespace ZalriLin.Engine
{
    /// <summary>Walks core messages to find their length, player and whether
    /// they prompt for an answer, and blanks card codes that an observer may
    /// not see.</summary>
    public static class MessageScan
    {
        private const int LOCATION_DECK = 0x01;
        private const int LOCATION_HAND = 0x02;
        private const int LOCATION_GRAVE = 0x10;
        private const int LOCATION_OVERLAY = 0x80;
        /// <summary>
        /// Both face-down bits together, so a nonzero result from (position &amp; POS_FACEDOWN)
        /// means either face-down position.
        /// </summary>
        private const int POS_FACEDOWN = 0x0A; // FACEDOWNATTACK | FACEDOWNDEFENSE
        /// <summary>
        /// Flag bits of a query record: QUERY_CODE marks a record that carries a code, and
        /// QUERY_IS_PUBLIC names the field FieldOffset looks for.
        /// </summary>
        private const int QUERY_CODE = 0x01;
        private const int QUERY_IS_PUBLIC = 0x100000;

        /// <summary>
        /// What Scan reports for one message. Player stays 0 for message IDs whose branch reads no
        /// player byte, so 0 is also the value for "no player read".
        /// </summary>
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
            // Only some IDs that Scan marks as prompts are named here. IDs 21, 26, 132 and 140 to
            // 143 set Prompt in Scan but fall to the default "?".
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
            // Every case below must advance pos by exactly the message's byte length. A length one
            // byte off would misread every later message in the buffer.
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
                    // Hint messages read the hint type and the player, then skip six bytes in
                    // total. Hint types 1, 2, 3 and 5 are marked for that player only.
                    var hintType = b[pos];
                    result.Player = b[pos + 1];
                    pos += 6;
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
                    // A count byte, then that many 11-byte records, then a second count of 8-byte
                    // records, then two trailing bytes. With n = 2 and m = 1 this is 1 + 1 + 22 +
                    // 1 + 8 + 2 = 35 bytes after the ID.
                    int n = b[pos++]; pos += n * 11;
                    int m = b[pos++]; pos += m * 8;
                    pos += 2;
                    result.Prompt = true;
                    break;
                case 11: // SELECT_IDLECMD
                    result.Player = b[pos];                       /* player */
                    pos += 1;
                    // Five count-prefixed lists of 7-byte records in a row. Each list's count is
                    // read at the position left by the previous list.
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
                    // The chain count is peeked at without moving pos. The fixed 11 bytes include
                    // the player and that count byte. With chainCount 3 this gives 11 + 42 = 53
                    // bytes.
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
                    // Here the player is the second byte, not the first. The eight header bytes
                    // come before two count-prefixed lists of 11-byte records.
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
                    // Each result is a single byte, so the count is added as is, with no
                    // multiplier.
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
                    // A 16-bit little-endian length followed by the text and one more byte. A
                    // length of 5 therefore moves pos by 2 + 5 + 1 = 8.
                    int textLength = b[pos] | (b[pos + 1] << 8); /* length-prefixed */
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
                    // For each of two players, a fixed 4 bytes, then 7 slots that take 2 more
                    // bytes when their flag byte is nonzero. Then come 8 slots that take 1 more
                    // byte, then 6 fixed bytes. A chain list of 15-byte entries follows both
                    // players.
                    for (int pi = 0; pi < 2; pi++) {
                        pos += 4;
                        for (int si = 0; si < 7; si++) { if (b[pos++] > 0) pos += 2; }
                        for (int si = 0; si < 8; si++) { if (b[pos++] > 0) pos += 1; }
                        pos += 6;
                    }
                    int chainLinkCount = b[pos++]; pos += chainLinkCount * 15;
                    break;
                case 221:
                    pos += 3;
                    break;
                default:
                    // Since pos points just past the ID, pos - 1 is the offset of the ID byte
                    // itself.
                    throw new Exception(
                        "unknown core message " + id + " at offset " + (pos - 1) + " of " + len +
                        " — the host's layout table needs a case for it");
            }
            // The bound check runs only after the case has advanced, so pos equal to len (a
            // message ending exactly at the buffer end) is accepted.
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
            switch (id)
            {
                case 33:
                case 39:
                {
                    // The named player gets the message unchanged. Everyone else gets a copy where
                    // each full 4-byte group from offset 2 onward is zeroed. For a length of 11,
                    // groups at 2 and 6 are cleared and the trailing three bytes at 8 to 10 are
                    // left as they are.
                    if (recipient == info.Player)
                    {
                        return msg;
                    }
                    var copy = (byte[])msg.Clone();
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
                    // Messages shorter than 16 bytes are passed through untouched, because bytes
                    // 8, 9 and 11 are read below.
                    if (msg.Length < 16)
                    {
                        return msg;
                    }
                    var curPlayer = msg[8]; var curLoc = msg[9];
                    var curPos = msg[11];
                    if (recipient == curPlayer)
                    {
                        return msg;
                    }
                    // A code is hidden when the location has a deck or hand bit but neither the
                    // grave nor the overlay bit, or when the position is face down. Location 0x02
                    // hides it. For location 0x12 the grave bit makes the first test false, so
                    // only the position decides.
                    var hidden = ((curLoc & (LOCATION_GRAVE | LOCATION_OVERLAY)) == 0 &&
                                  (curLoc & (LOCATION_DECK | LOCATION_HAND)) != 0) ||
                                 (curPos & POS_FACEDOWN) != 0;
                    if (!hidden)
                    {
                        return msg;
                    }
                    var copyMove = (byte[])msg.Clone();
                    // Only the first four bytes are cleared; the rest of the copy keeps the
                    // location and position data.
                    copyMove[0] = copyMove[1] = copyMove[2] = copyMove[3] = 0;
                    return copyMove;
                }
                case 54:
                {
                    if (msg.Length < 4)
                    {
                        return msg;
                    }
                    // Every recipient, the player included, gets the first four bytes zeroed once
                    // the message is at least four bytes long.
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
            // Each record's length counts from its own start, including the length and flag
            // fields, so offset += itemLen lands on the next record.
            var offset = 0;
            while (offset + 8 <= buf.Length)
            {
                var itemLen = BitConverter.ToInt32(buf, offset);
                // A length of 4 or less, or one running past the buffer, skips max(itemLen, 4)
                // bytes. A zero or negative length thus still advances by 4 and the loop cannot
                // stall.
                if (itemLen <= 4 || offset + itemLen > buf.Length)
                {
                    offset += System.Math.Max(itemLen, 4);
                    continue;
                }
                var flag = BitConverter.ToInt32(buf, offset + 4);
                if ((flag & QUERY_CODE) != 0)
                {
                    // With all set, every record that carries a code is blanked. Otherwise a code
                    // is kept only when the public field can be found and holds a nonzero value.
                    var hide = all;
                    if (!hide)
                    {
                        var pubOffset = FieldOffset(buf, offset, itemLen, flag, QUERY_IS_PUBLIC);
                        hide = pubOffset < 0 || BitConverter.ToInt32(buf, pubOffset) == 0;
                    }
                    if (hide)
                    {
                        // The code is the first field after the flag, so it sits at bytes 8 to 11
                        // of the record.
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
            // Fields follow the 8-byte header in the order of their flag bits, lowest first. So
            // the wanted field's offset is the sum of the sizes of the set bits below it.
            var offset = recordStart + 8;
            var end = recordStart + recordLen;
            // The bit != 0 test stops the shift from looping forever. The bound stops the walk
            // after bit 23, so a wanted bit above that is never found.
            for (var bit = 1; bit != 0 && bit <= (1 << 23); bit <<= 1)
            {
                if ((flag & bit) == 0)
                {
                    continue;
                }
                if (bit == wanted)
                {
                    // Found only if four bytes of it fit inside the record.
                    return offset <= end - 4 ? offset : -1;
                }
                // A preceding field that would read past the record end gives -1. BlankPileCodes
                // treats that as not public.
                if (offset + 4 > end)
                {
                    return -1;
                }
                switch (bit)
                {
                    case 0x8000:  // count then u32 codes
                    case 0x10000:
                    case 0x20000:
                        // For flag = QUERY_CODE | 0x8000 | QUERY_IS_PUBLIC with a count of 2 at
                        // 0x8000: the code takes 4 bytes and the list takes 4 + 8. The public
                        // field is then at recordStart + 8 + 4 + 12 = recordStart + 24.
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
