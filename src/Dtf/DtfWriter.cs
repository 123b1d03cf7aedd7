/*
 * Writes XOR-encoded bytes to one file at a time through a BinaryWriter over a FileStream. Open
 * must come first: it closes any current file, then creates or truncates the named one. Close and
 * Dispose release both streams. Every Write passes its bytes through DtfUtil.XorEncrypt before
 * writing them. The single-span Write also saves the stream position first, so RollBackLastChange
 * can seek back to it.
 */
using System;
using System.IO;

namespace DorveTia.IO.Dtf
{
    public class DtfWriter : IRawDataWriter, IDisposable
    {
        private int flushFileCount = 0;
        private BinaryWriter bw;
        private FileStream dataFile;
        private string fileName;
        private long _lastWritePos = 0;

        public DtfWriter()
        {
            this.MaxFlushFileCount = 10;
        }

        public int MaxFlushFileCount { get; set; }

        public int UpdatedPackets { get; set; }

        public int Write(byte[] buffer, int startPosition, int length)
        {
            _lastWritePos = this.bw.BaseStream.Position;
            // A span that runs past the array's end wraps to index 0, as in a circular buffer.
            // With a 10-byte buffer, start 8 and length 5, bytes 8-9 are written first, then bytes
            // 0-2.
            if (startPosition + length > buffer.Length)
            {
                byte[] buffer_t = DtfUtil.XorEncrypt(buffer, startPosition, buffer.Length - startPosition, 0);
                this.bw.Write(buffer_t, 0, buffer_t.Length);
                // The second piece gets the first piece's length modulo 6 as XorEncrypt's last
                // argument, which is 2 in that example. The header-and-payload overload uses the
                // same rule.
                buffer_t = DtfUtil.XorEncrypt(buffer, 0, length - (buffer.Length - startPosition), (buffer.Length - startPosition) % 6);
                this.bw.Write(buffer_t, 0, buffer_t.Length);
            }
            else
            {
                byte[] buffer_t = DtfUtil.XorEncrypt(buffer, startPosition, length, 0);
                this.bw.Write(buffer_t, 0, buffer_t.Length);
            }
            if (flushFileCount > MaxFlushFileCount)
            {
                this.Flush();
                flushFileCount = 0;
            }
            return 1;
        }

        /// <summary>
        /// 回退最后一次写操作
        /// </summary>
        public void RollBackLastChange()
        {
            // This only moves the position and leaves the file's length as it is, so the next
            // write overwrites the old bytes in place. Only the single-span Write updates
            // _lastWritePos.
            this.bw.BaseStream.Position = _lastWritePos;
        }

        public void Flush()
        {
            this.bw.Flush();
            this.dataFile.Flush();
        }

        public void Write(byte[] header, byte[] payload, int startPosition, int length)
        {
            byte[] buffer_h = DtfUtil.XorEncrypt(header, 0, header.Length, 0);
            bw.Write(buffer_h);
            // The payload continues from the header length modulo 6, so a 7-byte header gives 1.
            byte[] buffer_t = DtfUtil.XorEncrypt(payload, startPosition, length, header.Length % 6);
            bw.Write(buffer_t, 0, buffer_t.Length);
        }

        public void Open(string filename, bool shareMode=false)
        {
            // A null or empty name, or the name already open, does nothing and keeps the current
            // file.
            if (this.fileName != filename&&!string.IsNullOrEmpty(filename))
            {
                this.Close();
                this.fileName = filename;
                this.dataFile = new FileStream(this.fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                this.bw = new BinaryWriter(this.dataFile);
            }
        }

        public void Close()
        {
            if (this.dataFile == null)
            {
                return;
            }
            this.bw.Close();
            this.dataFile.Close();
            // Clearing the name lets Open take the same name again; GetFilePosition then returns -1.
            this.bw = null;
            this.fileName = null;
            this.dataFile = null;
        }

        public long GetFilePosition()
        {
            if (this.bw != null)
            {
                return this.bw.BaseStream.Position;
            }
            else
            {
                return -1;
            }
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
