using System.Collections.Generic;
using SolmeRen.Core;
using Xunit;

namespace SolmeRen.Tests
{
    /// <summary>
    /// The page-range rules that every converter rests on.
    /// </summary>
    public class PageRangeTests
    {
        /// <summary>
        /// The nested subclass exists only to reach the protected page-number helpers on
        /// ProcessUpdater.
        /// </summary>
        private sealed class Pages : ProcessUpdater
        {
            public List<int> Selected(string range, int count, bool isUser) => GetSelectedPageNumbers(range, count, isUser);

            public List<int> UnSelected(string range, int count, bool isUser) => GetUnSelectedPageNumbers(range, count, isUser);
        }

        private static List<int> Selected(string range, int count, bool isUser = true)
        {
            return new Pages().Selected(range, count, isUser);
        }

        [Fact]
        public void ListsAndSpansKeepTheirOrderWithoutRepeats()
        {
            Assert.Equal(new[] { 1, 2, 3, 4 }, Selected("", 4));
            // Pages keep the order they first appear in, and the repeated 2 is dropped, so
            // "5,1-3,2" gives 5, 1, 2, 3.
            Assert.Equal(new[] { 5, 1, 2, 3 }, Selected("5,1-3,2", 6));
            Assert.Equal(new[] { 2 }, Selected(" 2 ", 6));
        }

        [Fact]
        public void PartsOutOfRangeOrMalformedAreDropped()
        {
            Assert.Equal(new[] { 3, 4 }, Selected("3-10", 4));
            // Spans are clipped to 1..count, so "0-1" keeps 1. Out-of-range single pages and
            // malformed parts vanish.
            Assert.Equal(new[] { 1 }, Selected("0-1,9,x,2-y,1-2-3", 4));
            // If nothing in the range is valid, the result is empty rather than every page.
            Assert.Empty(Selected("7", 4));
        }

        [Fact]
        public void ATrialUserGetsOnlyTheFreePages()
        {
            var free = new BnConfig().GetFreePages();
            Assert.Equal(free, Selected("", free + 3, false).Count);
            Assert.Equal(new[] { 2, 3 }, Selected("2-3", free + 3, false));
            // For a trial user, the unselected pages are exactly those past the free limit.
            Assert.Equal(new[] { free + 1, free + 2, free + 3 }, new Pages().UnSelected("", free + 3, false));
            // The unselected pages are the complement of the range, in ascending order.
            Assert.Equal(new[] { 1, 4 }, new Pages().UnSelected("2-3", 4, true));
        }
    }
}
