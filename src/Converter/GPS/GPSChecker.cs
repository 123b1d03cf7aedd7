/*
 * Corrects GPS positions inside a DLF file in place. AdjustDlfFile walks the packets in order with
 * a DlfBufferReader while a second, write-only stream on the same file overwrites the coordinate
 * text just behind the reader's position. UpdateIpx separately re-indexes a DLF file into the .ipx
 * beside it, passing the file ID given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DorveTia.IO.Dlf;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Converter.GPS
{
    /// <summary>
    /// 用给定的GPS点校正dlf文件中GPS包的位置，并重建其ipx索引
    /// </summary>
    public class GPSChecker
    {
        /// <summary>
        /// The ID is held only so that UpdateIpx can pass it to the ipx writer.
        /// </summary>
        private byte[] fileId;

        /// <param name="fileId">写入ipx文件头的文件ID，null为不指定</param>
        public GPSChecker(byte[] fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// 把dlf文件中每个GPS包（0x1FF1/0x1FEE）的经纬度原地改写为时间最接近的GPS点，文本格式同
        /// IpfWriter.AdjustIndoorGPS；返回改写的包数
        /// </summary>
        public int AdjustDlfFile(string dlfFileName, List<GpsItem> gpsItems)
        {
            // A null name or a null or empty point list returns 0 without opening the file.
            if (dlfFileName == null || gpsItems == null || gpsItems.Count == 0)
            {
                return 0;
            }

            // Next returns -4 and skips any packet longer than this buffer, so such packets are
            // never corrected.
            byte[] buffer = new byte[10520];
            PacketHeader packetHeader = new PacketHeader();
            int count = 0;
            DlfBufferReader dlfReader = new DlfBufferReader();
            dlfReader.Open(dlfFileName, false);
            try
            {
                // FileShare.ReadWrite is needed because the reader already holds the same file
                // open, and that reader allows writers too.
                using (FileStream writer = new FileStream(dlfFileName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (true)
                    {
                        int len = dlfReader.Next(ref buffer, 0);
                        // A -4 (packet too big, already skipped) or int.MaxValue moves on to the
                        // next packet; 0 and the other negative codes (-1 end, -2 truncated, -3
                        // bad length) end the loop.
                        if (len == -4 || len == int.MaxValue)
                        {
                            continue;
                        }
                        if (len <= 0)
                        {
                            break;
                        }

                        // A packet is skipped unchanged unless its header parses, it has at least
                        // the 12-byte header plus 27 body bytes, and its ID is one of the two GPS
                        // IDs.
                        if (!PacketHeader.Parse(packetHeader, buffer, 0) || len < 12 + 27
                            || (packetHeader.MessageId != GPSPacket.GPSMessageId && packetHeader.MessageId != GPSPacket.GPSMessageId_3DGPS))
                        {
                            continue;
                        }

                        // Linear scan starting from the first item; the strict < keeps the earlier
                        // item when two are equally close.
                        GpsItem nearest = gpsItems[0];
                        foreach (GpsItem item in gpsItems)
                        {
                            if (Math.Abs(item.Timestamp - packetHeader.TimeStamp) < Math.Abs(nearest.Timestamp - packetHeader.TimeStamp))
                            {
                                nearest = item;
                            }
                        }

                        // 经度9字节（如+11639748）在包体偏移10处，纬度8字节（如+3990000）紧随其后
                        byte[] position = Encoding.ASCII.GetBytes(FormatDegree(nearest.Longtitude, "000.00000") + FormatDegree(nearest.Latitude, "00.00000"));
                        // GetPosition is just past the packet that was read, so subtracting len
                        // gives the packet start; for example, a packet at 1000 with len 60 leaves
                        // the reader at 1060, and the writer goes to 1060 - 60 + 12 + 10 = 1022.
                        writer.Position = dlfReader.GetPosition() - len + 12 + 10;
                        writer.Write(position, 0, position.Length);
                        count++;
                    }
                }
            }
            finally
            {
                // The reader is closed even if a write throws; the using block has already
                // disposed the writer by then.
                dlfReader.Close();
            }
            return count;
        }

        /// <summary>
        /// Formats with the invariant culture, adds "+" for non-negative values and drops the
        /// point: 116.39748 with "000.00000" gives "+11639748", and 39.9 with "00.00000" gives
        /// "+3990000"; a negative value keeps its "-", so the width stays the same.
        /// </summary>
        private static string FormatDegree(double value, string format)
        {
            string text = value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            if (value >= 0)
            {
                text = "+" + text;
            }
            return text.Replace(".", string.Empty);
        }

        /// <summary>
        /// 把dlf文件重新索引到同名的ipx文件，同 IndoorGpsUtil 的 dlf 转 ipx
        /// </summary>
        public bool UpdateIpx(string dlfFileName)
        {
            // A null name returns false without touching any file.
            if (dlfFileName == null)
            {
                return false;
            }
            // The ipx path is the DLF name with its extension changed to "ipx"; the result is
            // whatever IndoorGpsUtil reports.
            return new IndoorGpsUtil().ConvertDlfToIpx(dlfFileName, IndoorGpsUtil.ChangeFileNameExt(dlfFileName, "ipx"), fileId);
        }
    }
}
