/*
 * Parses .cu records and rewrites them as DLF packets. ParseHeader decodes the 11-byte record
 * header into a PacketHeader whose Length covers the header plus the payload. CuToDlfPacket builds
 * on that: it writes a 12-byte DLF header through PacketHeader.FillData and copies the payload
 * after it. ParseHeaderFromStream peeks at a header without moving the stream.
 */
using System;
using System.IO;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// .cu 数据文件解析。
    /// 文件以 VENDOR_BYTES_NUM 字节的厂商标识开头（偏移 VENDOR_OFFSET），其后为记录。
    /// 记录头 11 字节：0-1 消息 ID (u16)，2-8 时间戳 (56 位，自 1980-01-06 起的微秒数)，9-10 负载长度 (u16)，均为小端；
    /// 负载紧随记录头（GPS 记录为文本）。
    /// </summary>
    public class CUFileParser
    {
        public const int VENDOR_OFFSET = 0;
        public const int VENDOR_BYTES_NUM = 16;
        private const int RecordHeaderSize = 11;

        private readonly byte[] vendorBytes;

        public CUFileParser(byte[] vendorBytes)
        {
            this.vendorBytes = vendorBytes;
        }

        /// <summary>
        /// 从 data[0] 解析记录头：MessageId、TimeStamp，Length 为整条记录的长度
        /// </summary>
        public static bool ParseHeader(byte[] data, PacketHeader header, int baseBandChipType)
        {
            // Inputs shorter than 11 bytes fail and leave the header untouched.
            if (data == null || data.Length < RecordHeaderSize)
            {
                return false;
            }
            long timestamp = 0;
            // Looping from byte 8 down to 2 makes byte 8 the most significant; 56 bits always fit
            // in a non-negative long. For example, bytes 2..4 = 0x40, 0x42, 0x0F with the rest 0
            // give 1,000,000 µs.
            for (int i = 8; i >= 2; i--)
            {
                timestamp = (timestamp << 8) | data[i];
            }
            // The check comes before any field is written, so a rejected timestamp leaves the
            // header unchanged.
            if (timestamp > PacketHeader.MaxTimestamp)
            {
                return false;
            }
            int payloadLength = data[9] + (data[10] << 8);
            header.MessageId = (ushort)(data[0] + (data[1] << 8));
            header.TimeStamp = timestamp;
            // For example, a 20-byte payload gives a Length of 31.
            header.Length = (short)(RecordHeaderSize + payloadLength);
            return true;
        }

        /// <summary>
        /// 读取流当前位置的记录头，读后流位置不变
        /// </summary>
        public void ParseHeaderFromStream(Stream stream, PacketHeader header, byte[] buffer)
        {
            int read = stream.Read(buffer, 0, RecordHeaderSize);
            // The stream seeks back by the number of bytes actually read, so its position is
            // unchanged even when fewer than 11 bytes remained.
            stream.Seek(-read, SeekOrigin.Current);
            ParseHeader(buffer, header, 0);
        }

        /// <summary>
        /// 将一条 CU 记录转换为 DLF 包（12 字节包头 + 负载），返回写入的字节数，失败返回 -1
        /// </summary>
        public int CuToDlfPacket(byte[] cuRecord, byte[] dlfOut, int outOffset, ref PacketHeader header)
        {
            if (header == null)
            {
                // Because header is passed by ref, the caller receives the newly created header.
                header = new PacketHeader();
            }
            if (!ParseHeader(cuRecord, header, 0))
            {
                return -1;
            }
            int payloadLength = header.Length - RecordHeaderSize;
            // The DLF packet is one byte longer than the record: a 31-byte record carries 20
            // payload bytes and becomes 32 bytes.
            int length = PacketHeader.PacketHeaderSize + payloadLength;
            // The method returns -1 without writing if the packet exceeds 17452 bytes, does not
            // fit in dlfOut from outOffset, or declares more bytes than cuRecord holds;
            // ParseHeader has already filled header by then.
            if (length > 17452 || outOffset + length > dlfOut.Length || header.Length > cuRecord.Length)
            {
                return -1;
            }
            // Length is switched from the record size to the DLF size before FillData writes it
            // into the output.
            header.Length = (short)length;
            PacketHeader.FillData(dlfOut, outOffset, header.Length, header.MessageId, header.TimeStamp);
            Array.Copy(cuRecord, RecordHeaderSize, dlfOut, outOffset + PacketHeader.PacketHeaderSize, payloadLength);
            return length;
        }
    }
}
