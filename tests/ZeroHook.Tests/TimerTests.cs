/*
 * The rules of the latency job: ZhDpcTimer.Summarize and the worker's Start and Cancel.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;
using ZeroHook.DpcBench;

namespace ZeroHook.Tests
{
    /// <summary>
    /// Calls ZhDpcTimer.Summarize directly with fixed latency arrays to check medians, the extra
    /// time above the median, threshold counts and the exclusion of GC-flagged samples. It then
    /// drives a real background run to check that a second Start is ignored and that Cancel with
    /// Join ends early with a result.
    /// </summary>
    public class TimerTests
    {
        [Fact]
        public void SummarizeMeasuresAgainstTheMedian()
        {
            // The median is 12, so the 600 us sample is 588 us extra. That is above 100 and 500
            // but not 1000, and it is both the worst and the 90th-percentile extra.
            ZhDpcTimerResult r = ZhDpcTimer.Summarize(new double[] { 10, 12, 11, 600 }, null, 4, true, 0.5);
            Assert.Equal(4, r.Count);
            Assert.Equal(12, r.MedianUs);
            Assert.Equal(588, r.WorstExtraUs);
            Assert.Equal(588, r.P90ExtraUs);
            Assert.Equal(1, r.Over100);
            Assert.Equal(1, r.Over500);
            Assert.Equal(0, r.Over1000);
        }

        [Fact]
        public void GcFlaggedSamplesStayOutOfTheMedianUnlessAllAreFlagged()
        {
            double[] late = { 10, 12, 11, 600, 2000, 5 };
            // The flagged samples, 2000 and 5, leave the median and the counts alone. 2000 is
            // still counted in GcOver500.
            ZhDpcTimerResult r = ZhDpcTimer.Summarize(late, new bool[] { false, false, false, false, true, true }, 6, true, 0);
            Assert.Equal(4, r.Count);
            Assert.Equal(12, r.MedianUs);
            Assert.Equal(588, r.WorstExtraUs);
            Assert.Equal(2, r.GcSkipped);
            Assert.Equal(1, r.GcOver500);
            Assert.Equal(0, r.Over1000);

            // With every sample flagged, all six are used. The median is 11, so 2000 is 1989 us
            // extra and counts in Over1000.
            r = ZhDpcTimer.Summarize(late, new bool[] { true, true, true, true, true, true }, 6, true, 0);
            Assert.Equal(6, r.Count);
            Assert.Equal(11, r.MedianUs);
            Assert.Equal(6, r.GcSkipped);
            Assert.Equal(1, r.Over1000);
        }

        [Fact]
        public void SummarizeClampsNAndAcceptsEmptyInput()
        {
            // An n larger than the array is cut to the array's length.
            Assert.Equal(4, ZhDpcTimer.Summarize(new double[] { 10, 12, 11, 600 }, null, 9, true, 0).Count);
            ZhDpcTimerResult r = ZhDpcTimer.Summarize(new double[0], null, 0, false, 15.625);
            Assert.Equal(0, r.Count);
            Assert.False(r.HighResolution);
            Assert.Equal(15.625, r.TimerResMs);
        }

        [Fact]
        public void AStartDuringARunHasNoEffectAndCancelEndsItEarlyWithAResult()
        {
            Stopwatch watch = Stopwatch.StartNew();
            ZhDpcTimer.Start(30);
            // This call comes while the 30-unit run is still going, so it does not start a new
            // run.
            ZhDpcTimer.Start(1);
            Thread.Sleep(1500);
            Assert.True(ZhDpcTimer.IsRunning);
            Assert.Null(ZhDpcTimer.LastResult);
            ZhDpcTimer.Cancel();
            // Join waits for the worker to stop after Cancel, well before the 30-unit run would
            // end.
            ZhDpcTimer.Join();
            Assert.True(watch.Elapsed.TotalSeconds < 10);
            Assert.False(ZhDpcTimer.IsRunning);
            Assert.True(ZhDpcTimer.LastResult.Count > 0);
        }
    }
}
