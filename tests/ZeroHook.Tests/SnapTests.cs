/*
 * The rules of the counters job: ZhDpcSnap.Diff refuses snapshots it cannot compare.
 */
using Xunit;
using ZeroHook.DpcBench;

namespace ZeroHook.Tests
{
    /// <summary>
    /// Takes two real snapshots in order and checks that Diff gives rows for the pair (earlier,
    /// later). Swapping them, passing null, passing an untaken snapshot or passing a disposed one
    /// gives an empty result.
    /// </summary>
    public class SnapTests
    {
        [Fact]
        public void DiffIsEmptyForMissingFailedDisposedOrReversedSnapshots()
        {
            using (ZhDpcSnap earlier = new ZhDpcSnap())
            using (ZhDpcSnap later = new ZhDpcSnap())
            using (ZhDpcSnap untaken = new ZhDpcSnap())
            {
                earlier.Take();
                later.Take();
                Assert.True(earlier.Ok && later.Ok);
                Assert.NotEmpty(ZhDpcSnap.Diff(earlier, later));
                Assert.Empty(ZhDpcSnap.Diff(later, earlier));
                Assert.Empty(ZhDpcSnap.Diff(null, later));
                Assert.Empty(ZhDpcSnap.Diff(untaken, later));

                // After Dispose, Take does not throw, but it leaves Ok false.
                later.Dispose();
                Assert.Empty(ZhDpcSnap.Diff(earlier, later));
                later.Take();
                Assert.False(later.Ok);
            }
        }
    }
}
