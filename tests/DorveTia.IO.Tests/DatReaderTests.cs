/*
 * Builds .dat files from hex records in a Huawei 4G and a ZTE 5G layout. The tests check
 * DatReader's format detection from file names and its per-record headers from plain files and zip
 * archives. They also check raw reads by file key and fetching from the LogQueryService program,
 * started as a separate process. Every record here is 40 bytes: its length field, 0x26 = 38, plus
 * the two length bytes, so a second record in a file starts at 117 + 40 = 157.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DorveTia.IO.dat;
using DorveTia.IO.Dlf;
using DorveTia.IO.Packet;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class DatReaderTests : IDisposable
    {
        // Huawei 4G record (big-endian): recordType 6, interface 2, sub-id 2, eNB 0x12345, sector 7,
        // C-RNTI 0x1234, MME UE S1AP id 0xAABBCCDD, MME group 0x8001, MME code 5, at 1600000000.5 s.
        private const string Hw4G = "00260006" + "5F5E1000" + "1DCD6500" + "010201" + "0002" + "00012345" + "0007" + "1234" + "AABBCCDD" + "8001" + "05" + "0000000000000000";
        // The same with recordType 7: code 0x2100 + interface, no ids read.
        private const string Hw4GType7 = "00260007" + "5F5E1000" + "1DCD6500" + "010201" + "0002" + "00012345" + "0007" + "1234" + "AABBCCDD" + "8001" + "05" + "0000000000000000";
        // ZTE 5G record (little-endian): interface 2, sub-id 5, eNB 0xABCDE, sector 3, C-RNTI 0x4321,
        // MME UE S1AP id 0x11223344, AMF UE NGAP id 0x0102030405, region 0x0A, set 0x123, pointer 0x0B, at 1600000001.25 s.
        private const string Zte5G = "260000" + "01105E5F" + "80B2E60E" + "030202" + "000500" + "DEBC0A00" + "0300" + "2143" + "44332211" + "0504030201" + "0A" + "2301" + "0B" + "0000";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes into its own temporary
        /// folder, which Dispose removes with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each byte comes from two hex digits in string order, so a record keeps the byte order
        /// written in its constant.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        // 67 ignored bytes, N = 1, one 49-byte block, then the records from offset 117.
        private static byte[] DatFile(params string[] records)
        {
            // 67 + 1 + 49 = 117 matches the 68 + 49 * N that LogQueryService skips before the
            // records.
            return new byte[67].Concat(new byte[] { 1 }).Concat(new byte[49]).Concat(Hex(string.Concat(records))).ToArray();
        }

        private string Write(string name, params string[] records)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, DatFile(records));
            return path;
        }

        [Fact]
        public void GetFileFormatFollowsVendorNetworkAndExtension()
        {
            Assert.Equal(DatFileFormat.FM_CU_SCA_HW_4G, DatReader.GetFileFormat("a/HUAWEI_LTE_1.dat"));
            // Case is ignored in both the name and the extension, and a folder part such as "a/"
            // does not matter.
            Assert.Equal(DatFileFormat.FM_CU_SCA_HW_5G, DatReader.GetFileFormat("huawei_nr_1.DAT"));
            Assert.Equal(DatFileFormat.FM_CU_SCA_ZTE_4G, DatReader.GetFileFormat("ZTE_LTE_1.dat"));
            Assert.Equal(DatFileFormat.FM_CU_SCA_ZTE_5G, DatReader.GetFileFormat("ZTE_NR_1.dat"));
            // An .rct file is read as Huawei whatever vendor its name shows, and even with no
            // vendor in the name.
            Assert.Equal(DatFileFormat.FM_CU_SCA_HW_4G, DatReader.GetFileFormat("ZTE_LTE_1.rct"));
            Assert.Equal(DatFileFormat.FM_CU_SCA_HW_5G, DatReader.GetFileFormat("x_NR_1.rct"));
            Assert.Equal(DatFileFormat.FM_NOT_DEFINED, DatReader.GetFileFormat("HUAWEI_GSM_1.dat"));
        }

        [Fact]
        public void OpenFilesBuildsHeadersAndReadsByKey()
        {
            var hw = Write("HUAWEI_LTE_1.dat", Hw4G, Hw4GType7);
            var zte = Write("ZTE_NR_1.dat", Zte5G);
            var reader = new DatReader();
            // Only reading is asked, so a file others hold for reading alone opens.
            using (File.Open(hw, FileMode.Open, FileAccess.Read, FileShare.Read)) reader.Open(hw);
            reader.Open(zte);

            var headers = new List<DatPacketHeader>();
            // Plain files are keyed by an empty archive name together with their path.
            reader.BuildPacketHeaders(headers, reader.FileNameInfos[Tuple.Create("", hw)], DatReader.GetFileFormat(hw));
            Assert.Equal(new long[] { 117, 157 }, headers.Select(h => h.Offset));
            // The code with sub-id is the plain code plus (sub-id << 16). Type 6 gives 0x2002 +
            // 0x20000 = 0x22002. Type 7 gives 0x2100 + interface 2, plus 0x20000, = 0x22102.
            Assert.Equal(new uint[] { 0x22002, 0x22102 }, headers.Select(h => h.LogCode));
            // TimeStamp is in milliseconds: 1600000000.5 s becomes 1600000000500.
            Assert.Equal(1600000000500, headers[0].TimeStamp);
            Assert.Equal(new object[] { 0x12345u, (ushort)7, (ushort)0x1234, 0xAABBCCDDu, (ushort)0x8001, (ushort)5, (ushort)2 },
                new object[] { headers[0].ENBId, headers[0].SectorId, headers[0].CRNTI, headers[0].MMEUES1APId, headers[0].MMEGroupId, headers[0].MMECode, headers[0].MobileMode });
            // The type-7 record reads no ids, so ENBId keeps 0xFFFFFFFF.
            Assert.Equal(0xFFFFFFFFu, headers[1].ENBId);

            headers.Clear();
            reader.BuildPacketHeaders(headers, reader.FileNameInfos[Tuple.Create("", zte)], DatReader.GetFileFormat(zte));
            var h5 = Assert.Single(headers);
            // The ZTE fields are read little-endian. The AMF UE NGAP id fills five bytes of a
            // long, and MobileMode is 3 here against 2 for the Huawei 4G record.
            Assert.Equal(new object[] { 117L, 0x52052u, 1600000001250L, 0xABCDEu, (ushort)3, (ushort)0x4321, 0x11223344u, 0x0102030405L, (ushort)0x0A, (ushort)0x123, (ushort)0x0B, (ushort)3 },
                new object[] { h5.Offset, h5.LogCode, h5.TimeStamp, h5.ENBId, h5.SectorId, h5.CRNTI, h5.MMEUES1APId, h5.AMFUENGAPId, h5.AMFRegionId, h5.AMFSetId, h5.AMFPointer, h5.MobileMode });

            var key = Tuple.Create(1L, 0);
            // With no FileInfos entry for the key, GetPacketLength returns -1. Once the key maps
            // to the Huawei file, it returns the record length at 117.
            Assert.Equal(-1, reader.GetPacketLength(117, key));
            reader.FileInfos[key] = Tuple.Create("", hw);
            Assert.Equal(40, reader.GetPacketLength(117, key));
            var buffer = new byte[43];
            // The buffer is larger than the record. The return value is the number of bytes read,
            // 40.
            Assert.Equal(40, reader.ReadDataByPosition(buffer, 117, 40, key));
            // Three bytes are prepended so the next two calls are tested on a record that does not
            // start at index 0 of the buffer.
            buffer = new byte[3].Concat(buffer).ToArray();

            var packetHeader = new PacketHeader();
            reader.BuildPacketHeader(buffer, packetHeader, DatFileFormat.FM_CU_SCA_HW_4G, 3);
            // MessageId holds the plain code 0x2002, without the sub-id.
            Assert.Equal(new long[] { 40, 0x2002, 1600000000500 }, new long[] { packetHeader.Length, packetHeader.MessageId, packetHeader.TimeStamp });

            uint logCode = 0;
            Assert.Equal(0x22002u, reader.GetLogCodeWithSubId(buffer, DatFileFormat.FM_CU_SCA_HW_4G, new DatPacketHeader(), ref logCode, 3));
            Assert.Equal(0x2002u, logCode);
            reader.Close();
        }

        [Fact]
        public void OpenArchiveExtractsDatEntriesAlsoFromSubFolders()
        {
            var zip = Path.Combine(_dir, "trace.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // The readme entry is not a .dat file and must not appear among the FileNameInfos
                // keys.
                foreach (var entry in new Dictionary<string, byte[]> { { "HUAWEI_LTE_1.dat", DatFile(Hw4G) }, { "sub/ZTE_NR_1.dat", DatFile(Zte5G) }, { "readme.txt", new byte[1] } })
                {
                    using (var stream = archive.CreateEntry(entry.Key).Open())
                    {
                        stream.Write(entry.Value, 0, entry.Value.Length);
                    }
                }
            }

            var reader = new DatReader();
            reader.Open(zip);
            Assert.True(reader.IsZipFile);
            // Archive entries are keyed by the zip path and the entry name as stored, with '/'
            // before the sub-folder.
            Assert.Equal(new[] { "HUAWEI_LTE_1.dat", "sub/ZTE_NR_1.dat" }, reader.FileNameInfos.Keys.Select(k => k.Item2));
            var headers = new List<DatPacketHeader>();
            reader.BuildPacketHeaders(headers, reader.FileNameInfos[Tuple.Create(zip, "sub/ZTE_NR_1.dat")], DatFileFormat.FM_CU_SCA_ZTE_5G);
            Assert.Equal(0x52052u, Assert.Single(headers).LogCode);
            reader.Close();
        }

        [Fact]
        public async Task QueryServiceGivesHeadersPerFileAndRawRecords()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding to port 0 makes the system pick a free port, which is released again and
            // handed to the service.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // tests/DorveTia.IO.Tests/bin/<configuration>/net48
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Five levels up from bin/<configuration>/net48 is the folder holding stubs. The
            // service is taken from the build of the same configuration, bin.Parent.Name.
            var exe = Path.Combine(bin.FullName, "..", "..", "..", "..", "..", "stubs", "LogQueryService", "bin", bin.Parent.Name, "net48", "LogQueryService.exe");
            var service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + _dir + "\"") { UseShellExecute = false });
            try
            {
                // Waits until the service accepts connections. Up to 100 failed attempts are
                // retried 100 ms apart; after that the filter stops matching, and the
                // SocketException fails the test.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", port)) break;
                    }
                    catch (SocketException) when (i < 100)
                    {
                        await Task.Delay(100);
                    }
                }

                var reader = new DatReader();
                var seen = new HashSet<Tuple<long, long>>();
                // The service ignores query parameters, so these only have to be accepted by
                // AsyncQueryDataSource.
                var parameters = new Dictionary<string, object> { { "startTime", 1600000000000 }, { "traceId", null } };
                // No file yet: the reply has no "data".
                Assert.Null(await reader.AsyncQueryDataSource("127.0.0.1", port, parameters, null, 0, 1, 0, seen));

                // Files are numbered in ordinal name order, so the Huawei file is file 1 and the
                // ZTE file is file 2. Its two identical records still give two headers, as packets
                // 0 and 1.
                Write("HUAWEI_LTE_1.dat", Hw4G, Hw4G);
                Write("ZTE_NR_1.dat", Zte5G);
                var result = await reader.AsyncQueryDataSource("127.0.0.1", port, parameters, null, 0, 1, 0, seen);
                Assert.Equal(new uint[] { 0x22002, 0x22002 }, result[Tuple.Create(1L, 0)].Select(h => h.LogCode));
                // Packet 0 of file 2 is not taken for packet 0 of file 1.
                var zte = Assert.Single(result[Tuple.Create(2L, 0)]);
                Assert.Equal(0xABCDEu, zte.ENBId);
                // Key (-1, 0) holds the decoded rawData: [index][Huawei 40][index][Huawei
                // 40][index][ZTE 40]. The ZTE record, and so zte.Offset, is therefore at 4 + 40 +
                // 4 + 40 + 4 = 92.
                Assert.Equal(Hex(Zte5G), reader.DataCaches[Tuple.Create(-1L, 0)].Skip((int)zte.Offset).Take(40));

                // Packets already built are skipped.
                result = await reader.AsyncQueryDataSource("127.0.0.1", port, parameters, null, 0, 1, 0, seen);
                Assert.All(result.Values, Assert.Empty);
            }
            finally
            {
                // The service loops forever, so it is killed here and waited for before Dispose
                // deletes the folder it reads.
                service.Kill();
                service.WaitForExit();
            }
        }

        [Fact]
        public void CloseReleasesFiles()
        {
            var path = Write("HUAWEI_LTE_1.dat", Hw4G);
            var reader = new DatReader();
            reader.Open(path);
            reader.Close();
            Assert.Empty(reader.FileNameInfos);
            // Opening with FileShare.None succeeds only if no other handle to the file is open, so
            // this shows that Close released the file.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }
    }
}
