/*
 * Answers decisions at random from a seeded Random. Decide copies the request through JSON and
 * declines sum and counter kinds with null. It shuffles the option indices (Fisher–Yates) and
 * returns the whole shuffle for sort kinds. Otherwise it returns a prefix of random length.
 */
namespace ZalriLin.Bots.Decisions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Every admissible answer, equal odds. Declines sum and counter (null);
    /// orders are shuffled, and a cancelable request may come back empty.
    /// </summary>
    public sealed class RandomDecisions : IDecisionMaker
    {
        private readonly Random random;

        /// <summary>Seeded by the caller.</summary>
        public RandomDecisions(int seed) => random = new Random(seed);

        public Decision Decide(DecisionRequest request)
        {
            var r = JsonConvert.DeserializeObject<DecisionRequest>(JsonConvert.SerializeObject(request));
            if (r.kind == "sum" || r.kind == "counter") return null;
            var count = r.options.Count;
            var order = new List<int>(count);
            for (var i = 0; i < count; i++) order.Add(i);
            for (var i = count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            if (r.kind == "sort" || r.kind == "sortChain") return new Decision { choose = order };
            var min = Math.Min(r.min, count);
            var max = Math.Min(r.max, count);
            if (max < min) return null;
            // A cancelable request widens the range by one; drawing max + 1 means decline. With
            // min 1, max 2 and cancelable, Next(1, 4) yields 1, 2, or 3 (an empty choice).
            var n = random.Next(min, max + 1 + (r.cancelable ? 1 : 0));
            return new Decision { choose = n > max ? new List<int>() : order.GetRange(0, n) };
        }
    }
}
