namespace ZalriLin.Bots.Decisions
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The bots' swappable decision makers, registered by name. A seat names
    /// its maker in <see cref="DecisionSeat.decisions"/>, else the host's
    /// process-wide <see cref="BotHost.Decisions"/> applies. No name, or
    /// <c>builtin</c>, leaves the seat choosing with its own brain; an
    /// unknown name logs and does the same rather than failing the duel.
    /// </summary>
    public static class DecisionMakers
    {
        /// <summary>What a seat does with no maker at all – its own brain – named as a request's maker.</summary>
        public const string BuiltIn = "builtin";

        /// <summary>Every option, equal odds.</summary>
        public const string Random = "random";

        /// <summary>Always the first admissible answer: options in order, counters filled in order, the first combination that fits a sum.</summary>
        public const string First = "first";

        /// <summary>The makers by name: <c>random</c> and <c>first</c> are built in; others arrive by <see cref="Register"/>.</summary>
        static readonly Dictionary<string, Func<DecisionSeat, IDecisionMaker>> factories = new Dictionary<string, Func<DecisionSeat, IDecisionMaker>>(StringComparer.OrdinalIgnoreCase)
        {
            [Random] = seat => new RandomDecisions(WindBot.Program.Rand?.Next() ?? 0),
            [First] = seat => new FirstDecisions(),
        };

        /// <summary>Offer a decision maker under a name. Runtime registration on a real host; re-registering a name replaces the factory.</summary>
        public static void Register(string name, Func<DecisionSeat, IDecisionMaker> factory)
        {
            // An empty name is refused because For reads an empty name as "no maker".
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("a decision maker needs a name", nameof(name));
            // "builtin" is reserved. For returns null for it before looking in the table, so a
            // factory stored under it would never run.
            if (string.Equals(name, BuiltIn, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("'builtin' is the seat's own executor");
            // Every access to the table takes this lock, since Register and Unregister can run
            // while seats are resolving makers.
            lock (factories) factories[name] = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>Withdraw a registered maker; false if the name was never there.</summary>
        public static bool Unregister(string name)
        {
            // Names compare case-insensitively, and this can also remove the built-in "random" or
            // "first".
            lock (factories) return factories.Remove(name);
        }

        /// <summary>
        /// The maker one seat's instance gets, or null when that seat has none –
        /// its own <c>decisions</c>, else the process default. <c>builtin</c> and "no maker named that" both read as null.
        /// </summary>
        public static IDecisionMaker For(DecisionSeat seat)
        {
            // A seat that names no maker gets the process default.
            var named = string.IsNullOrEmpty(seat?.decisions) ? BotHost.Decisions : seat.decisions;
            // "builtin" matches in any letter case.
            if (string.IsNullOrEmpty(named) || string.Equals(named, BuiltIn, StringComparison.OrdinalIgnoreCase))
                return null;
            Func<DecisionSeat, IDecisionMaker> factory;
            // The lookup happens under the lock; the factory itself runs outside it.
            lock (factories) factories.TryGetValue(named, out factory);
            if (factory == null)
            {
                // Warns on every call and carries on, so a misspelt name never stops the duel.
                BotHost.Log.Warning($"[YGOL decisions] seat '{seat?.name}': no decision maker named '{named}'; its own brain decides");
                return null;
            }
            // A new maker for each call. A factory that returns null also leaves the seat to its
            // own brain.
            return factory(seat);
        }
    }
}
