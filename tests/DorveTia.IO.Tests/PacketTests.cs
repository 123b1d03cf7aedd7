/*
 * Checks the packet layer byte by byte: header parsing and building, including the coarse and fine
 * parts of the timestamp. It covers GPS packets built by PacketSender and text-bodied 0x1FEE GPS
 * packets parsed at an offset. It also covers custom label, event and auto service packets, and
 * the rewrapping of a Hisi packet into an OTA log packet through the static encode dictionary.
 * Expected bytes and offsets are written out by hand, so any change to a layout shows up as a
 * mismatch.
 */
using System;
using System.Linq;
using System.Text;
using DorveTia.Decoder;
using DorveTia.IO.Debug;
using DorveTia.IO.Packet;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class PacketTests
    {
        // 0xB0C0 at 2020-01-01 00:00:00: coarse count 1,009,497,600,000 (units of 1250 µs), fine 0.
        private static readonly byte[] B0C0Packet = { 0x10, 0x00, 0xC0, 0xB0, 0x00, 0x00, 0x00, 0xF0, 0xBE, 0x0A, 0xEB, 0x00, 1, 2, 3, 4 };

        [Fact]
        public void HeaderParseFillAndTimestamp()
        {
            var header = new PacketHeader();
            // Parse takes the length and message id from the first four bytes, read as 16 and
            // 0xB0C0.
            Assert.True(PacketHeader.Parse(header, B0C0Packet, 0));
            Assert.Equal(16, header.Length);
            Assert.Equal(0xB0C0, header.MessageId);
            var dt = new DateTime(2020, 1, 1);
            Assert.Equal(1009497600000L * 1250, header.TimeStamp);
            Assert.Equal(PacketHeader.DateTimeToCount(dt), header.TimeStamp);
            Assert.Equal(dt, PacketHeader.MSTimestampToDateTime(header.TimeStamp));

            var buffer = new byte[14];
            // FillData writes at offset 2, so the 12 header bytes land in buffer[2..13] and match
            // the packet's first 12 bytes.
            PacketHeader.FillData(buffer, 2, 16, 0xB0C0, header.TimeStamp);
            Assert.Equal(B0C0Packet.Take(12), buffer.Skip(2));

            // Fine part: 625 µs is 24576 steps of 1250/49152 µs; 0x8000 steps read as 833 µs.
            PacketHeader.SetPacketTimestampToBytes(buffer, 2, header.TimeStamp + 625);
            // Buffer bytes 6-7 are header bytes 4-5, the fine part; the coarse bytes after them
            // stay as before.
            Assert.Equal(new byte[] { 0x00, 0x60 }, buffer.Skip(6).Take(2));
            Assert.Equal(B0C0Packet.Skip(6).Take(6), buffer.Skip(8));
            // With 0x8000 = 32768 fine steps the time is 32768 × 1250 / 49152 ≈ 833.3 µs, read
            // back as 833.
            buffer[7] = 0x80;
            Assert.Equal(header.TimeStamp + 833, PacketHeader.HeaderBytesToTimestamp(buffer, 2));
        }

        private static byte[] Make1FEE(int bodyLength)
        {
            var packet = new byte[12 + bodyLength];
            // Copies as much of the 41-character ASCII body as fits; with 43 bytes two free bytes
            // remain at 53 and 54, and with 38 the text is cut short.
            PacketHeader.FillData(packet, 0, (short)packet.Length, GPSPacket.GPSMessageId_3DGPS, 1250000);
            byte[] text = Encoding.ASCII.GetBytes("0003723.50+11630000+399000000012.50090060");
            Array.Copy(text, 0, packet, 12, Math.Min(text.Length, bodyLength));
            return packet;
        }

        [Fact]
        public void GpsPacketsParse()
        {
            var buffer = new byte[47];
            // Returns the number of bytes written; the header timestamp becomes the time argument
            // times 1250.
            Assert.Equal(47, PacketSender.NewGPSPacket(1000, 3990000, -11630000, ref buffer));
            var header = new PacketHeader();
            Assert.True(PacketHeader.Parse(header, buffer, 0));
            Assert.Equal(1000 * 1250, header.TimeStamp);
            var gps = new GPSPacket();
            // The body parse starts at offset 12, right after the header.
            Assert.True(GPSPacket.Parse(gps, buffer, 12, header));
            Assert.Equal(-11630000, gps.Longitude);
            Assert.Equal(3990000, gps.Latitude);
            Assert.Equal("2342212222", gps.Time);

            GPSPacket parsed = GPSPacket.Parse(buffer, 0);
            Assert.NotNull(parsed);
            // Integer coordinates are in 1/100000 degree, so -11630000 reads as -116.3 degrees.
            Assert.Equal(-116.3, parsed.Long, 5);
            Assert.Equal(39.9, parsed.Lat, 5);

            // 55-byte 0x1FEE packet at offset 3: text body, then source and satellite bytes.
            byte[] packet = Make1FEE(43);
            packet[53] = GPSPacket.GpsSource_Railway;
            packet[54] = 9;
            var data = new byte[3 + packet.Length];
            packet.CopyTo(data, 3);
            // Parsing at offset 3 shows the static Parse honors the start position in the buffer.
            parsed = GPSPacket.Parse(data, 3);
            Assert.NotNull(parsed);
            Assert.Equal(GPSPacket.GPSMessageId_3DGPS, parsed.header.MessageId);
            Assert.Equal("1:2:3.500", parsed.GpsTime);
            Assert.Equal(11630000, parsed.Longitude);
            Assert.Equal(3990000, parsed.Latitude);
            Assert.Equal(12.5, parsed.Altitude);
            Assert.Equal(90, parsed.Heading);
            Assert.Equal(60, parsed.Speed);
            Assert.Equal(GPSPacket.GpsSource_Railway, parsed.Source);
            Assert.Equal(9, parsed.SatellitesNum);
        }

        [Fact]
        public void Gps1FEEShortBodyIsRejected()
        {
            byte[] packet = Make1FEE(38);
            var header = new PacketHeader();
            Assert.True(PacketHeader.Parse(header, packet, 0));
            // The cut body is rejected by both parsers; the static one returns null.
            Assert.False(GPSPacket.Parse(new GPSPacket(), packet, 12, header));
            Assert.Null(GPSPacket.Parse(packet, 0));
        }

        [Fact]
        public void NewGPSPacketOnPrimeMeridianParses()
        {
            var buffer = new byte[47];
            PacketSender.NewGPSPacket(1000, 5147700, 0, ref buffer);
            GPSPacket parsed = GPSPacket.Parse(buffer, 0);
            Assert.NotNull(parsed);
            // A zero longitude still parses to a packet instead of null.
            Assert.Equal(0, parsed.Longitude);
            Assert.Equal(5147700, parsed.Latitude);
        }

        [Fact]
        public void CustomEventPackets()
        {
            long ts = PacketHeader.DateTimeToCount(new DateTime(2020, 1, 1));
            byte[] msg = UniversalCustomPacket.GetAutoServicePacket(ts, 3, 0x0102, subId: 2, speed: 500, extendedMsg: "测试");
            Assert.Equal(66, msg.Length);
            var header = new PacketHeader();
            Assert.True(PacketHeader.Parse(header, msg, 0));
            Assert.Equal(66, header.Length);
            Assert.Equal(UniversalCustomPacket.AutoServicePacketLogCode, header.MessageId);
            Assert.Equal(ts, header.TimeStamp);
            Assert.Equal(new byte[] { 2, 3, 1 }, msg.Skip(12).Take(3));
            // The begin time is the count plus eight hours, divided by 1000 into milliseconds; it
            // is expected at both offset 15 and offset 23.
            long beginMs = (ts + 8 * PacketHeader.TimeStampCountOfHour) / 1000;
            Assert.Equal(beginMs, BitConverter.ToInt64(msg, 15));
            Assert.Equal(beginMs, BitConverter.ToInt64(msg, 23));
            Assert.Equal(1, msg[31]);
            Assert.Equal(0x0102, BitConverter.ToUInt16(msg, 40));
            Assert.Equal(2, BitConverter.ToUInt16(msg, 44));
            Assert.Equal(500u, BitConverter.ToUInt32(msg, 46));
            // 6 is the UTF-8 byte count of the two characters, three bytes each, stored from byte
            // 60.
            Assert.Equal(6, BitConverter.ToUInt16(msg, 58));
            Assert.Equal("测试", Encoding.UTF8.GetString(msg, 60, 6));

            byte[] label = UniversalCustomPacket.GetCuLableOrEventFrame(0x0320, ts);
            // Without text the frame is 14 bytes: the 12-byte header plus the two-byte code at
            // offset 12.
            Assert.Equal(new byte[] { 14, 0, 0x20, 0x03 }, label.Take(4));
            Assert.Equal(ts, PacketHeader.HeaderBytesToTimestamp(label, 0));
            Assert.Equal(0x0320, BitConverter.ToUInt16(label, 12));

            byte[] evt = UniversalCustomPacket.GetCuLableOrEventFrame(0x0360, ts, "掉话");
            // With text the frame grows by the text's UTF-8 length: 14 + 6 = 20.
            Assert.Equal(20, evt.Length);
            Assert.Equal(new byte[] { 20, 0, 0x60, 0x03 }, evt.Take(4));
            Assert.Equal(0x0360, BitConverter.ToUInt16(evt, 12));
            Assert.Equal("掉话", Encoding.UTF8.GetString(evt, 14, 6));
            // Over 20 bytes the text is cut before the seventh character, not inside it.
            evt = UniversalCustomPacket.GetCuLableOrEventFrame(0x0360, ts, "网络连接已经断开");
            // Six characters give 18 bytes, so the length field reads 14 + 18 = 32, and the byte
            // at index 32 is zero.
            Assert.Equal(32, evt[0]);
            Assert.Equal("网络连接已经", Encoding.UTF8.GetString(evt, 14, 18));
            Assert.Equal(0, evt[32]);

            var buffer = new byte[64];
            Assert.Throws<ArgumentOutOfRangeException>(() => UniversalCustomPacket.GetCuLableOrEventFrame(0x0344, ts, ref buffer));
        }

        [Fact]
        public void HisiOtaPacketIsRewrapped()
        {
            const uint hisiMsgId = 0x11223344;
            var encMsg = new OTAEncodeMsg
            {
                LogCode = 0xB0E3,
                QuacHdrLen = 12,
                HisiBytePos = 53,
                Direct = new OTAEncodeField { BitPos = 0, BitLen = 8 },
                MsgLen = new OTAEncodeField { BitPos = 16, BitLen = 16 },
                MsgId = new OTAEncodeField { BitPos = 32, BitLen = 32 },
                Channel = new OTAEncodeField { BitPos = 64, BitLen = 8, Value = 7 },
                EncFields = new[] { new OTAEncodeField { BitPos = 8, BitLen = 8, Value = 0x5A },
                    new OTAEncodeField { BitPos = 72, BitLen = 24, Value = 0x123456 } }
            };
            // Hisi packet: id 0xD301, direction 3 at byte 22, Hisi message id at 24, sub id 0x105
            // (bytes 50-53 high, 58-61 low), uplink flag in byte 62, 10-byte message from byte 65.
            var data = new byte[77];
            PacketHeader.FillData(data, 0, (short)data.Length, 0xD301, 1250000);
            data[22] = 0x18;
            BitConverter.GetBytes(hisiMsgId).CopyTo(data, 24);
            BitConverter.GetBytes(0x105).CopyTo(data, 58);
            data[62] = 0x80;
            data[63] = 10;
            for (int i = 65; i < data.Length; i++)
            {
                data[i] = (byte)i;
            }

            // The static dictionary is keyed by the Hisi message id and then by sub id; the
            // finally removes the entry so other tests do not see it.
            PacketInfo.OTAMsgEncodeDict.Add(hisiMsgId, new System.Collections.Generic.Dictionary<long, OTAEncodeMsg> { { 0x105, encMsg } });
            try
            {
                byte[] result = new HisiPacket().ParseHisiPacketData(data, data.Length);
                // 34 = 12 header bytes + 12 encoded field bytes + the 10 message bytes.
                Assert.Equal(34, result.Length);
                Assert.Equal(new byte[] { 34, 0, 0xE3, 0xB0 }, result.Take(4));
                Assert.Equal(data.Skip(4).Take(8), result.Skip(4).Take(8));
                // Field bytes: direction 2 at bit 0, the fixed 0x5A at bit 8 and the length 10 at
                // bits 16-31. Bits 32-63 hold the sub id 0x105 rather than the Hisi id, then
                // channel 7 follows at bit 64 and 0x123456 at bit 72, all little-endian.
                Assert.Equal(new byte[] { 2, 0x5A, 10, 0, 0x05, 0x01, 0, 0, 7, 0x56, 0x34, 0x12 }, result.Skip(12).Take(12));
                Assert.Equal(data.Skip(65).Take(10), result.Skip(24));
            }
            finally
            {
                PacketInfo.OTAMsgEncodeDict.Remove(hisiMsgId);
            }
        }
    }
}
