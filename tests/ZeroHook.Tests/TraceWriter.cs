/*
 * Writes small kernel traces as ZhEtlDpcParser reads them: 72-byte trace buffers holding their
 * size (+0), CPU (+40) and used length (+48), each followed by 8-byte aligned events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZeroHook.Tests
{
    /// <summary>
    /// Builds an in-memory trace file buffer by buffer from hand-packed event byte arrays, then
    /// writes it to a uniquely named temporary .etl file for the parser. The static builders make
    /// DPC, ISR, image-load and log-header events, and Buffer wraps a batch of them in a header.
    /// Raw appends arbitrary bytes, so tests can add malformed buffers.
    /// </summary>
    internal sealed class TraceWriter
    {
        public const ulong KernelBase = 0xFFFFF80000000000ul;
        private readonly MemoryStream file = new MemoryStream();

        /// <summary>
        /// The size and used-length fields both hold the whole buffer length, so every byte after
        /// the 72-byte header is read as events.
        /// </summary>
        public void Buffer(byte cpu, params byte[][] events)
        {
            List<byte> body = new List<byte>();
            foreach (byte[] e in events) body.AddRange(e);
            byte[] buf = new byte[72 + body.Count];
            BitConverter.GetBytes(buf.Length).CopyTo(buf, 0);
            buf[40] = cpu;
            BitConverter.GetBytes(buf.Length).CopyTo(buf, 48);
            body.CopyTo(buf, 72);
            file.Write(buf, 0, buf.Length);
        }

        public void Raw(byte[] bytes) { file.Write(bytes, 0, bytes.Length); }

        public string Save()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".etl");
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        // Header types 16/17 have a 16-byte header with the timestamp at +8, types 1/2 a 32-byte one
        // with it at +16; the size is at +4, the event type at +6 and the group at +7.
        public static byte[] Event(byte htype, byte eventType, byte group, ulong ts, byte[] payload)
        {
            int hlen = htype >= 16 ? 16 : 32, size = hlen + payload.Length;
            // The event is padded to a multiple of 8 while the size field keeps the unpadded
            // length. For example, "user.dll" gives 32 + 56 + 18 = 106 bytes, stored in 112.
            byte[] e = new byte[(size + 7) & ~7];
            e[2] = htype;
            e[3] = 0xC0;
            BitConverter.GetBytes((ushort)size).CopyTo(e, 4);
            e[6] = eventType;
            e[7] = group;
            BitConverter.GetBytes(ts).CopyTo(e, hlen == 16 ? 8 : 16);
            payload.CopyTo(e, hlen);
            return e;
        }

        public static byte[] Dpc(ulong startTs, ulong endTs, ulong routine)
        {
            // The header timestamp holds the end tick, and the payload holds the start tick and
            // then the routine address. The ISR builder differs only in event type, 67 instead of
            // 68.
            return Event(17, 68, 15, endTs, Payload(startTs, routine));
        }

        public static byte[] Isr(ulong startTs, ulong endTs, ulong routine)
        {
            return Event(17, 67, 15, endTs, Payload(startTs, routine));
        }

        public static byte[] ImageLoad(ulong imageBase, ulong size, string path)
        {
            // The payload holds the image base at +0 and the size at +8, then the path as UTF-16
            // from +56 followed by two zero bytes.
            byte[] p = new byte[56 + 2 * path.Length + 2];
            BitConverter.GetBytes(imageBase).CopyTo(p, 0);
            BitConverter.GetBytes(size).CopyTo(p, 8);
            Encoding.Unicode.GetBytes(path).CopyTo(p, 56);
            return Event(1, 10, 20, 0, p);
        }

        public static byte[] LogHeader(ulong frequency)
        {
            // The frequency sits at payload +256, which is +288 in the event after the 32-byte
            // header.
            byte[] p = new byte[264];
            BitConverter.GetBytes(frequency).CopyTo(p, 256);
            return Event(1, 0, 0, 0, p);
        }

        private static byte[] Payload(ulong first, ulong second)
        {
            byte[] p = new byte[16];
            BitConverter.GetBytes(first).CopyTo(p, 0);
            BitConverter.GetBytes(second).CopyTo(p, 8);
            return p;
        }
    }
}
