/*
 * Declares the two ways to read an index file and the types they share. IReader addresses packets
 * by number, and a message-ID filter can narrow that numbering. ISequenceStepReader keeps its own
 * current position and steps forward from it. Both expose the facts read from the index header:
 * times, id, IMSI and message-ID counts. In IpfReaderV4, Open must succeed before any read, and
 * while a filter is set, a number passed to PeekPacketHeader, Read or ReadSib counts only the
 * matching packets.
 */
using System;
using System.Collections.Generic;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// 索引文件随机读取接口
    /// </summary>
    public interface IReader : IDisposable
    {
        event EventHandler<NewPacketReceivedEventArgs> NewPacketReceivedHandler;
        bool Open(string fileName, bool useCache = false);
        void Close();
        bool Opened { get; }
        bool Closed { get; }
        string FileName { get; }
        string SourceFile { get; }
        int TotalPackets { get; }
        int Count();
        /// <summary>
        /// In IpfReaderV4, index uses the same numbering that Count counts, filtered or not, and
        /// the result is false when index is out of range or the header cannot be read.
        /// </summary>
        bool PeekPacketHeader(ref PacketHeader header, int index);
        int Read(int index, ref byte[] data, int beginIndex);
        int GotoTimestamp(long timeStamp);
        /// <summary>
        /// IpfReaderV4 returns how many packets match the condition, and returns 0 without changing
        /// the current filter when the condition has no message IDs.
        /// </summary>
        int SetFilter(IpfFilterCondition filterCondition);
        void SetFilterOff();
        void ProcessFilterComplete();
        bool IsFiltered { get; }
        /// <summary>
        /// IpfReaderV4 returns the unfiltered position in the file of the packet last mapped by a
        /// numbered call.
        /// </summary>
        int GetIndexOfFilterPacket();
        long BeginTimestamp(bool reload = false);
        long EndTimestamp();
        long OriginalBeginTimestamp();
        long OriginalEndTimestamp();
        long FirstBlockEndTime();
        DateTime BeginTime { get; }
        DateTime EndTime { get; }
        DateTime GetRecordTime();
        long GetComputerTime();
        long GetTimeOffset();
        byte GetVersion();
        byte GetSourceFileTypes();
        byte[] GetId();
        byte[] GetImsi();
        long GetGpsDistance();
        Dictionary<ushort, int> LogCodes { get; }
        long GetSourceFileSize();
        uint GetLastPacketOffset();
        bool IsSourceFileExist();
        string GetFilterIpxName(string fileName);
        int BeginLongitude { get; }
        int BeginLatitude { get; }
        int EndLongitude { get; }
        int EndLatitude { get; }
        bool IsOtaSibMessage(byte[] data, int offset, short length);
        int ReadSib(int index, byte[] data, ref List<SibMessage> sibMessages, out ushort messageId);
    }

    /// <summary>
    /// 索引文件顺序读取接口
    /// </summary>
    public interface ISequenceStepReader : IDisposable
    {
        void Open(string ipfFileName, bool shareMode = false);
        bool IsOpened();
        bool IsFirstPacket();
        long GetTimestampByOffset(long offset);
        bool VerifySignuare();
        bool HasNext();
        /// <summary>
        /// IpfSequenceStepReaderV4 returns the current packet's length and then advances, or
        /// returns -1 without moving.
        /// </summary>
        int Next();
        /// <summary>
        /// Reads the packet at the current position without advancing it.
        /// </summary>
        int Read(ref byte[] data, int beginIndex);
        bool PeekPacketHeader(ref PacketHeader header);
        int GotoTimestamp(long timeStamp);
        int CurrentIndex { get; }
        bool Closed { get; }
        bool IsFiltered { get; }
        int TotalPackets { get; }
        int Count();
        DateTime GetRecordTime();
        long BeginTimestamp();
        long EndTimestamp();
        long GetTimestampByIndex(int index);
        int GetCountOfMessageId(ushort messageid);
        ushort[] GetAllMessageIds();
        byte[] GetId();
        DateTime BeginTime { get; }
        DateTime EndTime { get; }
        string FileName { get; }
        byte[] GetImsi();
        Dictionary<ushort, int> LogCodes { get; }
        void Close();
        void Reset();
        long GetFilePosition();
        long GetComputerTime();
        long GetTimeOffset();
        byte GetVersion();
    }

    /// <summary>
    /// 新数据包到达事件参数
    /// </summary>
    public class NewPacketReceivedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// 数据包过滤回调：返回 true 保留该包，设置 context.Cancel 结束扫描
    /// </summary>
    public delegate bool PacketFilterCallBack(PacketFilterContext context);
}
