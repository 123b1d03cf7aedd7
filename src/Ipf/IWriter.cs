/*
 * Declares the index-writer contract and two helpers for it. LogcodeNumRecord chains the used
 * message-ID slots into a list. ByteConverter stores integers low byte first into a caller's
 * buffer and writes a buffer's leading bytes to a stream.
 */
using System;
using System.IO;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// 索引文件写入接口
    /// </summary>
    public interface IWriter
    {
        void Open(string fileName, bool shareMode = false);
        int Write(byte[] data, int offset, int length);
        int Write(byte[] header, byte[] data, int offset, int length, PacketHeader aPacketHeader = null);
        void Close();
        bool IsOpened { get; }
        bool Signature { get; set; }
        void SetImsi(byte[] data);
        void SetTimeOffset(long offset);
        long GetTimeOffset();
    }

    /// <summary>
    /// 消息 ID 计数表项：Next 链接下一个已用的消息 ID 槽位（-1 结束），Num 为包数
    /// </summary>
    public struct LogcodeNumRecord
    {
        public int Next;
        public ushort Num;
    }

    /// <summary>
    /// 小端字节转换
    /// </summary>
    public static class ByteConverter
    {
        public static void GetBytes(byte value, byte[] buffer, int offset)
        {
            buffer[offset] = value;
        }

        /// <summary>
        /// Example: 0x1234 puts 0x34 at offset and 0x12 at offset + 1, so the buffer must reach
        /// offset + 1; none of these overloads checks bounds.
        /// </summary>
        public static void GetBytes(ushort value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// Needs four bytes from offset; 0x11223344 becomes 44 33 22 11 in that order.
        /// </summary>
        public static void GetBytes(uint value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Always writes from index 0 of buffer, so length counts bytes from its start.
        /// </summary>
        public static void WriteBufferToFile(byte[] buffer, int length, Stream stream)
        {
            stream.Write(buffer, 0, length);
        }
    }
}
