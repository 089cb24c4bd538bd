// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. A bot's connection: a TCP socket framed with ZalriLin.Protocol.Framing, or an
// in-process loopback that hands every packet to a callback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using ZalriLin.Protocol.Framing;

namespace YGOSharp.Network
{
    public class YGOClient
    {
        private readonly Queue<byte[]> received = new Queue<byte[]>();
        private readonly Action<byte[]> loopback;
        private readonly FrameExtractor extractor = new FrameExtractor();
        private readonly byte[] chunk = new byte[4096];
        private TcpClient tcp;
        private NetworkStream stream;
        private bool closed;

        /// <summary>A socket connection; Connect opens it.</summary>
        internal YGOClient() { }

        /// <summary>An in-process connection: every packet sent goes to <paramref name="send"/>.</summary>
        internal YGOClient(Action<byte[]> send) => loopback = send;

        public bool IsConnected => !closed && (loopback != null || (tcp != null && tcp.Connected));

        /// <summary>Received packets are waiting for the next Tick.</summary>
        public bool HasPendingPackets => received.Count > 0 || (stream != null && !closed && tcp.Available > 0);

        public void Close(Exception error = null)
        {
            closed = true;
            tcp?.Close();
        }

        internal void Connect(string host, int port)
        {
            tcp = new TcpClient(host, port) { NoDelay = true };
            stream = tcp.GetStream();
        }

        /// <summary>Sends one packet, [id][payload].</summary>
        internal void Send(byte[] packet)
        {
            if (closed) return;
            if (loopback != null)
            {
                loopback(packet);
                return;
            }
            var w = new BinaryWriter(stream);
            FrameCodec.Write(w, packet);
            w.Flush();
        }

        /// <summary>Queues one packet as if it had come off the wire.</summary>
        internal void Enqueue(byte[] packet) => received.Enqueue(packet);

        /// <summary>The next received packet, reading what the socket has first.</summary>
        internal bool TryReceive(out byte[] packet)
        {
            // A socket that reads as ready with nothing to read was closed by the other end.
            if (stream != null && !closed && tcp.Available == 0 && tcp.Client.Poll(0, SelectMode.SelectRead)) Close();
            while (stream != null && !closed && tcp.Available > 0)
            {
                int n = stream.Read(chunk, 0, chunk.Length);
                if (n <= 0) { Close(); break; }
                extractor.Feed(chunk, n);
                while (extractor.TryTake(out byte[] frame)) received.Enqueue(frame);
                if (extractor.Faulted) Close();
            }
            if (received.Count == 0) { packet = null; return false; }
            packet = received.Dequeue();
            return true;
        }
    }
}
