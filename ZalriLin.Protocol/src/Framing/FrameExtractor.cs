/*
 * Reassembles length-prefixed frames from receive chunks of any size. Feed appends bytes to one
 * growable buffer, and TryTake is called repeatedly to pull out complete frames. Each frame comes
 * back without its two-byte header, starting with the id. Once a bad length faults the extractor,
 * Feed and TryTake do nothing from then on.
 */
using System;

namespace ZalriLin.Protocol.Framing
{
    /// <summary>
    /// Buffers received bytes and hands out whole frames. Empty frames are dropped and counted;
    /// an oversized length faults the extractor for good.
    /// </summary>
    public sealed class FrameExtractor
    {
        private byte[] _buffer = new byte[4096];
        private int _start;
        private int _count;

        public int DroppedEmpty { get; private set; }
        public bool Faulted { get; private set; }
        public int Buffered => _count;

        public void Feed(byte[] chunk, int count)
        {
            if (Faulted || chunk == null || count <= 0) return;
            // Clamps an overstated count to the chunk's length so the copy stays in bounds.
            if (count > chunk.Length) count = chunk.Length;
            Reserve(count);
            Array.Copy(chunk, 0, _buffer, _start + _count, count);
            _count += count;
        }

        public bool TryTake(out byte[] packet)
        {
            packet = null;
            while (!Faulted && _count >= FrameCodec.HeaderSize)
            {
                int length = _buffer[_start] | _buffer[_start + 1] << 8;
                // A two-byte length can exceed MaxFrame only as 0xFFFF. No later frame boundary
                // can be found after that, so the fault is permanent.
                if (length > FrameCodec.MaxFrame)
                {
                    Faulted = true;
                    return false;
                }
                if (length == 0)
                {
                    Consume(FrameCodec.HeaderSize);
                    DroppedEmpty++;
                    continue;
                }
                // An incomplete frame stays in the buffer untouched so a later Feed can complete
                // it.
                if (_count < FrameCodec.HeaderSize + length) return false;
                packet = new byte[length];
                Array.Copy(_buffer, _start + FrameCodec.HeaderSize, packet, 0, length);
                Consume(FrameCodec.HeaderSize + length);
                return true;
            }
            return false;
        }

        private void Consume(int bytes)
        {
            _start += bytes;
            _count -= bytes;
            // Resetting to zero when empty lets the next Feed start at the buffer front without
            // copying.
            if (_count == 0) _start = 0;
        }

        private void Reserve(int extra)
        {
            // Tries compaction before growth. With a 4096-byte buffer, _start 4000, _count 50 and
            // 100 new bytes, 4150 overruns the end but 150 fits, so the data slides to offset 0.
            // Otherwise the buffer grows to the larger of double its size and the exact need.
            if (_start + _count + extra <= _buffer.Length) return;
            if (_count + extra <= _buffer.Length)
            {
                Array.Copy(_buffer, _start, _buffer, 0, _count);
                _start = 0;
                return;
            }
            byte[] grown = new byte[Math.Max(_buffer.Length * 2, _count + extra)];
            Array.Copy(_buffer, _start, grown, 0, _count);
            _buffer = grown;
            _start = 0;
        }
    }
}
