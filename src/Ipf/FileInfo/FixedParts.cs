using System.Runtime.InteropServices;

namespace DorveTia.IO.Ipf.FileInfo
{
    /// <summary>
    /// 文件头固定部分，26024 字节。
    /// 0 PacketLength(ushort), 2 PacketMessageId(ushort), 4 Magic(byte, 0), 5 Version, 6 Status, 7 Reserved1,
    /// 8 BeginTime, 16 EndTime, 24 FirstBlockEndTime, 32 RecordingTime (long), 40 SizeOfSegment, 44 TotalPackets,
    /// 48 BeginLatitude, 52 BeginLongitude, 56 EndLatitude, 60 EndLongitude (int), 64 TimeOffset, 72 ComputerTime (long),
    /// 80 FileId[20], 100 Imsi[17], 117 GpsDistance(long), 125 SignData[16], 141 versionNum[64], 205 planAllocation[64],
    /// 269 Reserved2[155], 424 MessageIds[4096 x 6], 25000 SegmentOffsets[256 x 4].
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct FileHeaderFixedPart
    {
        public ushort PacketLength;
        public ushort PacketMessageId;
        public byte Magic;
        public byte Version;
        public byte Status;
        public byte Reserved1;
        public long BeginTime;
        public long EndTime;
        public long FirstBlockEndTime;
        public long RecordingTime;
        public int SizeOfSegment;
        public int TotalPackets;
        public int BeginLatitude;
        public int BeginLongitude;
        public int EndLatitude;
        public int EndLongitude;
        public long TimeOffset;
        public long ComputerTime;
        public fixed byte FileId[20];
        public fixed byte Imsi[17];
        public long GpsDistance;
        public fixed byte SignData[16];
        public fixed byte versionNum[64];
        public fixed byte planAllocation[64];
        public fixed byte Reserved2[155];
        public fixed byte MessageIds[4096 * 6];
        public fixed byte SegmentOffsets[256 * 4];
    }

    /// <summary>
    /// 段索引固定部分，17452 字节。
    /// 0 PacketLength, 2 PacketMessageId, 4 Count, 8 StartOffset, 12 BeginTime, 20 EndTime,
    /// 28 BeginLatitude, 32 BeginLongitude, 36 EndLatitude, 40 EndLongitude, 44 MessageIds[4096 x 4], 16428 BlockOffsets[256 x 4].
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct SegmentIndexFixedPart
    {
        public ushort PacketLength;
        public ushort PacketMessageId;
        public int Count;
        public int StartOffset;
        public long BeginTime;
        public long EndTime;
        public int BeginLatitude;
        public int BeginLongitude;
        public int EndLatitude;
        public int EndLongitude;
        public fixed byte MessageIds[4096 * 4];
        public fixed byte BlockOffsets[256 * 4];
    }

    /// <summary>
    /// 块索引固定部分，48 字节，其后为 Count 个 3 字节的消息 ID 表项。
    /// 0 PacketLength, 2 PacketMessageId, 4 Count, 8 PacketStartOffset, 16 BeginTime, 24 EndTime,
    /// 32 BeginLatitude, 36 BeginLongitude, 40 EndLatitude, 44 EndLongitude.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BlockIndexFixedPart
    {
        public short PacketLength;
        public ushort PacketMessageId;
        public int Count;
        public long PacketStartOffset;
        public long BeginTime;
        public long EndTime;
        public int BeginLatitude;
        public int BeginLongitude;
        public int EndLatitude;
        public int EndLongitude;
    }
}
