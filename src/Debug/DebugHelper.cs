/*
 * Formats parsed file headers, segment indexes and block indexes as single-line text, and dumps
 * byte ranges as hex. Each index formatter reads the item's FixedPart and prints each timestamp
 * twice: once raw, and once as a millisecond-precision date from
 * PacketHeader.MSTimestampToDateTime. The segment and block forms can also append their MessageIds
 * pairs. No state is kept between calls.
 */
using DorveTia.IO.Ipf.FileInfo;
using DorveTia.IO.Packet;
using System;
using System.Linq;
using System.Text;

namespace DorveTia.IO.Debug
{
    public class DebugHelper
    {
        /// <summary>
        /// 文件头解析为字符串
        /// </summary>
        /// <param name="fileHeader"></param>
        /// <returns></returns>
        internal static string FileHeaderToString(FileHeader fileHeader)
        {
            FileHeaderFixedPart fixedPart = fileHeader.FixedPart;
            // Twelve placeholders: {3} and {4} get the raw BeginTime and EndTime, and {9} and {10}
            // get the same values as dates, so both labels appear twice in the output.
            string format = "[HEAD]PacketLength={0},TotalPacket={1},Segment={2},BeginTime={3},EndTime={4},BeginLon={5},BeginLat={6},EndLon={7},EndLat={8},BeginTime={9},EndTime={10},RecordTime={11}";
            return string.Format(format, fixedPart.PacketLength, fixedPart.TotalPackets, fixedPart.SizeOfSegment, fixedPart.BeginTime, fixedPart.EndTime, fixedPart.BeginLongitude, fixedPart.BeginLatitude, fixedPart.EndLongitude, fixedPart.EndLatitude, PacketHeader.MSTimestampToDateTime(fixedPart.BeginTime).ToString("yyyy/MM/dd HH:mm:ss.fff"), PacketHeader.MSTimestampToDateTime(fixedPart.EndTime).ToString("yyyy/MM/dd HH:mm:ss.fff"), fixedPart.RecordingTime);
        }

        /// <summary>
        /// 索引段解析为字符串
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="includeMessageId"></param>
        /// <returns></returns>
        internal static string SegmentToString(SegmentIndex segment, bool includeMessageId = false)
        {
            SegmentIndexFixedPart fixedPart = segment.FixedPart;

            string format = "[SEGMENT]PacketLength={0},BlockStartOffset=0x{1},Block={2},BeginTime={3},EndTime={4},BeginLon={5},BeginLat={6},EndLon={7},EndLat={8},BeginTime={9},EndTime={10}";
            // StartOffset is printed as uppercase hex with no padding after the literal 0x, so
            // 4096 shows as 0x1000.
            string fixedPart_string = string.Format(format, fixedPart.PacketLength, fixedPart.StartOffset.ToString("X"), fixedPart.Count, fixedPart.BeginTime, fixedPart.EndTime, fixedPart.BeginLongitude, fixedPart.BeginLatitude, fixedPart.EndLongitude, fixedPart.EndLatitude, PacketHeader.MSTimestampToDateTime(fixedPart.BeginTime).ToString("yyyy/MM/dd HH:mm:ss.fff"), PacketHeader.MSTimestampToDateTime(fixedPart.EndTime).ToString("yyyy/MM/dd HH:mm:ss.fff"));
            string logCodes = "";
            if (includeMessageId)
            {
                foreach (var kv in segment.MessageIds)
                {
                    // Each entry becomes key=value plus a trailing comma and is joined to the
                    // fixed part with no separator, so one entry with key 4096 and value 3 adds
                    // "4096=3," right after the formatted EndTime.
                    logCodes += kv.Key.ToString() + "=" + kv.Value.ToString() + ",";
                }
            }
            return fixedPart_string + logCodes;
        }

        /// <summary>
        /// 分块解析为字符串
        /// </summary>
        /// <param name="blockIndex"></param>
        /// <param name="includeMessageId"></param>
        /// <returns></returns>
        internal static string BlockToString(BlockIndex blockIndex, bool includeMessageId = false)
        {
            BlockIndexFixedPart fixedPart = blockIndex.FixedPart;

            string format = "[BLOCK]PacketLength={0},PacketStartOffset={1},Packet={2},BeginTime={3},EndTime={4},BeginLon={5},BeginLat={6},EndLon={7},EndLat={8},BeginTime={9},EndTime={10}";
            // PacketStartOffset is hex like the segment's StartOffset, but its label carries no 0x
            // prefix, so 255 prints as PacketStartOffset=FF.
            string fixedPart_string = string.Format(format, fixedPart.PacketLength, fixedPart.PacketStartOffset.ToString("X"), fixedPart.Count, fixedPart.BeginTime, fixedPart.EndTime, fixedPart.BeginLongitude, fixedPart.BeginLatitude, fixedPart.EndLongitude, fixedPart.EndLatitude, PacketHeader.MSTimestampToDateTime(fixedPart.BeginTime).ToString("yyyy/MM/dd HH:mm:ss.fff"), PacketHeader.MSTimestampToDateTime(fixedPart.EndTime).ToString("yyyy/MM/dd HH:mm:ss.fff"));
            string logCodes = "";
            if (includeMessageId)
            {
                foreach (var kv in blockIndex.MessageIds)
                {
                    logCodes += kv.Key.ToString() + "=" + kv.Value.ToString() + ",";
                }
            }
            return fixedPart_string + logCodes;
        }

        /// <summary>
        /// 二进制转换为16进制的字符串
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string HexConverterToString(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                return null;
            }
            StringBuilder stringBuilder = new StringBuilder();
            // Only indices offset..offset+length-1 are read, with no bounds check, so a range past
            // the array end throws IndexOutOfRangeException; a zero or negative length gives an
            // empty string.
            for (int i = offset; i < offset + length; i++)
            {
                stringBuilder.Append(data[i].ToString("X2"));
                stringBuilder.Append("  ");
                // The break follows the absolute array index, not the count printed: with offset
                // 10 and length 10 it comes after index 15, the sixth byte shown.
                if ((i + 1) % 16 == 0)
                {
                    stringBuilder.Append("\r\n");
                }
            }
            return stringBuilder.ToString();
        }
    }
}
