/*
 * Settable record for one override point: log code, coordinates, source, speed, altitude and time,
 * plus the file name, byte offset and packet index it belongs to. GpsReader applies an entry to
 * the packet whose offset equals FileOffset.
 */
namespace DorveTia.IO.Ipf.Dp
{
    /// <summary>
    /// 离线回放时用于覆盖GPS包的点位信息（.xml 旁路文件中的一行）
    /// </summary>
    public class GpsInfo
    {
        public ushort LogCode { get; set; }
        public double Long { get; set; }
        public double Lat { get; set; }
        public int Source { get; set; }
        public int Speed { get; set; }
        public double Altitude { get; set; }
        public long Time { get; set; }
        public string FileName { get; set; }
        public uint FileOffset { get; set; }
        public int CurrentPacketIndex { get; set; }
    }
}
