/*
 * Parses a binary kernel trace in two passes to rank drivers by DPC and ISR time. The first pass
 * reads the file one trace buffer at a time and keeps each DPC and ISR event's CPU, start and end
 * timestamps and routine address. It also keeps the name and address range of each kernel-space
 * image load, and the timestamp frequency. The second pass converts durations to microseconds,
 * finds the image containing each routine, and sums totals per image plus a global top-ten spike
 * list. Those totals are merged by file name and turned into sorted rows. Parse catches all
 * exceptions: a failure sets Error and leaves Ok false with empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// Reads a kernel logger .etl directly (no tracerpt, no PowerShell, no WMI). Walks each trace
// buffer's event headers, collects DPC/ISR events and kernel image loads, and attributes each
// event's routine address to the image whose address range contains it. Malformed headers end
// the current buffer.
namespace ZeroHook.DpcBench
{
    public sealed class ZhDriverDpcRow
    {
        public string Kind;      // "DPC" or "ISR"
        public string Driver;
        public double CallsPerSec;
        public double AvgUs;
        public double MaxUs;
        public double TotalUs;
        public int OverLimit;    // DPC >100us, ISR >25us
        public int Over250;
        public int Over500;
        public int Over1000;
        public string TopCpus;   // "CPU5:71%, CPU3:20%"
    }

    public sealed class ZhDpcSpikeRow
    {
        public double Us;
        public string Kind;
        public string Driver;
        public int Cpu;
        public double AtSec;
    }

    public sealed class ZhEtlParseResult
    {
        public bool Ok;
        public string Error;
        public double SpanSeconds;
        public int KernelImages;
        public int TotalEvents;
        public ZhDriverDpcRow[] TopDpc;
        public ZhDriverDpcRow[] TopIsr;
        public ZhDpcSpikeRow[] WorstSpikes;
        public ZhDpcSpikeRow HighestEvent; // worst single event regardless of threshold
    }

    public static class ZhEtlDpcParser
    {
        /// <summary>
        /// These drivers stay in BuildRows output even past the row limit; names match without
        /// regard to case.
        /// </summary>
        private static readonly HashSet<string> WatchedDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvlddmkm.sys","amdkmdag.sys","amdkmdap.sys","atikmdag.sys",
            "igdkmdn64.sys","igdkmd64.sys","igdkmdnd64.sys","dxgkrnl.sys",
            "usbxhci.sys","iusb3xhc.sys","nusb3xhc.sys","rusb3xhc.sys","asmtxhci.sys",
            "amdxhc.sys","amdusb30.sys","etronxhci.sys","flxhci.sys","flxhcic.sys","xhcdrv.sys","tixhci.sys"
        };

        /// <summary>
        /// Little-endian readers over a byte array; callers keep the offsets within the bytes
        /// already read.
        /// </summary>
        private static ushort U16(byte[] d, int o) { return (ushort)(d[o] | (d[o + 1] << 8)); }
        private static uint U32(byte[] d, int o) { return (uint)(d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24)); }
        private static ulong U64(byte[] d, int o) { return U32(d, o) | ((ulong)U32(d, o + 4) << 32); }

        /// <summary>
        /// Gives the header length for each known header type byte; 0 means only the event size,
        /// from the first two bytes, is read and the event is skipped.
        /// </summary>
        private static int HeaderLen(byte htype)
        {
            if (htype == 1 || htype == 2) return 32;
            if (htype == 3 || htype == 4) return 24;
            if (htype == 16 || htype == 17) return 16;
            return 0;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; false means the file ended
        /// early.
        /// </summary>
        private static bool ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                int got = s.Read(buf, offset + done, count - done);
                if (got <= 0) return false;
                done += got;
            }
            return true;
        }

        private struct Img { public ulong Base; public ulong Size; public string Name; }
        private struct DpcEvent { public byte Kind; public byte Cpu; public ulong EndTs, StartTs, Routine; } // 0 DPC,1 ISR
        /// <summary>
        /// Holds totals for one image or driver; CpuCounts is indexed by a one-byte CPU number, so
        /// 256 slots cover every value.
        /// </summary>
        private class DriverAccumulator
        {
            public int Count;
            public double TotalUs, MaxUs;
            public int OverLim, Over250, Over500, Over1000;
            public int[] CpuCounts = new int[256];
        }

        public static ZhEtlParseResult Parse(string etlPath)
        {
            ZhEtlParseResult res = new ZhEtlParseResult();
            res.TopDpc = new ZhDriverDpcRow[0];
            res.TopIsr = new ZhDriverDpcRow[0];
            res.WorstSpikes = new ZhDpcSpikeRow[0];
            try
            {
                if (!File.Exists(etlPath)) { res.Error = "Trace file not found."; return res; }
                // Events are held until the whole file is read, because the frequency and the
                // image list may appear anywhere in it.
                List<DpcEvent> evs = new List<DpcEvent>(1 << 16);
                // Keyed by base address, so a later load at the same base replaces the earlier
                // name and size.
                Dictionary<ulong, Img> imgMap = new Dictionary<ulong, Img>();
                ulong tsFreq = 0;

                // One buffer is reused for every trace buffer and grown when one is larger.
                byte[] traceBuf = new byte[1 << 20];
                using (FileStream fs = new FileStream(etlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
                {
                    long fileLen = fs.Length, pos = 0;
                    while (pos + 72 <= fileLen)
                    {
                        if (!ReadExact(fs, traceBuf, 0, 72)) break;
                        uint bufSize = U32(traceBuf, 0);
                        // A size below the 72-byte header, one running past the file end or one
                        // above 64 MiB ends parsing; the events found so far are still used.
                        if (bufSize < 72 || pos + bufSize > fileLen || bufSize > (64u << 20)) break;
                        int bs = (int)bufSize;
                        if (bs > traceBuf.Length)
                        {
                            byte[] bigger = new byte[bs];
                            // The 72 header bytes already read are kept when the buffer grows.
                            Buffer.BlockCopy(traceBuf, 0, bigger, 0, 72);
                            traceBuf = bigger;
                        }
                        int rem = bs - 72;
                        if (rem > 0 && !ReadExact(fs, traceBuf, 72, rem)) break;
                        // pos advances by the declared size, so the next header read starts at the
                        // next buffer.
                        pos += bs;

                        // Every event in this buffer is attributed to the CPU byte stored in its
                        // header.
                        byte cpu = traceBuf[40];
                        // Event walking stops at the used length from the header, clamped so it
                        // cannot pass the buffer size.
                        int used = (int)Math.Min(U32(traceBuf, 48), bufSize), off = 72;
                        while (off + 8 <= used)
                        {
                            byte htype = traceBuf[off + 2];
                            if ((traceBuf[off + 3] & 0xC0) != 0xC0) break; // trace header flag bits
                            int hlen = HeaderLen(htype);
                            int mlen;
                            if (hlen > 0)
                            {
                                mlen = U16(traceBuf, off + 4);
                                // An event claiming to be shorter than its header, or to run past
                                // the used length, ends this buffer.
                                if (mlen < hlen || off + mlen > used) break;
                                byte eventType = traceBuf[off + 6], group = traceBuf[off + 7];
                                // The timestamp is at offset 8 in 16-byte headers and at 16 in the
                                // longer ones.
                                int tsOff = (hlen == 16) ? 8 : 16;
                                ulong ts = U64(traceBuf, off + tsOff);
                                int dataOff = off + hlen, dataLen = mlen - hlen;
                                // For both event kinds, the header timestamp is taken as the end
                                // time, and the first two 64-bit payload values as start time and
                                // routine address.
                                if (group == 15)
                                {
                                    if ((eventType == 68 || eventType == 69 || eventType == 66) && dataLen >= 16)
                                        evs.Add(new DpcEvent { Kind = 0, Cpu = cpu, EndTs = ts, StartTs = U64(traceBuf, dataOff), Routine = U64(traceBuf, dataOff + 8) });
                                    else if ((eventType == 67 || eventType == 50) && dataLen >= 16)
                                        evs.Add(new DpcEvent { Kind = 1, Cpu = cpu, EndTs = ts, StartTs = U64(traceBuf, dataOff), Routine = U64(traceBuf, dataOff + 8) });
                                }
                                else if (group == 20 && (eventType == 2 || eventType == 3 || eventType == 4 || eventType == 10) || (group == 3 && eventType == 10))
                                {
                                    // 58 bytes covers the fixed fields read here plus at least one
                                    // UTF-16 character of the path, which starts at payload offset
                                    // 56.
                                    if (dataLen >= 58)
                                    {
                                        ulong imgBase = U64(traceBuf, dataOff), imgSize = U64(traceBuf, dataOff + 8);
                                        // Only images based at or above this address are kept, so
                                        // lower bases are not counted in KernelImages.
                                        if (imgBase >= 0xFFFF800000000000u)
                                        {
                                            // Scans two bytes at a time for a zero UTF-16
                                            // character, stopping at the payload end if there is
                                            // none, then keeps only the part after the last slash
                                            // or backslash.
                                            int strOff = dataOff + 56, n = dataLen - 56, ei = 0;
                                            while (ei + 1 < n && !(traceBuf[strOff + ei] == 0 && traceBuf[strOff + ei + 1] == 0)) ei += 2;
                                            string full = System.Text.Encoding.Unicode.GetString(traceBuf, strOff, ei);
                                            int bsl = full.LastIndexOfAny(new[] { '\\', '/' });
                                            string nm = bsl >= 0 ? full.Substring(bsl + 1) : full;
                                            if (!string.IsNullOrEmpty(nm))
                                                imgMap[imgBase] = new Img { Base = imgBase, Size = imgSize, Name = nm };
                                        }
                                    }
                                }
                                else if (group == 0 && eventType == 0 && dataLen >= 264 && tsFreq == 0)
                                {
                                    // Only the first such event sets the frequency; the tsFreq == 0
                                    // test skips later ones.
                                    tsFreq = U64(traceBuf, dataOff + 256); // timestamp frequency from the log header event
                                }
                            }
                            else
                            {
                                // For other header types only the size is read, so the event
                                // itself is skipped.
                                mlen = U16(traceBuf, off);
                            }
                            // A size under 8 would not move off forward, so it ends the buffer
                            // instead of looping.
                            if (mlen < 8) break;
                            // Events start on 8-byte boundaries; a 58-byte event moves off by 64.
                            off += (mlen + 7) & ~7;
                        }
                    }
                }

                res.KernelImages = imgMap.Count;
                res.TotalEvents = evs.Count;
                // The image and event counts are reported even on this failure.
                if (evs.Count == 0) { res.Error = "No DPC/ISR events found in trace (the trace may be compressed or empty)."; return res; }

                // A frequency that is missing or outside 1 MHz to 10 GHz is replaced with 10 MHz.
                if (tsFreq < 1000000ul || tsFreq > 10000000000ul) tsFreq = 10000000ul;

                Img[] imgs = new Img[imgMap.Count];
                imgMap.Values.CopyTo(imgs, 0);
                // Sorted by base so each routine can be found with a binary search; imgKeys holds
                // the bases in the same order.
                Array.Sort(imgs, delegate (Img x, Img y) { return x.Base.CompareTo(y.Base); });
                ulong[] imgKeys = new ulong[imgs.Length];
                for (int i = 0; i < imgs.Length; i++) imgKeys[i] = imgs[i].Base;

                // Span comes from the first/last kept events' own end timestamps.
                ulong firstTs = ulong.MaxValue, lastTs = 0;
                for (int i = 0; i < evs.Count; i++)
                {
                    DpcEvent e = evs[i];
                    if (e.EndTs == 0) continue;
                    // Drops events whose end timestamp is zero or below the start, or that last
                    // more than tsFreq ticks (one second); the main loop drops the same events.
                    if (e.EndTs < e.StartTs || e.EndTs - e.StartTs > tsFreq) continue;
                    if (e.EndTs < firstTs) firstTs = e.EndTs;
                    if (e.EndTs > lastTs) lastTs = e.EndTs;
                }
                // Example: first and last end times 30,000,000 ticks apart at 10 MHz give 3 s. If
                // no event survives, the span falls back to 1 s so rates stay finite.
                double spanS = (lastTs > firstTs) ? (lastTs - firstTs) / (double)tsFreq : 1.0;
                if (spanS <= 0) spanS = 1;
                res.SpanSeconds = spanS;

                int nImg = imgs.Length;
                // One slot per sorted image plus a final slot, index nImg, for routines in no
                // known image, reported as unknown.
                DriverAccumulator[] accDpc = new DriverAccumulator[nImg + 1];
                DriverAccumulator[] accIsr = new DriverAccumulator[nImg + 1];
                const int topN = 10;
                List<ZhDpcSpikeRow> worst = new List<ZhDpcSpikeRow>(topN + 1);
                double worstMin = 0;
                ZhDpcSpikeRow highest = null;
                // Consecutive events often share a routine, so the last lookup is reused.
                ulong lastRoutine = 0; int lastIdx = -1;

                for (int i = 0; i < evs.Count; i++)
                {
                    DpcEvent e = evs[i];
                    if (e.EndTs == 0) continue;
                    if (e.EndTs < e.StartTs || e.EndTs - e.StartTs > tsFreq) continue;
                    // At 10 MHz, a difference of 2,500 ticks is 250 µs.
                    double durUs = (e.EndTs - e.StartTs) * 1000000.0 / tsFreq;
                    if (durUs < 0 || durUs > 1000000.0) continue;
                    double atSec = e.StartTs >= firstTs ? (e.StartTs - firstTs) / (double)tsFreq : 0;
                    // Events starting in the first 0.25 s after the earliest end time are left
                    // out. An event that started before that time gets atSec 0 and is dropped too.
                    if (atSec < 0.25) continue;

                    int idx;
                    if (lastIdx >= 0 && e.Routine == lastRoutine) idx = lastIdx;
                    else
                    {
                        idx = nImg;
                        // A miss returns the complement of the insertion point; one less is the
                        // last image based below the routine. Example: bases 0x1000 and 0x5000
                        // with routine 0x5200 give ~2, so index 1, kept only if 0x200 is under
                        // that image's size.
                        int ai = Array.BinarySearch(imgKeys, e.Routine);
                        if (ai < 0) ai = ~ai - 1;
                        if (ai >= 0 && ai < imgs.Length && e.Routine >= imgs[ai].Base && e.Routine - imgs[ai].Base < imgs[ai].Size)
                            idx = ai;
                        lastRoutine = e.Routine;
                        lastIdx = idx;
                    }

                    bool isIsr = (e.Kind == 1);
                    DriverAccumulator[] arrAcc = isIsr ? accIsr : accDpc;
                    DriverAccumulator a = arrAcc[idx];
                    if (a == null) { a = new DriverAccumulator(); arrAcc[idx] = a; }
                    a.Count++;
                    a.TotalUs += durUs;
                    if (durUs > a.MaxUs) a.MaxUs = durUs;
                    double lim = isIsr ? 25.0 : 100.0;
                    if (durUs > lim) a.OverLim++;
                    if (durUs > 250.0) a.Over250++;
                    if (durUs > 500.0) a.Over500++;
                    if (durUs > 1000.0) a.Over1000++;
                    a.CpuCounts[e.Cpu]++;

                    // The strict comparison keeps the earliest of equally long events; this
                    // ignores the spike threshold.
                    if (highest == null || durUs > highest.Us)
                    {
                        string nm0 = idx < imgs.Length ? imgs[idx].Name : "unknown";
                        highest = new ZhDpcSpikeRow { Us = durUs, Kind = isIsr ? "ISR" : "DPC", Driver = nm0, Cpu = e.Cpu, AtSec = atSec };
                    }
                    // A spike must reach its kind's limit: 25 µs for an ISR, 100 µs for a DPC.
                    // Until ten are held, worstMin rejects nothing.
                    if (durUs >= lim && (worst.Count < topN || durUs > worstMin))
                    {
                        string nm = idx < imgs.Length ? imgs[idx].Name : "unknown";
                        ZhDpcSpikeRow s = new ZhDpcSpikeRow { Us = durUs, Kind = isIsr ? "ISR" : "DPC", Driver = nm, Cpu = e.Cpu, AtSec = atSec };
                        // Steps back past smaller values to keep the list descending; an equal
                        // duration lands after the earlier ones.
                        int p = worst.Count;
                        while (p > 0 && worst[p - 1].Us < durUs) p--;
                        worst.Insert(p, s);
                        // Beyond ten, the smallest is dropped and worstMin becomes the new tenth
                        // value.
                        if (worst.Count > topN) worst.RemoveAt(topN);
                        if (worst.Count == topN) worstMin = worst[topN - 1].Us;
                    }
                }

                // Several images can share a file name, for example loads at different bases, so
                // their totals are combined.
                Dictionary<string, DriverAccumulator> mergedDpc = MergeAccByName(accDpc, imgs);
                Dictionary<string, DriverAccumulator> mergedIsr = MergeAccByName(accIsr, imgs);

                // Each kind keeps up to 25 rows ranked by total time, plus any later rows that
                // BuildRows keeps.
                res.TopDpc = BuildRows("DPC", mergedDpc, spanS, 25);
                res.TopIsr = BuildRows("ISR", mergedIsr, spanS, 25);
                res.WorstSpikes = worst.ToArray();
                res.HighestEvent = highest;
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = ex.Message; }
            return res;
        }

        /// <summary>
        /// The first accumulator seen for a name becomes the merged one and is changed in place; an
        /// index past the image array maps to unknown.
        /// </summary>
        private static Dictionary<string, DriverAccumulator> MergeAccByName(DriverAccumulator[] arr, Img[] imgs)
        {
            Dictionary<string, DriverAccumulator> merged = new Dictionary<string, DriverAccumulator>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < arr.Length; i++)
            {
                DriverAccumulator a = arr[i];
                if (a == null || a.Count == 0) continue;
                string nm = i < imgs.Length ? imgs[i].Name : "unknown";
                DriverAccumulator cur;
                if (!merged.TryGetValue(nm, out cur)) { merged[nm] = a; continue; }
                cur.Count += a.Count;
                cur.TotalUs += a.TotalUs;
                if (a.MaxUs > cur.MaxUs) cur.MaxUs = a.MaxUs;
                cur.OverLim += a.OverLim; cur.Over250 += a.Over250; cur.Over500 += a.Over500; cur.Over1000 += a.Over1000;
                for (int k = 0; k < 256; k++) cur.CpuCounts[k] += a.CpuCounts[k];
            }
            return merged;
        }

        // Rows sorted by total time; past the limit only drivers with a 250us+ event or
        // watched drivers are kept.
        private static ZhDriverDpcRow[] BuildRows(string kind, Dictionary<string, DriverAccumulator> map, double span, int limit)
        {
            List<KeyValuePair<string, DriverAccumulator>> list = new List<KeyValuePair<string, DriverAccumulator>>(map);
            // Descending by total time; ties have no fixed order.
            list.Sort(delegate (KeyValuePair<string, DriverAccumulator> x, KeyValuePair<string, DriverAccumulator> y) { return y.Value.TotalUs.CompareTo(x.Value.TotalUs); });
            List<ZhDriverDpcRow> rows = new List<ZhDriverDpcRow>(Math.Min(limit, list.Count) + 4);
            for (int i = 0; i < list.Count; i++)
            {
                string nm = list[i].Key;
                DriverAccumulator a = list[i].Value;
                // The first limit rows are always kept; later ones only when their longest event
                // reached 250 µs or the driver is watched.
                if (i >= limit && a.MaxUs < 250 && !WatchedDrivers.Contains(nm)) continue;
                List<KeyValuePair<int, int>> cpop = new List<KeyValuePair<int, int>>();
                // CPUs are ranked by event count, and the top three are shown as a share of all
                // events; 71 of 100 on CPU 5 gives CPU5:71%.
                for (int k = 0; k < 256; k++) if (a.CpuCounts[k] > 0) cpop.Add(new KeyValuePair<int, int>(k, a.CpuCounts[k]));
                cpop.Sort(delegate (KeyValuePair<int, int> x, KeyValuePair<int, int> y) { return y.Value.CompareTo(x.Value); });
                List<string> tops = new List<string>();
                for (int k = 0; k < Math.Min(3, cpop.Count); k++)
                    tops.Add(string.Format(CultureInfo.InvariantCulture, "CPU{0}:{1}%", cpop[k].Key, (int)Math.Round(100.0 * cpop[k].Value / a.Count)));
                // The average divides by Count, which is at least one because MergeAccByName skips
                // empty accumulators.
                rows.Add(new ZhDriverDpcRow
                {
                    Kind = kind,
                    Driver = nm,
                    CallsPerSec = a.Count / span,
                    AvgUs = a.TotalUs / a.Count,
                    MaxUs = a.MaxUs,
                    TotalUs = a.TotalUs,
                    OverLimit = a.OverLim,
                    Over250 = a.Over250,
                    Over500 = a.Over500,
                    Over1000 = a.Over1000,
                    TopCpus = string.Join(", ", tops.ToArray())
                });
            }
            return rows.ToArray();
        }
    }
}
