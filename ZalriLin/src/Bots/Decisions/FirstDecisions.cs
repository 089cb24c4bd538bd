/*
 * Answers a decision deterministically, with no state. Decide copies the request, then picks by
 * kind: sort kinds keep the given order, counter fills counts greedily, and sum searches with Sum,
 * Fits and Exact. Any other kind takes the first n options.
 */
namespace ZalriLin.Bots.Decisions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The deterministic maker: the first options in order, counters filled
    /// in order (null if they can't all be placed), and the first combination
    /// that fits a sum (null if none fits).
    /// </summary>
    public sealed class FirstDecisions : IDecisionMaker
    {
        public Decision Decide(DecisionRequest request)
        {
            // A JSON round trip gives the maker its own copy of the request, so nothing done here
            // touches the caller's object.
            var r = JsonConvert.DeserializeObject<DecisionRequest>(JsonConvert.SerializeObject(request));
            var count = r.options.Count;
            switch (r.kind)
            {
                case "sort":
                case "sortChain":
                    return new Decision { choose = Range(count) };
                case "counter":
                {
                    var counts = new List<int>();
                    var left = r.value;
                    foreach (var option in r.options)
                    {
                        // Counters fill greedily in option order, each up to its own value. With
                        // value 5 and options 3 and 4, counts are 3 and 2. With options 1 and 2, 2
                        // is left over, so the result is null.
                        var k = Math.Min(option.value, left);
                        counts.Add(k);
                        left -= k;
                    }
                    return left == 0 ? new Decision { counts = counts } : null;
                }
                case "sum":
                {
                    var chosen = new List<int>();
                    return Sum(r, 0, chosen) ? new Decision { choose = chosen } : null;
                }
                default:
                {
                    // n is at least 1 and at most max and the option count. With min 0, max 3 and
                    // two options, n is 1. With no options, n is 0, and only a cancelable request
                    // gets an empty answer.
                    var n = Math.Min(Math.Max(r.min, 1), Math.Min(r.max, count));
                    return n != 0 || r.cancelable ? new Decision { choose = Range(n) } : null;
                }
            }
        }

        private static List<int> Range(int n)
        {
            var list = new List<int>(n);
            for (var i = 0; i < n; i++) list.Add(i);
            return list;
        }

        private static bool Sum(DecisionRequest r, int from, List<int> chosen)
        {
            // A depth-first search over ascending index sets that returns the first set that fits.
            // The set needs at least max(min, 1) members and is never grown past max.
            if (chosen.Count >= Math.Max(r.min, 1) && Fits(r, chosen)) return true;
            if (chosen.Count >= r.max) return false;
            for (var i = from; i < r.options.Count; i++)
            {
                chosen.Add(i);
                if (Sum(r, i + 1, chosen)) return true;
                chosen.RemoveAt(chosen.Count - 1);
            }
            return false;
        }

        private static bool Fits(DecisionRequest r, List<int> chosen)
        {
            if (r.exact) return Exact(r, chosen, 0, r.value);
            var low = 0;
            var high = 0;
            var fewest = int.MaxValue;
            foreach (var i in chosen)
            {
                var o = r.options[i];
                // low sums each option's smaller positive value and high sums its larger one. A
                // set fits when high reaches the target and dropping the smallest still falls
                // short. With target 8 and values 4 and 5, low is 9 and fewest is 4; 5 is below 8,
                // so it fits.
                var k = o.value > 0 && o.value2 > 0 && o.value2 < o.value ? o.value2 : o.value;
                low += k;
                high += Math.Max(o.value, o.value2);
                fewest = Math.Min(fewest, k);
            }
            return high >= r.value && low - fewest < r.value;
        }

        private static bool Exact(DecisionRequest r, List<int> chosen, int at, int left)
        {
            if (at == chosen.Count) return left == 0;
            var o = r.options[chosen[at]];
            // Each chosen option counts as value, or as value2 when that is positive, and the
            // total must land exactly on the target.
            return Exact(r, chosen, at + 1, left - o.value)
                || (o.value2 > 0 && Exact(r, chosen, at + 1, left - o.value2));
        }
    }
}
