/*
 * The rules that the etl job rests on, through ZhEtlDpcParser.Parse on small written traces.
 */
using Xunit;
using ZeroHook.DpcBench;

namespace ZeroHook.Tests
{
    /// <summary>
    /// Builds small traces with TraceWriter, saves each to a temporary file and reads it back with
    /// ZhEtlDpcParser.Parse. The tests check how routines are matched to kernel images, and which
    /// spikes are kept and in what order. They also check that events in the first quarter second
    /// after the anchor are dropped, when the clock frequency falls back, and how missing files,
    /// traces with no events and broken bytes fail or cut the walk short. Timings assume 10 MHz
    /// unless a log header sets another rate, so 100 ticks are 10 us.
    /// </summary>
    public class EtlParserTests
    {
        /// <summary>
        /// Each test image is 0x10000 bytes long from these bases. So a routine at base + 0xFFFF is
        /// inside its image, and base + 0x10000 is already outside.
        /// </summary>
        private const ulong Gpu = TraceWriter.KernelBase + 0x100000, Usb = TraceWriter.KernelBase + 0x200000;
        private const ulong GpuAgain = TraceWriter.KernelBase + 0x300000;

        // An anchor event ending at tick 1,000,000 starts the clock; later events start past 0.25 s.
        private static byte[] Anchor() { return TraceWriter.Dpc(999000, 1000000, Gpu); }

        /// <summary>
        /// Save writes a new temporary file holding every buffer added so far, so calling Parse
        /// again after more Buffer calls parses the whole trace anew.
        /// </summary>
        private static ZhEtlParseResult Parse(TraceWriter t) { return ZhEtlDpcParser.Parse(t.Save()); }

        [Fact]
        public void RoutinesAreAttributedToTheImageHoldingThemAndImagesMergeByName()
        {
            TraceWriter t = new TraceWriter();
            t.Buffer(0,
                TraceWriter.ImageLoad(Gpu, 0x10000, @"\SystemRoot\System32\drivers\gpu.sys"),
                TraceWriter.ImageLoad(GpuAgain, 0x10000, @"C:/Drivers/GPU.SYS"),
                TraceWriter.ImageLoad(Usb, 0x10000, "usb.sys"),
                TraceWriter.ImageLoad(0x10000, 0x10000, "user.dll"),
                Anchor(),
                TraceWriter.Dpc(5000000, 5000100, Gpu + 0xFFFF),
                TraceWriter.Dpc(6000000, 6000100, GpuAgain + 0x10),
                TraceWriter.Dpc(7000000, 7000100, Gpu + 0x10000),
                TraceWriter.Dpc(8000000, 8000100, Usb - 1),
                TraceWriter.Dpc(9000000, 9000100, TraceWriter.KernelBase),
                TraceWriter.Dpc(9500000, 9500100, Usb));
            // user.dll lies below KernelBase, so only three kernel images count. gpu.sys and
            // GPU.SYS merge into one row. Each counted DPC lasts 100 ticks, or 10 us. Three are
            // unknown (Gpu + 0x10000, Usb - 1 and KernelBase), giving 30 us, and two are gpu,
            // giving 20 us; the anchor is left out. Rows are ordered by TotalUs, highest first.
            ZhEtlParseResult r = Parse(t);
            Assert.True(r.Ok, r.Error);
            Assert.Equal(3, r.KernelImages);
            Assert.Equal(3, r.TopDpc.Length);
            Assert.Equal("unknown", r.TopDpc[0].Driver);
            Assert.Equal(30.0, r.TopDpc[0].TotalUs, 6);
            Assert.Equal("gpu.sys", r.TopDpc[1].Driver);
            Assert.Equal(20.0, r.TopDpc[1].TotalUs, 6);
            Assert.Equal("usb.sys", r.TopDpc[2].Driver);
            Assert.Empty(r.TopIsr);
        }

        [Fact]
        public void SpikesReachTheirKindsLimitAndKeepTheTopTenDescending()
        {
            TraceWriter t = new TraceWriter();
            t.Buffer(0, Anchor(),
                TraceWriter.Isr(3600000, 3600250, Usb),
                TraceWriter.Isr(3700000, 3700249, Usb),
                TraceWriter.Dpc(3800000, 3800999, Gpu));
            // An ISR of 250 ticks (25 us) is listed, but one of 249 ticks is not. The DPC of 99.9
            // us is not a spike, yet it is still the highest event.
            ZhEtlParseResult r = Parse(t);
            Assert.Single(r.WorstSpikes);
            Assert.Equal("ISR", r.WorstSpikes[0].Kind);
            Assert.Equal(25.0, r.WorstSpikes[0].Us, 6);
            Assert.Equal("DPC", r.HighestEvent.Kind);

            // Ten DPCs of 100 to 190 us push the 25 us ISR out of the top ten.
            for (ulong i = 0; i < 10; i++) t.Buffer(1, TraceWriter.Dpc(4000000 + i * 100000, 4001000 + i * 100000 + i * 100, Gpu));
            // The DPC for i = 9 lasts 1000 + 900 ticks, or 190 us. It starts at 4,900,000, which
            // is 3,900,000 ticks after the anchor's end, giving 0.39 s. Eleven spikes compete for
            // ten places.
            r = Parse(t);
            Assert.Equal(10, r.WorstSpikes.Length);
            Assert.Equal(190.0, r.WorstSpikes[0].Us, 6);
            Assert.Equal(1, r.WorstSpikes[0].Cpu);
            Assert.Equal(0.39, r.WorstSpikes[0].AtSec, 6);
            for (int i = 1; i < 10; i++) Assert.True(r.WorstSpikes[i].Us < r.WorstSpikes[i - 1].Us);
            Assert.Equal(100.0, r.WorstSpikes[9].Us, 6);
            Assert.Equal(190.0, r.HighestEvent.Us, 6);
        }

        [Fact]
        public void EventsInTheFirstQuarterSecondAreLeftOut()
        {
            TraceWriter t = new TraceWriter();
            t.Buffer(0, Anchor(),
                TraceWriter.Dpc(3499999, 3500999, Gpu),
                TraceWriter.Dpc(3500000, 3500500, Gpu));
            // The cutoff is 1,000,000 + 0.25 s × 10 MHz = 3,500,000. The event starting one tick
            // earlier still counts in TotalEvents, as the anchor does, but not in the driver
            // statistics.
            ZhEtlParseResult r = Parse(t);
            Assert.Equal(3, r.TotalEvents);
            Assert.Equal(1, r.TopDpc[0].CallsPerSec * r.SpanSeconds, 6);
            Assert.Equal(50.0, r.TopDpc[0].MaxUs, 6);
        }

        [Theory]
        [InlineData(0ul, 50.0)]
        [InlineData(999999ul, 50.0)]
        [InlineData(1000000ul, 500.0)]
        [InlineData(10000000001ul, 50.0)]
        public void AMissingOrImplausibleFrequencyFallsBackToTenMegahertz(ulong frequency, double expectedUs)
        {
            TraceWriter t = new TraceWriter();
            if (frequency != 0) t.Buffer(0, TraceWriter.LogHeader(frequency));
            t.Buffer(0, TraceWriter.Dpc(100, 200, Gpu), TraceWriter.Dpc(9000000, 9000500, Gpu));
            // At 1 MHz the 500-tick event is 500 us; with the 10 MHz fallback it is 50 us.
            ZhEtlParseResult r = Parse(t);
            Assert.Equal(expectedUs, r.TopDpc[0].MaxUs, 6);
        }

        [Fact]
        public void AMissingFileOrATraceWithoutEventsFails()
        {
            ZhEtlParseResult r = ZhEtlDpcParser.Parse("/no/such/trace.etl");
            Assert.False(r.Ok);
            Assert.Equal("Trace file not found.", r.Error);

            TraceWriter t = new TraceWriter();
            t.Buffer(0, TraceWriter.ImageLoad(Gpu, 0x10000, "gpu.sys"));
            r = Parse(t);
            Assert.False(r.Ok);
            Assert.StartsWith("No DPC/ISR events found", r.Error);
            Assert.Equal(1, r.KernelImages);
            Assert.Empty(r.TopDpc);
        }

        [Fact]
        public void AMalformedEventEndsItsBufferAndAMalformedBufferEndsTheWalk()
        {
            byte[] shortEvent = TraceWriter.Dpc(6000000, 6000100, Gpu);
            shortEvent[4] = 8; // claims to be shorter than its 16-byte header
            TraceWriter t = new TraceWriter();
            t.Buffer(0, Anchor(), shortEvent, TraceWriter.Dpc(7000000, 7000100, Gpu));
            t.Buffer(1, TraceWriter.Dpc(8000000, 8000100, Gpu));
            byte[] bad = new byte[72];
            bad[0] = 71; // smaller than a buffer header
            t.Raw(bad);
            t.Buffer(1, TraceWriter.Dpc(9000000, 9000100, Gpu));
            // The short event ends buffer 0, so the DPC at 7,000,000 is lost. The 71-byte buffer
            // ends the walk, so the last buffer is never read. Only the anchor and the CPU 1 DPC
            // at 8,000,000 remain, and only the second counts in the statistics.
            ZhEtlParseResult r = Parse(t);
            Assert.True(r.Ok, r.Error);
            Assert.Equal(2, r.TotalEvents);
            Assert.Equal("CPU1:100%", r.TopDpc[0].TopCpus);
        }
    }
}
