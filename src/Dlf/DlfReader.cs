namespace DorveTia.IO.Dlf
{
    using System;
    using System.IO;

    /// <summary>
    /// 读取DLF格式文件：数据包首尾相接（12字节包头，长度在前），无文件头
    /// </summary>
    public class DlfReader
    {
        /// <summary>
        /// DLF格式定义的指令头长度
        /// </summary>
        const int PacketHeaderSize = 12;

        protected FileStream fileStream;

        public void Open(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("File not exist. Filename:" + fileName, fileName);
            fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Copies the packet under the cursor to data[beginIndex..] and returns its length.
        /// Returns -1 when fewer than 12 header bytes remain, -3 for a non-positive length, -4 when
        /// the buffer cannot hold the packet (the packet is skipped), -2 when the packet runs past
        /// the file end.
        /// </summary>
        public int Next(ref byte[] data, int beginIndex = 0)
        {
            long position = fileStream.Position;
            long totalLength = fileStream.Length;
            if (position + PacketHeaderSize > totalLength)
                return -1;

            int packetLength = (short)(fileStream.ReadByte() | (fileStream.ReadByte() << 8));
            fileStream.Position = position;
            if (packetLength <= 0)
                return -3;

            if (packetLength > data.Length - beginIndex)
            {
                fileStream.Position = position + packetLength;
                return -4;
            }

            if (position + packetLength > totalLength)
                return -2;

            return fileStream.Read(data, beginIndex, packetLength);
        }

        /// <summary>
        /// 当前位置：上一次返回的数据包之后
        /// </summary>
        public long GetPosition()
        {
            return fileStream.Position;
        }

        public void GotoPosition(long position)
        {
            fileStream.Position = position;
        }

        public void Close()
        {
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
        }
    }

    /// <summary>
    /// 带缓冲读取DLF格式文件
    /// </summary>
    public class DlfBufferReader : DlfReader
    {
        public void Open(string fileName, bool isBufferOutOfDate)
        {
            Open(fileName);
        }
    }
}
