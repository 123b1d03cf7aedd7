/*
 * Read-only GPS point that GPSChecker uses as a correction target, matched by timestamp.
 * FromPacket copies the parsed packet's values into a new item, so reusing that packet later
 * leaves the item unchanged.
 */
using DorveTia.IO.Packet;

namespace DorveTia.IO.Converter.GPS
{
    /// <summary>
    /// 一个GPS点：时戳（自1980-01-06起的微秒，UTC）、经纬度、GPS时间和海拔
    /// </summary>
    public class GpsItem
    {
        public GpsItem(long timestamp, double longtitude, double latitude, string time, double altitude)
        {
            Timestamp = timestamp;
            Longtitude = longtitude;
            Latitude = latitude;
            Time = time;
            Altitude = altitude;
        }

        public long Timestamp { get; private set; }

        public double Longtitude { get; private set; }

        public double Latitude { get; private set; }

        public string Time { get; private set; }

        public double Altitude { get; private set; }

        /// <summary>
        /// 复制已解析的GPS包的值（调用方会重用同一个包）
        /// </summary>
        public static GpsItem FromPacket(GPSPacket packet)
        {
            // The timestamp comes from the packet's header, not from its GPS body.
            return new GpsItem(packet.header.TimeStamp, packet.Long, packet.Lat, packet.GpsTime, packet.Altitude);
        }
    }
}
