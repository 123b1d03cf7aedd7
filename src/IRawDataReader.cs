/*
 * Interfaces for raw data files. The reader reads packets one after another with Next, moves to
 * positions, reads by offset or position and edits data in place. The writer writes whole buffers
 * or a header plus a payload, flushes, rolls back its last change and reports its file position.
 */
namespace DorveTia.IO
{
    /// <summary>
    /// 原始数据文件读取接口
    /// </summary>
    public interface IRawDataReader
    {
        void Open(string fileName);
        int Next(ref byte[] data, int beginIndex);
        void Close();
        long GetPosition();
        void GotoPosition(long pos);
        long GetLength();
        void Write(byte[] data, int offset, int size);
        void EditData(int length, byte[] mGPSBuffer, int bytesNum);
        int ReadData(byte[] data, int offset, int length);
        int ReadDataByPosition(byte[] data, int position, int length);
    }

    /// <summary>
    /// 原始数据文件写入接口
    /// </summary>
    public interface IRawDataWriter
    {
        void Open(string filename, bool shareMode = false);
        int Write(byte[] buffer, int startPosition, int length);
        void Write(byte[] header, byte[] payload, int startPosition, int length);
        void Flush();
        void RollBackLastChange();
        long GetFilePosition();
        void Close();
        int MaxFlushFileCount { get; set; }
        int UpdatedPackets { get; set; }
    }
}
