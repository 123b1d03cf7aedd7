/*
 * Reads and writes a DTF file through one FileStream and BinaryReader created by Open. Bytes are
 * XOR-decoded through DtfUtil on every read and XOR-encoded on every write. Next walks packets one
 * after another from the current stream position and returns a negative code when the header is
 * short, the length is bad, the buffer is too small or the data is cut off. Position helpers let
 * callers seek, read or overwrite earlier bytes. Open must be called before anything else, and
 * Close, Dispose and the finalizer all release the stream.
 */
namespace  DorveTia.IO.Dtf{
    using System;
    using System.IO;

    /// <summary>
    /// 读取DTF格式文件
    /// </summary>
    public class DtfReader : IRawDataReader, IDisposable
    {
        /// <summary>
        /// 字段：文件流
        /// </summary>
        private FileStream fileStream; 
        
        /// <summary>
        /// 字段：读取器
        /// </summary>
        private BinaryReader reader;

        /// <summary>
        /// 字段：包长度
        /// </summary>
        private short packetLength;
        
        /// <summary>
        /// 字段：总长度
        /// </summary>
        long totalLength;

        /// <summary>
        /// DTF格式定义的指令头长度
        /// </summary>
        const int PacketHeaderSize = 12;
    
        /// <summary>
        /// The stream is opened read-write with shared access so Write and EditData can change the
        /// file; totalLength is set only here and is not updated after writes.
        /// </summary>
        public void Open(string fileName)
        {
            //
            //尝试打开文件
            //
            if (File.Exists(fileName))
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            else
                throw new DtfFileException("File not exist. Filename:" + fileName);

            reader = new BinaryReader(fileStream);
            totalLength = reader.BaseStream.Length;
        }

        /// <summary>
        /// Decodes one packet into data starting at beginIndex and returns the result of
        /// DtfUtil.XorDecrypt. It returns -1 if fewer than 12 bytes remain, -3 for a non-positive
        /// length, -4 if data cannot hold the packet, and -2 if the file ends before the packet
        /// does.
        /// </summary>
        public int Next(ref byte[] data, int beginIndex)
        {
            //
            //检查数据个数，如果不足包头，返回-1
            //
            if (reader.BaseStream.Position + PacketHeaderSize > totalLength)
                return -1;

            //
            //读入包首标记和包长度
            //
            packetLength = DtfUtil.XorDecryptInt16(reader.ReadInt16(), 0);

            //
            //检查Packet Length
            //
            if (packetLength <= 0)
                return -3;

            //
            //检查设置的数组是否够用存放下数据
            //
            if (packetLength > data.Length - beginIndex)
            {
                // The two bytes of the length field are already consumed, so skipping packetLength
                // - 2 moves past the whole packet, and the next call starts at the following one.
                reader.BaseStream.Seek(packetLength - 2, SeekOrigin.Current);
                return -4;
            }
            
            //
            //读入包ID
            //
            short headerType = DtfUtil.XorDecryptInt16(reader.ReadInt16(), 2);

            //
            //检查当前位置到文件尾部是否有足够的数据
            //
            if (reader.BaseStream.Position + packetLength - 4 > totalLength)
                return -2;

            //
            //把包首标记作为结果返回
            //把数据包一起读入
            //
            reader.BaseStream.Seek(-4, SeekOrigin.Current);
            // After rewinding over the 4 header bytes, the whole packet, header included, is
            // requested; for example, a packetLength of 20 asks for 20 bytes into data[beginIndex]
            // through data[beginIndex + 19].
            int result = reader.Read(data, beginIndex, packetLength);
            return result > 0 ? DtfUtil.XorDecrypt(ref data, beginIndex, packetLength) : result;
        }

        public void Close()
        {
            try
            {
                // The null check turns repeated calls from Dispose and the finalizer into no-ops
                // after the first close; any exception thrown while closing is ignored.
                if (reader != null)
                {
                    reader.Close();
                    fileStream.Close();

                    reader = null;
                    fileStream = null;
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// 析构函数
        /// 关闭文件流
        /// </summary>
        ~DtfReader()
        {
            this.Close();
        }

        public long GetPosition()
        {
            return reader.BaseStream.Position;
        }

        public void GotoPosition(long pos)
        {
            reader.BaseStream.Position = pos;
        }

        public void Write(byte[] data, int offset, int size)
        {
            // Writes at the current position; the whole encoded array from DtfUtil is written, so
            // its length, not size, sets how many bytes go out.
            var temp = DtfUtil.XorEncrypt(data, offset, size,0);
            reader.BaseStream.Write(temp, 0, temp.Length);
        }

        public void EditData(int length,byte[] mGPSBuffer, int bytesNum)
        {
            var temp =  DtfUtil.XorEncrypt(mGPSBuffer, 0, bytesNum, 0);
            var curPos = reader.BaseStream.Position;
            // Steps back length bytes from the current position, overwrites them with the encoded
            // buffer, then returns to the saved position so sequential reading resumes where it
            // was.
            reader.BaseStream.Seek((length)*-1, SeekOrigin.Current);
            reader.BaseStream.Write(temp, 0, temp.Length);
            reader.BaseStream.Seek(curPos, SeekOrigin.Begin);
        }


        public long GetLength()
        {
            return totalLength;
        }


        public int ReadData(byte[] data, int offset, int length)
        {
            int result = reader.Read(data, offset, length);
            // The decrypted span is the bytes just read.
            return result > 0 ? DtfUtil.XorDecrypt(ref data, offset, result) : result;

        }

        public int ReadDataByPosition(byte[] data, int position, int length)
        {
            var oldPos = reader.BaseStream.Position;
            // position is an absolute offset; the bytes always go to data from index 0, and the
            // previous position is restored afterwards.
            reader.BaseStream.Position  =  position;
            var result = reader.Read(data, 0, length);
            result = result > 0 ? DtfUtil.XorDecrypt(ref data, 0, result) : result;

            reader.BaseStream.Position = oldPos;
            return result;
        }
    }
}
