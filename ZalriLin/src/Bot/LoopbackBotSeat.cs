using System;
using System.Collections.Generic;
using WindBot.Game;

namespace ZalriLin.Bot
{
    /// <summary>
    /// One seat of an in-process duel driven by a compute agent: a real GameClient that the LocalDuelHost
    /// feeds STOC messages and whose CTOS output is queued for the host to take. Every engine message
    /// reaches it through that ordinary STOC channel, exactly as it reaches a human.
    /// </summary>
    public sealed class LoopbackBotSeat : ILoopbackSeat
    {
        public GameClient Client { get; }

        public string SeatName { get; }

        public Exception Failure { get; private set; }

        /// <summary>The message, once the seat has thrown inside GameClient's own OnReceive.</summary>
        public string Failed => Failure == null ? null : Failure.GetType().Name + ": " + Failure.Message;

        private readonly Queue<byte[]> outbox = new Queue<byte[]>();

        public LoopbackBotSeat(GameClient client, string seatName)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
            SeatName = seatName ?? client.Username;
            // Everything the client sends is queued in order for the host to take with
            // TryTakeCtos.
            Client.YGOL_StartLoopback(packet => outbox.Enqueue(packet));
        }

        public void Deliver(byte[] packet) => Client.YGOL_Receive(packet);

        public void Pump()
        {
            // A failed seat is never ticked again. The host reads Failed after each pump and ends
            // the duel.
            if (Failure != null) return;
            try
            {
                Client.Tick();
                // Ticks on while packets are pending, at most 63 more times, so one pump cannot
                // run forever.
                for (int i = 0; Client.Connection.HasPendingPackets && ++i < 64;) Client.Tick();
            }
            catch (Exception ex) { Failure = ex; }
        }

        public bool TryTakeCtos(out byte[] packet)
        {
            if (outbox.Count == 0) { packet = null; return false; }
            packet = outbox.Dequeue();
            return true;
        }
    }
}
