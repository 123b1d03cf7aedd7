/*
 * Exercises the GPS adjust task, the indoor GPS utility, the TRP to DLF converter, its XML readers
 * and two file helpers. Each test builds input files in a temporary folder and checks the lines or
 * bytes the code writes. Helpers produce GPS text lines timed from 2020-01-01 08:00, DLF packets
 * with a 12-byte header, GPS packets from PacketSender, gzip UE logs and zip archives. Other
 * helpers read binary GPS files and IPF indexes back. xUnit creates a new instance per test, so
 * each test gets its own folder, which Dispose removes with everything in it. Several calls run
 * under German culture to check that parsing and writing numbers does not follow a comma-separator
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DorveTia.Core.Util;
using DorveTia.IO.Converter;
using DorveTia.IO.Debug;
using DorveTia.IO.Gps;
using DorveTia.IO.Ipf;
using DorveTia.IO.Packet;
using DorveTia.IO.Src.Trp;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class GpsTrpTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2020, 1, 1, 8, 0, 0);
        /// <summary>
        /// Created when the instance is built; with one instance per test, every test starts in an
        /// empty folder of its own.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        // A GPS text line in the documented form "time",N,lat,L,lon; null lon/lat leaves the fields empty.
        private static string Line(double seconds, double? lon, double? lat)
        {
            // Latitude comes before longitude in the text; for example Line(1.5, 116.3001, 39.9)
            // gives "20200101 08:00:01.500" in quotes, then N, 39.90000, L, 116.30010.
            return "\"" + Start.AddSeconds(seconds).ToString("yyyyMMdd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "\",N,"
                + (lat.HasValue ? lat.Value.ToString("0.00000", CultureInfo.InvariantCulture) : "") + ",L,"
                + (lon.HasValue ? lon.Value.ToString("0.00000", CultureInfo.InvariantCulture) : "");
        }

        // One point a second along a road, about 8.5 m apart.
        private static string RoutePoint(int i, double shift = 0)
        {
            // Latitude stays 39.9 and longitude grows by 0.0001 degree per second; shift moves
            // only the time, so RoutePoint(3, 0.2) is at 3.2 s with longitude 116.3003.
            return Line(i + shift, 116.3 + i * 0.0001, 39.9);
        }

        private string WriteLines(string name, IEnumerable<string> lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Binary GPS file layout: a 4-byte point count, then 24 bytes per point holding an 8-byte
        /// timestamp, the longitude double and the latitude double. The length assert rejects extra
        /// or missing bytes; two points make 4 + 48 = 52 bytes.
        /// </summary>
        private static List<Tuple<long, double, double>> ReadGpsFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            int count = BitConverter.ToInt32(bytes, 0);
            Assert.Equal(4 + count * 24, bytes.Length);
            return Enumerable.Range(0, count).Select(i => Tuple.Create(BitConverter.ToInt64(bytes, 4 + i * 24),
                BitConverter.ToDouble(bytes, 12 + i * 24), BitConverter.ToDouble(bytes, 20 + i * 24))).ToList();
        }

        // Runs f on a machine whose culture writes a comma as decimal separator.
        private static T InGermanCulture<T>(Func<T> f)
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally restores the caller's culture even when f throws, so later code keeps
            // the culture it had.
            try { return f(); } finally { CultureInfo.CurrentCulture = culture; }
        }

        private static long Ts(double seconds)
        {
            // Converts an offset from Start into the timestamp count the code under test writes,
            // so expected and written times compare directly.
            return MathTool.DateTimeToCount(Start.AddSeconds(seconds));
        }

        [Fact]
        public void AdjustGpsDoFillsGapsOfOneLogFromTheOther()
        {
            // The first 35 characters of the names differ, so each log gets its own combined file.
            const string keyA = "460001234567890_20200101080000_UE1_";
            const string keyB = "460001234567890_20200101080000_UE2_";
            var linesB = Enumerable.Range(0, 10).Select(i => RoutePoint(i, 0.2)).ToArray();
            // Log A has no position at seconds 3 and 4, while log B has every point but 0.2 s
            // later than A.
            var linesA = Enumerable.Range(0, 10).Select(i => i == 3 || i == 4 ? Line(i, null, null) : RoutePoint(i)).ToArray();
            // A short first line and a log out of time order: the edits follow the file lines.
            string a = WriteLines(keyA + "gps.txt", new[] { "GPS" }.Concat(linesA));
            string b = WriteLines(keyB + "gps.txt", Enumerable.Reverse(linesB));

            new GpsAdjustTask().AdjustGpsDo(new[] { a, b });

            string[] combinedA = File.ReadAllLines(Path.Combine(_dir, keyA + "_adjust_gps.atxt"));
            // A keeps its header line and its own points at 0-2 and 5-9; B's lines for 3.2 s and
            // 4.2 s take the place of the empty ones. B had no gaps and is written back unchanged,
            // still in reversed order.
            Assert.Equal(new[] { "GPS" }.Concat(linesA.Take(3)).Concat(linesB.Skip(3).Take(2)).Concat(linesA.Skip(5)), combinedA);
            Assert.Equal(Enumerable.Reverse(linesB), File.ReadAllLines(Path.Combine(_dir, keyB + "_adjust_gps.atxt")));

            var borrowed = ReadGpsFile(Path.Combine(_dir, keyA + "_adjust_gps.ger"));
            // The .ger file holds only the points A borrowed, with B's times and positions; B
            // borrowed nothing, so no .ger file is written for it.
            Assert.Equal(new[] { Tuple.Create(Ts(3.2), 116.3003, 39.9), Tuple.Create(Ts(4.2), 116.3004, 39.9) }, borrowed);
            Assert.False(File.Exists(Path.Combine(_dir, keyB + "_adjust_gps.ger")));

            var track = ReadGpsFile(Path.Combine(_dir, keyA + "_adjust_gps.gps"));
            // The .gps track holds one point per second at A's own times, even for the filled
            // seconds 3 and 4, whose .ger entries carry 3.2 s and 4.2 s. Longitudes are rounded to
            // 5 places to absorb floating-point error from the sums.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => Tuple.Create(Ts(i), Math.Round(116.3 + i * 0.0001, 5), 39.9)),
                track.Select(p => Tuple.Create(p.Item1, Math.Round(p.Item2, 5), p.Item3)));
            Assert.Equal(10, ReadGpsFile(Path.Combine(_dir, keyB + "_adjust_gps.gps")).Count);
        }

        [Fact]
        public void CompareGpsByImsiMatchesOneRouteAndRejectsEndsApartAtTheSameInstant()
        {
            var route = Enumerable.Range(0, 40).Select(i => RoutePoint(i)).ToList();
            string left = WriteLines("left.txt", route);
            string same = WriteLines("same.txt", route);
            // The last point 50 m north at the same time: too fast to be the same track.
            string apart = WriteLines("apart.txt", route.Take(39).Concat(new[] { Line(39, 116.3039, 39.90045) }));

            // An identical copy of the 40-point route counts as the same track.
            Assert.True(new GpsAdjustTask().CompareGpsByImsi(left, same));
            Assert.False(new GpsAdjustTask().CompareGpsByImsi(left, apart));
        }

        [Fact]
        public void AdjustGpsByImsiSkipsPointsThatJumpFromThePreviousOne()
        {
            var linesA = Enumerable.Range(0, 6).Select(i => i == 3 ? Line(i, null, null) : RoutePoint(i)).ToArray();
            // At the gap the other log is 500 m off the road.
            var linesB = Enumerable.Range(0, 6).Select(i => i == 3 ? Line(i, 116.3003, 39.9045) : RoutePoint(i)).ToArray();
            string a = WriteLines("a.txt", linesA);
            string b = WriteLines("b.txt", linesB);
            var task = new GpsAdjustTask();
            var errors = new List<GpsEntry>();

            // Compare runs first on the same task; its result is ignored here and only the adjust
            // step is checked.
            task.CompareGpsByImsi(a, b);
            task.AdjustGpsByImsi(a, b, errors, out int totalErr);

            // The off-road filler is rejected: no error is counted, the error list stays empty and
            // A's file keeps its empty point.
            Assert.Equal(0, totalErr);
            Assert.Empty(errors);
            Assert.Equal(linesA, File.ReadAllLines(a));
        }

        [Fact]
        public void WriteGpsEntryToFileWritesOnlyWhenTheCountMatches()
        {
            // Entries are given newest first; the expected file keeps this list order rather than
            // sorting by time.
            var list = new List<GpsEntry> { new GpsEntry(Ts(1), 116.3, 39.9), new GpsEntry(Ts(0), 116.4, 39.8) };
            string good = Path.Combine(_dir, "good.ger");
            string bad = Path.Combine(_dir, "bad.ger");

            // The count argument must equal the list size: 2 matches and the file is written,
            // while 3 leaves no file at all.
            new GpsAdjustTask().WriteGpsEntryToFile(list, good, 2);
            new GpsAdjustTask().WriteGpsEntryToFile(list, bad, 3);

            Assert.Equal(new[] { Tuple.Create(Ts(1), 116.3, 39.9), Tuple.Create(Ts(0), 116.4, 39.8) }, ReadGpsFile(good));
            Assert.False(File.Exists(bad));
        }

        [Fact]
        public void GpsInsertRailWayFillsTheGapEveryHalfSecondAndEnds()
        {
            // Points at 0 s and 0.5 s, then a gap until the point at 3 s.
            string log = WriteLines("rail.txt", new[] { RoutePoint(0), Line(0.5, 116.30005, 39.9), RoutePoint(3) });
            string gps = Path.Combine(_dir, "rail.gps");
            var task = new GpsAdjustTask();
            // GpsInsertRailWay and the parameterless WriteGpsEntryToFile use the entries the task
            // holds after this compare, here fed the same log twice.
            task.CompareGpsByImsi(log, log);

            // Run on a worker thread with a 20 s limit so an insert that never ends fails the test
            // instead of hanging it.
            Assert.True(Task.Run(() => task.GpsInsertRailWay()).Wait(TimeSpan.FromSeconds(20)));
            task.WriteGpsEntryToFile(gps);

            var points = ReadGpsFile(gps);
            Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2, 2.5, 3 }.Select(Ts), points.Select(p => p.Item1));
            // Indices 2-5 are the inserted points at 1, 1.5, 2 and 2.5 s, all carrying zero
            // longitude and latitude; the original point at 3 s keeps its position.
            Assert.All(points.Skip(2).Take(4), p => Assert.Equal(Tuple.Create(0.0, 0.0), Tuple.Create(p.Item2, p.Item3)));
            Assert.Equal(116.3003, points[6].Item2);
        }

        [Fact]
        public void LoadGpsFilesKeepsValidPointsInTimeOrderShiftedToUtc()
        {
            // The later file is passed first, so the time order of the result comes from loading,
            // not from the argument order.
            string late = WriteLines("late.txt", new[] { RoutePoint(2), RoutePoint(3) });
            // A point without a fix and one 5 km off are dropped.
            string early = WriteLines("early.txt", new[] { RoutePoint(0), Line(0.5, 0, 0), Line(0.8, 116.35, 39.9), RoutePoint(1) });
            var task = new GpsAdjustTask();

            InGermanCulture(() => { task.LoadGpsFiles(new[] { late, early }); return 0; });

            // GpsEntries is a non-public instance field, read through reflection.
            var entries = (List<GpsEntry>)typeof(GpsAdjustTask).GetField("GpsEntries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
            // Times are shifted back 8 hours; for example the point at 08:00:00 local becomes
            // Ts(-28800), which is midnight UTC.
            Assert.Equal(new[] { 0, 1, 2, 3 }.Select(s => Ts(s - 8 * 3600)), entries.Select(e => e.Timestamp));
            // Only the four route points remain, in time order; the points at 0.5 s and 0.8 s are
            // gone.
            Assert.Equal(new[] { 116.3, 116.3001, 116.3002, 116.3003 }, entries.Select(e => Math.Round(e.Longtitude, 5)));
        }

        // A DLF packet: 12-byte header (length, id, fine and coarse time) and the body.
        private static byte[] Packet(ushort id, long timestamp, byte[] body)
        {
            // For a 4-byte body the packet is 16 bytes, and 16 is stored in its first two bytes as
            // the total length including the header.
            var packet = new byte[12 + body.Length];
            BitConverter.GetBytes((short)packet.Length).CopyTo(packet, 0);
            BitConverter.GetBytes(id).CopyTo(packet, 2);
            PacketHeader.SetPacketTimestampToBytes(packet, 0, timestamp);
            body.CopyTo(packet, 12);
            return packet;
        }

        private static List<byte[]> SplitPackets(byte[] dlf)
        {
            var packets = new List<byte[]>();
            // Each step advances by the 16-bit length stored at the current packet's start, so the
            // input must be a run of whole packets.
            for (int pos = 0; pos < dlf.Length; pos += BitConverter.ToInt16(dlf, pos))
            {
                packets.Add(dlf.Skip(pos).Take(BitConverter.ToInt16(dlf, pos)).ToArray());
            }
            return packets;
        }

        private static byte[] Gps(long timestamp, int lat, int lon)
        {
            var packet = new byte[47];
            // NewGPSPacket takes time in units of 1250 counts and multiplies back (1000 gives
            // 1250000 in PacketTests), so the count is divided down first.
            PacketSender.NewGPSPacket(timestamp / 1250, lat, lon, ref packet);
            return packet;
        }

        private static List<byte[]> ReadIndex(string indexFile)
        {
            // The reader is opened on the index file; each packet is read into a 10520-byte buffer
            // and trimmed to the length Read returns.
            IReader reader = IpfReaderManager.CreateReader(indexFile, "test");
            Assert.True(reader.Open(indexFile));
            var packets = Enumerable.Range(0, reader.Count()).Select(i =>
            {
                var data = new byte[10520];
                return data.Take(reader.Read(i, ref data, 0)).ToArray();
            }).ToList();
            reader.Close();
            return packets;
        }

        // An IPF whose GPS packets carry the indoor positions at T0 + 1 s and T0 + 2 s.
        private string IndoorIpf(out List<byte[]> packets)
        {
            long t0 = Ts(0);
            // Data at 0 s and 1.5 s, GPS at 1 s (3990000, 11630000) and at 2 s (3991000,
            // 11631000).
            packets = new List<byte[]> { Packet(0xB0C0, t0, new byte[4]), Gps(t0 + 1000000, 3990000, 11630000),
                Packet(0xB0C0, t0 + 1500000, new byte[8]), Gps(t0 + 2000000, 3991000, 11631000) };
            string ipf = Path.Combine(_dir, "indoor.ipf");
            var writer = new IpfWriter();
            writer.Open(ipf, false);
            foreach (var p in packets)
            {
                writer.Write(p, 0, p.Length);
            }
            writer.Close();
            return ipf;
        }

        [Fact]
        public void ConvertIpfToIpxWritesTheDlfAndItsIndexBesideTheIpf()
        {
            string ipf = IndoorIpf(out var packets);

            // On success name.dlf and name.ipx appear next to the IPF: the dlf is the packets back
            // to back, and the ipx indexes them in the same order.
            Assert.True(new IndoorGpsUtil().ConvertIpfToIpx(ipf));
            // A failed ipf to dlf step stops before any index is written.
            Assert.False(new IndoorGpsUtil().ConvertIpfToIpx(Path.Combine(_dir, "missing.ipf")));
            Assert.False(File.Exists(Path.Combine(_dir, "missing.ipx")));

            Assert.Equal(packets.SelectMany(p => p), File.ReadAllBytes(Path.Combine(_dir, "indoor.dlf")));
            Assert.Equal(packets, ReadIndex(Path.Combine(_dir, "indoor.ipx")));
        }

        [Fact]
        public void AdjustGpsFilesMovesTheGpsPacketsOfEachSkzToTheIndoorTrack()
        {
            var util = new IndoorGpsUtil();
            // The same util instance converts the indoor IPF first; the adjustment below takes its
            // positions from that indoor track.
            util.ConvertIpfToIpx(IndoorIpf(out _));
            long t0 = Ts(0);
            // Raw GPS packets without a position at 0.9 s and 2.1 s surround a data packet at 1 s.
            var raw = new List<byte[]> { Gps(t0 + 900000, 0, 0), Packet(0xB0C0, t0 + 1000000, new byte[4]), Gps(t0 + 2100000, 0, 0) };
            string skz = Path.Combine(_dir, "raw.skz");
            using (var zip = ZipFile.Open(skz, ZipArchiveMode.Create))
            {
                AddEntry(zip, "raw.dlf", raw.SelectMany(p => p).ToArray());
            }

            // The adjusted DLF and its index are written beside the SKZ as raw.dlf and raw.ipx.
            InGermanCulture(() => { util.AdjustGpsFiles(new List<string> { skz }); return 0; });

            var adjusted = SplitPackets(File.ReadAllBytes(Path.Combine(_dir, "raw.dlf")));
            var gps = new[] { adjusted[0], adjusted[2] }.Select(p => GPSPacket.Parse(p, 0)).ToArray();
            // The GPS packet at 0.9 s ends up with the position from 1 s, and the one at 2.1 s
            // with the position from 2 s; the data packet is left byte for byte as it was.
            Assert.Equal(new[] { Tuple.Create(3990000, 11630000), Tuple.Create(3991000, 11631000) }, gps.Select(g => Tuple.Create(g.Latitude, g.Longitude)));
            Assert.Equal(raw[1], adjusted[1]);
            Assert.Equal(adjusted, ReadIndex(Path.Combine(_dir, "raw.ipx")));
        }

        [Fact]
        public void ChangeFileNameExtReplacesOrAddsTheExtension()
        {
            Assert.Equal("a.ipx", IndoorGpsUtil.ChangeFileNameExt("a.ipf", "ipx"));
            // A name without an extension gets one appended.
            Assert.Equal("a.ipx", IndoorGpsUtil.ChangeFileNameExt("a", "ipx"));
        }

        private static void AddEntry(ZipArchive zip, string name, byte[] content)
        {
            using (var stream = zip.CreateEntry(name).Open())
            {
                stream.Write(content, 0, content.Length);
            }
        }

        // A compressed UE log: each body behind a 20-byte header holding its length at bytes 18-19.
        private static byte[] UeLog(IEnumerable<byte[]> bodies)
        {
            var log = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed. Disposing
            // writes the rest of the compressed data, so ToArray is read only after the using
            // block ends.
            using (var gzip = new GZipStream(log, CompressionMode.Compress, true))
            {
                foreach (byte[] body in bodies)
                {
                    byte[] head = new byte[20];
                    BitConverter.GetBytes((short)body.Length).CopyTo(head, 18);
                    gzip.Write(head, 0, 20);
                    gzip.Write(body, 0, body.Length);
                }
            }
            return log.ToArray();
        }

        private static IEnumerable<byte[]> UeData(long device, params int[] ms)
        {
            // Each body is six prefix bytes followed by a 16-byte 0xB0C0 packet timed m
            // milliseconds after device; m * 1000 turns milliseconds into counts.
            return ms.Select(m => new byte[] { 0, 2, 0x10, 0, 0, 0 }.Concat(Packet(0xB0C0, device + m * 1000L, new byte[] { 1, 2, 3, 4 })).ToArray());
        }

        [Fact]
        public void TrpToDlfWritesTrackPointsAfterTheDataPackets()
        {
            DateTime startUtc = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Device time runs an hour behind; the first of five packets < 100 ms apart is aligned to StartTime.
            long device = MathTool.DateTimeToCount(startUtc.AddHours(-1));
            // Odd bodies of one and three bytes lead; a four-byte data body at the end stops the second pass.
            byte[] odd = { 0, 2, 0x10, 0 };
            // Log a: the two short odd bodies, seven data packets at 0, 50, 100, 150, 200, 2500
            // and 2550 ms, then the four-byte odd body.
            byte[] log = UeLog(new[] { new byte[] { 1 }, odd.Take(3).ToArray() }.Concat(UeData(device, 0, 50, 100, 150, 200, 2500, 2550)).Concat(new[] { odd }));
            // Another log two hours behind, and one whose first pass fails on a data body without a timestamp.
            byte[] log2 = UeLog(UeData(MathTool.DateTimeToCount(startUtc.AddHours(-2)), 0, 50, 100, 150, 200).Concat(new[] { odd }));
            byte[] log3 = UeLog(new[] { new byte[] { 0, 2, 0x10, 0, 0, 0 } }.Concat(UeData(device, 0, 50, 100, 150, 200)));
            // Start and stop times in UTC with offset 0 bound the recording to its first ten
            // minutes.
            const string content = "<Content><StartTime><Time>2020-01-01T00:00:00Z</Time><TimeZoneIdentifier>UTC</TimeZoneIdentifier><UtcOffset>0</UtcOffset></StartTime>"
                + "<StopTime><Time>2020-01-01T00:10:00Z</Time><TimeZoneIdentifier>UTC</TimeZoneIdentifier><UtcOffset>0</UtcOffset></StopTime></Content>";
            // Track points at 0, 1, 2 and 3 s: the second and third fall behind the packet at 2.5 s.
            string track = "<gpx><trk><trkseg>" + string.Concat(Enumerable.Range(0, 4).Select(i =>
                "<trkpt lat=\"39.9" + i + "\" lon=\"116.3\"><time>2020-01-01T00:00:0" + i + "Z</time><geoidheight>12.5</geoidheight></trkpt>")) + "</trkseg></trk></gpx>";
            string trp = Path.Combine(_dir, "drive.trp");
            using (var zip = ZipFile.Open(trp, ZipArchiveMode.Create))
            {
                AddEntry(zip, "trp/content.xml", Encoding.UTF8.GetBytes(content));
                AddEntry(zip, "trp/positions/wptrack.xml", Encoding.UTF8.GetBytes(track));
                AddEntry(zip, "data/ue/a.log", log);
                AddEntry(zip, "data/ue2/b.log", log2);
                AddEntry(zip, "data/ue3/c.log", log3);
            }
            string outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

            // Start runs under German culture and returns the folder it wrote into.
            string result = InGermanCulture(() => new TrpToDlf(trp, outDir).Start());

            // The output folder is named after the TRP file, and each DLF name ends with the log's
            // archive path joined by underscores, here _drive_data_ue.dlf.
            Assert.Equal(Path.Combine(outDir, "drive"), result);
            string dlf = Assert.Single(Directory.GetFiles(result, "*_ue.dlf"));
            Assert.EndsWith("_drive_data_ue.dlf", dlf);
            // The log whose first pass failed is skipped; the other log after a failed one gets its own time shift.
            Assert.Equal(2, Directory.GetFiles(result, "*.dlf").Length);
            // In the ue2 output the second packet is a GPS packet, so that log's two-hour shift
            // still places a track point right after its first data packet.
            Assert.Equal(0x1FEE, BitConverter.ToUInt16(SplitPackets(File.ReadAllBytes(Assert.Single(Directory.GetFiles(result, "*_ue2.dlf"))))[1], 2));
            var packets = SplitPackets(File.ReadAllBytes(dlf));
            // Two track points remain: one after the first data packet and one after the sixth,
            // before the last data packet.
            Assert.Equal(new ushort[] { 0xB0C0, 0x1FEE, 0xB0C0, 0xB0C0, 0xB0C0, 0xB0C0, 0xB0C0, 0x1FEE, 0xB0C0 },
                packets.Select(p => BitConverter.ToUInt16(p, 2)));
            var gps = new[] { packets[1], packets[7] }.Select(p => GPSPacket.Parse(p, 0)).ToArray();
            // Latitudes are stored scaled by 100000, so 39.90 and 39.93 become 3990000 and
            // 3993000.
            Assert.Equal(new[] { 3990000, 3993000 }, gps.Select(g => g.Latitude));
            Assert.All(gps, g => Assert.Equal(Tuple.Create(11630000, 12.5), Tuple.Create(g.Longitude, g.Altitude)));
            // The second GPS packet carries the time of the 3 s track point.
            Assert.Equal(MathTool.DateTimeToCount(startUtc.AddSeconds(3)), gps[1].header.TimeStamp);
        }

        [Fact]
        public void TrpXmlReadersFillTrackPointsAndCaptureTimes()
        {
            string gpx = WriteLines("wptrack.xml", new[] { "<gpx><trk><trkseg><trkpt lat=\"39.9\" lon=\"116.3\"><time>2020-01-01T00:00:00Z</time><name>p1</name></trkpt></trkseg></trk></gpx>" });
            string content = WriteLines("content.xml", new[] { "<Content><StartTime><Time>2020-01-01T08:00:00+08:00</Time><TimeZoneIdentifier>China Standard Time</TimeZoneIdentifier><UtcOffset>480</UtcOffset></StartTime>"
                + "<StopTime><Time>2020-01-01T00:10:00Z</Time><UtcOffset>0</UtcOffset></StopTime></Content>" });

            // A track point without geoidheight reads it as 0; the reader runs under German
            // culture because the coordinates use a dot.
            var point = Assert.Single(InGermanCulture(() => Trkpt.GetGPSFile(gpx)));
            var times = ContentTime.GetContent(content);

            Assert.Equal(Tuple.Create(39.9, 116.3, "2020-01-01T00:00:00Z", "p1", 0.0), Tuple.Create(point.lat, point.lon, point.time, point.name, point.geoidheight));
            // A start time written with +08:00 is midnight UTC.
            Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), times.StartTime.Time.ToUniversalTime());
            Assert.Equal(Tuple.Create(480, "China Standard Time"), Tuple.Create(times.StartTime.UtcOffset, times.StartTime.TimeZoneIdentifier));
            Assert.Equal(new DateTime(2020, 1, 1, 0, 10, 0, DateTimeKind.Utc), times.StopTime.Time.ToUniversalTime());
            // A missing file yields an empty list rather than an exception.
            Assert.Empty(Trkpt.GetGPSFile(Path.Combine(_dir, "missing.xml")));
            // An empty DataTable gives null, not an empty list.
            Assert.Null(ModelHandler.FillModeList<GatherTime>(new System.Data.DataTable()));
        }

        [Fact]
        public void CompressFileRefusesAnEntryOutsideTheTarget()
        {
            string archive = Path.Combine(_dir, "evil.trp");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                AddEntry(zip, "ok.txt", new byte[] { 1 });
                // This entry name climbs one folder above the extraction target.
                AddEntry(zip, "../evil.txt", new byte[] { 2 });
            }
            string target = Path.Combine(_dir, "target");

            // CompressFile throws IOException and leaves nothing behind, not even ok.txt, which
            // comes first in the archive.
            Assert.Throws<IOException>(() => FileUtil.CompressFile(archive, target));
            Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
            Assert.False(File.Exists(Path.Combine(target, "ok.txt")));
        }

        [Fact]
        public void DeleteDirectoryRemovesTheWholeTree()
        {
            string root = Path.Combine(_dir, "tree");
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllText(Path.Combine(root, "x.txt"), "x");
            File.WriteAllText(Path.Combine(root, "a", "b", "y.txt"), "y");

            // Removes nested folders and their files along with the root.
            FileUtil.DeleteDirectory(root);

            Assert.False(Directory.Exists(root));
        }
    }
}
