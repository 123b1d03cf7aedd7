/*
 * Round-trip tests for the index readers. Pkt(i) builds each packet the same way on every call,
 * and Write stores the packets with the v3, v4 or v5 writer in a per-instance temporary directory.
 * IpfReaderManager then opens the result, and the tests check random access, headers, time lookup,
 * filters, forward stepping, SIB extraction and signatures against freshly rebuilt packets instead
 * of stored copies. The constructor sets PacketHeader.TimeZoneHours to 8 and Dispose sets it back
 * to 0. While it is 8, header timestamps read back carry the shift Tz, but record times do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorveTia.IO.Debug;
using DorveTia.IO.Ipf;
using DorveTia.IO.Ipf.v4;
using DorveTia.IO.Ipf.v5;
using DorveTia.IO.Packet;
using Xunit;

// The reader tests set the process-wide PacketHeader.TimeZoneHours.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveTia.IO.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own dir and runs the
    /// constructor before it and Dispose after it.
    /// </summary>
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// Big is 400 packets past 65280, which is 255 × 256, the point after which
        /// WritersStartSecondSegmentAfter256Blocks shows the writers open a second segment; files
        /// of Big packets therefore span two segments.
        /// </summary>
        const int Lat = 3990000, Lon = 11630000, Big = 65280 + 400;
        /// <summary>
        /// T0 is in header timestamp count units; Ts adds 1000000 per packet, which is 800 coarse
        /// steps of 1250, one second apart.
        /// </summary>
        static readonly long T0 = PacketHeader.DateTimeToCount(new DateTime(2020, 1, 1));
        /// <summary>
        /// With TimeZoneHours at 8, readers add this shift to header timestamps, so expected header
        /// times are Ts(i) + Tz.
        /// </summary>
        static readonly long Tz = 8 * PacketHeader.TimeStampCountOfHour;
        /// <summary>
        /// Seventeen bytes: 15 ASCII digits and two NUL bytes, the width WriterTests reads back at
        /// file offset 100.
        /// </summary>
        static readonly byte[] Imsi = System.Text.Encoding.ASCII.GetBytes("460001234567890\0\0");
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ReaderTests()
        {
            Directory.CreateDirectory(dir);
            // Set for every test before any file is written or read.
            PacketHeader.TimeZoneHours = 8;
        }

        public void Dispose()
        {
            // Put back to 0 so later tests, such as ReaderV4Tests which reads the zone through
            // GetTimezoneTimestamp, see the default.
            PacketHeader.TimeZoneHours = 0;
            // A reader left open makes the delete fail; that IOException is swallowed so cleanup
            // cannot fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Ts(300) is T0 + 300000000, 300 seconds later; the GPS packets get Ts(i) / 1250 as their
        /// coarse time.
        /// </summary>
        static long Ts(int i) => T0 + i * 1000000L;

        /// <summary>
        /// Conditions are tested in order, and none of 1–3 or 9–13 is a multiple of 7, so every i
        /// divisible by 7, starting with 0, is 0xB821: Id(0) = Id(7) = Id(14) = 0xB821, while Id(9)
        /// = 0x412F.
        /// </summary>
        static ushort Id(int i) => i == 1 || i == 3 ? (ushort)0x1FF1 : i == 2 ? (ushort)0x1000 : i >= 9 && i < 14 ? (ushort)0x412F : i % 7 == 0 ? (ushort)0xB821 : (ushort)0xB800;

        // Packet i: GPS fixes at 1 and 3, the start packet with the IMSI at 2, the SIB packets at
        // 9-13, 0xB821 every 7th, else 0xB800.
        static byte[] Pkt(int i)
        {
            byte[] p;
            if (Id(i) == 0x1FF1)
            {
                p = new byte[47];
                // Returned as PacketSender built it, without FillData; packet 3 lies 50 units
                // north of packet 1, so begin and end positions differ and the GPS distance is
                // positive.
                PacketSender.NewGPSPacket(Ts(i) / 1250, Lat + (i == 3 ? 50 : 0), Lon, ref p);
                return p;
            }
            if (Id(i) == 0x1000)
            {
                p = new byte[47];
                p[12] = 0xFE;
                // The IMSI fills bytes 30 to 46, the last 17 bytes of the 47-byte packet.
                Imsi.CopyTo(p, 30);
            }
            else if (Id(i) == 0x412F)
            {
                // i = 9 to 13 maps to k = -1 to 3.
                p = SibPkt(i - 10);
            }
            else
            {
                // Lengths run 16 to 20 by i % 5, and payload bytes depend on i, so reading the
                // wrong packet shows up as a byte mismatch.
                p = new byte[16 + i % 5];
                for (int j = 12; j < p.Length; j++) p[j] = (byte)(i * 31 + j);
            }
            // The 12-byte header (length, id, Ts(i)) is written last, over the still-zero start of
            // p.
            PacketHeader.FillData(p, 0, (short)p.Length, Id(i), Ts(i));
            return p;
        }

        // k = -1: complete SIB (type 9, 226 bits, SegBit); 0: complete SIB list (type 3, 12 bits 0xABC;
        // type 5, 20 bits 0x5A5A5); 1, 2, 3: first, subsequent and last segment of a type 7 SIB, 222
        // bits each (SegBit); set bits follow every run.
        static byte[] SibPkt(int k)
        {
            // Fifty bytes give log bits 0 to 303 (bytes 12 to 49), the 38 * 8 limit of the padding
            // loop.
            var p = new byte[50];
            p[12] = 0x04;
            // The 4-bit choice at bit 43 is 9, 7, 1, 2 or 10 for k = -1, 0, 1, 2, 3.
            Bits(p, 43, new[] { 9, 7, 1, 2, 10 }[k + 1], 4);
            // The complete SIB (52 + 226) and every segment (56 + 222) end at bit 278; the list
            // below ends at 109.
            int end = 278;
            if (k == 0)
            {
                // The 8-bit length fields hold one less than the bit count: 11 for the 12 bits of
                // 0xABC and 19 for the 20 bits of 0x5A5A5, matching the lengths 12 and 20 that
                // CheckList expects.
                Bits(p, 47, 1, 4); Bits(p, 51, 3, 5); Bits(p, 56, 11, 8); Bits(p, 64, 0xABC, 12);
                Bits(p, 76, 5, 5); Bits(p, 81, 19, 8); Bits(p, 89, 0x5A5A5, 20);
                end = 109;
            }
            else if (k < 0)
            {
                Bits(p, 47, 9, 5);
                for (int b = 0; b < 226; b++) Bits(p, 52 + b, SegBit(b) ? 1 : 0, 1);
            }
            else
            {
                // The 4-bit field after the type is 1 only on the last segment, k = 3.
                Bits(p, 47, 7, 5); Bits(p, 52, k == 3 ? 1 : 0, 4);
                // Segment k carries SegBit from (k - 1) * 222 on, so the three joined give
                // SegBit(0) to SegBit(665), the 666 bits CheckSegBits expects.
                for (int b = 0; b < 222; b++) Bits(p, 56 + b, SegBit((k - 1) * 222 + b) ? 1 : 0, 1);
            }
            // Ones after the run make any copy past a SIB's end visible, since CheckSegBits
            // requires the 6 bits after each SIB to be zero.
            for (int b = end; b < 38 * 8; b++) Bits(p, b, 1, 1);
            return p;
        }

        /// <summary>
        /// Fixed irregular pattern: SegBit(0) is true (0 &lt; 2), SegBit(1) false (7 % 5 = 2),
        /// SegBit(2) false (14 % 5 = 4), SegBit(5) true (36 % 5 = 1).
        /// </summary>
        static bool SegBit(int k) => (k * 7 + k / 3) % 5 < 2;

        // Writes n bits MSB-first at log bit `bit` (counted from packet byte 12).
        static void Bits(byte[] p, int bit, long v, int n)
        {
            // Only ORs bits in, so the target must start zeroed; Bits(p, 43, 9, 4) writes 1001 to
            // bits 43–46, setting masks 0x10 and 0x02 in byte 12 + 5 = 17.
            for (int k = 0; k < n; k++)
                if ((v >> (n - 1 - k) & 1) != 0) p[12 + (bit + k) / 8] |= (byte)(0x80 >> ((bit + k) % 8));
        }

        /// <summary>
        /// Reads n bits MSB-first with bit counted from byte 0, not from byte 12 as in Bits;
        /// Get(new byte[] { 0xAB }, 0, 4) is 0xA.
        /// </summary>
        static long Get(byte[] b, int bit, int n)
        {
            long v = 0;
            for (int k = 0; k < n; k++) v = (v << 1) | (uint)((b[(bit + k) / 8] >> (7 - (bit + k) % 8)) & 1);
            return v;
        }

        /// <summary>
        /// Returns the path a reader must open: for v3 the .ipf that holds the packets itself, for
        /// v4 and v5 the index, with the packets appended separately to a .dlf.
        /// </summary>
        string Write(int version, int n)
        {
            if (version == 3)
            {
                var w = new IpfWriter();
                string ipf = Path.Combine(dir, "a.ipf");
                w.Open(ipf);
                w.SetImsi(Imsi);
                // Pkt(i) is rebuilt for the length and yields the same bytes; 1 is the writer's
                // success value.
                for (int i = 0; i < n; i++) Assert.Equal(1, w.Write(Pkt(i), 0, Pkt(i).Length));
                w.Close();
                return ipf;
            }
            // The v4 and v5 writers take the IMSI from the start packet.
            string dlf = Path.Combine(dir, "b" + version + ".dlf"), ipx = Path.Combine(dir, version == 4 ? "b.ipf" : "b.ipx");
            // The v4 index is b.ipf and the v5 one b.ipx, each beside its own b<version>.dlf.
            IpfWriterV4 v4 = version == 4 ? new IpfWriterV4(dlf) : null;
            // Signature is set so VerifySignatureOfV5 has a signature to check.
            IpxWriterV5 x = v4 == null ? new IpxWriterV5(dlf) { Signature = true } : null;
            if (v4 != null) v4.Open(ipx); else x.Open(ipx);
            using (var fs = File.Create(dlf))
            {
                for (int i = 0; i < n; i++)
                {
                    // The offset given is the DLF position before the append, where the packet
                    // will start; the index entry is written before the data.
                    Assert.Equal(1, v4 != null ? v4.Write(Pkt(i), 0, Pkt(i).Length, (uint)fs.Position, null, 0, 0) : x.Write(Pkt(i), 0, Pkt(i).Length, (uint)fs.Position));
                    fs.Write(Pkt(i), 0, Pkt(i).Length);
                }
            }
            // Closed only after the using block has closed the DLF.
            if (v4 != null) v4.Close(); else x.Close();
            return ipx;
        }

        static byte[] Read(IReader r, int index)
        {
            // 100 bytes exceed the longest generated packet of 50; Take keeps just the count Read
            // returns, and a negative count yields an empty array.
            var buf = new byte[100];
            return buf.Take(r.Read(index, ref buf, 0)).ToArray();
        }

        [Theory]
        [InlineData(3)]
        [InlineData(5)]
        public void RandomAccessThroughManager(int version)
        {
            const int n = 600;
            string file = Write(version, n);
            // The manager chooses the reader from the file, and GetVersion confirms v3 and v5 are
            // told apart.
            IReader r = IpfReaderManager.CreateReader(file, "");
            Assert.True(r.Open(file));
            Assert.Equal(version, r.GetVersion());
            Assert.Equal(n, r.Count());
            var h = new PacketHeader();
            for (int i = 0; i < n; i++)
            {
                Assert.Equal(Pkt(i), Read(r, i));
                Assert.True(r.PeekPacketHeader(ref h, i));
                Assert.Equal(new object[] { (short)Pkt(i).Length, Id(i), Ts(i) + Tz }, new object[] { h.Length, h.MessageId, h.TimeStamp });
            }
            // An exact packet timestamp returns that packet's index.
            Assert.Equal(300, r.GotoTimestamp(Ts(300) + Tz));
            Assert.Equal(Ts(0) + Tz, r.BeginTimestamp());
            Assert.Equal(Ts(n - 1) + Tz, r.EndTimestamp());
            Assert.Equal(PacketHeader.MSTimestampToDateTime(Ts(n - 1) + Tz), r.EndTime);
            // The record time stays unshifted, unlike the header timestamps.
            Assert.Equal(PacketHeader.MSTimestampToDateTime(Ts(0)), r.GetRecordTime());
            // Expected count per message id, grouped from Id over all indices, must match
            // LogCodes.
            var codes = Enumerable.Range(0, n).GroupBy(Id).ToDictionary(g => g.Key, g => g.Count());
            Assert.Equal(codes.OrderBy(c => c.Key), r.LogCodes.OrderBy(c => c.Key));
            // GetId returns the 20 bytes stored at file offset 80.
            Assert.Equal(File.ReadAllBytes(file).Skip(80).Take(20), r.GetId());
            Assert.Equal(Imsi, r.GetImsi());
            // Begin and end positions come from GPS packets 1 and 3.
            Assert.Equal(new[] { Lat, Lon, Lat + 50, Lon }, new[] { r.BeginLatitude, r.BeginLongitude, r.EndLatitude, r.EndLongitude });
            Assert.Equal(GisDistance.GetDistanceMeter(Lat, Lon, Lat + 50, Lon), r.GetGpsDistance());
            Assert.True(r.GetGpsDistance() > 0);
            r.Close();
            // A closed reader opens the file again and reads it afresh.
            Assert.True(r.Open(file));
            Assert.Equal(Pkt(299), Read(r, 299));
            r.Close();
        }

        [Fact]
        public void V5ReadsCuRecordAtBeginIndex()
        {
            string cu = Path.Combine(dir, "c.cu"), ipx = Path.Combine(dir, "c.ipx");
            // 16 vendor bytes, then a record: id 0xB800, 7-byte time, payload length 4, payload.
            byte[] rec = new byte[] { 0x00, 0xB8 }.Concat(BitConverter.GetBytes(Ts(0)).Take(7)).Concat(new byte[] { 4, 0, 1, 2, 3, 4 }).ToArray();
            File.WriteAllBytes(cu, new byte[16].Concat(rec).ToArray());
            using (var w = new IpxWriterV5(cu))
            {
                w.Open(ipx);
                Assert.Equal(1, w.Write(rec, 0, rec.Length, 16));
            }
            IReader r = IpfReaderManager.CreateReader(ipx, "");
            Assert.True(r.Open(ipx));
            var buf = new byte[30];
            // Read reports 16 bytes, a 12-byte header plus the 4 payload bytes, placed from offset
            // 5: buf[5..8] holds length 16 and the id, buf[17..20] the payload.
            Assert.Equal(16, r.Read(0, ref buf, 5));
            Assert.Equal(new byte[] { 16, 0, 0x00, 0xB8, 1, 2, 3, 4 }, buf.Skip(5).Take(4).Concat(buf.Skip(17).Take(4)));
            r.Close();
        }

        [Fact]
        public void BadFilesRaiseIpfFileException()
        {
            string bad = Path.Combine(dir, "bad.ipf");
            // Eight bytes are not a valid index.
            File.WriteAllBytes(bad, new byte[] { 0, 0, 1, 0, 0, 9, 0, 0 });
            Assert.Throws<IpfFileException>(() => IpfReaderManager.CreateReader(bad, ""));
            // A missing a.txt raises IpfFileException, while the missing .ipf and .ipx below raise
            // FileNotFoundException.
            Assert.Throws<IpfFileException>(() => IpfReaderManager.CreateReader(Path.Combine(dir, "a.txt"), ""));
            foreach (string missing in new[] { Path.Combine(dir, "none.ipf"), Path.Combine(dir, "none.ipx") })
            {
                Assert.Throws<FileNotFoundException>(() => IpfReaderManager.CreateReader(missing, ""));
                // The failed call does not create the file.
                Assert.False(File.Exists(missing));
            }
            // A zero-filled file passes CreateSequenceStepReader but Open rejects it; Close still
            // follows the failed Open.
            File.WriteAllBytes(bad, new byte[100]);
            ISequenceStepReader s = IpfReaderManager.CreateSequenceStepReader(bad);
            Assert.Throws<IpfFileException>(() => s.Open(bad));
            s.Close();
        }

        [Theory]
        [InlineData(3)]
        [InlineData(5)]
        public void FilterByMessageId(int version)
        {
            string file = Write(version, Big);
            IReader r = IpfReaderManager.CreateReader(file, "");
            r.Open(file);
            var condition = new IpfFilterCondition();
            condition.AddMessageId(0xB821);
            // Matches are packets 0, 7, 14 and so on, so the count is Big / 7 rounded up: (65680 +
            // 6) / 7 = 9383.
            int count = (Big + 6) / 7;
            Assert.Equal(count, r.SetFilter(condition));
            Assert.Equal(count, r.Count());
            Assert.True(r.IsFiltered);
            // Filtered 9325 and 9326 are packets 65275 and 65282, on either side of 65280, the
            // first packet of the second segment.
            foreach (int j in new[] { 0, 1, 36, 9325, 9326, count - 1 })
            {
                Assert.Equal(Pkt(7 * j), Read(r, j));
                // GetIndexOfFilterPacket gives the unfiltered index of the packet just read; only
                // v5 is checked.
                if (version == 5) Assert.Equal(7 * j, r.GetIndexOfFilterPacket());
            }
            // Closing drops the filter, so the file opens again unfiltered.
            r.Close();
            Assert.True(r.Open(file));
            Assert.False(r.IsFiltered);
            r.SetFilterOff();
            Assert.Equal(Big, r.Count());
            // Packet 65300 lies in the second segment.
            Assert.Equal(Pkt(65300), Read(r, 65300));
            r.Close();
        }

        [Fact]
        public void ReadWhileSharedWriterWrites()
        {
            string ipf = Path.Combine(dir, "live.ipf");
            var w = new IpfWriter();
            // The writer stays open, with true passed to Open, while the reader works on the same
            // file.
            w.Open(ipf, true);
            for (int i = 0; i < 300; i++) w.Write(Pkt(i), 0, Pkt(i).Length);
            IReader r = IpfReaderManager.CreateReader(ipf, "");
            Assert.True(r.Open(ipf));
            Assert.True(IpfReaderManager.IsWriting(ipf));
            // Packets written so far are visible before the writer closes.
            Assert.Equal(300, r.Count());
            Assert.Equal(Pkt(0), Read(r, 0));
            Assert.Equal(Pkt(299), Read(r, 299));
            // Segment 1 is not yet named in the header on disk, so the reader walks from the first packet.
            for (int i = 300; i < 65290; i++) w.Write(Pkt(i), 0, Pkt(i).Length);
            // Count grows without reopening; 65290 passes 65280, so a second segment has begun.
            Assert.Equal(65290, r.Count());
            Assert.Equal(Pkt(1000), Read(r, 1000));
            Assert.Equal(Pkt(65285), Read(r, 65285));
            w.Close();
            Assert.False(IpfReaderManager.IsWriting(ipf));
            r.Close();
            // Reopened once the writer is gone, the file is read as a plain file.
            Assert.True(r.Open(ipf));
            Assert.Equal(Pkt(65285), Read(r, 65285));
            // Ts(70000) is after the last packet, Ts(65289), so no index is found.
            Assert.Equal(-1, r.GotoTimestamp(Ts(70000) + Tz));
            r.Close();
        }

        [Fact]
        public void ForwardReadingOfV3()
        {
            const int n = 600;
            string file = Write(3, n);
            ISequenceStepReader s = IpfReaderManager.CreateSequenceStepReader(file);
            s.Open(file);
            Assert.True(s.IsOpened());
            Assert.True(s.IsFirstPacket());
            var h = new PacketHeader();
            var buf = new byte[100];
            int k = 0;
            while (s.HasNext())
            {
                Assert.True(s.PeekPacketHeader(ref h));
                // Every Id is above 3, so entries with a message id of 3 or less are not written
                // packets; only the others are matched in order against Pkt(k).
                if (h.MessageId > 3)
                {
                    Assert.Equal(Ts(k) + Tz, h.TimeStamp);
                    Assert.Equal(Pkt(k++), buf.Take(s.Read(ref buf, 0)));
                }
                Assert.True(s.Next() > 0);
            }
            Assert.Equal(n, k);
            // GotoTimestamp moves the cursor, so the next PeekPacketHeader shows packet 300.
            Assert.Equal(300, s.GotoTimestamp(Ts(300) + Tz));
            Assert.True(s.PeekPacketHeader(ref h));
            Assert.Equal(Ts(300) + Tz, h.TimeStamp);
            Assert.Equal(PacketHeader.MSTimestampToDateTime(Ts(n - 1) + Tz), s.EndTime);
            Assert.Equal(PacketHeader.MSTimestampToDateTime(Ts(0)), s.GetRecordTime());
            s.Reset();
            Assert.True(s.IsFirstPacket());
            // After Reset one Next is needed to reach packet 0, unlike the v4 reader in
            // ReaderV4Tests, which is on packet 0 right after Reset.
            s.Next();
            Assert.True(s.PeekPacketHeader(ref h));
            Assert.Equal(Ts(0) + Tz, h.TimeStamp);
            s.Close();
        }

        [Fact]
        public void FilterableReaderWithCallback()
        {
            string file = Write(3, 600);
            IReader inner = IpfReaderManager.CreateReader(file, "");
            inner.Open(file);
            // The callback keeps the same set as the message id filter: packets 0, 7, ... 595, 86
            // in all.
            var condition = new IpfFilterCondition { Callback = c => c.Header.MessageId == 0xB821 };
            var f = new FilterableReader(inner, new SenseContextFilterCondition(condition, inner));
            Assert.Equal(86, f.Count());
            Assert.Equal(Pkt(7 * 40), Read(f, 40));
            f.CreateSortMap();
            // Ts(36) falls between matches 35 (filtered index 5) and 42 (index 6), and the call
            // returns 5; CreateSortMap comes first.
            Assert.Equal(5, f.GotoTimestamp(Ts(36) + Tz));
            // GotoTimestamp_half is given the unshifted Ts(0) and returns 0.
            Assert.Equal(0, f.GotoTimestamp_half(Ts(0)));
            f.Dispose();
        }

        [Fact]
        public void SibsOfCompleteAndSegmentedPackets()
        {
            var sibs = new List<SibMessage>();
            // The same 20 packets are read from v3, v4 and v5 files; sibs is refilled by every
            // call.
            foreach (string file in new[] { Write(3, 20), Write(4, 20), Write(5, 20) })
            {
                IReader r = IpfReaderManager.CreateReader(file, "");
                r.Open(file);
                var data = new byte[1024];
                // ReadSib returns the number of SIBs found; packet 9 holds one complete SIB at bit
                // offset 0.
                Assert.Equal(1, r.ReadSib(9, data, ref sibs, out _));
                Assert.Equal(0, sibs[0].Offset);
                CheckSegBits(sibs[0], 9, 226);
                data = new byte[1024];
                // Read places the packet at offset 7, and IsOtaSibMessage is asked about it at
                // that offset and length.
                Assert.Equal(Pkt(10).Length, r.Read(10, ref data, 7));
                Assert.True(r.IsOtaSibMessage(data, 7, (short)Pkt(10).Length));
                data = new byte[1024];
                Assert.Equal(2, r.ReadSib(10, data, ref sibs, out ushort id));
                Assert.Equal(0x412F, id);
                CheckList(sibs, data);
                data = new byte[1024];
                // Starting from the first segment at index 11, ReadSib reads on through 12 and 13
                // and returns the joined 666-bit SIB.
                Assert.Equal(1, r.ReadSib(11, data, ref sibs, out id));
                CheckSegBits(sibs[0], 7, 666);
                r.Close();
            }

            // SibFetcher keeps state between calls: first and subsequent segments return 0 and the
            // last returns the joined SIB, so packets 9 to 13 give 1, 2, 0, 0, 1.
            var fetcher = new SibFetcher();
            int[] results = Enumerable.Range(9, 5).Select(i => fetcher.Extract(Pkt(i), 0, Pkt(i).Length, 0x412F, ref sibs)).ToArray();
            Assert.Equal(new[] { 1, 2, 0, 0, 1 }, results);
            CheckSegBits(sibs[0], 7, 666);
            fetcher.Extract(Pkt(10), 0, Pkt(10).Length, 0x412F, ref sibs);
            // For a list the bits go to sibs[0].buffer, which CheckList reads as data.
            CheckList(sibs, sibs[0].buffer);
            // A first segment left unfinished is dropped when the next one comes.
            Assert.Equal(new[] { 0, 0, 0, 1 }, new[] { 11, 11, 12, 13 }.Select(i => fetcher.Extract(Pkt(i), 0, Pkt(i).Length, 0x412F, ref sibs)).ToArray());
            // The second packet 11 restarts the join, so 12 and 13 still complete all 666 bits.
            CheckSegBits(sibs[0], 7, 666);

            // Choice 8 as CombineSegment reads it: a complete SIB (type 2, 113 bits) and the first
            // segment of a type 7 SIB at bit 77; the SIB joined with Pkt(12) and Pkt(13) follows
            // the complete one in data.
            var p8 = new byte[50];
            p8[12] = 0x04;
            // Choice 8 at bit 43, type 2 at bit 55 and length 0x70 at bit 60, one less than 113;
            // the complete SIB's data starts at bit 68.
            Bits(p8, 43, 8, 4); Bits(p8, 55, 2, 5); Bits(p8, 60, 0x70, 8);
            for (int b = 0; b < 222; b++) Bits(p8, 77 + b, SegBit(b) ? 1 : 0, 1);
            PacketHeader.FillData(p8, 0, 50, 0x412F, Ts(9));
            var buf = new byte[1024];
            // The stream holds p8 followed by packets 12 and 13, and two SIBs come back.
            Assert.Equal(2, new IpfLogFetcherSIB().ReadSib(new MemoryStream(p8.Concat(Pkt(12)).Concat(Pkt(13)).ToArray()), 50, buf, ref sibs));
            // The joined SIB starts at bit 120, the 113 bits of the first rounded up to a whole
            // byte.
            Assert.Equal(new[] { 2, 0, 113, 120 }, new[] { sibs[0].Type, sibs[0].Offset, sibs[0].Length, sibs[1].Offset });
            // The complete SIB's first 9 bits are log bits 68 to 76, all zero, before the segment
            // starts at 77.
            Assert.Equal(0, Get(buf, 0, 9));
            CheckSegBits(sibs[1], 7, 666);
        }

        [Fact]
        public void BitCopyStaysInsideItsRun()
        {
            var target = new byte[] { 0, 0, 0xFF };
            // The 12 bits 0xABC go to target bits 4 to 15, giving 0x0A, 0xBC; the third byte 0xFF
            // is left as it was.
            IpfLogFetcher.BitCopy(new byte[] { 0xAB, 0xCD }, 0, target, 4, 12);
            Assert.Equal(new byte[] { 0x0A, 0xBC, 0xFF }, target);
            target = new byte[2];
            // The 12 bits from bit 4, 0xBCD, go to bit 0, giving 0xBC, 0xD0; the low 4 bits of the
            // second byte stay 0.
            IpfLogFetcher.BitCopy(new byte[] { 0xAB, 0xCD }, 4, target, 0, 12);
            Assert.Equal(new byte[] { 0xBC, 0xD0 }, target);
        }

        static void CheckList(List<SibMessage> sibs, byte[] data)
        {
            // Type 3 at offset 0 with 12 bits, then type 5 at 16 with 20 bits, its start being 12
            // rounded up to a byte.
            Assert.Equal(new[] { 3, 0, 12, 5, 16, 20 }, sibs.SelectMany(m => new[] { m.Type, m.Offset, m.Length }));
            // 0xABC and four zero bits, then 0x5A5A5 and four zero bits.
            Assert.Equal(new byte[] { 0xAB, 0xC0, 0x5A, 0x5A, 0x50 }, data.Take(5));
        }

        // The SIB holds the first length bits of SegBit, followed by zero bits.
        static void CheckSegBits(SibMessage m, int type, int length)
        {
            Assert.Equal(new[] { type, length }, new[] { m.Type, m.Length });
            for (int k = 0; k < length; k++) Assert.True(SegBit(k) == (Get(m.buffer, m.Offset + k, 1) == 1), "bit " + k);
            // The 6 bits after the SIB must be zero, so a copy that ran into SibPkt's trailing
            // ones fails here.
            Assert.Equal(0, Get(m.buffer, m.Offset + length, 6));
        }

        [Fact]
        public void VerifySignatureOfV5()
        {
            string ipx = Write(5, 20);
            var r = new IpxReaderV5();
            r.Open(ipx);
            Assert.True(r.VerifySignuare());
            r.Close();
            var bytes = File.ReadAllBytes(ipx);
            // Flips one bit in byte 2 of the sixth 12-byte record; WriterTests shows v5 records of
            // 12 bytes starting at 55252.
            bytes[55252 + 12 * 5 + 2] ^= 1;
            File.WriteAllBytes(ipx, bytes);
            r = new IpxReaderV5();
            r.Open(ipx);
            Assert.False(r.VerifySignuare());
            r.Close();
        }
    }
}
