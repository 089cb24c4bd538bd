/*
 * Writes and reads the two-byte length header that frames every message. The length counts the id
 * byte plus the payload and is stored low byte first. WriteHeader rejects anything over MaxFrame
 * before any byte is written.
 */
using System;
using System.IO;

namespace ZalriLin.Protocol.Framing
{
    /// <summary>
    /// A frame is a two-byte little-endian length followed by that many bytes: the id, then the payload.
    /// </summary>
    public static class FrameCodec
    {
        public const int HeaderSize = 2;
        public const int MaxFrame = 65534;

        public static void Write(BinaryWriter writer, byte id, byte[] payload)
        {
            int length = payload == null ? 0 : payload.Length;
            // The header counts the id byte too: a 299-byte payload gives length 300, written as
            // 0x2C then 0x01.
            WriteHeader(writer, length + 1);
            writer.Write(id);
            if (length > 0) writer.Write(payload, 0, length);
        }

        public static void Write(BinaryWriter writer, byte[] packet)
        {
            // The packet already starts with its id, so its whole length goes into the header.
            if (packet == null || packet.Length == 0) throw new ArgumentException("A frame needs at least the id byte", nameof(packet));
            WriteHeader(writer, packet.Length);
            writer.Write(packet, 0, packet.Length);
        }

        public static int ReadLength(byte[] header)
        {
            if (header == null || header.Length < HeaderSize) throw new ArgumentException("A frame header is two bytes", nameof(header));
            // Little-endian: bytes 0x2C, 0x01 read as 300. Shift binds tighter than OR, so no
            // parentheses are needed.
            return header[0] | header[1] << 8;
        }

        private static void WriteHeader(BinaryWriter writer, int length)
        {
            if (length > MaxFrame) throw new ArgumentException("Frame of " + length + " bytes exceeds the " + MaxFrame + "-byte ceiling");
            writer.Write((byte)length);
            writer.Write((byte)(length >> 8));
        }
    }
}
