/*
 * Serializes a seat-stamped list of setup pairs as a u16 seat followed by a counted block of
 * length-prefixed ASCII tokens, and frames that same block with a u32 byte length for replays.
 * Read and Write handle the seat and hand the list to ReadBlock and WriteBlock; the replay methods
 * build or parse the block in a separate MemoryStream so its total length is known up front.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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
                // ReadBytes returns a short array at the end of the stream rather than throwing,
                // so this check reports a truncated token along with its index.
                if (bytes.Length < length)
                {
                    throw new EndOfStreamException($"setup pair {i}: {bytes.Length} bytes, expected {length}");
                }
                pairs.Add(SetupPair.FromToken(Encoding.ASCII.GetString(bytes)));
            }
            return pairs;
        }

        public static void WriteBlock(BinaryWriter writer, IReadOnlyList<SetupPair> pairs)
        {
            // A null list is written as an empty block with a count of 0.
            var count = pairs != null ? pairs.Count : 0;
            writer.Write((ushort)count);
            for (var i = 0; i < count; i++)
            {
                // ASCII encoding turns every non-ASCII character into '?', so only ASCII tokens
                // come back unchanged.
                var bytes = Encoding.ASCII.GetBytes(pairs[i].Token);
                writer.Write((ushort)bytes.Length);
                writer.Write(bytes);
            }
        }

        public static IReadOnlyList<SetupPair> ReadReplayBlock(BinaryReader reader)
        {
            var length = reader.ReadUInt32();
            // The checked cast throws OverflowException for a length above int.MaxValue instead of
            // passing on a negative count.
            var buffer = reader.ReadBytes(checked((int)length));
            if (buffer.Length < length)
            {
                throw new EndOfStreamException($"replay setup pairs: {buffer.Length} bytes, expected {length}");
            }
            // Parsing from the copied buffer leaves the outer reader just past the declared
            // length, however much the inner block used. For example, one token "AB" makes a
            // 6-byte block, or 10 bytes with its prefix.
            using (var inner = new BinaryReader(new MemoryStream(buffer)))
            {
                return ReadBlock(inner);
            }
        }

        public static void WriteReplayBlock(BinaryWriter writer, IReadOnlyList<SetupPair> pairs)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the inner writer is disposed. Disposing
                // the writer flushes it before Length is read.
                using (var inner = new BinaryWriter(stream, Encoding.ASCII, true))
                {
                    WriteBlock(inner, pairs);
                }
                writer.Write((uint)stream.Length);
                writer.Write(stream.ToArray());
            }
        }
    }
}
