/*
 * Converts between DateTime and microsecond timestamps counted from PacketHeader.SystemBeginTime,
 * where one microsecond is 10 ticks. Math2 forwards to the same conversion.
 */
using System;
using DorveTia.IO.Packet;

namespace DorveTia.Core.Util
{
    /// <summary>
    /// 时间戳换算：时间戳为自 PacketHeader.SystemBeginTime (1980-01-06) 起的微秒数
    /// </summary>
    public static class MathTool
    {
        /// <summary>
        /// 将微秒时间戳转换为时间
        /// </summary>
        public static DateTime MSTimestampToDateTime(long timestamp)
        {
            // Out-of-range input is clamped rather than thrown: negative gives MinValue, above
            // MaxTimestamp gives MaxValue.
            if (timestamp < 0)
            {
                return DateTime.MinValue;
            }
            if (timestamp > PacketHeader.MaxTimestamp)
            {
                return DateTime.MaxValue;
            }
            // For example, 1,500,000 µs becomes 15,000,000 ticks, which is 1.5 s after the base
            // time.
            return PacketHeader.SystemBeginTime.AddTicks(timestamp * 10);
        }

        /// <summary>
        /// 将时间转换为微秒时间戳
        /// </summary>
        public static long DateTimeToCount(DateTime dt)
        {
            // Integer division drops sub-microsecond ticks, and times before the base give
            // negative counts.
            return (dt - PacketHeader.SystemBeginTime).Ticks / 10;
        }
    }

    public static class Math2
    {
        public static DateTime MSTimestampToDateTime(long timestamp)
        {
            return MathTool.MSTimestampToDateTime(timestamp);
        }
    }
}
