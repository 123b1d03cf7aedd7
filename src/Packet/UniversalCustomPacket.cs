/*
 * Builds byte frames for custom packets and for CU label and event frames. Each
 * GetAutoServicePacket overload ends in the core overload taking a header, a payload and a buffer.
 * That overload marshals the header struct and then the payload struct through a scratch buffer,
 * appends any UTF-8 text, and writes the header timestamp into bytes 4-11 through
 * PacketHeader.SetPacketTimestampToBytes. It then writes the payload begin and end times into
 * bytes 15-30. Label and event frames follow the same order; event text is capped at 20 bytes.
 */
using PacketHeader = DorveTia.IO.Packet.PacketHeader;
using StructConverter = DorveTia.IO.Marshal.StructConverter;
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DorveTia.IO.Packet
{
    /// <summary>
    /// Holds no state: every member is a static constant or a static builder, and each builder
    /// writes only into the buffer it returns or is given.
    /// </summary>
    public class UniversalCustomPacket
    {
        /// <summary>
        /// 自定义消息通用头
        /// </summary>
        public const UInt16 UcPacketHeaderSize = 0x0C;
        /// <summary>
        /// 缓存最大长度
        /// </summary>
        public const UInt16 DefaultBufferLength = 512;
        /// <summary>
        /// 默认自定义消息事件发生代码
        /// </summary>
        public const UInt16 AutoServicePacketLogCode = 0X1000;
        /// <summary>
        /// 日志代码占用的字节数
        /// </summary>
        private const UInt16 LogCodeSize = 2;
        /// <summary>
        /// 事件数据最大长度
        /// </summary>
        private const UInt16 MaxEventInfoSize = 20;
        /// <summary>
        /// 消息体内时间戳的起始位置
        /// </summary>
        private const UInt16 StartPosOfTimeStamp = 6;
        /// <summary>
        /// Lable消息的LogCode范围
        /// </summary>
        private const UInt16 MinLableLogCode = 0X0320;
        /// <summary>
        /// The bounds are inclusive, so label codes run 0x0320..0x0343, 36 codes in all.
        /// </summary>
        private const UInt16 MaxLableLogCode = 0X0343;
        /// <summary>
        /// Event消息的LogCode范围
        /// </summary>
        private const UInt16 MinEventLogCode = 0X0360;
        /// <summary>
        /// Also inclusive, 0x0360..0x0479; a code from 0x0344 to 0x035F matches neither range.
        /// </summary>
        private const UInt16 MaxEventLogCode = 0X0479;
        /// <summary>
        /// 自定义消息中，开始时间戳与结束时间戳的偏移起始量
        /// </summary>
        private const UInt16 BeginTimeStampStartPos = 15;
        /// <summary>
        /// These are absolute positions in the output buffer, 8 bytes each, so the begin time
        /// occupies 15..22 and the end time 23..30.
        /// </summary>
        private const UInt16 EndTimeStampStartPos = 23;
        /// <summary>
        /// 为适应CU通用数据格式而加过的时区时间差
        /// </summary>
        private const Int64 DeltaTimeStamp = 28800000000;//3600000000 * 8;

        #region UcPacket
        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="header">自定义消息的消息头</param>
        /// <param name="payload">消息体</param>
        /// <param name="msg">字节数组（数组长度应不小于：header.Length+PacketHeader.PacketHeaderSize）</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回字节数组中自定义消息数据的结束偏移位置</returns>
        public static int GetAutoServicePacket(UcPacketHeader header, UcPacketPayload payload, ref byte[] msg, string extendedMsg = "")
        {
            // Only the buffer is null-checked; a null extendedMsg throws ArgumentNullException
            // from Encoding.UTF8.GetByteCount, outside the try.
            if (msg == null)
            {
                throw new NullReferenceException("Message buffer is null.");
            }

            int currentTotalLength = StructConverter.SizeOf(header) + StructConverter.SizeOf(payload);
            int extMsgLength = Encoding.UTF8.GetByteCount(extendedMsg);
            // The size test counts UTF-8 bytes, not characters: three Chinese characters count as
            // 9 bytes.
            if (msg.Length < extMsgLength + currentTotalLength)
            {
                throw new ArgumentException("Message buffer does not meet the requirement.");
            }

            int size = 0;
            int offset = 0;

            if (!string.IsNullOrEmpty(extendedMsg))
            {
                // Overwrites any Length the caller set. The value is the struct sizes plus the
                // UTF-8 byte count.
                header.Length = (UInt16)(currentTotalLength + extMsgLength);
                payload.EventInfo.ExtMsgLen = (UInt16)extMsgLength;
            }
            else
            {
                // With no text, Length is the two struct sizes alone and ExtMsgLen is 0.
                header.Length = (UInt16)(currentTotalLength);
                payload.EventInfo.ExtMsgLen = 0;
            }

            try
            {
                // Each struct goes into a fresh 512-byte scratch buffer; a struct larger than that
                // fails in StructToBytesEx and surfaces as the wrapped Exception.
                byte[] tmpBuf = new byte[DefaultBufferLength];
                size = StructConverter.StructToBytesEx(header, ref tmpBuf);
                // Only the marshaled size is copied, so scratch bytes beyond a struct's size never
                // reach msg.
                Buffer.BlockCopy(tmpBuf, 0, msg, 0, size);
                offset += size;

                size = StructConverter.StructToBytesEx(payload, ref tmpBuf);
                Buffer.BlockCopy(tmpBuf, 0, msg, offset, size);
                offset += size;

                if (!string.IsNullOrEmpty(extendedMsg))
                {
                    tmpBuf = Encoding.UTF8.GetBytes(extendedMsg);
                    Buffer.BlockCopy(tmpBuf, 0, msg, offset, tmpBuf.Length);
                    offset += tmpBuf.Length;
                }

                //将时间戳写入消息头的7-12个byte
                //将开始与结束时间写入消息体
                PacketHeader.SetPacketTimestampToBytes(msg, 0, header.TimeStamp);
                // The times are written after the struct copies, replacing whatever the marshaled
                // payload put at bytes 15..30. Each is written as the value divided by 1000, in 8
                // little-endian bytes.
                SetUtcTimeToBytes(msg, BeginTimeStampStartPos, payload.BeginTime);
                SetUtcTimeToBytes(msg, EndTimeStampStartPos, payload.EndTime);

            }
            catch (Exception e)
            {
                // The inner exception is dropped and only its message kept; the overloads below
                // wrap again, so the prefix can appear twice.
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }
            // The total bytes written: header size plus payload size plus UTF-8 text length, which
            // may be less than msg.Length.
            return offset;
        }

        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="msg">字节数组（数组长度应不小于：header.Length+PacketHeader.PacketHeaderSize）</param>
        /// <param name="packet">自定义消息包结构（自定义消息头＋消息体）</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回字节数组中自定义消息数据的结束偏移位置</returns>
        public static int GetAutoServicePacket(UcPacket packet, ref byte[] msg, string extendedMsg = "")
        {
            try
            {
                // Adds only a second layer of wrapping around the core overload.
                return GetAutoServicePacket(packet.header, packet.payload, ref msg, extendedMsg);
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }
        }

        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="timeStamp">时间戳</param>
        /// <param name="payload">消息体</param>
        /// <param name="msg">字节数组（数组长度应不小于：header.Length+PacketHeader.PacketHeaderSize）</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回字节数组中自定义消息数据的结束偏移位置</returns>
        public static int GetAutoServicePacket(long timeStamp, UcPacketPayload payload, ref byte[] msg, string extendedMsg = "")
        {
            // This Length counts characters rather than UTF-8 bytes, and the core overload
            // replaces it with its own byte-based total.
            UcPacketHeader header = new UcPacketHeader
            {
                Length = (UInt16)(UcPacketHeaderSize + StructConverter.SizeOf(payload) + extendedMsg.Length),
                MessageId = AutoServicePacketLogCode,//0x1000
                TimeStamp = timeStamp
            };
            try
            {
                return GetAutoServicePacket(header, payload, ref msg, extendedMsg);
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }

        }

        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="timeStamp">时间戳</param>
        /// <param name="eventType">UC消息包类型</param>
        /// <param name="eventCode">事件代码</param>
        /// <param name="msg">字节数组（数组长度应不小于：header.Length+PacketHeader.PacketHeaderSize）</param>
        /// <param name="speed">文件传输速率</param>
        /// <param name="delay">文件传输延时</param>
        /// <param name="dataSize">封装数据包尺寸</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回字节数组中自定义消息数据的结束偏移位置</returns>
        public static int GetAutoServicePacket(long timeStamp, byte eventType, UInt16 eventCode, ref byte[] msg, byte subId = 1, UInt32 speed = 0, UInt32 delay = 0, UInt32 dataSize = 0, string extendedMsg = "")
        {
            // ExtMsgLen set here is replaced in the core overload by the UTF-8 byte count, and
            // that is the value marshaled into the bytes.
            UcPacketPayload payload = new UcPacketPayload
            {
                SubId = subId,
                EventType = eventType,
                Version = 1,
                EventCode = eventCode,
                EventInfo =
                    {
                        Speed = speed,
                        Delay = delay,
                        DataSize = dataSize,
                        ExtMsgLen = (UInt16)extendedMsg.Length
                    }

            };

            UcPacketHeader header = new UcPacketHeader
            {
                Length = (UInt16)(UcPacketHeaderSize + StructConverter.SizeOf(payload) + extendedMsg.Length),
                MessageId = AutoServicePacketLogCode,
                TimeStamp = timeStamp
            };
            try
            {
                // Same flow as the timestamp-and-payload overload: the core recomputes Length and
                // ExtMsgLen before marshaling.
                return GetAutoServicePacket(header, payload, ref msg, extendedMsg);
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }

        }

        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="packet">自定义消息包结构（自定义消息头＋消息体）</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回自定义消息的字节数组</returns>
        public static byte[] GetAutoServicePacket(UcPacket packet, string extendedMsg = "")
        {
            // Sized from the marshaled UcPacket plus the UTF-8 text; the core overload throws if
            // this is smaller than the header and payload sizes combined.
            int length = StructConverter.SizeOf(packet) + Encoding.UTF8.GetByteCount(extendedMsg);
            byte[] msg = new byte[length];
            try
            {
                GetAutoServicePacket(packet.header, packet.payload, ref msg, extendedMsg);

                // msg.Length is fixed by the allocation above, so null comes back only when that
                // computed length is 0.
                return msg.Length > 0 ? msg : null;
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }

        }

        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="header">自定义消息的消息头</param>
        /// <param name="payload">消息体</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回自定义消息的字节数组</returns>
        public static byte[] GetAutoServicePacket(UcPacketHeader header, UcPacketPayload payload, string extendedMsg = "")
        {
            // Allocates exactly header plus payload plus UTF-8 text, so the returned array has no
            // spare bytes.
            int length = StructConverter.SizeOf(header) + StructConverter.SizeOf(payload) + Encoding.UTF8.GetByteCount(extendedMsg);
            byte[] msg = new byte[length];
            try
            {
                GetAutoServicePacket(header, payload, ref msg, extendedMsg);

                return msg.Length > 0 ? msg : null;
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }
        }

        /// <summary>
        /// 获取一个用于存储自定义消息的数据字节数组
        /// </summary>
        /// <param name="timeStamp">时间戳</param>
        /// <param name="eventType">UC消息包类型</param>
        /// <param name="eventCode">事件代码</param>
        /// <param name="speed">文件传输速率</param>
        /// <param name="delay">文件传输延时</param>
        /// <param name="dataSize">封装数据包尺寸</param>
        /// <param name="extendedMsg">汉字消息</param>
        /// <returns>返回自定义消息的字节数组</returns>
        public static byte[] GetAutoServicePacket(Int64 timeStamp, byte eventType, UInt16 eventCode, byte subId = 1, UInt32 speed = 0, UInt32 delay = 0, UInt32 dataSize = 0, string extendedMsg = "", byte isSuccess = 1)
        {


            // BeginTime and EndTime get the timestamp shifted by DeltaTimeStamp, while the header
            // keeps the unshifted value. With timeStamp 0 they become 28800000000, written at
            // bytes 15 and 23 as 28800000 after the divide by 1000.
            UcPacketPayload payload = new UcPacketPayload
            {
                SubId = subId,
                EventType = eventType,
                Version = 1,
                BeginTime = timeStamp + DeltaTimeStamp,
                EndTime = timeStamp + DeltaTimeStamp,
                IsSuccess = isSuccess,
                EventCode = eventCode,
                ThreadId = 2,
                EventInfo =
                    {
                        Speed = speed,
                        Delay = delay,
                        DataSize = dataSize,
                        ExtMsgLen = (UInt16)extendedMsg.Length
                    }

            };

            UcPacketHeader header = new UcPacketHeader
            {
                Length = (UInt16)(UcPacketHeaderSize + StructConverter.SizeOf(payload) + extendedMsg.Length),
                MessageId = AutoServicePacketLogCode,
                TimeStamp = timeStamp
            };

            // Same exact-size allocation as the header-and-payload overload.
            int length = StructConverter.SizeOf(header) + StructConverter.SizeOf(payload) + Encoding.UTF8.GetByteCount(extendedMsg);
            byte[] msg = new byte[length];
            try
            {
                GetAutoServicePacket(header, payload, ref msg, extendedMsg);

                return msg.Length > 0 ? msg : null;

            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }

        }

        #endregion

        #region CULable & CUEvent

        /// <summary>
        /// CU的Lable或Event帧 - 外部接口
        /// </summary>
        /// <param name="logCode"></param>
        /// <param name="timestamp"></param>
        /// <param name="msg"></param>
        /// <param name="extendedMsg"></param>
        /// <returns></returns>
        public static int GetCuLableOrEventFrame(UInt16 logCode, Int64 timestamp, ref byte[] msg, string extendedMsg = "")
        {
            // Routing depends only on the code's range: 0x0330 builds a label frame, 0x0400 an
            // event frame, and 0x0350 throws ArgumentOutOfRangeException. Label frames ignore
            // extendedMsg.
            if (logCode >= MinLableLogCode && logCode <= MaxLableLogCode)//CU的Lable帧
            {
                return GetCuLableFrame(logCode, timestamp, ref msg);
            }
            else if (logCode >= MinEventLogCode && logCode <= MaxEventLogCode)//CU的Event帧
            {
                return GetCuEventFrame(logCode, timestamp, ref msg, extendedMsg);
            }
            else
            {
                throw new ArgumentOutOfRangeException("GetCuLableOrEventFrame: Lable or event code is out of range.");//logCode越界
            }
        }

        /// <summary>
        /// CU的Lable或Event帧 - 外部接口
        /// </summary>
        /// <param name="logCode"></param>
        /// <param name="timestamp"></param>
        /// <param name="extendedMsg"></param>
        /// <returns></returns>
        public static byte[] GetCuLableOrEventFrame(UInt16 logCode, Int64 timestamp, string extendedMsg = "")
        {

            byte[] msg = null;

            if (logCode >= MinLableLogCode && logCode <= MaxLableLogCode)//CU的Lable帧
            {
                // A fixed 14 bytes meets the minimum GetCuLableFrame demands.
                msg = new byte[14];
                int length = GetCuLableFrame(logCode, timestamp, ref msg);
                return length > 0 ? msg : null;
            }
            else if (logCode >= MinEventLogCode && logCode <= MaxEventLogCode)//CU的Event帧
            {
                // Sized by UTF-8 byte count. The callee cuts the text to at most 20 bytes, so any
                // extra bytes stay zero.
                msg = new byte[14 + Encoding.UTF8.GetByteCount(extendedMsg)];
                int length = GetCuEventFrame(logCode, timestamp, ref msg, extendedMsg);
                return length > 0 ? msg : null;
            }
            else
            {
                throw new ArgumentOutOfRangeException("GetCuLableOrEventFrame: Lable or event code is out of range.");//logCode越界
            }
        }

        /// <summary>
        /// CU的Lable数据帧
        /// </summary>
        /// <param name="lableCode"></param>
        /// <param name="timestamp"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static int GetCuLableFrame(UInt16 lableCode, Int64 timestamp, ref byte[] msg)
        {
            // Needs at least 14 bytes, but the returned count comes from the marshaled sizes, not
            // from the 14 stored in Length.
            if (msg == null)
            {
                throw new NullReferenceException("Message buffer is null.");
            }
            if (msg.Length < 14)
            {
                throw new ArgumentException("Message buffer does not meet the requirement.");//消息长度不符合要求
            }

            UcPacketHeader header = new UcPacketHeader
            {
                Length = 14,
                MessageId = lableCode,
                TimeStamp = timestamp
            };

            CuLableFrame pkt = new CuLableFrame
            {
                LableCode = lableCode
            };

            int size, offset = 0;
            try
            {
                byte[] tmpBuf = new byte[DefaultBufferLength];
                size = StructConverter.StructToBytesEx(header, ref tmpBuf);
                Buffer.BlockCopy(tmpBuf, 0, msg, 0, size);
                offset += size;

                // The label struct is placed right after the header, at the offset returned by the
                // header copy.
                size = StructConverter.StructToBytesEx(pkt, ref tmpBuf);
                Buffer.BlockCopy(tmpBuf, 0, msg, offset, size);
                offset += size;

                //将时间戳写入消息头的7-12个byte
                PacketHeader.SetPacketTimestampToBytes(msg, 0, header.TimeStamp);
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }
            // Header size plus label struct size.
            return offset;
        }

        /// <summary>
        /// CU的Event数据帧
        /// </summary>
        /// <param name="eventCode"></param>
        /// <param name="timestamp"></param>
        /// <param name="msg"></param>
        /// <param name="extendedMsg"></param>
        /// <returns></returns>
        private static int GetCuEventFrame(UInt16 eventCode, Int64 timestamp, ref byte[] msg, string extendedMsg = "")
        {
            // The 20-byte cut is applied before the buffer check, so overlong text is accepted and
            // shortened rather than rejected. The cut falls before a character, never inside one.
            byte[] eventInfo = Encoding.UTF8.GetBytes(extendedMsg);
            int infoLength = MaxEventInfoSize;
            // Example: seven three-byte UTF-8 characters make 21 bytes. Index 20 and index 19 are
            // continuation bytes, so the cut moves back to 18 and keeps six whole characters.
            // Plain ASCII text of 25 bytes is cut at 20.
            while (infoLength < eventInfo.Length && (eventInfo[infoLength] & 0xC0) == 0x80)
                infoLength--;
            if (eventInfo.Length > infoLength)
                Array.Resize(ref eventInfo, infoLength);//事件消息的消息体不能超过20字节

            if (msg == null)
            {
                throw new NullReferenceException("Message buffer is null.");
            }
            // The buffer is checked against the already-cut text: 12 header bytes, the 2-byte code
            // and the kept text.
            if (msg.Length < eventInfo.Length + PacketHeader.PacketHeaderSize + 2)//2字节的logCode
            {
                throw new ArgumentException("Message buffer does not meet the requirement.");//消息长度不符合要求
            }

            // Length is 14 plus the kept text bytes, so 34 at the 20-byte maximum.
            UcPacketHeader header = new UcPacketHeader
            {
                Length = (UInt16)(14 + eventInfo.Length),
                MessageId = eventCode,
                TimeStamp = timestamp
            };

            CuEventFrame pkt = new CuEventFrame
            {
                EventCode = eventCode,
                EventInfo = eventInfo
            };

            int size, offset = 0;
            try
            {
                byte[] tmpBuf = new byte[DefaultBufferLength];
                size = StructConverter.StructToBytesEx(header, ref tmpBuf);
                Buffer.BlockCopy(tmpBuf, 0, msg, 0, size);
                offset += size;

                // The event code is written by hand, low byte first, right after the marshaled
                // header, so 0x0361 becomes 0x61 then 0x03.
                for (int i = 0; i < LogCodeSize; i++)
                {
                    msg[offset++] = (byte)(eventCode >> (8 * i));
                }

                // Empty text adds nothing, leaving the frame as the header plus the two code
                // bytes.
                if (eventInfo.Length > 0)
                {
                    Buffer.BlockCopy(eventInfo, 0, msg, offset, eventInfo.Length);
                    offset += eventInfo.Length;
                }

                //将时间戳写入消息头的7-12个byte
                PacketHeader.SetPacketTimestampToBytes(msg, 0, header.TimeStamp);
            }
            catch (Exception e)
            {
                throw new Exception("Error in GetAutoServicePacket : " + e.Message);
            }
            // Header size plus 2 plus the kept text bytes.
            return offset;
        }
        #endregion

        /// <summary>
        /// 将UTC时间写入字节数组
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="ts"></param>
        private static void SetUtcTimeToBytes(byte[] buffer, int offset, long ts)
        {
            //存储开始与结束时间
            long utcTime = ts / 1000;
            // The truncated quotient goes out in 8 bytes, low byte first: 1500000 becomes 1500,
            // stored as DC 05 followed by six zero bytes.
            for (int i = 0; i < 8; i++)
            {
                buffer[i + offset] = (byte)(utcTime & (0xff));
                utcTime = utcTime >> 8;
            }
        }

    }
}
