/*
 * Measures how late a blocking timer wait wakes up, many times over a fixed period, and reduces
 * the samples to lateness figures measured against the run's median. Start launches one background
 * worker under a lock. Run raises the thread priority, picks a timer mode and sets the GC latency
 * mode, then samples until the deadline, the buffer capacity or Cancel. It passes the samples to
 * Summarize, publishes the result in LastResult, restores every setting and clears running.
 * Callers poll IsRunning or call Join, then read LastResult, which stays null if the run could not
 * start or threw.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;

// Precision timer used by the System Latency Test. Each sample arms a relative waitable timer
// and records how late the wake-up arrives, in microseconds. Every wait blocks (no spin loop)
// and the worker runs under GCLatencyMode.SustainedLowLatency; samples during which a
// collection happened are flagged and kept out of the headline numbers.
namespace ZeroHook.DpcBench
{
    public sealed class ZhDpcTimerResult
    {
        public int Count;          // analysed samples (GC-window ones excluded)
        public bool HighResolution; // true = 100ns waitable timer; false = timeBeginPeriod(1)
        public double TimerResMs;   // current system timer resolution, 0 if unknown
        public double MedianUs;
        public double P90ExtraUs;
        public double P99ExtraUs;
        public double P999ExtraUs;
        public double WorstExtraUs;
        public int Over100;
        public int Over500;
        public int Over1000;
        public int GcSkipped;
        public int GcOver500;      // GC-window samples more than 500us past the median
    }

    public static class ZhDpcTimer
    {
        /// <summary>
        /// Guards the check-and-set of running and the worker reference, so two overlapping Start
        /// calls launch only one worker.
        /// </summary>
        private static readonly object sync = new object();
        private static volatile bool cancelFlag;
        private static volatile bool running;
        private static Thread worker;
        /// <summary>
        /// Cleared when a run starts and written once by the worker near its end, so a non-null
        /// value belongs to a finished run.
        /// </summary>
        public static volatile ZhDpcTimerResult LastResult;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateWaitableTimerExW")]
        private static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string name, uint flags, uint access);
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetWaitableTimer")]
        private static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr completion, IntPtr argument, bool resume);
        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThread")]
        private static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll", EntryPoint = "SetThreadPriority")]
        private static extern bool SetThreadPriority(IntPtr thread, int priority);
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern uint timeBeginPeriod(uint milliseconds);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        private static extern uint timeEndPeriod(uint milliseconds);
        [DllImport("ntdll.dll", EntryPoint = "NtQueryTimerResolution")]
        private static extern int NtQueryTimerResolution(out uint min, out uint max, out uint cur);

        public static bool IsRunning { get { return running; } }

        public static void Start(int seconds)
        {
            if (seconds < 1) seconds = 1;
            lock (sync)
            {
                // A Start during an active run has no effect; running is set before the thread
                // starts, so IsRunning is true at once.
                if (running) return;
                cancelFlag = false;
                LastResult = null;
                running = true;
                worker = new Thread(delegate () { Run(seconds); }) { IsBackground = true };
                worker.Start();
            }
        }

        /// <summary>
        /// The worker checks the flag before each sample, so it stops after the current wait, which
        /// can last up to its 5 s timeout.
        /// </summary>
        public static void Cancel() { cancelFlag = true; }

        public static void Join()
        {
            Thread t; lock (sync) { t = worker; }
            if (t != null) t.Join();
        }

        /// <summary>
        /// Nearest-rank pick: the index is q*(len-1) rounded with Math.Round, which rounds halves
        /// to even. With 4 values, q=0.5 gives 1.5, which rounds to 2, the third value. The array
        /// must not be empty.
        /// </summary>
        private static double Quantile(double[] sorted, double q)
        {
            int i = (int)Math.Round(q * (sorted.Length - 1));
            if (i < 0) i = 0;
            if (i >= sorted.Length) i = sorted.Length - 1;
            return sorted[i];
        }

        // Headline numbers = deviation from THIS RUN'S median lateness (constant OS overhead
        // auto-calibrated out), restricted to non-GC samples. Null gc[] measures every sample.
        public static ZhDpcTimerResult Summarize(double[] late, bool[] gc, int n, bool hiRes, double timerResMs)
        {
            // If every sample is GC-flagged, filtering is dropped and all n samples are analysed
            // and counted. Example with no GC: lateness 10, 12, 11, 600 sorts to 10, 11, 12, 600
            // and the median is 12. Worst extra is 588, which counts in Over100 and Over500; P90
            // picks index 3, also 588.
            ZhDpcTimerResult r = new ZhDpcTimerResult();
            r.HighResolution = hiRes;
            r.TimerResMs = timerResMs;
            if (late == null || n <= 0) return r;
            // An n larger than the array is clamped; a gc array shorter than late treats the
            // missing entries as non-GC.
            if (n > late.Length) n = late.Length;

            int nonGc = 0;
            for (int i = 0; i < n; i++) if (gc == null || !(i < gc.Length && gc[i])) nonGc++;
            bool filter = nonGc > 0;
            int an = filter ? nonGc : n;
            double[] all = new double[an];
            int ai = 0;
            for (int i = 0; i < n; i++)
            {
                bool g = gc != null && i < gc.Length && gc[i];
                if (filter && g) continue;
                all[ai++] = late[i];
            }
            Array.Sort(all);
            double offset = Quantile(all, 0.5);
            r.Count = an;
            r.MedianUs = offset;

            // Walks the original samples so GC-flagged ones are measured against the same median,
            // though they did not help form it.
            for (int i = 0; i < n; i++)
            {
                bool g = gc != null && i < gc.Length && gc[i];
                double x = late[i] - offset;
                if (g)
                {
                    r.GcSkipped++;
                    if (x > 500.0) r.GcOver500++;
                    if (filter) continue;
                }
                if (x > 100.0) r.Over100++;
                if (x > 500.0) r.Over500++;
                if (x > 1000.0) r.Over1000++;
            }
            r.P90ExtraUs = Quantile(all, 0.9) - offset;
            r.P99ExtraUs = Quantile(all, 0.99) - offset;
            r.P999ExtraUs = Quantile(all, 0.999) - offset;
            r.WorstExtraUs = all[an - 1] - offset;
            return r;
        }

        /// <summary>
        /// Each sample waits this long, so lateness is elapsed time minus 1250 µs; a wake after
        /// 1312 µs records 62 µs.
        /// </summary>
        private const double RepeatUs = 1250.0; // fixed wait interval, subtracted back out
        private const int PrioTimeCritical = 15;

        private static void Run(int seconds)
        {
            if (seconds < 1) seconds = 1;
            // Saved so the finally block can restore the process-wide mode set below.
            GCLatencyMode oldMode = GCSettings.LatencyMode;
            bool modeSet = false;
            IntPtr h = IntPtr.Zero;
            bool timeBeginDone = false;
            try
            {
                double timerResMs = 0;
                try
                {
                    uint mn, mx, cur;
                    // cur is in 100 ns units, so 5000 gives 0.5 ms; any failure leaves 0.
                    if (NtQueryTimerResolution(out mn, out mx, out cur) == 0 && cur > 0)
                        timerResMs = cur / 10000.0; // 100ns ticks -> ms
                }
                catch { }

                SetThreadPriority(GetCurrentThread(), PrioTimeCritical);

                // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x2, TIMER_ALL_ACCESS = 0x1F0003.
                h = CreateWaitableTimerExW(IntPtr.Zero, null, 0x2, 0x1F0003);
                bool hiRes = h != IntPtr.Zero;
                // Without the high-resolution timer the system tick is raised to 1 ms.
                // timeBeginDone records success, so timeEndPeriod is only called to match a
                // successful timeBeginPeriod.
                if (!hiRes)
                {
                    h = CreateWaitableTimerExW(IntPtr.Zero, null, 0, 0x1F0003);
                    if (h == IntPtr.Zero) return;
                    timeBeginDone = timeBeginPeriod(1) == 0;
                }

                long freq = Stopwatch.Frequency;
                // The 1.25 ms interval allows roughly 800 samples per second, so this capacity
                // leaves room above that.
                int max = seconds * 1000 + 200; // sample capacity with headroom
                double[] late = new double[max];
                bool[] gc = new bool[max];

                try { GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency; modeSet = true; } catch { }

                // Gives -12500, a due time 1.25 ms after each call.
                long dueRel = -(long)Math.Round(RepeatUs * 10.0); // negative = relative, 100ns units
                long deadline = Stopwatch.GetTimestamp() + seconds * freq;
                int n = 0;
                for (; n < max && !cancelFlag; n++)
                {
                    long s0 = Stopwatch.GetTimestamp();
                    if (s0 >= deadline) break;
                    // Counts taken before and after the wait flag the sample when any collection
                    // ran in that window, on any thread.
                    int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
                    if (!SetWaitableTimer(h, ref dueRel, 0, IntPtr.Zero, IntPtr.Zero, false)) break;
                    // A failed set or a wait not signalled within 5 s ends sampling; the samples
                    // already taken are still summarised.
                    if (WaitForSingleObject(h, 5000) != 0) break; // 0 = signaled
                    long s1 = Stopwatch.GetTimestamp();
                    late[n] = (s1 - s0) * 1000000.0 / freq - RepeatUs;
                    gc[n] = GC.CollectionCount(0) != g0 || GC.CollectionCount(1) != g1 ||
                            GC.CollectionCount(2) != g2;
                }
                LastResult = Summarize(late, gc, n, hiRes, timerResMs);
            }
            catch { }
            finally
            {
                if (timeBeginDone) { try { timeEndPeriod(1); } catch { } }
                if (h != IntPtr.Zero) { try { CloseHandle(h); } catch { } }
                if (modeSet) { try { GCSettings.LatencyMode = oldMode; } catch { } }
                // Cleared last, so a new Start cannot begin before the timer resolution, handle
                // and GC mode are restored.
                running = false;
            }
        }
    }
}
