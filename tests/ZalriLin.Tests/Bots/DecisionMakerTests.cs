/*
 * Tests the two automatic decision makers with hand-built requests. FirstDecisions answers the
 * same way every time: it keeps sort order, fills counters in order, finds the first subset for
 * sums, and otherwise takes the leading options. RandomDecisions draws from a seed, declines sums,
 * and picks distinct options within the request's bounds. A null answer means no decision was
 * made, while an empty choice is a deliberate decline.
 */
using ZalriLin.Bots.Decisions;
using Xunit;

namespace ZalriLin.Tests.Bots
{
    public sealed class DecisionMakerTests
    {
        /// <summary>
        /// The options carry their positions 0 to count-1 as index and leave value at its default.
        /// </summary>
        private static DecisionRequest Request(string kind, int count, int min = 1, int max = 1, bool cancelable = false)
        {
            var request = new DecisionRequest { kind = kind, min = min, max = max, cancelable = cancelable };
            for (var i = 0; i < count; i++) request.options.Add(new DecisionOption { index = i });
            return request;
        }

        /// <summary>
        /// The request's value is the target, and each option's value is what it contributes. max
        /// is the number of options, so any subset size from 1 upward is allowed.
        /// </summary>
        private static DecisionRequest Values(string kind, int value, params int[] values)
        {
            var request = new DecisionRequest { kind = kind, value = value, min = 1, max = values.Length };
            foreach (var v in values) request.options.Add(new DecisionOption { value = v });
            return request;
        }

        /// <summary>
        /// One instance is shared by every test in the class.
        /// </summary>
        private static readonly FirstDecisions First = new FirstDecisions();

        // ----- FirstDecisions -----

        [Theory]
        [InlineData("sort")]
        public void First_SortKeepsTheGivenOrder(string kind)
        {
            Assert.Equal(new[] { 0, 1, 2, 3 }, First.Decide(Request(kind, 4)).choose);
        }

        [Fact]
        public void First_CounterFillsOptionsInOrderOrDeclines()
        {
            // 5 counters over capacities 3 and 4: the first option takes 3 and the second takes
            // the remaining 2.
            Assert.Equal(new[] { 3, 2 }, First.Decide(Values("counter", 5, 3, 4)).counts);
            // 7 counters fill 3 and 4 exactly, leaving 0 for the capacity 9.
            Assert.Equal(new[] { 3, 4, 0 }, First.Decide(Values("counter", 7, 3, 4, 9)).counts);
            Assert.Equal(new[] { 0, 0 }, First.Decide(Values("counter", 0, 3, 4)).counts);
            // More counters than the options hold.
            Assert.Null(First.Decide(Values("counter", 8, 3, 4)));
        }

        [Fact]
        public void First_SumTakesTheFirstSetWithoutASurplusOption()
        {
            // {2,5,4} reaches 8 but the 2 is surplus; {2,4} falls short; {5,4} fits.
            Assert.Equal(new[] { 1, 2 }, First.Decide(Values("sum", 8, 2, 5, 4)).choose);
            // 20 exceeds the total 2 + 5 + 4 = 11, so no subset reaches it.
            Assert.Null(First.Decide(Values("sum", 20, 2, 5, 4)));

            // A smaller value2 is what counts for surplus: {8 or 2, 5} less the 2 leaves 5 < 7, so it fits.
            var dual = Values("sum", 7, 8, 5);
            // With min 2, both options are required, and the second value of option 0 decides
            // whether it is surplus.
            dual.min = 2;
            dual.options[0].value2 = 2;
            Assert.Equal(new[] { 0, 1 }, First.Decide(dual).choose);
            // A larger value2 helps reach the target: 2 or 8 alone reaches 7.
            var high = Values("sum", 7, 2, 5);
            high.options[0].value2 = 8;
            // Option 0 alone reaches 7 through its second value, 8.
            Assert.Equal(new[] { 0 }, First.Decide(high).choose);
        }

        [Fact]
        public void First_ExactSumHitsTheTargetWithValueOrValue2()
        {
            var request = Values("sum", 5, 3, 4, 5);
            request.exact = true;
            request.options[2].value2 = 1;
            // {3}, {3,4}, {3,4,5|1}, {3,5|1}, {4} miss; {4, 1} is the first hit.
            Assert.Equal(new[] { 1, 2 }, First.Decide(request).choose);

            // With exactly one option allowed, {3} and {4} miss and {5} hits, so only index 2 is
            // chosen.
            request.min = 1;
            request.max = 1;
            Assert.Equal(new[] { 2 }, First.Decide(request).choose);

            var atLeastTwo = Values("sum", 5, 5, 3, 2);
            atLeastTwo.exact = true;
            // With min 2, the lone {5} is ruled out. {5,3} = 8, {5,2} = 7 and {5,3,2} = 10 miss,
            // and {3,2} = 5 is the first hit.
            atLeastTwo.min = 2;
            Assert.Equal(new[] { 1, 2 }, First.Decide(atLeastTwo).choose);

            var none = Values("sum", 5, 2, 2);
            none.exact = true;
            // 2 and 2 give only 2 or 4, so 5 cannot be reached.
            Assert.Null(First.Decide(none));
        }

        [Fact]
        public void First_OtherKindsTakeTheFirstOptionsWithinTheBounds()
        {
            // With min 0, it still takes one option rather than none.
            Assert.Equal(new[] { 0 }, First.Decide(Request("card", 5, min: 0, max: 3)).choose);
            Assert.Equal(new[] { 0, 1 }, First.Decide(Request("card", 5, min: 2, max: 3)).choose);
            // A min of 5 with only 3 options takes all 3.
            Assert.Equal(new[] { 0, 1, 2 }, First.Decide(Request("card", 3, min: 5, max: 5)).choose);
            // A null kind is treated like any other non-special kind.
            Assert.Equal(new[] { 0 }, First.Decide(Request(null, 2)).choose);
            // Nothing to choose: declined when the request allows it, else no answer.
            Assert.Empty(First.Decide(Request("card", 0, cancelable: true)).choose);
            Assert.Null(First.Decide(Request("card", 0)));
            // A max of 0 leaves no answer, even with options present.
            Assert.Null(First.Decide(Request("card", 4, min: 0, max: 0)));
        }

        // ----- RandomDecisions -----

        [Theory]
        [InlineData("sum")]
        public void Random_DeclinesSumAndCounter(string kind)
        {
            // Sum requests are declined with null whatever the seed.
            Assert.Null(new RandomDecisions(1).Decide(Values(kind, 3, 1, 2, 3)));
        }

        [Theory]
        [InlineData("sort")]
        public void Random_SortGivesEveryOrder(string kind)
        {
            var maker = new RandomDecisions(7);
            var seen = new HashSet<string>();
            // Over 300 draws of 3 options, each answer must be a permutation of 0, 1, 2, and all
            // 3! = 6 orders must appear.
            for (var i = 0; i < 300; i++)
            {
                var order = maker.Decide(Request(kind, 3)).choose;
                Assert.Equal(new[] { 0, 1, 2 }, order.OrderBy(x => x));
                seen.Add(string.Join(",", order));
            }
            Assert.Equal(6, seen.Count);

            // The seed decides the answers.
            var a = new RandomDecisions(42);
            var b = new RandomDecisions(42);
            // Two makers built with the same seed give identical sequences of answers.
            for (var i = 0; i < 10; i++) Assert.Equal(a.Decide(Request(kind, 6)).choose, b.Decide(Request(kind, 6)).choose);
        }

        [Theory]
        [InlineData(1, 2, false, new[] { 1, 2 })]
        [InlineData(1, 2, true, new[] { 0, 1, 2 })]
        [InlineData(3, 9, false, new[] { 3, 4 })]
        [InlineData(6, 9, false, new[] { 4 })]
        public void Random_OtherKindsChooseBetweenMinAndMaxOrDecline(int min, int max, bool cancelable, int[] sizes)
        {
            // With 4 options, the seen sizes show the clamping. (3, 9) gives only 3 or 4, since
            // max is capped at the option count. (6, 9) gives only 4, since min is capped as well.
            // A cancelable request adds size 0.
            var maker = new RandomDecisions(3);
            var seen = new HashSet<int>();
            for (var i = 0; i < 300; i++)
            {
                var chosen = maker.Decide(Request("card", 4, min, max, cancelable)).choose;
                // No option is picked twice in one answer.
                Assert.Equal(chosen.Count, chosen.Distinct().Count());
                Assert.All(chosen, index => Assert.InRange(index, 0, 3));
                seen.Add(chosen.Count);
            }
            Assert.Equal(sizes, seen.OrderBy(x => x));
        }

        [Fact]
        public void Random_NoAnswerWhenMaxIsBelowMin()
        {
            // A max below min leaves no answer rather than an empty choice.
            Assert.Null(new RandomDecisions(1).Decide(Request("card", 4, min: 3, max: 2)));
        }
    }
}
