/*
 * Checks the byte layout of index files produced by the v3, v4 and v5 writers. Packets are built
 * with PacketSender or by hand and written. Each resulting file is then read whole and compared
 * field by field at fixed offsets through Header, Segment, Block and Ids. The memory-mapped write
 * helper and the indoor GPS conversion are covered too. Tests share no state, and each writes into
 * its own directory from NewDir.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorveTia.IO.Converter;
using DorveTia.IO.Debug;
using DorveTia.IO.Ipf;
using DorveTia.IO.Ipf.v4;
using DorveTia.IO.Ipf.v5;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class WriterTests
    {
        // Coarse time (1250 µs units) of 2020-01-01 00:00:00.
        const long T0 = 1009497600000L;

        static string NewDir()
        {
            // The directories are left in place after the tests.
            string dir = Path.Combine(Path.GetTempPath(), "wt" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// NewPacket produces 62 bytes, the length later tests use as offsets.
        /// </summary>
        static byte[] Sent(long coarse, int id)
        {
            byte[] b = new byte[62];
            PacketSender.NewPacket(coarse, id, ref b);
            return b;
        }

        static byte[] Gps(long coarse, int lat, int lon)
        {
            // GPS packets are 47 bytes.
            byte[] b = new byte[47];
            PacketSender.NewGPSPacket(coarse, lat, lon, ref b);
            return b;
        }

        // A DLF packet: length, id, fine time 0, coarse time, payload bytes.
        static byte[] Hand(int id, long coarse, int len)
        {
            byte[] p = new byte[len];
            // Length and id little-endian in bytes 0 to 3, bytes 4 and 5 left zero, coarse time as
            // 6 little-endian bytes in 6 to 11, and payload byte i set to i.
            p[0] = (byte)len; p[1] = (byte)(len >> 8); p[2] = (byte)id; p[3] = (byte)(id >> 8);
            for (int i = 0; i < 6; i++) p[6 + i] = (byte)(coarse >> (8 * i));
            for (int i = 12; i < len; i++) p[i] = (byte)i;
            return p;
        }

        static byte[] Dlf(string path, params byte[][] packets)
        {
            // Returns the full content, so a packet's DLF offset is the sum of the lengths before
            // it.
            byte[] all = packets.SelectMany(p => p).ToArray();
            File.WriteAllBytes(path, all);
            return all;
        }

        static int U16(byte[] f, int at) => BitConverter.ToUInt16(f, at);
        static int I32(byte[] f, int at) => BitConverter.ToInt32(f, at);
        static long I64(byte[] f, int at) => BitConverter.ToInt64(f, at);
        static string Ascii(byte[] f, int at, int n) => Encoding.ASCII.GetString(f, at, n);
        /// <summary>
        /// Four Int32 at consecutive offsets, compared in the tests with lat, lon, lat, lon.
        /// </summary>
        static int[] Box(byte[] f, int at) => new[] { I32(f, at), I32(f, at + 4), I32(f, at + 8), I32(f, at + 12) };

        // "ID=count" entries of an index table (6-byte header, 4-byte segment, 3-byte block entries).
        static string Ids(byte[] f, int at, int size, int max)
        {
            var l = new List<string>();
            // Stops at a zero id or after max entries; the count is an Int32 for 6-byte entries, a
            // UInt16 for 4-byte and a byte for 3-byte, giving text such as B800=1, and sorting
            // makes the result independent of entry order.
            for (int i = 0; i < max && U16(f, at) != 0; i++, at += size)
            {
                int n = size == 6 ? I32(f, at + 2) : size == 4 ? U16(f, at + 2) : f[at + 2];
                l.Add(U16(f, at).ToString("X") + "=" + n);
            }
            l.Sort(string.CompareOrdinal);
            return string.Join(" ", l);
        }

        static void Header(byte[] f, int length, int version, int packets)
        {
            // The first UInt16 is the given length, 0 for v3 and 37800 for v4 and v5, followed by
            // 1, 0, the version and 1; the packet count is the Int32 at 44.
            Assert.Equal(new[] { length, 1, 0, version, 1 }, new[] { U16(f, 0), U16(f, 2), f[4], f[5], f[6] });
            Assert.Equal(packets, I32(f, 44));
        }

        // A segment index at its own offset: Count, StartOffset, ids, block record offsets.
        static void Segment(byte[] f, int at, int count, string ids, params int[] blocks)
        {
            // Each segment starts with 17452 and 2, its block count and its own offset; its id
            // table is at +44 with 4-byte entries and its block record offsets at +16428, one
            // Int32 per block, and null ids skips the table.
            Assert.Equal(new[] { 17452, 2, count, at }, new[] { U16(f, at), U16(f, at + 2), I32(f, at + 4), I32(f, at + 8) });
            if (ids != null) Assert.Equal(ids, Ids(f, at + 44, 4, 4096));
            Assert.Equal(blocks, Enumerable.Range(0, count).Select(i => I32(f, at + 16428 + 4 * i)));
        }

        static void Block(byte[] f, int at, int count, long start, string ids)
        {
            int n = ids.Split(' ').Length;
            // The record's first UInt16 is its size, 48 plus 3 per id, so 57 for three ids; +8
            // holds the Int64 offset where the block's packets or entries start.
            Assert.Equal(new[] { 48 + 3 * n, 3, count }, new[] { U16(f, at), U16(f, at + 2), I32(f, at + 4) });
            Assert.Equal(start, I64(f, at + 8));
            Assert.Equal(ids, Ids(f, at + 48, 3, n));
        }

        [Fact]
        public void IpfWriterWritesV3File()
        {
            string path = Path.Combine(NewDir(), "a.ipf");
            // Lengths 62, 47 and 20 sum to 129.
            byte[][] packets = { Sent(T0, 0xB800), Gps(T0 + 800, 3990000, 11630000), Hand(0x1002, T0 + 1600, 20) };
            var w = new IpfWriter { Signature = true };
            w.Open(path);
            w.SetImsi(Encoding.ASCII.GetBytes("460001234567890"));
            foreach (byte[] p in packets) Assert.Equal(1, w.Write(p, 0, p.Length));
            // Claiming 20 bytes for a 30-byte packet gives the length error text.
            Assert.Equal("Packet length error.", IpfWriter.ErrorCodeToString(w.Write(Hand(0xB800, T0 + 2000, 30), 0, 20)));
            // A 20-byte packet's 12-byte header with 8 payload bytes asked from a 5-byte array
            // returns -12.
            Assert.Equal(-12, w.Write(Hand(0xB800, T0 + 2000, 20).Take(12).ToArray(), new byte[5], 0, 8));
            w.Close();

            byte[] f = File.ReadAllBytes(path);
            // v3 packets are stored from 43476, so here end is 43476 + 129 = 43605.
            int end = 43476 + packets.Sum(p => p.Length);
            Header(f, 0, 3, 3);
            // Begin and end times are coarse × 1250 of the first and last packets.
            Assert.Equal(new[] { T0 * 1250, (T0 + 1600) * 1250 }, new[] { I64(f, 8), I64(f, 16) });
            // With a single GPS fix both corners are the same point.
            Assert.Equal(new[] { 3990000, 11630000, 3990000, 11630000 }, Box(f, 48));
            Assert.Equal("460001234567890\0\0", Ascii(f, 100, 17));
            // Signature stores the MD5 of everything from 26024 to the end at byte 125.
            Assert.Equal(MD5.Create().ComputeHash(f, 26024, f.Length - 26024), f.Skip(125).Take(16));
            // The file-wide id table at 424 uses 6-byte entries.
            Assert.Equal("1002=1 1FF1=1 B800=1", Ids(f, 424, 6, 4096));
            // One segment, whose offset sits at 25000; the next slot stays 0.
            Assert.Equal(new[] { 1, 26024, 0 }, new[] { I32(f, 40), I32(f, 25000), I32(f, 25004) });
            Segment(f, 26024, 1, "1002=1 1FF1=1 B800=1", end);
            Assert.Equal(packets.SelectMany(p => p), f.Skip(43476).Take(end - 43476));
            Block(f, end, 3, 43476, "1002=1 1FF1=1 B800=1");
            // The file ends with that block's 57-byte record, 48 + 3 × 3.
            Assert.Equal(end + 57, f.Length);

            // Memory mode writes at Close over the longer file already there.
            File.WriteAllBytes(path, new byte[f.Length + 9]);
            w = new IpfWriter();
            // In memory-stream mode Close writes the result, and the file ends at the first file's
            // length, so the 9 extra bytes are gone.
            w.SetMemoryStreamMode(true);
            w.Open(path);
            foreach (byte[] p in packets) Assert.Equal(1, w.Write(p, 0, p.Length));
            w.Close();
            Assert.Equal(f.Length, File.ReadAllBytes(path).Length);
        }

        [Fact]
        public void MemoryMapFileHelperWritesAtOffsets()
        {
            string path = Path.Combine(NewDir(), "m.bin");
            File.WriteAllBytes(path, new byte[10]);
            // Writing a stream leaves the file holding just the stream's 3 bytes.
            Src.Ipf.MemoryMapFileHelper.FastWriteStreamToFile(path, new MemoryStream(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            // Bytes 8 and 7, from index 1 with count 2, land at offset 2; the earlier 1 and 2 do
            // not survive, giving 0, 0, 8, 7.
            Src.Ipf.MemoryMapFileHelper.FastWriteBufferToFile(path, 2, new byte[] { 9, 8, 7 }, 1, 2);
            Assert.Equal(new byte[] { 0, 0, 8, 7 }, File.ReadAllBytes(path));
            // The stream overload writes in place, so only byte 1 changes.
            using (var fs = new FileStream(path, FileMode.Open))
                Src.Ipf.MemoryMapFileHelper.FastWriteBufferToFile(fs, 1, new byte[] { 5 }, 0, 1);
            Assert.Equal(new byte[] { 0, 5, 8, 7 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void IpfWriterV4IndexesDlfFile()
        {
            string dir = NewDir(), dlf = Path.Combine(dir, "x.dlf");
            // Lengths 62, 16, 47 and 20 give DLF offsets 0, 62, 78, 125 and 145 bytes in all; the
            // index counts 3 packets and its entries skip offset 62.
            byte[][] packets = { Sent(T0, 0xB800), Hand(2, T0 + 1, 16), Gps(T0 + 800, 3990000, 11630000), Hand(0x1002, T0 + 1600, 20) };
            Dlf(dlf, packets);
            byte[] id = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            IpfWriterV4 Fill(IpfWriterV4 w)
            {
                uint offset = 0;
                foreach (byte[] p in packets)
                {
                    Assert.Equal(1, w.Write(p, 0, p.Length, offset, null, 0, 0));
                    // Each packet's offset is the sum of the lengths before it.
                    offset += (uint)p.Length;
                }
                return w;
            }
            // Longer files already there are replaced whole, by Close and by Close(1).
            File.WriteAllBytes(Path.Combine(dir, "x.ipf"), new byte[70000]);
            File.WriteAllBytes(Path.Combine(dir, "c.ipf"), new byte[70000]);
            var writer = new IpfWriterV4(dlf, id);
            writer.Open(Path.Combine(dir, "x.ipf"));
            Fill(writer).Close();
            writer = new IpfWriterV4(dlf, id);
            writer.Open(Path.Combine(dir, "c.ipf"));
            Fill(writer).Close(1);
            var stream = new MemoryStream();
            writer = new IpfWriterV4(dlf, id);
            // With a MemoryStream the index goes into that stream.
            writer.Open(Path.Combine(dir, "m.ipf"), stream);
            Fill(writer).Close(1);

            byte[] f = File.ReadAllBytes(Path.Combine(dir, "x.ipf"));
            Header(f, 37800, 4, 3);
            Assert.Equal(id, f.Skip(80).Take(20));
            Assert.Equal(new[] { 2, 1, 1 }, new[] { U16(f, 26024), f[26026], f[26027] });
            // The DLF name is stored without its directory and ends in a NUL.
            Assert.Equal("x.dlf\0", Ascii(f, 26028, 6));
            // 145 is the whole DLF; 129 is 62 + 47 + 20, without the 16-byte id-2 packet.
            Assert.Equal(new[] { 145, 129 }, new[] { I32(f, 26540), I32(f, 26544) });
            Assert.Equal(new[] { 1, 37800 }, new[] { I32(f, 40), I32(f, 25000) });
            Segment(f, 37800, 1, "1002=1 1FF1=1 B800=1", 55264);
            // v4 entries are 4-byte DLF offsets from 55252; the block record follows at 55264 =
            // 55252 + 3 × 4.
            Assert.Equal(new[] { 0, 78, 125 }, new[] { I32(f, 55252), I32(f, 55256), I32(f, 55260) });
            Block(f, 55264, 3, 55252, "1002=1 1FF1=1 B800=1");
            Assert.Equal(55264 + 57, f.Length);
            // Close(1) leaves the 70000-byte file at the same length as Close does.
            Assert.Equal(f.Length, new FileInfo(Path.Combine(dir, "c.ipf")).Length);
            // The recording time is the begin time; a message id 256 times in a segment counts 256.
            Assert.Equal(T0 * 1250, I64(f, 32));
            writer = new IpfWriterV4(dlf);
            writer.Open(Path.Combine(dir, "n.ipf"));
            for (int i = 0; i < 256; i++) writer.Write(packets[0], 0, 62, 0, null, 0, 0);
            writer.Close();
            // 256 does not fit a byte, so this checks the UInt16 count of the segment's 4-byte
            // entries.
            Assert.Equal("B800=256", Ids(File.ReadAllBytes(Path.Combine(dir, "n.ipf")), 37800 + 44, 4, 4096));

            // The caller's stream stays open, holds the same index and no file is written.
            Assert.False(File.Exists(Path.Combine(dir, "m.ipf")));
            byte[] m = stream.ToArray();
            // Bytes 32 to 39 are cleared in both before comparing; every other byte must match.
            Array.Clear(f, 32, 8);
            Array.Clear(m, 32, 8);
            Assert.Equal(f, m);
        }

        [Fact]
        public void IpxWriterV5WritesOffsetAndTimeRecords()
        {
            string dir = NewDir(), dlf = Path.Combine(dir, "y.dlf");
            byte[][] packets = { Sent(T0, 0xB800), Gps(T0 + 800, 3990000, 11630000), Hand(0x1002, T0 + 1600, 20) };
            byte[] data = Dlf(dlf, packets);
            // 62 and 109 are the running sums of 62 and 47.
            int[] offsets = { 0, 62, 109 };
            using (var w = new IpxWriterV5(dlf))
            {
                w.Open(Path.Combine(dir, "y.ipx"));
                for (int i = 0; i < 3; i++) Assert.Equal(1, w.Write(packets[i], 0, packets[i].Length, (uint)offsets[i]));
            }

            byte[] f = File.ReadAllBytes(Path.Combine(dir, "y.ipx"));
            Header(f, 37800, 5, 3);
            Assert.Equal("y.dlf\0", Ascii(f, 26028, 6));
            Assert.Equal(1, f[26026]);
            for (int i = 0; i < 3; i++)
            {
                // Each v5 entry is 12 bytes: the Int32 DLF offset, then the packet's bytes 4 to 11
                // copied from the DLF.
                Assert.Equal(offsets[i], I32(f, 55252 + 12 * i));
                Assert.Equal(data.Skip(offsets[i] + 4).Take(8), f.Skip(55256 + 12 * i).Take(8));
            }
            // The block record follows the three entries at 55288 = 55252 + 3 × 12.
            Segment(f, 37800, 1, "1002=1 1FF1=1 B800=1", 55288);
            Block(f, 55288, 3, 55252, "1002=1 1FF1=1 B800=1");
            Assert.Equal(55288 + 57, f.Length);
            // The recording time is the begin time; a message id 256 times in a segment counts 256.
            Assert.Equal(T0 * 1250, I64(f, 32));
            using (var w = new IpxWriterV5(dlf))
            {
                w.Open(Path.Combine(dir, "n.ipx"));
                for (int i = 0; i < 256; i++) w.Write(packets[0], 0, 62, 0);
            }
            Assert.Equal("B800=256", Ids(File.ReadAllBytes(Path.Combine(dir, "n.ipx")), 37800 + 44, 4, 4096));
        }

        [Fact]
        public void WritersStartSecondSegmentAfter256Blocks()
        {
            // 65281 packets: 256 full blocks of 255 and one more, which must open a second
            // segment.
            const int n = 255 * 256 + 1;
            string dir = NewDir(), dlf = Path.Combine(dir, "r.dlf");
            // A 12-byte packet with no payload.
            byte[] p = Hand(0xB800, T0, 12);
            var v3 = new IpfWriter();
            v3.Open(Path.Combine(dir, "r.ipf"));
            var v4 = new IpfWriterV4(dlf);
            v4.Open(Path.Combine(dir, "r4.ipf"));
            var v5 = new IpxWriterV5(dlf);
            v5.Open(Path.Combine(dir, "r.ipx"));
            // Every writer returns 1 per packet, so the sum must be 3.
            for (uint i = 0; i < n; i++)
                Assert.Equal(3, v3.Write(p, 0, 12) + v4.Write(p, 0, 12, i * 12, null, 0, 0) + v5.Write(p, 0, 12, i * 12));
            v3.Close();
            v4.Close();
            v5.Close();

            void Rolled(string name, int h, int e)
            {
                byte[] f = File.ReadAllBytes(Path.Combine(dir, name));
                // h is the first segment's offset and e the bytes each packet takes in a block
                // (12, 4, 12); data follows the 17452-byte segment index, and a block is 255
                // entries plus a 51-byte record. For v4: first = 55252, block = 1071, s1 = 55252 +
                // 256 × 1071 = 329428, b = 329428 + 17452 + 4 = 346884.
                int first = h + 17452, block = 255 * e + 51, s1 = first + 256 * block, b = s1 + 17452 + e;
                // Two segments, n packets, and the segment offsets at 25000 and 25004.
                Assert.Equal(new[] { 2, n, h, s1 }, new[] { I32(f, 40), I32(f, 44), I32(f, 25000), I32(f, 25004) });
                // Each block's record follows its 255 entries.
                Segment(f, h, 256, null, Enumerable.Range(0, 256).Select(k => first + k * block + 255 * e).ToArray());
                Block(f, first + 255 * e, 255, first, "B800=255");
                Segment(f, s1, 1, null, b);
                Block(f, b, 1, s1 + 17452, "B800=1");
                Assert.Equal(b + 51, f.Length);
            }
            Rolled("r.ipf", 26024, 12);
            Rolled("r4.ipf", 37800, 4);
            Rolled("r.ipx", 37800, 12);
        }

        [Fact]
        public void IndoorGpsRotationGoesIntoPackets()
        {
            string path = Path.Combine(NewDir(), "i.ipf");
            var w = new IpfWriter();
            // Image corners 116/39 and 117/40, turned by 450 % 360 = 90 degrees.
            w.setIndoorGPSOffset(116, 39, 117, 40, 450, 100, 50);
            // The offset is set before Open.
            w.Open(path);
            byte[] p = Gps(T0, 25000, 50000);
            Assert.Equal(1, w.Write(p, 0, p.Length));
            p = Gps(T0, 25000, 50000);
            // The header-and-payload overload converts the position the same way.
            Assert.Equal(1, w.Write(p.Take(12).ToArray(), p.Skip(12).ToArray(), 0, 35));
            w.Close();

            byte[] f = File.ReadAllBytes(path);
            // The converted position is 17 ASCII characters at byte 22 of each GPS packet; the
            // second packet starts 47 bytes after the first.
            Assert.Equal("+11625000+3850000", Ascii(f, 43476 + 22, 17));
            Assert.Equal("+11625000+3850000", Ascii(f, 43476 + 47 + 22, 17));
            // The box holds the converted position, not the one written.
            Assert.Equal(new[] { 3850000, 11625000, 3850000, 11625000 }, Box(f, 48));
            IndoorGpsConverter.GetFillExtend(116, 39, 117, 40, 90, out double lon1, out double lat1, out double lon2, out double lat2);
            // Rounding to 9 places absorbs floating-point error.
            Assert.Equal(new[] { 116.0, 38, 117, 39 }, new[] { lon1, lat1, lon2, lat2 }.Select(x => Math.Round(x, 9)));
            // The converted point 116.25, 38.5 lies inside that extent.
            Assert.InRange(116.25, lon1, lon2);
            Assert.InRange(38.5, lat1, lat2);
            Assert.Equal(new Point(100, 50), IndoorGpsConverter.GetOffset(100, 50, 180));
        }
    }
}
