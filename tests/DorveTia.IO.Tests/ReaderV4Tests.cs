/*
 * The constructor writes a 600-packet DLF with PacketSender, indexes it with IpfWriterV4 and keeps
 * each packet's bytes and DLF offset in packets and offsets. Each test opens the index through
 * IpfReaderManager and compares what it reads with those lists. xUnit runs the constructor and
 * Dispose around every test, so each gets a fresh directory. Expected timestamps come from Time,
 * which adds the current time-zone shift, so the checks follow whatever TimeZoneHours holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorveTia.IO.Debug;
using DorveTia.IO.Ipf;
using DorveTia.IO.Ipf.v4;
using DorveTia.IO.Packet;
using Xunit;

namespace DorveTia.IO.Tests
{
    /// <summary>
    /// A DLF of 600 packets (three blocks) indexed by IpfWriterV4, read back through IpfReaderManager.
    /// </summary>
    public class ReaderV4Tests : IDisposable
    {
        private const int Packets = 600;
        private const long BaseCoarse = 1009497600000L; // 2020-01-01, in 1250 µs steps
        private readonly string dir = Path.Combine(Path.GetTempPath(), "v4_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// packets and offsets are parallel lists indexed by packet number.
        /// </summary>
        private readonly List<byte[]> packets = new List<byte[]>();
        private readonly List<uint> offsets = new List<uint>();
        private readonly string ipf;

        public ReaderV4Tests()
        {
            Directory.CreateDirectory(dir);
            string dlf = Path.Combine(dir, "log.dlf");
            ipf = Path.Combine(dir, "log.ipf");
            // The id bytes 1 to 16 reappear at the start of GetId; Signature gives VerifySignature
            // something to check.
            IpfWriterV4 writer = new IpfWriterV4(dlf, Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()) { Signature = true };
            writer.Open(ipf);
            using (FileStream fs = new FileStream(dlf, FileMode.Create))
            {
                byte[] buffer = new byte[100];
                for (int i = 0; i < Packets; i++)
                {
                    // One packet a second; a GPS fix every 50 packets, every third other one 0xB821.
                    long coarse = BaseCoarse + i * 800L;
                    // i % 50 == 25 is tested first, so 25, 75, ... 575 are GPS fixes, 12 of them,
                    // even when divisible by 3; latitude 3990000 + i gives begin 3990025 and end
                    // 3990575.
                    int length = i % 50 == 25 ? PacketSender.NewGPSPacket(coarse, 3990000 + i, 11630000, ref buffer)
                        : PacketSender.NewPacket(coarse, i % 3 == 0 ? 0xB821 : 0xB800, ref buffer);
                    // Taken before the write, so it is where the packet starts.
                    offsets.Add((uint)fs.Position);
                    Assert.Equal(IpfWriterV4.WRITE_SUCCESS, writer.Write(buffer, 0, length, (uint)fs.Position, null, 0, 0));
                    fs.Write(buffer, 0, length);
                    // Only the first length bytes are kept, since buffer is reused.
                    packets.Add(buffer.Take(length).ToArray());
                }
            }
            writer.Close();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// GetTimezoneTimestamp is read at every call, so expectations track the current zone
        /// setting.
        /// </summary>
        private static long Time(int i) => (BaseCoarse + i * 800L) * 1250 + PacketHeader.GetTimezoneTimestamp();

        /// <summary>
        /// The message id is the little-endian UInt16 at bytes 2 and 3.
        /// </summary>
        private static ushort Id(byte[] packet) => BitConverter.ToUInt16(packet, 2);

        [Fact]
        public void RandomAccess()
        {
            IReader reader = IpfReaderManager.CreateReader(ipf, "");
            Assert.True(reader.Open(ipf));
            try
            {
                Assert.Equal(Packets, reader.Count());
                Assert.Equal(4, reader.GetVersion());
                byte[] data = new byte[200];
                for (int i = 0; i < Packets; i++)
                {
                    Assert.Equal(packets[i].Length, reader.Read(i, ref data, 0));
                    Assert.Equal(packets[i], data.Take(packets[i].Length));
                }
                // An index past the last packet returns zero or less.
                Assert.True(reader.Read(Packets, ref data, 0) <= 0);

                PacketHeader header = new PacketHeader();
                Assert.True(reader.PeekPacketHeader(ref header, 300));
                // Packet 300 is 0xB821 (300 % 3 == 0, 300 % 50 != 25), with the 62-byte length
                // NewPacket produces.
                Assert.Equal(62, header.Length);
                Assert.Equal(0xB821, header.MessageId);
                Assert.Equal(Time(300), header.TimeStamp);
                // Offset is the packet's DLF offset recorded when it was written.
                Assert.Equal(offsets[300], header.Offset);

                // Half a second before packet 401 still returns 401.
                Assert.Equal(401, reader.GotoTimestamp(Time(401) - 500000));
                Assert.Equal(-1, reader.GotoTimestamp(Time(0) - 1));
                Assert.Equal(Time(0), reader.BeginTimestamp());
                Assert.Equal(Time(Packets - 1), reader.EndTimestamp());
                Assert.Equal(PacketHeader.MSTimestampToDateTime(Time(0)), reader.BeginTime);
                // The record time is the unshifted BaseCoarse × 1250.
                Assert.Equal(PacketHeader.MSTimestampToDateTime(BaseCoarse * 1250), reader.GetRecordTime());

                // 12 GPS fixes; the counts of all ids add up to 600.
                Assert.Equal(12, reader.LogCodes[0x1FF1]);
                Assert.Equal(Packets, reader.LogCodes.Values.Sum());
                Assert.Equal(Enumerable.Range(1, 16).Select(i => (byte)i), reader.GetId().Take(16));
                Assert.Equal(3990025, reader.BeginLatitude);
                Assert.Equal(3990575, reader.EndLatitude);
                Assert.Equal(11630000, reader.BeginLongitude);
            }
            finally
            {
                reader.Close();
            }
        }

        [Fact]
        public void FilterByMessageId()
        {
            IReader reader = IpfReaderManager.CreateReader(ipf, "");
            reader.Open(ipf);
            try
            {
                List<int> matching = Enumerable.Range(0, Packets).Where(i => Id(packets[i]) == 0xB821).ToList();
                IpfFilterCondition condition = new IpfFilterCondition();
                condition.AddMessageId(0xB821);
                Assert.Equal(matching.Count, reader.SetFilter(condition));
                Assert.Equal(matching.Count, reader.Count());
                byte[] data = new byte[200];
                for (int k = 0; k < matching.Count; k++)
                {
                    Assert.Equal(packets[matching[k]].Length, reader.Read(k, ref data, 0));
                    Assert.Equal(packets[matching[k]], data.Take(packets[matching[k]].Length));
                }
                Assert.True(reader.Read(matching.Count, ref data, 0) <= 0);
                // Packet 401 is 0xB800 (401 % 3 = 2), so the result is the number of matches
                // before it, which is the filtered index of the next match, packet 402.
                Assert.Equal(matching.Count(i => i < 401), reader.GotoTimestamp(Time(401)));

                // SetFilterOff restores the full packet list on the same open reader.
                reader.SetFilterOff();
                Assert.False(reader.IsFiltered);
                Assert.Equal(Packets, reader.Count());
                Assert.Equal(packets[1].Length, reader.Read(1, ref data, 0));
                Assert.Equal(packets[1], data.Take(packets[1].Length));
            }
            finally
            {
                reader.Close();
            }
        }

        [Fact]
        public void ForwardReading()
        {
            ISequenceStepReader reader = IpfReaderManager.CreateSequenceStepReader(ipf);
            reader.Open(ipf);
            try
            {
                PacketHeader header = new PacketHeader();
                byte[] data = new byte[200];
                int i = 0;
                while (reader.HasNext())
                {
                    Assert.True(reader.PeekPacketHeader(ref header));
                    Assert.Equal(Id(packets[i]), header.MessageId);
                    Assert.Equal(Time(i), header.TimeStamp);
                    // Read copies the current packet without moving.
                    Assert.Equal(packets[i].Length, reader.Read(ref data, 0));
                    Assert.Equal(packets[i], data.Take(packets[i].Length));
                    // Next returns the length of the packet it steps past.
                    Assert.Equal(packets[i].Length, reader.Next());
                    i++;
                }
                Assert.Equal(Packets, i);
                // Past the end Next returns -1.
                Assert.Equal(-1, reader.Next());

                // GotoTimestamp also moves CurrentIndex.
                Assert.Equal(401, reader.GotoTimestamp(Time(401)));
                Assert.Equal(401, reader.CurrentIndex);
                Assert.True(reader.PeekPacketHeader(ref header));
                Assert.Equal(Time(401), header.TimeStamp);

                // After Reset the reader is on packet 0 itself.
                reader.Reset();
                Assert.True(reader.IsFirstPacket());
                Assert.True(reader.PeekPacketHeader(ref header));
                Assert.Equal(Time(0), header.TimeStamp);
            }
            finally
            {
                reader.Close();
            }
        }

        [Fact]
        public void VerifySignature()
        {
            ISequenceStepReader reader = IpfReaderManager.CreateSequenceStepReader(ipf);
            reader.Open(ipf);
            Assert.True(reader.VerifySignuare());
            reader.Close();

            using (FileStream fs = new FileStream(ipf, FileMode.Open))
            {
                // Flips the lowest bit of the index's last byte; a new reader is created so the
                // changed file is read.
                fs.Seek(-1, SeekOrigin.End);
                int last = fs.ReadByte();
                fs.Seek(-1, SeekOrigin.End);
                fs.WriteByte((byte)(last ^ 1));
            }
            reader = IpfReaderManager.CreateSequenceStepReader(ipf);
            reader.Open(ipf);
            Assert.False(reader.VerifySignuare());
            reader.Close();
        }
    }
}
