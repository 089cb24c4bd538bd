/*
 * Writes and reads UTF-16LE strings, either as fixed-width NUL-padded fields or as NUL-terminated
 * runs with a character cap. Both writers clip through Clip, which keeps one unit free for the
 * terminator, and fill a zeroed buffer through Encode, low byte first. The readers rebuild each
 * unit in the same byte order and stop at the first NUL.
 */
using System.IO;
using System.Text;

namespace ZalriLin.Protocol.Codecs
{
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
            // The buffer starts zeroed, so clipping to chars-1 units leaves the final unit NUL.
            // For example, chars=4 with "Hello" writes "Hel" and then a NUL, 8 bytes in all.
            var buffer = new byte[chars * 2];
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
            // Only the text and one NUL are written: "Hi" with maxChars 10 gives 6 bytes.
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
            // The whole field is consumed even when a NUL comes early, which keeps the reader on
            // the next field. A short stream yields fewer bytes, and an odd trailing byte is
            // dropped.
            var buffer = reader.ReadBytes(chars * 2);
            var units = buffer.Length / 2;
            var text = new char[units];
            for (var i = 0; i < units; i++)
            {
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
            // A terminator is consumed when found, but a string that reaches maxChars stops
            // without reading one. A maxChars of zero or less reads nothing.
            while (builder.Length < maxChars)
            {
                var buffer = reader.ReadBytes(2);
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
            if (string.IsNullOrEmpty(text) || maxUnits <= 0)
            {
                return string.Empty;
            }
            if (text.Length <= maxUnits)
            {
                return text;
            }
            // For example, maxUnits 3 on "ab" followed by a surrogate pair would end on the high
            // surrogate, so keep drops to 2.
            var keep = maxUnits;
            // Never split a surrogate pair.
            if (char.IsHighSurrogate(text[keep - 1]))
            {
                keep--;
            }
            return text.Substring(0, keep);
        }

        private static void Encode(string text, byte[] buffer)
        {
            // The buffer must hold 2*text.Length bytes; any bytes past the text stay zero.
            for (var i = 0; i < text.Length; i++)
            {
                buffer[2 * i] = (byte)text[i];
                buffer[2 * i + 1] = (byte)(text[i] >> 8);
            }
        }
    }
}
