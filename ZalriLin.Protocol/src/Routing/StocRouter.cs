/*
 * Dispatches a server message by reading its one-byte id and handing the same reader, now at the
 * payload, to the handler registered for that id. Each id may have one owner, either a handler or
 * an ignore entry, and registering a second owner throws. Unregistered ids are reported through
 * OnUnknown at most once each for the router's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Routing
{
    /// <summary>
    /// Routes each server message id to exactly one owner: a handler or an explicit ignore.
    /// An unknown id is reported once, with the number of payload bytes left behind it.
    /// </summary>
    public sealed class StocRouter
    {
        private readonly Dictionary<StocMessage, Action<BinaryReader>> _handlers = new Dictionary<StocMessage, Action<BinaryReader>>();
        private readonly HashSet<StocMessage> _ignored = new HashSet<StocMessage>();
        private readonly HashSet<StocMessage> _reported = new HashSet<StocMessage>();

        public Action<StocMessage, int> OnUnknown { get; set; }

        public void Register(StocMessage id, Action<BinaryReader> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            RequireFree(id);
            _handlers.Add(id, handler);
        }

        public void Ignore(StocMessage id)
        {
            RequireFree(id);
            _ignored.Add(id);
        }

        public bool IsRegistered(StocMessage id) => _handlers.ContainsKey(id) || _ignored.Contains(id);

        public RouteOutcome Dispatch(BinaryReader reader, out StocMessage id)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            id = default;
            Stream stream = reader.BaseStream;
            // An already-consumed stream yields Empty, with the id left at its default.
            if (stream.Position >= stream.Length) return RouteOutcome.Empty;

            id = (StocMessage)reader.ReadByte();
            if (_handlers.TryGetValue(id, out Action<BinaryReader> handler))
            {
                handler(reader);
                return RouteOutcome.Handled;
            }
            if (_ignored.Contains(id)) return RouteOutcome.Ignored;
            // The id is recorded even when OnUnknown is unset, so an id first seen before a
            // callback is attached is never reported later. The reported count excludes the id
            // byte.
            if (_reported.Add(id)) OnUnknown?.Invoke(id, (int)(stream.Length - stream.Position));
            return RouteOutcome.Unknown;
        }

        private void RequireFree(StocMessage id)
        {
            if (IsRegistered(id)) throw new ArgumentException("STOC " + id + " already has an owner", nameof(id));
        }
    }
}
