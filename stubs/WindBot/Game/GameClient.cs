// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. One bot seat: its launch info, its connection and the behaviour that answers.
using System;
using System.Collections.Generic;
using YGOSharp.Network;
using ZalriLin.Bot;

namespace WindBot.Game
{
    public class GameClient
    {
        public string Username;
        public string DeckFile;

        public YGOClient Connection { get; private set; }

        /// <summary>The seat's difficulty word (the Difficulty= token), or null for the brain's own.</summary>
        public string YGOL_Difficulty { get; }

        /// <summary>Per-seat knob overrides, or null.</summary>
        public IReadOnlyDictionary<string, float> YGOL_Knobs { get; set; }

        internal WindBotInfo Info { get; }

        private GameBehavior behavior;

        /// <summary>Builds the client from its info; nothing connects until Start or YGOL_StartLoopback.</summary>
        public GameClient(WindBotInfo info)
        {
            Info = info;
            Username = info.Name;
            DeckFile = info.DeckFile;
            YGOL_Difficulty = Config.GetString("Difficulty");
        }

        /// <summary>Connects to Host:Port, builds the executor and joins.</summary>
        public void Start()
        {
            Connection = new YGOClient();
            behavior = new GameBehavior(this);
            Connection.Connect(Info.Host, Info.Port);
            behavior.Join();
        }

        /// <summary>Plays in process: builds the executor now and sends every packet to <paramref name="send"/>.</summary>
        public void YGOL_StartLoopback(Action<byte[]> send)
        {
            Connection = new YGOClient(send);
            behavior = new GameBehavior(this);
            behavior.Join();
        }

        /// <summary>Queues one STOC packet, [id][payload], for the next Tick.</summary>
        public void YGOL_Receive(byte[] packet) => Connection.Enqueue(packet);

        /// <summary>Handles every received packet; an error while handling one escapes.</summary>
        public void Tick()
        {
            while (Connection.TryReceive(out byte[] packet))
            {
                DuelStateBus.OnBotPacket(this, packet);
                behavior.OnPacket(packet);
            }
        }
    }
}
