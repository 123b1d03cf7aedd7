/*
 * Writes a 62-byte packet and a 47-byte GPS packet to a DTF file and reads them back through
 * DtfReader's sequential Next, seeking and positional reads. It also checks that opening a missing
 * file throws DtfFileException.
 */
using System;
using System.IO;
using System.Linq;
using DorveTia.IO.Debug;
using DorveTia.IO.Dtf;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class DtfTests
    {
        [Fact]
        public void WriteThenReadBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "log" + DtfUtil.DtfFileExtension);
            try
            {
                var first = new byte[62];
                PacketSender.NewPacket(1000, 0xB0C0, ref first);
                var second = new byte[47];
                PacketSender.NewGPSPacket(1001, 3990000, 11630000, ref second);
                using (var writer = new DtfWriter())
                {
                    writer.Open(file);
                    writer.Write(first, 0, first.Length);
                    // Closed, the same name opens again (anew).
                    writer.Close();
                    // After Close the writer reports -1 as its position.
                    Assert.Equal(-1, writer.GetFilePosition());
                    writer.Open(file);
                    writer.Write(first, 0, first.Length);
                    // The header, the first 12 bytes, and the body are passed separately; 12 + 35
                    // bytes make up the 47-byte packet.
                    writer.Write(second.Take(12).ToArray(), second, 12, 35);
                    // Reopening started the file again, so it ends at 62 + 47 = 109 bytes, not 171
                    // with the first packet twice.
                    Assert.Equal(109, writer.GetFilePosition());
                }

                using (var reader = new DtfReader())
                {
                    reader.Open(file);
                    Assert.Equal(109, reader.GetLength());
                    var data = new byte[100];
                    Assert.Equal(62, reader.Next(ref data, 0));
                    Assert.Equal(first, data.Take(62));
                    long secondPos = reader.GetPosition();
                    Assert.Equal(62, secondPos);
                    // Next writes the packet at the given offset 10 of data and returns its
                    // length.
                    Assert.Equal(47, reader.Next(ref data, 10));
                    Assert.Equal(second, data.Skip(10).Take(47));
                    // Past the last packet, Next returns -1.
                    Assert.Equal(-1, reader.Next(ref data, 0));

                    reader.GotoPosition(secondPos);
                    Assert.Equal(47, reader.Next(ref data, 0));
                    Assert.Equal(second, data.Take(47));

                    var read = new byte[62];
                    Assert.Equal(62, reader.ReadDataByPosition(read, 0, 62));
                    Assert.Equal(first, read);
                    // ReadDataByPosition read from offset 0 but left the position at 109, where
                    // the last Next put it. ReadData, by contrast, reads from the position set by
                    // GotoPosition(0).
                    Assert.Equal(109, reader.GetPosition());
                    reader.GotoPosition(0);
                    Assert.Equal(62, reader.ReadData(read, 0, 62));
                    Assert.Equal(first, read);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OpenMissingFileThrows()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + DtfUtil.DtfFileExtension);
            // A missing file is reported as DtfFileException.
            Assert.Throws<DtfFileException>(() => new DtfReader().Open(file));
        }
    }
}
