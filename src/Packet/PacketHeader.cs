/*
 * Decodes and encodes the 12-byte packet header. It holds a little-endian length at bytes 0-1, a
 * message id at 2-3, and a timestamp split into a 2-byte fine part at 4-5 and a 6-byte coarse part
 * at 6-11 scaled by 1250. Parse and HeaderBytesToTimestamp read this layout; FillData and
 * SetPacketTimestampToBytes write it. A static table MST, filled by the static constructor and
 * changed afterwards only through SetIncludeLogMask and SetExcludeLogMask, marks each 16-bit id as
 * GPS-bearing and as usable or not as a time reference. Time treats TimeStamp as microseconds from
 * SystemBeginTime.
 */
using System;
using DorveTia.Core.Util;
using System.Collections.Generic;

namespace DorveTia.IO.Packet
{
    /// <summary>
    /// 消息包头
    /// </summary>
    [Serializable]
    public class PacketHeader
    {
        #region 相关静态方法

        /// <summary>
        /// Read only by GetTimezoneTimestamp; until a caller sets it, it is 0 and so is that
        /// offset.
        /// </summary>
        public static double TimeZoneHours { get; set; }

        /// <summary>
        /// 获取时区时间戳
        /// </summary>
        /// <returns></returns>
        public static long GetTimezoneTimestamp()
        {
            // Hours times the per-hour count, truncated toward zero: 8 gives 28800000000 and 5.5
            // gives 19800000000.
            return (long)(TimeZoneHours * TimeStampCountOfHour);
        }

        /// <summary>
        /// 时间戳起始时间
        /// </summary>
        public static System.DateTime SystemBeginTime = new System.DateTime(1980, 1, 6, 0, 0, 0, 0);

        /// <summary>
        /// Y2K时间戳
        /// </summary>
        public static long TimestampOfY2K = 630720000000000L;

        /// <summary>
        /// 2020年时间戳
        /// </summary>
        public static long TimestampY2K20 = 630720000000000L * 2;

        /// <summary>
        /// 错误时间戳的最大值
        /// </summary>
        public static long MaxTimestamp = 630720000000000L * 3;
        #endregion

        #region 静态字段/常量
        /// <summary>
        /// 用于表示是否在消息列表上显示收到的时间
        /// </summary>
        public const bool ShowReceivedTime = false;
        /// <summary>
        /// 1小时时间戳的数量
        /// </summary>
        public const long TimeStampCountOfHour = 3600000000;
        /// <summary>
        /// 消息头的大小
        /// </summary>
        public const int PacketHeaderSize = 12;
        /// <summary>
        /// 消息Id的标志表（GPS位与时间位）
        /// </summary>
        private static byte[][] MST = new byte[16][];
        /// <summary>
        /// 消息Id的X偏移量
        /// </summary>
        private const int MsgXOffset = 12;
        /// <summary>
        /// 消息Id的Y掩码
        /// </summary>
        private const int MsgYMask = 0x0FFF;
        /// <summary>
        /// 位置同步标志位
        /// </summary>
        private const int GPSBitMask = 1;
        /// <summary>
        /// 时间标志位
        /// </summary>
        private const int TimeBitMask = 2;
        /// <summary>
        /// 消息Id类型的数量
        /// </summary>
        private const int LOGCODE_TYPECOUNT = 16;
        /// <summary>
        /// 每个类型下消息Id的数量
        /// </summary>
        private const int LOGCODE_TYPENUMBER = 4096;

        /// <summary>
        /// Every entry starts as 2 (time bit set, GPS bit clear), so by default no id is a time
        /// reference and none carries position. Static field initializers, including MST and
        /// SettedLogcodes below, run before this body, so both exist when the calls here use them.
        /// </summary>
        static PacketHeader()
        {
            for (int i = 0; i < MST.Length; i++)
            {
                // One row per high nibble of the id, with 4096 bytes per row, one for each value
                // of the low 12 bits.
                MST[i] = new byte[MsgYMask + 1];
                for (int j = 0; j < MST[i].Length; j++)
                {
                    MST[i][j] = 2;
                }
            }

            // The GPS bit is ORed in and the time bit set above stays, so these ids are
            // GPS-bearing; IsTimeStandardMessageId rejects them anyway because it tests the GPS
            // bit first.
            MST[1][0x0FF1] |= GPSBitMask;
            MST[1][0x0FEE] |= GPSBitMask;
            MST[1][0x14] |= GPSBitMask;
            MST[0][0x302] |= GPSBitMask;

            // Each call clears the time bit of one entry; 0xB17F, for example, lands in row 0xB,
            // column 0x17F. Afterwards IsTimeStandardMessageId returns true for these ids unless
            // they are later excluded.
            PacketHeader.SetIncludeLogMask(0xB17F);
            PacketHeader.SetIncludeLogMask(0x1C00);
            PacketHeader.SetIncludeLogMask(0x1C07);
            PacketHeader.SetIncludeLogMask(0x1C08);
            PacketHeader.SetIncludeLogMask(0x1C09);
            PacketHeader.SetIncludeLogMask(0x1C0C);
            PacketHeader.SetIncludeLogMask(0xB800);
            PacketHeader.SetIncludeLogMask(0xB801);
            PacketHeader.SetIncludeLogMask(0xB80A);
            PacketHeader.SetIncludeLogMask(0xB80B);
            PacketHeader.SetIncludeLogMask(0xB821);
            PacketHeader.SetIncludeLogMask(0xB822);
            PacketHeader.SetIncludeLogMask(0xB823);
            PacketHeader.SetIncludeLogMask(0xB841);
            PacketHeader.SetIncludeLogMask(0xB842);
            PacketHeader.SetIncludeLogMask(0xB84B);
            PacketHeader.SetIncludeLogMask(0xB84C);
            PacketHeader.SetIncludeLogMask(0xB84D);
            PacketHeader.SetIncludeLogMask(0xB857);
            PacketHeader.SetIncludeLogMask(0xB858);
            PacketHeader.SetIncludeLogMask(0xB860);
            PacketHeader.SetIncludeLogMask(0xB861);
            PacketHeader.SetIncludeLogMask(0xB868);
            PacketHeader.SetIncludeLogMask(0xB869);
            PacketHeader.SetIncludeLogMask(0xB870);
            PacketHeader.SetIncludeLogMask(0xB871);
            PacketHeader.SetIncludeLogMask(0xB872);
            PacketHeader.SetIncludeLogMask(0xB880);
            PacketHeader.SetIncludeLogMask(0xB881);
            PacketHeader.SetIncludeLogMask(0xB884);
            PacketHeader.SetIncludeLogMask(0xB885);
            PacketHeader.SetIncludeLogMask(0xB886);
            PacketHeader.SetIncludeLogMask(0xB887);
            PacketHeader.SetIncludeLogMask(0xB888);
            PacketHeader.SetIncludeLogMask(0xB889);
            PacketHeader.SetIncludeLogMask(0xB88A);
            PacketHeader.SetIncludeLogMask(0xB88F);
            PacketHeader.SetIncludeLogMask(0xB891);
            PacketHeader.SetIncludeLogMask(0xB8A0);
            PacketHeader.SetIncludeLogMask(0xB950);
            PacketHeader.SetIncludeLogMask(0xB951);
            PacketHeader.SetIncludeLogMask(0xB952);
            PacketHeader.SetIncludeLogMask(0xB96D);
            PacketHeader.SetIncludeLogMask(0xB96E);
            PacketHeader.SetIncludeLogMask(0xB96F);
            PacketHeader.SetIncludeLogMask(0xB975);
            PacketHeader.SetIncludeLogMask(0xB97F);
            PacketHeader.SetIncludeLogMask(0xB98B);
            PacketHeader.SetIncludeLogMask(0x1002);
        }

        /// <summary>
        /// Holds each id passed to SetIncludeLogMask once, in the order first seen;
        /// SetExcludeLogMask does not remove entries.
        /// </summary>
        private static IList<uint> SettedLogcodes = new List<uint>();

        public static void SetExcludeLogMask(uint messageId)
        {
            // Setting the time bit again makes IsTimeStandardMessageId return false for the id.
            // There is no range check: an id of 0x10000 or more gives a row of 16 or more and
            // throws IndexOutOfRangeException.
            MST[messageId >> 12][messageId & MsgYMask] |= 2;
        }


        public static void SetIncludeLogMask(uint messageId)
        {
            // Contains is a linear scan, so repeated calls cost time in proportion to the list
            // length but never add a duplicate.
            if (!SettedLogcodes.Contains(messageId))
            {
                SettedLogcodes.Add(messageId);
            }
            // 252 + 1 is 0xFD, which clears only the time bit (value 2) and keeps the GPS bit. As
            // in the exclude path, ids of 0x10000 or more throw.
            MST[messageId >> 12][messageId & MsgYMask] &= 252 + 1;
        }

        /// <summary>
        /// 是否属于时间同步消息
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        public static bool IsTimeStandardMessageId(ushort messageId)
        {
            // GPS-bearing ids are rejected before any range rule, so the GPS bit overrides both
            // the fixed ranges and the table.
            if (IsGPSValidMessageId(messageId))
            {
                return false;
            }
            // The ranges are checked before the table, so include and exclude calls have no effect
            // on ids in 0xE000-0xE100 or 0xD200-0xD600. Unless GPS-marked, 0xE001 is always true
            // and 0xE000 always false.
            if (messageId >= 0xE000 && messageId <= 0xE100)
            {
                // Zero could not be used as standard time
                switch (messageId)
                {
                    case 0xE000:
                        return false;
                    default:
                        return true;
                }
            }
            if (messageId >= 0xD200 && messageId <= 0xD600)
            {
                switch (messageId)
                {
                    case 0xD200:
                    case 0xD244:
                    case 0xD25F:
                    case 0xD260:
                    case 0xD261:
                    case 0xD262:
                    case 0xD263:
                    case 0xD301:
                        return false;
                    default:
                        return true;
                }
            }
            int x = messageId >> 12;
            int y = messageId & MsgYMask;
            if (x < 0 || x >= 16 || y < 0 || y >= 4096)
            {
                return false;
            }
            // Outside the fixed ranges the table's time bit decides: an included id such as 0xB17F
            // has the bit cleared and returns true, while an untouched id such as 0x1234 still
            // holds 2 and returns false.
            return ((MST[x][y] & 0x02) != 0x02);
        }
        /// <summary>
        /// 是否属于可使用的消息Id
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        public static bool IsTimeValidMessageId(int messageId)
        {
            // Unlike IsTimeStandardMessageId, this never reads MST, so the GPS bit and include or
            // exclude calls do not change its result. The two fixed ranges are tested first, then
            // a fixed list.
            if (messageId >= 0xE000 && messageId <= 0xE100)
            {
                // Zero could not be used as standard time
                switch (messageId)
                {
                    case 0xE000:
                        return false;
                    default:
                        return true;
                }
            }
            if (messageId >= 0xD200 && messageId <= 0xD600)
            {
                switch (messageId)
                {
                    case 0xD200:
                    case 0xD244:
                    case 0xD25F:
                    case 0xD260:
                    case 0xD261:
                    case 0xD262:
                    case 0xD263:
                    case 0xD301:
                        return false;
                    default:
                        return true;
                }
            }
            switch (messageId)
            {
                case 0x1002:
                case 0x1004:
                case 0x1005:
                case 0x1006:
                case 0x1007:
                case 0x1008:
                case 0x107c:
                case 0x108a:
                case 0x108b:
                case 0x119a:
                case 0x119b:
                case 0x119c:
                case 0x119d:
                case 0x412f:
                case 0x4179:
                case 0x4186:
                case 0x512f:
                case 0x5137:
                case 0x513a:
                case 0x51fc:
                case 0x5b2f:
                case 0x5b37:
                case 0x5b3a:
                case 0x5bfc:
                case 0x713a:
                case 0xb0c0:
                case 0xb0e2:
                case 0xb0e3:
                case 0xb0ec:
                case 0xb0ed:
                case 0xb193:
                case 0xb800:
                case 0xb801:
                case 0xb80a:
                case 0xb80b:
                case 0xb821:
                case 0xb975:
                case 0xb97f:
                    return true;
            }
            // Any value outside the ranges and the list, including negative ids and ids above
            // 0xFFFF, is not time-valid.
            return false;
        }

        /// <summary>
        /// 判断是否文件时间有效的消息id
        /// </summary>
        public static bool IsValidFileTimeMessageId(int messageId)
        {
            // The int is truncated to 16 bits first, so 0x1B17F is judged as 0xB17F. The result
            // equals IsTimeStandardMessageId on that truncated value.
            if (!IsTimeStandardMessageId((ushort)messageId))
                return false;
            return true;
        }

        /// <summary>
        /// 判断是否需要时间调整的消息id
        /// </summary>
        public static bool IsNeedTimeAdjustMessageId(int messageId)
        {
            // Gives the IsTimeValidMessageId result, with 4096 (0x1000) forced to false.
            if (!IsTimeValidMessageId(messageId))
                return false;
            if (messageId == 4096)
                return false;

            return true;
        }
        /// <summary>
        /// 是否属于位置同步消息
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        public static bool IsGPSValidMessageId(int messageId)
        {
            // For a negative id the arithmetic shift gives a negative row, and for 0x10000 or more
            // a row of 16 or more; both are answered false. Masking keeps the column within
            // 0..4095.
            int x = messageId >> 12;
            int y = messageId & MsgYMask;
            if (x < 0 || x >= 16 || y < 0 || y >= 4096)
            {
                return false;
            }
            // Only bit value 1 is tested, so the time bit does not affect this result.
            return ((MST[x][y] & 0x01) == 0x01);
        }
        #endregion

        #region properties
        /// <summary>
        /// 消息体长度
        /// </summary>
        public short Length { get; set; }

        /// <summary>
        /// 消息Id
        /// </summary>
        public ushort MessageId { get; set; }

        /// <summary>
        /// 产生时间点
        /// </summary>
        public long TimeStamp { get; set; }

        /// <summary>
        /// 数据偏移位置
        /// </summary>
        public uint Offset { get; set; }

        /// <summary>
        /// 当前数据包的编号
        /// </summary>
        public int CurrentPacketIndex { get; set; }

        /// <summary>
        /// 数据包的子Id，可为0～4，如果不存在则为0
        /// </summary>
        public ushort SubId { get; set; }

        /// <summary>
        /// 数据包的子Id是否被读取
        /// </summary>
        public bool IsSubIdLoaded { get; set; }

        /// <summary>
        /// 接收的时间戳
        /// </summary>
        public long ReceivedTimeStamp { get; set; }

        #endregion

        #region method
        /// <summary>
        /// 将时间戳转换为日期
        /// </summary>
        public DateTime Time
        {
            get
            {
                // One .NET tick is 100 ns, so multiplying by 10 treats TimeStamp as microseconds:
                // 1000000 gives SystemBeginTime plus one second. Values above MaxTimestamp fall
                // back to the epoch itself.
                if (TimeStamp > MaxTimestamp)
                {
                    return SystemBeginTime;
                }
                else
                {
                    return SystemBeginTime.AddTicks(TimeStamp * 10);
                }
            }
        }
        /// <summary>
        /// 将时间戳转换为日期
        /// </summary>
        public DateTime ReceivedTime
        {
            // Same conversion as Time, applied to ReceivedTimeStamp.
            get
            {
                if (ReceivedTimeStamp > MaxTimestamp)
                {
                    return SystemBeginTime;
                }
                else
                {
                    return SystemBeginTime.AddTicks(ReceivedTimeStamp * 10);
                }
            }
        }

        /// <summary>
        /// 用数据字段填充字节数组的包消息头
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <param name="messageId"></param>
        /// <param name="timestamp"></param>
        public static void FillData(byte[] buffer, int start, short length, ushort messageId, long timestamp)
        {
            // Length and id are stored low byte first, so length 0x0123 becomes 0x23 then 0x01.
            // SetPacketTimestampToBytes then fills start+4..start+11, so the buffer needs start+12
            // bytes.
            buffer[start] = (byte)(length & 0x00ff);
            buffer[1 + start] = (byte)((length & 0xff00) >> 8);
            buffer[2 + start] = (byte)(messageId & 0x00ff);
            buffer[3 + start] = (byte)((messageId & 0xff00) >> 8);
            SetPacketTimestampToBytes(buffer, start, timestamp);
        }


        /// <summary>
        /// 解析消息头
        /// </summary>
        /// <param name="packetHeader"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static bool Parse(PacketHeader packetHeader, byte[] data, int offset = 0)
        {
            // A short buffer fails before any field is assigned. A null array throws
            // NullReferenceException here, because this check sits outside the try.
            if (data.Length < offset + PacketHeaderSize)
            {
                return false;
            }
            try
            {
                // The bytes are combined little-endian and cast to short, so a high byte of 0x80
                // or more gives a negative Length, which the range check rejects; 0x00 0x80 gives
                // -32768.
                packetHeader.Length = (short)(data[offset] + (data[offset + 1] << 8));
                packetHeader.MessageId = (ushort)(data[offset + 2] + (data[offset + 3] << 8));
                packetHeader.TimeStamp = PacketHeader.HeaderBytesToTimestamp(data, offset);
            }
            catch (Exception)
            {
                return false;
            }
            // On a Length or time failure the fields read above stay assigned, so a caller reusing
            // the object sees those values after a false return.
            if (packetHeader.Length < 0 || packetHeader.Length > 17452)
            {
                return false;
            }
            // An out-of-range timestamp is reset to 0 before returning false.
            if (packetHeader.TimeStamp < 0 || packetHeader.TimeStamp > MaxTimestamp)
            {
                packetHeader.TimeStamp = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 解析消息头(以当前系统时间填充的时间戳）
        /// </summary>
        /// <param name="packetHeader"></param>
        /// <param name="length">排除PacketHeader的长度</param>
        /// <returns></returns>
        public static bool Parse(PacketHeader packetHeader, int length)
        {
            // The header size is added and the sum cast to short: a body length of 17441 gives
            // 17453 and fails the range check, and very large lengths wrap negative and fail too.
            packetHeader.Length = (short)(length + PacketHeaderSize);
            packetHeader.MessageId = 0x1ff0; // 最大的值
            // Taken from the current UTC time through MathTool.DateTimeToCount, so the result
            // depends on the clock at the moment of the call.
            packetHeader.TimeStamp = PacketHeader.DateTimeToCount(DateTime.Now.ToUniversalTime());

            if (packetHeader.Length < 0 || packetHeader.Length > 17452)
            {
                return false;
            }
            if (packetHeader.TimeStamp < 0L || packetHeader.TimeStamp > MaxTimestamp)
            {
                packetHeader.TimeStamp = 0L;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取消息包长度
        /// </summary>
        /// <param name="data">数据数组</param>
        /// <param name="offset">数据偏移</param>
        /// <returns>消息包长度</returns>
        public static short RetrivePacketLength(byte[] data, int offset)
        {
            // BitConverter reads in the platform's byte order; on little-endian machines this
            // matches the length Parse decodes, but there is no range check here.
            return BitConverter.ToInt16(data, offset);
        }

        /// <summary>
        /// 获取消息包的消息Id
        /// </summary>
        /// <param name="data">数据数组</param>
        /// <param name="offset">数据偏移</param>
        /// <returns>消息包的消息Id</returns>
        public static UInt16 RetriveMessageId(byte[] data, int offset)
        {
            // Reads bytes offset+2 and offset+3, the same bytes Parse uses for the id.
            return BitConverter.ToUInt16(data, offset + 2);
        }

        /// <summary>
        /// 将字节数组解析为扩展的时间戳
        /// </summary>
        /// <param name="timeStampBytes"></param>
        /// <param name="beginindex"></param>
        /// <returns></returns>
        public static long BytesToTimeStampEx(byte[] timeStampBytes, int beginindex)
        {
            // Coarse part: six bytes from beginindex upward, least significant first. Indices past
            // the array end wrap to its start through % length.
            long timestamp, tmp;
            tmp = timeStampBytes[beginindex];
            timestamp = tmp;
            var length = timeStampBytes.Length;
            tmp = timeStampBytes[(beginindex + 1) % length];
            timestamp += tmp << 8;
            tmp = timeStampBytes[(beginindex + 2) % length];
            timestamp += tmp << 16;
            tmp = timeStampBytes[(beginindex + 3) % length];
            timestamp += tmp << 24;
            tmp = timeStampBytes[(beginindex + 4) % length];
            timestamp += tmp << 32;
            tmp = timeStampBytes[(beginindex + 5) % length];
            timestamp += tmp << 40;
            // Fine part: the two bytes just before beginindex, low byte first.
            // HeaderBytesToTimestamp passes the header offset plus 6, so these are header bytes 4
            // and 5.
            long deltodecondstamp = timeStampBytes[(beginindex - 2) % length];
            tmp = timeStampBytes[(beginindex - 1) % length];
            deltodecondstamp += (tmp << 8);

            // The fine part is rounded to the nearest microsecond, so a timestamp written by
            // SetPacketTimestampToBytes reads back as written. Example: coarse 1000 and fine 0xFFFF
            // give 1000 * 1250 + Math.Round(65535 * 0.025431314) = 1250000 + 1667 = 1251667.
            timestamp = timestamp * 1250 + (long)Math.Round(deltodecondstamp * 0.025431314f);

            return timestamp;
        }

        /// <summary>
        /// 将字节数组解析为时间戳 : 从Version2开始不再除以1250，直接取得时间戳
        /// </summary>
        /// <param name="timeStampBytes"></param>
        /// <param name="beginindex"></param>
        /// <returns></returns>
        public static long BytesToTimeStampII(byte[] timeStampBytes, int beginindex)
        {
            // Same six-byte little-endian coarse read as BytesToTimeStampEx, but returned as is,
            // with no 1250 scale and no fine bytes.
            long timestamp, tmp;
            tmp = timeStampBytes[beginindex];
            timestamp = tmp;
            var length = timeStampBytes.Length;
            tmp = timeStampBytes[(beginindex + 1) % length];
            timestamp += tmp << 8;
            tmp = timeStampBytes[(beginindex + 2) % length];
            timestamp += tmp << 16;
            tmp = timeStampBytes[(beginindex + 3) % length];
            timestamp += tmp << 24;
            tmp = timeStampBytes[(beginindex + 4) % length];
            timestamp += tmp << 32;
            tmp = timeStampBytes[(beginindex + 5) % length];
            timestamp += tmp << 40;
            return timestamp;
        }

        /// <summary>
        /// 将原始时间数据转换为用于显示的时间戳数据
        /// </summary>
        /// <param name="timeData">可直接用于时间转换的时间戳数据</param>
        /// <returns>转换后的时间戳数据</returns>
        public static long OriginalTimeDataToTimestamp(long timeData)
        {
            // Applies only the coarse scale used by BytesToTimeStampEx: 1000 becomes 1250000.
            return timeData * 1250;
        }

        /// <summary>
        /// 从原始的字节数组中转换出时间戳
        /// </summary>
        /// <param name="headerBytes">存储时间戳的字节数据</param>
        /// <param name="beginIndex">字节数据的起始位置,开始于：LogCode标示</param>
        /// <returns>时间戳</returns>
        public static long HeaderBytesToTimestamp(byte[] headerBytes, int beginIndex)
        {
            // A null or short buffer returns 0, which a caller cannot tell apart from a real zero
            // timestamp.
            if (headerBytes == null || headerBytes.Length < beginIndex + PacketHeaderSize)
            {
                return 0;
            }
            // The +6 points at the coarse bytes; BytesToTimeStampEx itself reaches back two bytes
            // for the fine part.
            return BytesToTimeStampEx(headerBytes, beginIndex + 6);
        }

        /// <summary>
        /// 将时间戳转换为时间
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static System.DateTime MSTimestampToDateTime(long timestamp)
        {
            return DorveTia.Core.Util.MathTool.MSTimestampToDateTime(timestamp);
        }

        /// <summary>
        /// 将时间转换为时间戳
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static long DateTimeToCount(System.DateTime datetime)
        {
            return DorveTia.Core.Util.MathTool.DateTimeToCount(datetime);
        }
        #endregion

        #region override
        public string LogCode
        {
            get
            {
                // Four uppercase hex digits, zero-padded: id 0x0302 gives "0302".
                return MessageId.ToString("X4");
            }
        }

        /// <summary>
        /// 将时间戳写入字节数组
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="ts"></param>
        public static void SetPacketTimestampToBytes(byte[] buffer, int offset, long ts)
        {
            // Writes the layout BytesToTimeStampEx reads. The quotient by 1250 is the coarse part,
            // and the remainder (0..1249 for non-negative input) is scaled up into the 16-bit fine
            // part; the largest remainder gives about 49112, which fits. Example: ts = 2500 gives
            // coarse 2 and fine 0, so byte offset+6 is 2 and the other seven bytes are 0.
            long timestamp = ts / 1250;
            double deltatimestampdouble = (double)(ts - timestamp * 1250);
            deltatimestampdouble /= 0.025431314483284950;
            int deltatimestampint = (int)deltatimestampdouble;
            // Bytes offset..offset+3 are never touched, so a length and id already written by
            // FillData or by a struct copy survive.
            for (int i = 0; i < 6; i++)
            {
                buffer[i + offset + 6] = (byte)(timestamp & (0xff));
                timestamp = timestamp >> 8;
            }
            buffer[4 + offset] = (byte)(deltatimestampint & (0xff));
            deltatimestampint = deltatimestampint >> 8;
            buffer[5 + offset] = (byte)(deltatimestampint & (0xff));
        }

        public static void SetPacketTimestampToBytesEx(byte[] buffer, long ts)
        {
            // An offset of -4 shifts the layout so the fine part lands at bytes 0-1 and the coarse
            // part at 2-7; the buffer then holds only the 8 timestamp bytes.
            PacketHeader.SetPacketTimestampToBytes(buffer, -4, ts);
        }
        #endregion
        

        #region override
        /// <summary>
        /// 字符串表示
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The time is printed as the raw count and again as a date, both under the label Time.
            return string.Format("MessageId={0},LogCode={1},Length={2},Time={3},Time={4},Offset={5}", MessageId, LogCode, Length, TimeStamp, Time.ToString("yyyy/MM/dd HH:mm:ss.fff"), Offset);
        }

        public string ToStringWithoutLogCode()
        {
            return string.Format("MessageId={0},Length={1},Time={2},Time={3},Offset={4}", MessageId, Length, TimeStamp, Time.ToString("yyyy/MM/dd HH:mm:ss.fff"), Offset);
        }
        #endregion

        #region Clone
        /// <summary>
        /// 复制一份
        /// </summary>
        public PacketHeader Clone()
        {
            // Only MessageId, Length and TimeStamp are copied. Offset, CurrentPacketIndex, SubId,
            // IsSubIdLoaded and ReceivedTimeStamp keep their defaults in the copy.
            PacketHeader packetHeader = new PacketHeader();
            packetHeader.MessageId = MessageId;
            packetHeader.Length = Length;
            packetHeader.TimeStamp = TimeStamp;
            return packetHeader;
        }
        #endregion
    }
}
