/*
 * Builds small DLF logs from synthetic packets in a temporary folder, runs the DLF, IPF, IPX and
 * filter converters on them, and reads the results back to compare packets, ids, timestamps and
 * lengths. Packet and Gps make the packets, and Dlf writes them end to end as a log. ReadAll and
 * Time turn an output back into packets and times. Several tests add runs placed 7200 Sec or more
 * away from their neighbours to drive the converters' time-jump handling, and 12000-byte packets
 * to check that those are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorveTia.IO.Converter;
using DorveTia.IO.Debug;
using DorveTia.IO.Ipf;
using DorveTia.IO.Packet;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// Every test timestamp is an offset from this base in steps of Sec, so T0 + 7200 * Sec
        /// marks the jumped runs below.
        /// </summary>
        static readonly long T0 = PacketHeader.DateTimeToCount(new DateTime(2020, 1, 1));
        const long Sec = 1000000;
        /// <summary>
        /// The tests read a packet's id from bytes 2 and 3 as a UInt16. GpsId is the id that
        /// packets made by Gps come back with.
        /// </summary>
        const ushort Gsm = 0xB0C0, Lte = 0xB0E2, GpsId = 0x1FF1;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, created in
        /// the constructor and deleted with its contents in Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "conv_" + Guid.NewGuid().ToString("N"));

        public ConverterTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// FillData writes the length, id and ts into the header. Bytes from 12 on hold the low
        /// byte of (i + id), so packets with different ids or lengths also differ in content. For
        /// example, id 0xB0C0 puts 0xCC at byte 12.
        /// </summary>
        static byte[] Packet(ushort id, long ts, int len = 16)
        {
            var p = new byte[len];
            for (int i = 12; i < len; i++) p[i] = (byte)(i + id);
            PacketHeader.FillData(p, 0, (short)len, id, ts);
            return p;
        }

        /// <summary>
        /// The converter test that uses a plain 47-byte Packet(GpsId, ...) expects that packet to
        /// be skipped, so only packets built here serve as valid GPS input.
        /// </summary>
        static byte[] Gps(long ts)
        {
            var p = new byte[47];
            PacketSender.NewGPSPacket(ts / 1250, 3990000, 11630000, ref p);
            return p;
        }

        /// <summary>
        /// The log is just the packets written back to back, with no file header. The full path is
        /// returned so it can go straight to a converter.
        /// </summary>
        string Dlf(string name, IEnumerable<byte[]> packets)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, packets.SelectMany(p => p).ToArray());
            return path;
        }

        /// <summary>
        /// Read returns the byte count, and the buffer is cut to that length, so each element is
        /// exactly one packet and can be compared with the packets written. A new buffer is made
        /// for each packet, so elements share no storage.
        /// </summary>
        static List<byte[]> ReadAll(string indexFile)
        {
            var packets = new List<byte[]>();
            IReader reader = IpfReaderManager.CreateReader(indexFile, "test");
            Assert.True(reader.Open(indexFile));
            for (int i = 0; i < reader.Count(); i++)
            {
                var data = new byte[10520];
                int n = reader.Read(i, ref data, 0);
                packets.Add(data.Take(n).ToArray());
            }
            reader.Close();
            return packets;
        }

        static long Time(byte[] packet) => PacketHeader.HeaderBytesToTimestamp(packet, 0);

        [Fact]
        public void DlfToIpx_IndexesEveryPacketAndSkipsAnOversizeOne()
        {
            // The 10000 packets span 9999 * 1250 counts. They and the GPS packet inserted next are
            // the full expected output, in order.
            var packets = Enumerable.Range(0, 10000).Select(i => Packet(i % 2 == 0 ? Gsm : Lte, T0 + i * 1250)).ToList();
            packets.Insert(1, Gps(T0));
            var input = new List<byte[]>(packets);
            // The 12000-byte packet goes only into the input copy, so the final comparison shows
            // that it was dropped and every other packet kept.
            input.Insert(3, Packet(Gsm, T0, 12000));
            string dlf = Dlf("log.dlf", input);
            // This file is not a DLF. Converting it must return null and write no other.ipx.
            File.WriteAllText(Path.Combine(dir, "other.txt"), "");
            var conv = new DlfToIpfFileConverter { SavePath = dir };
            int progress = 0;
            string completed = null;
            conv.OnAfterConvertPacket += (s, e) => progress++;
            conv.OnConvertComplete += (s, e) => completed = e.FileName;

            // A null return means success. The output takes the input's base name with .ipx, in
            // SavePath.
            Assert.Null(conv.ConvertFile(dlf, null));

            string ipx = Path.Combine(dir, "log.ipx");
            Assert.Equal(ipx, conv.GetLastIpfFileName());
            Assert.Equal(ipx, completed);
            // Only two progress events are expected for 10001 packets, so the event does not fire
            // once per packet.
            Assert.Equal(2, progress);
            Assert.Equal(packets, ReadAll(ipx));
            Assert.Null(conv.ConvertFile(Path.Combine(dir, "other.txt"), null));
            Assert.False(File.Exists(Path.Combine(dir, "other.ipx")));
        }

        [Fact]
        public void DlfToIpx_LogmaskKeepsOnlyMaskedIdsAndGps()
        {
            // The masked-out packet inside the jumped run stays out of the replay as well.
            string dlf = Dlf("log.dlf", new[] { Packet(Gsm, T0), Packet(Lte, T0), Gps(T0), Packet(Gsm, T0 + Sec),
                Packet(Lte, T0 + 7200 * Sec), Packet(Gsm, T0 + 7200 * Sec), Packet(Lte, T0 + Sec) });
            var conv = new DlfToIpfFileConverter();
            conv.SetFilterLogmask("B0E2");
            int progress = 0;
            conv.OnAfterConvertPacket += (s, e) => progress++;

            Assert.Null(conv.ConvertFile(dlf, null));

            // With no SavePath set, the output is located through GetLastIpfFileName. Of the seven
            // inputs, the three Lte packets and the GPS packet remain, in input order.
            var ids = ReadAll(conv.GetLastIpfFileName()).Select(p => BitConverter.ToUInt16(p, 2));
            Assert.Equal(new[] { Lte, GpsId, Lte, Lte }, ids);
            Assert.Equal(1, progress);
        }

        [Fact]
        public void DlfToIpf_TimeJumpSplitsFileAndShortRunTakesLastGoodTime()
        {
            // 0x1234 takes no time adjustment, so it keeps its own time in the replayed run; the
            // oversize packet, the one with a bad time and the unparsable GPS packet are skipped.
            var head = new[] { Packet(Gsm, T0), Packet(Gsm, T0 + Sec), Packet(Lte, T0 + 7200 * Sec), Packet(Gsm, T0, 12000), Packet(0x1234, T0 + Sec / 2),
                Packet(Gsm, 2 * PacketHeader.MaxTimestamp), Packet(GpsId, T0 + Sec, 47), Packet(Lte, T0 + 7201 * Sec), Packet(Gsm, T0 + 2 * Sec) };
            var jumped = Enumerable.Range(0, 12).Select(i => Packet(Gsm, T0 + (10800 + i) * Sec)).ToList();
            string dlf = Dlf("log.dlf", head.Concat(jumped));
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            var conv = new DlfToIpfFileConverter { SavePath = outDir };
            int progress = 0;
            conv.OnAfterConvertPacket += (s, e) => progress++;

            Assert.Null(conv.ConvertToIpf(dlf));

            var first = ReadAll(Path.Combine(outDir, "log.ipf"));
            // Trace: T0 and T0 + Sec pass unchanged. The good packets of the +7200 Sec run come
            // out at T0 + Sec, the last good time, except 0x1234, which keeps T0 + Sec / 2. T0 + 2
            // Sec then continues normally.
            Assert.Equal(new[] { T0, T0 + Sec, T0 + Sec, T0 + Sec / 2, T0 + Sec, T0 + 2 * Sec }, first.Select(Time));
            Assert.Equal(new ushort[] { Gsm, Gsm, Lte, 0x1234, Lte, Gsm }, first.Select(p => BitConverter.ToUInt16(p, 2)));
            // Unlike the three good packets of the earlier run, the twelve packets from +10800 Sec
            // form a second file with the (0001) suffix, unchanged byte for byte.
            Assert.Equal(jumped, ReadAll(Path.Combine(outDir, "log(0001).ipf")));
            Assert.Equal(1, progress);
        }

        [Fact]
        public void FileConverterUtil_ConvertsToIpxAndNamesFreeFiles()
        {
            string dlf = Dlf("log.dlf", new[] { Packet(Gsm, T0), Packet(Lte, T0 + Sec) });
            FileConverterUtil.ConvertToIpf(dlf, null);
            byte[] ipx = File.ReadAllBytes(Path.Combine(dir, "log.ipx"));
            // Byte 5 of the written index holds 4. The IpfToIpf test puts 9 in the same byte to
            // make an input of unknown version.
            Assert.Equal(4, ipx[5]);

            string name = Path.Combine(dir, "log");
            Assert.Equal(name + ".ipf", FileConverterUtil.NamingIpf(name, FileConvertType.Dlf2Ipf));
            File.WriteAllText(name + ".ipf", "");
            // NamingIpf returns the plain name while it is free, and otherwise the first free
            // numbered suffix, counting from 0001.
            Assert.Equal(name + "(0001).ipf", FileConverterUtil.NamingIpf(name, FileConvertType.Dlf2Ipf));
            File.WriteAllText(name + "(0001).ipf", "");
            Assert.Equal(name + "(0002).ipf", FileConverterUtil.NamingIpf(name, FileConvertType.Dlf2Ipf));
            // NamingIpx puts the given number 2 into a _splitipf_ name.
            Assert.Equal(name + "_splitipf_(0002).ipx", FileConverterUtil.NamingIpx(name, FileConvertType.Dlf2Ipx, 2));
        }

        [Fact]
        public void IpfToDlf_WritesBackTheConvertedDlf()
        {
            // The 40-byte Lte packet and the GPS packet make the round trip cover more than one
            // packet length and kind.
            string dlf = Dlf("log.dlf", new[] { Packet(Gsm, T0), Gps(T0 + Sec), Packet(Lte, T0 + Sec, 40), Packet(Gsm, T0 + 2 * Sec) });
            // No SavePath is set, so log.ipf is written beside the DLF. That is the file read on
            // the next step.
            Assert.Null(new DlfToIpfFileConverter().ConvertToIpf(dlf));
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            var conv = new IpfToDlfFileConverter { SavePath = outDir };

            // This converter reports success with an empty string, not null.
            Assert.Equal("", conv.ConvertFile(Path.Combine(dir, "log.ipf"), null));

            // Equal bytes show that the two conversions changed, reordered or added nothing.
            Assert.Equal(File.ReadAllBytes(dlf), File.ReadAllBytes(Path.Combine(outDir, "log.dlf")));
            // A DLF given as input is refused with a message instead of the empty success result.
            Assert.Equal("文件格式与期望的格式不一致", conv.ConvertFile(dlf, null));
        }

        [Fact]
        public void IpfToIpf_FilteredCopyKeepsMaskedIdsAndV3Times()
        {
            var packets = new[] { Packet(Gsm, T0), Packet(Lte, T0 + Sec), Gps(T0 + Sec), Packet(Gsm, T0 + 2 * Sec) };
            string ipf = Path.Combine(dir, "log.ipf");
            var writer = new IpfWriter();
            writer.Open(ipf, false);
            // The 5 Sec offset is set before any write, yet the filtered copy must read back with
            // the packets' own times.
            writer.SetTimeOffset(5 * Sec);
            foreach (var p in packets) writer.Write(p, 0, p.Length);
            writer.Close();
            var conv = new IpfToIpfFileConverter();
            conv.SetFilterLogmask("B0C0");

            Assert.Null(conv.ConvertFile(ipf, null));

            // Mask B0C0 keeps both Gsm packets and the GPS packet, in order, in log_flt.ipf beside
            // the input.
            Assert.Equal(new[] { packets[0], packets[2], packets[3] }, ReadAll(Path.Combine(dir, "log_flt.ipf")));
            // An input of unknown version fails, and its output is closed again.
            string bad = Path.Combine(dir, "bad.ipf");
            File.WriteAllBytes(bad, new byte[] { 0, 0, 0, 0, 0, 9 });
            Assert.Equal("", conv.ConvertFile(bad, null));
            // IsWriting being false shows that the output opened for the failed input is no longer
            // held open.
            Assert.False(IpfWriter.IsWriting(conv.GetLastIpfFileName()));
        }

        [Fact]
        public void IpxFileFilter_ConvertFileReplaysHeldBackRunWithLastGoodTime()
        {
            // The first two records Next returns are passed over by ConvertToIpfIdxDo.
            var packets = new[] { Packet(Lte, T0), Packet(Lte, T0), Packet(Gsm, T0), Packet(Gsm, T0 + Sec),
                Packet(Gsm, T0 + 7200 * Sec, 20), Packet(Gsm, T0 + 7200 * Sec), Packet(Gsm, T0 + 2 * Sec) };
            string dlf = Dlf("log.dlf", packets);

            // On success ConvertFile returns null and writes log.ipx beside the DLF.
            Assert.Null(new IpxFileFilter().ConvertFile(dlf, null));

            var read = ReadAll(Path.Combine(dir, "log.ipx"));
            // The two +7200 Sec packets come out at T0 + Sec, the time of the packet just before
            // them, and T0 + 2 Sec follows. The lengths show that the 20-byte jumped packet is
            // kept whole.
            Assert.Equal(new[] { T0, T0 + Sec, T0 + Sec, T0 + Sec, T0 + 2 * Sec }, read.Select(Time));
            Assert.Equal(new[] { 16, 16, 20, 16, 16 }, read.Select(p => p.Length));
        }

        [Fact]
        public void IpxFileFilter_IpxLogcodeFilterFillsIndexAndLogStreams()
        {
            var packets = new[] { Packet(Gsm, T0), Packet(Gsm, T0), Packet(Lte, T0), Packet(Gsm, T0 + Sec), Gps(T0 + Sec), Packet(Lte, T0 + 2 * Sec, 30) };
            string dlf = Dlf("log.dlf", packets);
            // This writes log.ipx from the first log. The DLF is then overwritten, and
            // IpxLogcodeFilter gets the old index, yet the expected stream holds packets that only
            // the new DLF has.
            Assert.Null(new IpxFileFilter().ConvertFile(dlf, null));
            // The log now holds a jumped Lte run, with an oversize and a masked-out packet in it.
            Dlf("log.dlf", packets.Take(5).Concat(new[] { Packet(Lte, T0 + 7200 * Sec, 20), Packet(Lte, T0, 12000),
                Packet(Gsm, T0 + 7200 * Sec), Packet(Lte, T0 + 7201 * Sec), packets[5] }));
            var searcher = new LogmaskSearcher();
            searcher.SetFilterLogmask(new uint[] { Lte });
            var ipxStream = new MemoryStream();
            var dlfStream = new MemoryStream();

            string result = new IpxFileFilter().IpxLogcodeFilter(Path.Combine(dir, "log.ipx"), ipxStream, dlfStream, searcher);

            Assert.EndsWith(".ipx", result);
            // Only Lte packets pass the list mask: packets[2], the 20-byte and 16-byte jumped Lte
            // packets with their times rewritten to T0, and packets[5]. The oversize packet, the
            // Gsm packets and the GPS packet are absent.
            Assert.Equal(new[] { packets[2], Packet(Lte, T0, 20), Packet(Lte, T0), packets[5] }.SelectMany(p => p), dlfStream.ToArray());
            byte[] index = ipxStream.ToArray();
            Assert.Equal(4, index[5]);
            // The index stores each packet's offset in dlfStream. Lengths 16, 20 and 16 give
            // offsets 0, 16, 36 and 52.
            Assert.Equal(new uint[] { 0, 16, 36, 52 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(index, 55252 + 4 * i)));
        }

        [Fact]
        public void IpxFileFilter_SortsFilesByFirstPacketTime()
        {
            string a = Dlf("a.dlf", new[] { Packet(Gsm, T0 + 2 * Sec) });
            string b = Dlf("b.dlf", new[] { Packet(Gsm, T0), Packet(Gsm, T0 + 9 * Sec) });
            string c = Dlf("c.dlf", new[] { Packet(Gsm, T0 + Sec) });

            // Only each file's first packet counts: b sorts first at T0 even though its last
            // packet is at T0 + 9 Sec.
            Assert.Equal(new[] { b, c, a }, new IpxFileFilter().SortFileByFirstPacketTime(new[] { a, b, c }));
        }

        [Fact]
        public void LogmaskSearcher_StringAndListMasks()
        {
            var text = new LogmaskSearcher();
            // A searcher with no mask set lets every id through.
            Assert.True(text.IsIncludeMessageId(Lte));
            text.SetFilterLogmask("B0C0,4179xx");
            // These are the five ids the test expects to pass the "B0C0,4179xx" mask in both
            // methods. Only Gsm and 0x4179 appear in the mask text itself.
            foreach (int id in new[] { Gsm, 0x4179, GpsId, 0x1FEE, 0x1014 })
            {
                Assert.True(text.IsIncludeMessageId(id));
                Assert.True(text.IsIncludeMessageIdInt(id));
            }
            Assert.False(text.IsIncludeMessageId(Lte));

            var list = new LogmaskSearcher();
            list.SetFilterLogmask(new uint[] { Lte });
            Assert.True(list.IsIncludeMessageIdInt(Lte));
            // With a list mask the two methods disagree on GpsId: the Int form refuses it, while
            // IsIncludeMessageId lets it through.
            Assert.False(list.IsIncludeMessageIdInt(GpsId));
            Assert.True(list.IsIncludeMessageId(GpsId));
        }

        [Fact]
        public void SibFetcherTest_PrintsEachBcchSibPacket()
        {
            // Payload: BCCH choice 0x04, payload choice 7 (complete SIB list) at bit 43, one SIB of
            // type 2 and 16 bits.
            byte[] Sib(byte choice)
            {
                var p = Packet(0x412F, T0, 32);
                Array.Copy(new byte[] { choice, 0, 0, 0, 0, 0x0E, 0x02, 0x0F, 0xAB, 0xCD }, 0, p, 12, 10);
                return p;
            }
            // The expected packet indexes count from 1: the first and fourth packets print. The
            // Gsm packet and Sib(0x00), which has another BCCH choice, print nothing.
            string dlf = Dlf("sib.dlf", new[] { Sib(0x04), Packet(Gsm, T0), Sib(0x00), Sib(0x04) });
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Execute writes to Console. The finally block restores the real writer even if
            // Execute throws, so later tests do not write into this StringWriter.
            Console.SetOut(output);
            try
            {
                new SibFetcherTest().Execute(dlf);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(new[] { "ok: 1, packetIndex:1", "ok: 1, packetIndex:4" },
                output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
