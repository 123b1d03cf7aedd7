/*
 * Collects the record sizes, counts, offsets and record ids shared by the index readers and
 * writers. Several limits are derived from other constants, so changing a base count also changes
 * the limits built on it.
 */
namespace DorveTia.IO.Ipf.FileInfo
{
    public static class Constants
    {
        public const long OffsetOfTotalPacketCount = 44;

        //> 指的是V4格式中,一个cell的长度 (注意,是cell, 而不是segment).==> 11776 bytes.
        public const int V4_PART_LENGTH = 11776;

        public const int FileHeaderSize = 26024;
        public const int SegmentIndexSize = 17452;
        public const int BlockIndexSize = 48;

        /// <summary>
        /// The 765 bytes are 255 entries of 3 bytes each, the most BlockIndex.FillMessageId can
        /// write for a full block.
        /// </summary>
        public const int MaxBlockIndexSize = 813;//48 + 255*3;

        public const int MessageId_FileHeader = 1;
        public const int MessageId_SegmentIndex = 2;
        /// <summary>
        /// Each is written as PacketMessageId in the fixed part of its record type, so the three
        /// values must stay distinct.
        /// </summary>
        public const int MessageId_BlockIndex = 3;


        public const string IndexedFileNameSuffix = "ipf";

        /// <summary>
        /// 消息 ID 的数量
        /// </summary>
        public const int MessageIdCount = 4096;

        /// <summary>
        /// 段的数量
        /// </summary>
        public const int SegmentCount = 256;

        /// <summary>
        /// 块内的消息数量
        /// </summary>
        public const int PacketNumInBlock = 255;

        /// <summary>
        /// 段内的块数量
        /// </summary>
        public const int BlockNumInSegment = 256;

        public const int MaxBlockCountPerSegment = BlockNumInSegment;

        /// <summary>
        /// Alias of PacketNumInBlock; together with BlockNumInSegment it gives PacketCountOfSegment
        /// = 255 * 256 = 65280 packets.
        /// </summary>
        public const int MaxPacketCountOfBlock = PacketNumInBlock;

        /// <summary>
        /// v5 索引中每个数据包记录的长度：4 字节偏移 + 8 字节时间
        /// </summary>
        public const int PacketHeaderSizeInIpf = 12;

        /// <summary>
        /// 文件刷新的最大时间，单位为毫秒
        /// </summary>
        public const int MaxFileFlushTime = 1000;

        /// <summary>
        /// 临时缓冲区的大小
        /// </summary>
        public const int TempBufferSize = 37800;

        /// <summary>
        /// 段内的最大数据包数量
        /// </summary>
        public const int PacketCountOfSegment = PacketNumInBlock * BlockNumInSegment;

        /// <summary>
        /// Equals BlockIndexSize: BlockIndex reads its message-id entries starting here, just past
        /// the fixed part.
        /// </summary>
        public const int MessageIdOffsetInBlock = 48;


        public const int FileIdSize = 20;

        public const int ImsiSize = 17;
        public const byte MagicNum = 0;
        public const byte Version2 = 2;

        /// <summary>
        /// Unlike the other members this is a static field, not a const, so it can be reassigned at
        /// runtime and is read at run time instead of being compiled into callers.
        /// </summary>
        public static int FirstPacketOffset = 55252;
    }
}
