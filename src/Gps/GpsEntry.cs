/*
 * GPS point that sorts by timestamp. Its coordinates and line index can be changed later, but the
 * timestamp is fixed at construction.
 */
using System;

namespace DorveTia.IO.Gps
{
    /// <summary>
    /// 一个GPS点：时戳（自1980-01-06起的微秒）和经纬度，按时戳排序
    /// </summary>
    public class GpsEntry : IComparable<GpsEntry>
    {
        public GpsEntry(long timestamp, double longtitude, double latitude)
        {
            Timestamp = timestamp;
            Longtitude = longtitude;
            Latitude = latitude;
        }

        public long Timestamp { get; private set; }

        public double Longtitude { get; set; }

        public double Latitude { get; set; }

        /// <summary>
        /// 该点在Gps文本文件中的行号（从0开始）
        /// </summary>
        public int LineIndex { get; set; }

        public int CompareTo(GpsEntry other)
        {
            // A null other sorts before this entry (returns 1), and equal timestamps compare as 0.
            return other == null ? 1 : Timestamp.CompareTo(other.Timestamp);
        }
    }
}
