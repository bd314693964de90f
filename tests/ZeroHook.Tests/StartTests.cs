/*
 * Each job through the start: Program.Main with the command's arguments, as the program runs it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Console output is captured and ZhDpcTimer is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZeroHook.Tests
{
    /// <summary>
    /// Runs Program.Main in-process with captured standard output and error, then matches the
    /// printed text with regular expressions. The etl test runs a two-CPU trace through the
    /// embedded script and checks every driver-row field and the spike lines. The latency and
    /// counters tests measure the real machine, so they only check shapes and signs. The error
    /// tests check exit code 1 and messages on standard error.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Restores the real console writers in finally, so a throwing Main does not leave later
        /// tests writing into these StringWriters.
        /// </summary>
        private static int Run(out string output, out string errors, params string[] args)
        {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter o = new StringWriter(), e = new StringWriter();
            Console.SetOut(o);
            Console.SetError(e);
            try { return Program.Main(args); }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = o.ToString();
                errors = e.ToString();
            }
        }

        [Fact]
        public void EtlPrintsTheDriverRows()
        {
            ulong gpu = TraceWriter.KernelBase + 0x100000, usb = TraceWriter.KernelBase + 0x200000;
            TraceWriter t = new TraceWriter();
            t.Buffer(0,
                TraceWriter.LogHeader(10000000),
                TraceWriter.ImageLoad(gpu, 0x10000, @"\SystemRoot\System32\drivers\gpu.sys"),
                TraceWriter.ImageLoad(usb, 0x10000, @"\SystemRoot\System32\drivers\usb.sys"),
                TraceWriter.Dpc(999000, 1000000, gpu + 0x10),
                TraceWriter.Dpc(6000000, 6000500, gpu + 0x10),
                TraceWriter.Dpc(7000000, 7002000, gpu + 0x20),
                TraceWriter.Isr(8000000, 8000300, usb + 0x10));
            t.Buffer(1,
                TraceWriter.Dpc(9000000, 9001000, gpu + 0x10),
                TraceWriter.Isr(10999900, 11000000, usb + 0x10));
            string output, errors;
            Assert.Equal(0, Run(out output, out errors, "etl", t.Save()));
            Assert.Equal("", errors);
            // TotalEvents also counts the anchor DPC. gpu.sys has DPCs of 50, 200 and 100 us,
            // giving a total of 350, an average of 116.67 and a maximum of 200, with two on CPU 0
            // and one on CPU 1. usb.sys has ISRs of 30 and 10 us.
            Assert.Matches(@"SpanSeconds\s+: 1\s+KernelImages\s+: 2\s+TotalEvents\s+: 6", output);
            Assert.Matches(@"Kind\s+: DPC\s+Driver\s+: gpu.sys\s+CallsPerSec\s+: 3\s+AvgUs\s+: 116.66+7\s+MaxUs\s+: 200\s+" +
                @"TotalUs\s+: 350\s+OverLimit\s+: 1\s+Over250\s+: 0\s+Over500\s+: 0\s+Over1000\s+: 0\s+TopCpus\s+: CPU0:67%, CPU1:33%", output);
            Assert.Matches(@"Kind\s+: ISR\s+Driver\s+: usb.sys\s+CallsPerSec\s+: 2\s+AvgUs\s+: 20\s+MaxUs\s+: 30\s+" +
                @"TotalUs\s+: 40\s+OverLimit\s+: 1\s+Over250\s+: 0\s+Over500\s+: 0\s+Over1000\s+: 0\s+TopCpus\s+: CPU0:50%, CPU1:50%", output);
            // Spike times count from the anchor's end at 1,000,000. For example, the 200 us DPC
            // starts at 7,000,000, which gives 0.60 s. The 50 us DPC and the 10 us ISR do not
            // appear as spikes.
            Assert.Matches(@"200.00 DPC  gpu.sys   0  0.60\s+100.00 DPC  gpu.sys   1  0.80\s+30.00 ISR  usb.sys   0  0.70", output);
        }

        [Fact]
        public void ErrorsGoToStandardErrorWithExitCodeOne()
        {
            string output, errors;
            Assert.Equal(1, Run(out output, out errors, "etl", "/no/such/trace.etl"));
            Assert.Contains("Trace file not found.", errors);
            // An unknown command word fails like a bad trace does, with usage text on standard
            // error.
            Assert.Equal(1, Run(out output, out errors, "nonsense"));
            Assert.Contains("Usage:", errors);
        }

        [Fact]
        public void LatencyPrintsASummary()
        {
            string output, errors;
            // Takes real timer samples, so the test only requires at least one sample.
            Assert.Equal(0, Run(out output, out errors, "latency", "1"));
            Assert.True(int.Parse(Regex.Match(output, @"Count\s+: (\d+)").Groups[1].Value) > 0, output);
            Assert.Matches(@"HighResolution\s+: True", output);
        }

        [Fact]
        public void CountersPrintOneRowPerCpu()
        {
            string output, errors;
            Assert.Equal(0, Run(out output, out errors, "counters", "1"));
            // Matches lines made of a CPU number followed by exactly five numeric columns. No
            // column may contain a minus sign.
            MatchCollection rows = Regex.Matches(output, @"^ *(\d+)((?: +[-\d.]+){5}) *$", RegexOptions.Multiline);
            Assert.Equal(Environment.ProcessorCount, rows.Count);
            foreach (Match row in rows) Assert.DoesNotContain("-", row.Groups[2].Value);
        }
    }
}
