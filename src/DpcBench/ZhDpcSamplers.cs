/*
 * Reads per-CPU DPC time, interrupt time and interrupt, DPC and context-switch counts into two
 * fixed unmanaged buffers, with a timestamp. Diff turns two such snapshots into per-second rates
 * and busy percentages. A caller calls Take on one snapshot, waits, calls Take on another, then
 * passes them to Diff as earlier and later. Dispose frees the buffers, and the finalizer frees
 * them if Dispose is never called.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

// Counter samplers. NtQuerySystemInformation(class 8 / class 23), information queries only.
namespace ZeroHook.DpcBench
{
    // One CPU row. Percentages are 100ns time deltas divided by (seconds * 1e5).
    public sealed class ZhDpcCpuRow
    {
        public int Cpu;
        public double DpcPct;
        public double IrqPct;
        public double IrqPerSec;
        public double DpcPerSec;
        public double SwitchesPerSec;
    }

    // One snapshot of every CPU's counters. Buffers live for the object's whole life and are
    // allocated ONCE; Take() only sets a length out-parameter, so the only allocation per
    // sample is the small diff output.
    // Per-CPU layouts read by Diff:
    //   class 8,  48 B: DpcTime +24, InterruptTime +32 (100ns units), InterruptCount +40 (4B).
    //   class 23, 24 B: ContextSwitches +0 (4B), DpcCount +4 (4B).
    public sealed class ZhDpcSnap : IDisposable
    {
        private const int CpuSize = 48; // SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION on x64
        private const int IrqSize = 24; // SYSTEM_INTERRUPT_INFORMATION
        private const int MaxCpus = 256;
        private IntPtr cpuBuf, irqBuf;
        private int cpuLen, irqLen;
        public long Tick;
        public bool Ok;

        [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
        private static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int length, out int returnLength);

        public ZhDpcSnap()
        {
            // Both buffers hold MaxCpus rows (Diff clamps to min(all three)).
            cpuBuf = Marshal.AllocHGlobal(MaxCpus * CpuSize);
            // These buffers are freed only through ReleaseBuffers. Take and Diff check for zero
            // pointers, so a disposed snapshot yields Ok false and an empty Diff.
            irqBuf = Marshal.AllocHGlobal(MaxCpus * IrqSize);
        }

        public void Take()
        {
            if (cpuBuf == IntPtr.Zero || irqBuf == IntPtr.Zero) { Ok = false; return; }
            // Taken before both queries; it is the time base Diff uses for its rates.
            Tick = Stopwatch.GetTimestamp();
            // Ok needs both queries to succeed, and the returned lengths decide how many CPU rows
            // Diff reads.
            Ok = NtQuerySystemInformation(8, cpuBuf, MaxCpus * CpuSize, out cpuLen) == 0 &&
                 NtQuerySystemInformation(23, irqBuf, MaxCpus * IrqSize, out irqLen) == 0;
        }

        private void ReleaseBuffers()
        {
            Ok = false;
            if (cpuBuf != IntPtr.Zero) { Marshal.FreeHGlobal(cpuBuf); cpuBuf = IntPtr.Zero; }
            if (irqBuf != IntPtr.Zero) { Marshal.FreeHGlobal(irqBuf); irqBuf = IntPtr.Zero; }
        }

        public void Dispose()
        {
            ReleaseBuffers();
            GC.SuppressFinalize(this);
        }

        ~ZhDpcSnap() { ReleaseBuffers(); }

        public static ZhDpcCpuRow[] Diff(ZhDpcSnap a, ZhDpcSnap b)
        {
            // A missing, failed or disposed snapshot gives an empty array instead of an exception.
            if (a == null || b == null || !a.Ok || !b.Ok ||
                a.cpuBuf == IntPtr.Zero || b.cpuBuf == IntPtr.Zero ||
                a.irqBuf == IntPtr.Zero || b.irqBuf == IntPtr.Zero) return new ZhDpcCpuRow[0];
            int n = Math.Min(a.cpuLen / CpuSize, b.cpuLen / CpuSize);
            int m = Math.Min(a.irqLen / IrqSize, b.irqLen / IrqSize);
            if (m < n) n = m;
            if (n > MaxCpus) n = MaxCpus;
            // If b was not taken after a, sec is zero or negative and the result is empty.
            double sec = (double)(b.Tick - a.Tick) / Stopwatch.Frequency;
            if (n <= 0 || sec <= 0) return new ZhDpcCpuRow[0];
            ZhDpcCpuRow[] rows = new ZhDpcCpuRow[n];
            for (int i = 0; i < n; i++)
            {
                int ca = i * CpuSize, ia = i * IrqSize;
                ZhDpcCpuRow r = new ZhDpcCpuRow();
                r.Cpu = i;
                // Example: over 0.5 s, a DpcTime rise of 50,000 (5 ms) gives 50000 / 50000 = 1
                // percent.
                r.DpcPct = (Marshal.ReadInt64(b.cpuBuf, ca + 24) - Marshal.ReadInt64(a.cpuBuf, ca + 24)) / (sec * 100000.0);
                r.IrqPct = (Marshal.ReadInt64(b.cpuBuf, ca + 32) - Marshal.ReadInt64(a.cpuBuf, ca + 32)) / (sec * 100000.0);
                // The 32-bit counters are subtracted as int and cast to uint, so one wrap between
                // snapshots still gives the true rise; 0xFFFFFFF0 to 0x10 reads as 32.
                r.IrqPerSec = (uint)(Marshal.ReadInt32(b.cpuBuf, ca + 40) - Marshal.ReadInt32(a.cpuBuf, ca + 40)) / sec;
                r.DpcPerSec = (uint)(Marshal.ReadInt32(b.irqBuf, ia + 4) - Marshal.ReadInt32(a.irqBuf, ia + 4)) / sec;
                r.SwitchesPerSec = (uint)(Marshal.ReadInt32(b.irqBuf, ia) - Marshal.ReadInt32(a.irqBuf, ia)) / sec;
                rows[i] = r;
            }
            // Keeps both snapshots reachable until every read finishes, so their finalizers cannot
            // free the buffers mid-loop.
            GC.KeepAlive(a); GC.KeepAlive(b);
            return rows;
        }
    }
}
