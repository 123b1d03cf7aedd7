namespace DorveTia.IO.dat
{
    /// <summary>
    /// Defaults mark fields a packet did not fill: all one-bits for identifiers, 0 for MobileMode.
    /// </summary>
    public class DatPacketHeader
    {
        public long Offset = 0;                     // DatPacketHeader start position
        public long TimeStamp = 0;
        public long Nanosecond = 0;                 // 当前文件帧的时间戳的纳秒数
        public uint LogCode = 0;

        public int QueryIndex = 0;                  // 预生成索引文件中的对应的索引序号
        public ushort Interface = 0xff;
        public ushort Direction = 0xff;
        public ushort NetElement = 0xff;
        public uint ENBId = 0xffffffff;             // eNodeB ID
        public ushort SectorId = 0xffff;            // 4G only 需要插入 default为0xffff
        public ushort ChannelType = 0xff;            // 4G only 需要插入 default为0xff
        public ushort CRNTI = 0xffff;                // 4G only 需要插入 default为0xffff
        public uint MMEUES1APId = 0xffffffff;       // MME UE S1AP ID
        public ushort MMEGroupId = 0xffff;          // MME Group ID
        /// <summary>
        /// 0xFF in a ushort sets only the low byte.
        /// </summary>
        public ushort MMECode = 0xff;               // MME Code
        public uint ENBUES1APId = 0xffffffff;       // ENB UE S1AP ID
        public uint DestinationENBId = 0xffffffff;  // Destination eNB ID
        /// <summary>
        /// The default is 40 one-bits held in a long, not all bits of the long.
        /// </summary>
        public long AMFUENGAPId = 0xFFFFFFFFFF;     // 5G only 需要插入 default为0xFFFFFFFFFF
        public ushort AMFRegionId = 0xFF;           // 5G only 需要插入 default为0xFF
        public ushort AMFSetId = 0xFFFF;            // 5G only 需要插入 default为0xFFFF
        public ushort AMFPointer = 0xFF;            // 5G only 需要插入 default为0xFF
        public ushort MobileMode = 0;               // 4G only 需要插入 default为0
    }
}
