/*
 * Decodes GPS fixes and repackages Hisi-wrapped OTA messages from raw byte buffers.
 * GPSPacket.Parse reads a 12-byte PacketHeader and then dispatches on its MessageId to a format
 * parser. Message ids 8174, 8177 and 4116 carry fixed-width ASCII text, and 770 carries binary
 * floats. Every format ends up storing coordinates as integers scaled by GPSFactor. HisiPacket
 * looks up an encoding descriptor by the message's id and a 64-bit sub key. It then builds a new
 * buffer: a 12-byte header, a gap of QuacHdrLen bytes and the copied payload, with descriptor
 * fields bit-packed after the header.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DorveTia.IO.Ipf.Dp;

namespace DorveTia.IO.Packet
{
    /// <summary>
    /// Holds one decoded fix. Time, header and the motion fields have private setters, so only the
    /// static parsers and SetGpsPacket fill them. Longitude, Latitude and RecvTime remain writable
    /// by callers.
    /// </summary>
    public class GPSPacket
    {

        /// <summary>
        /// Data Struct:
        /// short YY; 年 4 
        /// char MM; 月  2
        /// char DD; 日  2
        /// char HH; 时  2 
        /// char NN; 分  2
        /// char SS; 秒  2
        /// int Longitude;//10位 9
        /// int Latitude; //10位 8
        /// </summary>
        private const int GPSPacketSize = 35;

        /// <summary>
        /// These ids are compared with header.MessageId. Parse switches on the literals 8174 and
        /// 8177 rather than on these constants, so editing GPSMessageId or GPSMessageId_3DGPS alone
        /// does not change dispatch for those two. IsGpsMessageId accepts 8177, 8174, 4116 and 770,
        /// but not 61951.
        /// </summary>
        public const int GPSMessageId = 8177;           //GPS Info
        public const int GPSMessageId_3DGPS = 8174;     //3DGPS Info
        public const int GPSMessageId_Undo = 61951;
        public const int GPSMessageId_1014 = 4116;     //old GPS Info
        public const int GPSMessageId_0302 = 770;     //gps3表头

        /// <summary>
        /// Integer coordinates are degrees times this factor. For example, a Longitude of 11634567
        /// reads back through Long as 116.34567.
        /// </summary>
        public const double GPSFactor = 100000; //gps经纬度值因子

        /// <summary>
        /// Equals GPSPacketSize + 20, the header length at which Parse_1FEE also reads the source
        /// and satellite bytes.
        /// </summary>
        public const int GPSPacketLength = 55;

        public const int GpsSource_Railway = 5;


        /// <summary>
        /// GPS Time UTC Time
        /// </summary>
        public string Time { get; private set; }

        /// <summary>
        /// 经度(单位：1E-5度)
        /// </summary>
        public int Longitude { get; set; }

        /// <summary>
        /// 纬度(单位：1E-5度)
        /// </summary>
        public int Latitude { get; set; }

        /// <summary>
        /// 海拔高度 单位：米
        /// </summary>
        public double Altitude { get; private set; }

        /// <summary>
        /// 速度(单位：KM/H)
        /// </summary>
        public int Speed { get; private set; }

        /// <summary>
        /// 方位角(单位：1E-1度，正北为0度)
        /// </summary>
        public int Heading { get; private set; }

        /// <summary>
        /// gps 来源 
        /// 高铁：5
        /// </summary>
        public int Source { get; private set; }

        /// <summary>
        /// 卫星数
        /// </summary>
        public int SatellitesNum { get; private set; }


        /// <summary>
        /// Parse and every format parser assign this. It is null on a default-constructed instance,
        /// and GpsTime and IsGps allow for that.
        /// </summary>
        public PacketHeader header { get; private set; }

        /// <summary>
        /// No method in this class assigns it.
        /// </summary>
        public long RecvTime { get; set; }

        public double Long
        {
            get
            {
                // For example, Longitude 11634567 divided by 100000 gives 116.34567. Negative
                // values keep their sign.
                double result = Longitude;
                result = result / GPSFactor;
                return result;
            }
        }

        public double Lat
        {
            get
            {
                double result = Latitude;
                result = result / GPSFactor;
                return result;
            }
        }

        /// <summary>
        /// 3D GPS packets already hold a formatted time from Get3DGpsTime, so it is returned as is.
        /// Other formats get colons inserted. Time must not be null here, because UTCTimeToGpsTime
        /// reads its Length.
        /// </summary>
        public string GpsTime
        {
            get
            {
                if (header != null && header.MessageId == GPSPacket.GPSMessageId_3DGPS)
                {
                    return Time;
                }

                return UTCTimeToGpsTime(this.Time);
            }
        }

        /// <summary>
        /// Returns false when header is null, for example on an instance that was built directly
        /// instead of parsed.
        /// </summary>
        public bool IsGps()
        {
            return GPSPacket.IsGpsPacket(header);
        }

        /// <summary>
        /// Strings shorter than 6 characters, such as the empty Time set by Parse_0302, come back
        /// unchanged.
        /// </summary>
        public static string UTCTimeToGpsTime(string gpsTime)
        {
            string t = gpsTime;

            if (t.Length >= 6)
            {
                // The insert at index 4 happens first so that index 2 still points into the
                // original digits. For example, "123456.789" becomes "1234:56.789" and then
                // "12:34:56.789".
                t = t.Insert(4, ":");
                t = t.Insert(2, ":");
            }

            return t;
        }

        /// <summary>
        /// Removes every colon, undoing UTCTimeToGpsTime. For example, "12:34:56.789" becomes
        /// "123456.789".
        /// </summary>
        public static string GpsTimeToUTCTime(string gpsTime)
        {
            string t = gpsTime;

            t = t.Replace(":", null);

            return t;
        }

        /// <summary>
        /// Here offset points at the 12-byte header and the payload follows it. Any failure returns
        /// null rather than a partly filled packet.
        /// </summary>
        public static GPSPacket Parse(byte[] data, int offset)
        {
            if (data == null || offset < 0 || data.Length < offset)
            {
                return null;
            }

            // Requires room for the header plus 35 payload bytes, so offset 0 needs at least 47
            // bytes. Formats that read more check their own bounds again.
            if (data.Length < (offset + 12 + GPSPacketSize))
            {
                return null;
            }

            GPSPacket result = new GPSPacket();

            PacketHeader header = new PacketHeader();

            if (!PacketHeader.Parse(header, data, offset))
            {
                return null;
            }

            result.header = header;

            // The payload starts immediately after the 12-byte header.
            if (!Parse(result, data, offset + 12, header))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns true only for the four ids handled by Parse's switch.
        /// </summary>
        public static bool IsGpsMessageId(ushort messageId)
        {
            if (messageId == GPSPacket.GPSMessageId
                || messageId == GPSPacket.GPSMessageId_3DGPS
                || messageId == GPSPacket.GPSMessageId_1014
                ||messageId==GPSMessageId_0302)
            {
                return true;
            }

            return false;
        }

        public static bool IsGpsPacket(PacketHeader packetHeader)
        {
            if(packetHeader==null)
            {
                return false;
            }

            return GPSPacket.IsGpsMessageId(packetHeader.MessageId);
        }

        /// <summary>
        /// Fills an existing instance from the payload at offset and returns false for any id the
        /// switch does not list.
        /// </summary>
        public static bool Parse(GPSPacket gpsPacket, byte[] data, int offset, PacketHeader packetHeader)
        {
            if (packetHeader == null)
            {
                return false;
            }

            // Reset because only Parse_1FEE sets the satellite count, and only for some header
            // lengths.
            gpsPacket.SatellitesNum = 0;        

            switch(packetHeader.MessageId)
            {
                // The literals 8174 and 8177 match GPSMessageId_3DGPS and GPSMessageId.
                case 8174:
                    return Parse_1FEE(gpsPacket, data, offset, packetHeader);
                case 8177:
                    return Parse_1FF1(gpsPacket, data, offset, packetHeader);
                case (int)GPSMessageId_1014:
                    return Parse_1014(gpsPacket, data, offset, packetHeader);
                case (int)GPSMessageId_0302:
                        return Parse_0302(gpsPacket, data, offset, packetHeader);
            }

            return false;
        }

        /// <summary>
        /// 1FEE，根据之前v1.4版本定义的解析
        /// </summary>
        /// <param name="gpsPacket"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="packetHeader"></param>
        /// <returns></returns>
        private static bool Parse_1FEE(GPSPacket gpsPacket, byte[] data, int offset, PacketHeader packetHeader)
        {
            if (data == null || offset < 0 || data.Length < offset)
            {
                return false;
            }

            // Reads 41 ASCII characters: time 0–9, longitude 10–18, latitude 19–26, altitude
            // 27–34, heading 35–37 and speed 38–40. For some header lengths, two binary bytes
            // follow.
            if (data.Length < (offset + 41))
            {
                return false;
            }

            gpsPacket.header = packetHeader;

            // ASCII decoding maps each byte to one character, so each Substring index equals the
            // byte offset from offset.
            string gpsStr = Encoding.ASCII.GetString(data, offset, 41);

            if (string.IsNullOrEmpty(gpsStr) || gpsStr.Length < GPSPacket.GPSPacketSize - 8)
            {
                return false;
            }

            try
            {
                gpsPacket.Time = gpsStr.Substring(0, 10);
                // The time field is decimal seconds, reformatted as h:m:s.mmm. If it cannot be
                // parsed, Time becomes "-".
                gpsPacket.Time = Get3DGpsTime(gpsPacket.Time);
                string longStr = gpsStr.Substring(10, 9);
                string latStr = gpsStr.Substring(19, 8);
                int iTemp;
                // A longitude or latitude that does not parse leaves the earlier value in place (0
                // on a new instance) and parsing continues.
                if (int.TryParse(longStr, out iTemp))
                {
                    gpsPacket.Longitude = iTemp;
                }
                if (int.TryParse(latStr, out iTemp))
                {
                    gpsPacket.Latitude = iTemp;
                }

                string alStr = gpsStr.Substring(27, 8);
                double height = 0;
                // Invariant culture makes '.' the decimal separator on every machine locale. A
                // failed parse leaves height at 0.
                double.TryParse(alStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height);
                gpsPacket.Altitude = height;

                string headingStr = gpsStr.Substring(35, 3);
                int iTemp2 = 0;
                int.TryParse(headingStr, out iTemp2);
                gpsPacket.Heading = iTemp2;
                string speedStr = gpsStr.Substring(38, 3);
                // iTemp2 is reused, but TryParse writes 0 to it on failure, so an unparseable
                // speed is stored as 0 rather than as the heading.
                int.TryParse(speedStr, out iTemp2);
                gpsPacket.Speed = iTemp2;

                // Header lengths 55 and 63 carry source and satellite count as raw bytes 41 and
                // 42. If the buffer ends before them, the index exception is caught below and the
                // method returns false.
                if ((packetHeader.Length == GPSPacket.GPSPacketSize + 20) || packetHeader.Length == 63)
                {
                    gpsPacket.Source = data[offset + 41];
                    gpsPacket.SatellitesNum = data[offset + 42];
                }
            }
            catch (Exception e)
            {
                // Any exception returns false. Fields assigned before the exception stay set on
                // gpsPacket.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows the Parse_1FEE pattern with wider coordinates: longitude 10–19 (10 chars),
        /// latitude 20–28 (9), altitude 29–36, heading 37–39 and speed 40–42. Source and satellites
        /// sit at bytes 43 and 44, and header length 57 is also accepted.
        /// </summary>
        private static bool Parse_Indoor1FEE(GPSPacket gpsPacket, byte[] data, int offset, PacketHeader packetHeader)
        {
            if (data == null || offset < 0 || data.Length < offset)
            {
                return false;
            }

            if (data.Length < (offset + GPSPacketSize))
            {
                return false;
            }

            gpsPacket.header = packetHeader;

            string gpsStr = Encoding.ASCII.GetString(data, offset, 41);

            if (string.IsNullOrEmpty(gpsStr) || gpsStr.Length < GPSPacket.GPSPacketSize - 8)
            {
                return false;
            }

            try
            {
                gpsPacket.Time = gpsStr.Substring(0, 10);
                gpsPacket.Time = Get3DGpsTime(gpsPacket.Time);
                string longStr = gpsStr.Substring(10, 10);
                string latStr = gpsStr.Substring(20, 9);
                int iTemp;
                if (int.TryParse(longStr, out iTemp))
                {
                    gpsPacket.Longitude = iTemp;
                }
                if (int.TryParse(latStr, out iTemp))
                {
                    gpsPacket.Latitude = iTemp;
                }

                string alStr = gpsStr.Substring(29, 8);
                double height = 0;
                double.TryParse(alStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height);
                gpsPacket.Altitude = height;

                string headingStr = gpsStr.Substring(37, 3);
                int iTemp2 = 0;
                int.TryParse(headingStr, out iTemp2);
                gpsPacket.Heading = iTemp2;
                string speedStr = gpsStr.Substring(40, 3);
                int.TryParse(speedStr, out iTemp2);
                gpsPacket.Speed = iTemp2;

                if ((packetHeader.Length == GPSPacket.GPSPacketSize + 20) || packetHeader.Length == 63 || packetHeader.Length == 57)
                {
                    gpsPacket.Source = data[offset + 43];
                    gpsPacket.SatellitesNum = data[offset + 44];
                }
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns decimal seconds into hours, minutes, seconds and milliseconds. For example,
        /// "45296.5" gives 12 h, 2096 s left, 34 min, 56 s and 500 ms, so "12:34:56.500". Hours,
        /// minutes and seconds are not zero-padded, and hours are not wrapped at 24.
        /// </summary>
        private static string Get3DGpsTime(string p)
        {
            double dtime = 0;
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dtime))
            {
                return "-";
            }

            int s = (int)dtime;
            int h = s / 3600;
            int min = (s % 3600) / 60;
            int se = s % 60;
            int ms = (int)(dtime * 1000);
            ms = ms % 1000;

            return String.Format("{0}:{1}:{2}.{3:D3}", h, min, se, ms);
        }

        /// <summary>
        /// Reads two-digit hour, minute and second fields at 0, 2 and 4 and three digits at 7,
        /// skipping index 6, and returns "-" if any of them does not parse. Input shorter than 10
        /// characters throws from Substring.
        /// </summary>
        private static string GetGpsTime(string p)
        {
            short hh;
            short nn;
            short ss;
            short msec;

            if (!short.TryParse(p.Substring(0, 2), out hh) || !short.TryParse(p.Substring(2, 2), out nn) || !short.TryParse(p.Substring(4, 2), out ss)
                || !short.TryParse(p.Substring(7, 3), out msec))
            {
                return "-";
            }

            return String.Format("{0}:{1}:{2}.{3}", hh, nn, ss, msec);
        }

        /// <summary>
        /// GPS Info，9月份给定义的格式，目前最新格式 
        /// </summary>
        /// <param name="gpsPacket"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="packetHeader"></param>
        /// <returns></returns>
        private static bool Parse_1FF1(GPSPacket gpsPacket, byte[] data, int offset, PacketHeader packetHeader)
        {
            // Reads 35 ASCII characters: raw 10-character time, 9-digit longitude at 10 and
            // 8-digit latitude at 19. The trailing 8 characters are not read, and altitude,
            // heading, speed and source keep their defaults.
            if (data == null || offset < 0 || data.Length < offset)
            {
                return false;
            }

            if (data.Length < (offset + GPSPacketSize))
            {
                return false;
            }

            gpsPacket.header = packetHeader;

            string gpsStr = Encoding.ASCII.GetString(data, offset, GPSPacketSize);

            if (string.IsNullOrEmpty(gpsStr) || gpsStr.Length < GPSPacket.GPSPacketSize - 8)
            {
                return false;
            }

            try
            {
                gpsPacket.Time = gpsStr.Substring(0, 10);
                string longStr = gpsStr.Substring(10, 9);
                string latStr = gpsStr.Substring(19, 8);
                // Convert.ToInt32 throws on non-numeric text, so one bad coordinate fails the
                // whole packet. Parse_1FEE instead skips a bad coordinate and carries on.
                gpsPacket.Longitude = System.Convert.ToInt32(longStr);
                gpsPacket.Latitude = System.Convert.ToInt32(latStr);
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// old version gps packet
        /// </summary>
        /// <param name="gpsPacket"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="packetHeader"></param>
        /// <returns></returns>
        private static bool Parse_1014(GPSPacket gpsPacket, byte[] data, int offset, PacketHeader packetHeader)
        {
            if (data == null || offset < 0 || data.Length < offset)
            {
                return false;
            }

            if (data.Length < (offset + GPSPacketSize))
            {
                return false;
            }

            gpsPacket.header = packetHeader;

            // Layout: 6-character time, 9-digit longitude at 6 and 8-character latitude at 15.
            // Both coordinates must parse or the method returns false.
            string gpsStr = Encoding.ASCII.GetString(data, offset, GPSPacketSize);

            if (string.IsNullOrEmpty(gpsStr) || gpsStr.Length < GPSPacket.GPSPacketSize - 8)
            {
                return false;
            }

            try
            {
                gpsPacket.Time = gpsStr.Substring(0, 6);
                string longStr = gpsStr.Substring(6, 9);
                string latStr = gpsStr.Substring(15, 8);
                // A latitude beginning with "--" loses one '-'. If it contains a dot, the dot is
                // removed and a '0' is appended to keep eight characters. For example, "--12.345"
                // becomes "-12.345", then "-12345", then "-123450".
                if (latStr[0] == '-' && latStr[1] == '-')
                {
                    latStr = latStr.Substring(1, latStr.Length - 1);
                    if (latStr.IndexOf(".", StringComparison.Ordinal) != -1)
                    {
                        latStr = latStr.Replace(".", "");
                        latStr += '0';
                    }
                }

                int iTemp;
                if (int.TryParse(longStr, out iTemp))
                {
                    gpsPacket.Longitude = iTemp;
                }
                else
                {
                    return false;
                }
                if (int.TryParse(latStr, out iTemp))
                {
                    gpsPacket.Latitude = iTemp;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// v2.0  gps表头
        /// </summary>
        /// <param name="gpsPacket"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="packetHeader"></param>
        /// <returns></returns>
        private static bool Parse_0302(GPSPacket gpsPacket, byte[] data, int offset, PacketHeader packetHeader)
        {
            // Binary layout of 26 bytes, read by BitConverter in the machine's byte order: float
            // longitude at 0, float latitude at 4, float altitude at 8, float heading at 16, float
            // speed at 20 and an int16 source at 24. Bytes 12–15 are not read.
            if (data == null || offset < 0 || data.Length - offset < 26)
            {
                return false;
            }

            int p = offset;
            float x = BitConverter.ToSingle(data, p);
            float y = BitConverter.ToSingle(data, p + 4);
            // Degrees are scaled and truncated toward zero, so 116.345678 is stored as 11634567.
            gpsPacket.Longitude = (int)(x * GPSPacket.GPSFactor);
            gpsPacket.Latitude = (int)(y * GPSPacket.GPSFactor);
            gpsPacket.Altitude = BitConverter.ToSingle(data, p + 8);
            gpsPacket.Heading = (int)BitConverter.ToSingle(data, p + 16);
            gpsPacket.Speed = (int)BitConverter.ToSingle(data, p + 20);
            gpsPacket.Source = BitConverter.ToInt16(data, p + 24);
            // An empty Time makes GpsTime return "". SatellitesNum keeps the 0 set by Parse.
            gpsPacket.Time = "";
            gpsPacket.header = packetHeader;
            return true;
        }

        /// <summary>
        /// Returns null for a null header and "3D GPS Info" only for 8174. Every other id,
        /// including 4116 and 770, gets "GPS Info".
        /// </summary>
        public static string GetPacketTitle(PacketHeader header)
        {
            if(header==null)
            {
                return null;
            }

            if(header.MessageId==GPSMessageId)
            {
                return "GPS Info";
            }
            else if(header.MessageId==GPSMessageId_3DGPS)
            {
                return "3D GPS Info";
            }

            return "GPS Info";
        }

        /// <summary>
        /// Unlike Parse, this reads the header from index 0 whatever offset is, and offset points
        /// straight at the payload. Only offset + 35 bytes are required.
        /// </summary>
        public static GPSPacket Parse2(byte[] data, int offset)
        {
            if (data == null || offset < 0 || data.Length < offset)
            {
                return null;
            }

            if (data.Length < (offset + GPSPacketSize))
            {
                return null;
            }

            GPSPacket result = new GPSPacket();

            PacketHeader header = new PacketHeader();

            if (!PacketHeader.Parse(header, data, 0))
            {
                return null;
            }

            result.header = header;

            if (!Parse(result, data, offset, header))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Scales degrees to integers with truncation, so Lat 39.912345 becomes 3991234. Time,
        /// Heading, SatellitesNum and header are left as they were.
        /// </summary>
        public static void SetGpsPacket(GPSPacket gpsPacket, GpsInfo gpsInfo)
        {
            gpsPacket.Latitude = (int)(gpsInfo.Lat * GPSPacket.GPSFactor);
            gpsPacket.Longitude = (int)(gpsInfo.Long * GPSPacket.GPSFactor);
            gpsPacket.Altitude = gpsInfo.Altitude;
            gpsPacket.Source = gpsInfo.Source;
            gpsPacket.Speed = gpsInfo.Speed;
        }
    }

    /// <summary>
    /// Turns one Hisi-wrapped OTA message into a buffer with a 12-byte header followed by a
    /// descriptor-driven body. Descriptors come from Decoder.PacketInfo.OTAMsgEncodeDict.
    /// </summary>
    public class HisiPacket
    {
        /// <summary>
        /// ParseHisiPacketData compares the GSM and UMTS values against the descriptor's MsgClsID
        /// to decide how the payload length is read.
        /// </summary>
        const int Hisi_LTE_MSGClsID = 537395200;
        const int Hisi_TDS_MSGClsID = 554172416;
        const int Hisi_GSM_MSGClsID = 570949632;
        const int Hisi_UMTS_MSGClsID = 587726848;
        const int Hisi_1X_MSGClsID = 604504064;
        const int Hisi_EVDO_MSGClsID = 621281280;
        const int Hisi_NR_MSGClsID = 638058496;
        /// <summary>
        /// Length of the header copied from input to output. Every OTA field's BitPos is counted
        /// from the end of this header.
        /// </summary>
        const int LEN_HDR_DLF = 12;
        /// <summary>
        /// Minimum input length, because the fixed header reads go up to index 64.
        /// </summary>
        const int LEN_HDR_HisiBase = 65;
        const int LEN_HDR_HisiUMTS = 77;
        /// <summary>
        /// GSM and UMTS messages need this many bytes, since their length is read from bytes 69–72.
        /// </summary>
        const int LEN_HDR_HisiGDM = 73;

        /// <summary>
        /// Returns null unless every filter passes. The class id from bytes 2–3 must be in
        /// 0xD301–0xD31F, the direction bits of byte 22 must equal 3, the id at 24–27 must have an
        /// inner dictionary, and the 64-bit sub key must have a descriptor. That descriptor needs a
        /// positive LogCode, a non-negative QuacHdrLen and len of at least HisiBytePos + 12.
        /// </summary>
        private Decoder.OTAEncodeMsg GetOTAMsgInfo(byte[] iData, int len)
        {
            if (iData == null || len < LEN_HDR_HisiBase || iData.Length < len)
                return null;

            // Little-endian. For example, byte 2 = 0x05 and byte 3 = 0xD3 give 0xD305, which
            // passes.
            uint ownClsId = (UInt32)(((UInt32)iData[3] << 8) + iData[2]);
            if (ownClsId < 0xD301 || ownClsId >= 0xD320)
                return null;

            // Bits 3–4 of byte 22. For example, 0x18 gives 3.
            UInt32 Direction = (UInt32)((iData[22] >> 3) & 0x3);
            if (Direction != 3)
                return null;

            UInt32 MsgID = (UInt32)(iData[24] + ((UInt32)iData[25] << 8) + ((UInt32)iData[26] << 16) + ((UInt32)iData[27] << 24));        //Hisi 消息ID

            IDictionary<long, Decoder.OTAEncodeMsg> dict;
            if (!Decoder.PacketInfo.OTAMsgEncodeDict.TryGetValue(MsgID, out dict))
                return null;

            UInt32 HisiMsgSubHigh = (UInt32)(iData[50] + ((UInt32)iData[51] << 8) + ((UInt32)iData[52] << 16) + ((UInt32)iData[53] << 24));
            UInt32 HisiMsgSubLow = (UInt32)(iData[58] + ((UInt32)iData[59] << 8) + ((UInt32)iData[60] << 16) + ((UInt32)iData[61] << 24));
            // The high word is widened through UInt32, so there is no sign extension before the
            // shift. High 1 and low 2 give the key 0x0000000100000002, and a high word with its
            // top bit set gives a negative key.
            Int64 HisiMsgSub = (UInt32)HisiMsgSubHigh;
            HisiMsgSub = (HisiMsgSub << 32) | HisiMsgSubLow;
            Decoder.OTAEncodeMsg dictVal;
            if (!dict.TryGetValue(HisiMsgSub, out dictVal))
                return null;

            // Keeps the later copy start, 12 + HisiBytePos, inside len, so the available length
            // computed from it is never negative.
            if (dictVal.LogCode <= 0 || dictVal.QuacHdrLen < 0 || len < (dictVal.HisiBytePos + LEN_HDR_DLF))
                return null;

            return dictVal;
        }

        /// <summary>
        /// 解析Hisi封装的空口消息包
        /// </summary>
        /// <param name="iData">Hisi封装的空口消息包数据</param>
        /// <param name="len">数据长度</param>
        /// <returns>解析后的消息全包数据</returns>
        public byte[] ParseHisiPacketData(byte[] iData, int len)
        {
            // The output holds the input's first 12 bytes, then zeros up to QuacHdrLen + 12, then
            // msgLen payload bytes copied from 12 + HisiBytePos. Bytes 0–3 are then overwritten
            // with the total length and log code, and fields are bit-packed after byte 12.
            Decoder.OTAEncodeMsg encMsg = GetOTAMsgInfo(iData, len);
            if (encMsg == null)
                return null;

            // uDirect is the top two bits of byte 62, so 0–3, and msgLen is a little-endian 16-bit
            // value from 63–64. msgID reuses bytes 58–61, the same bytes as the low half of the
            // lookup key.
            uint uDirect = (UInt32)(iData[62] >> 6);
            uint msgLen = (UInt32)(iData[63] + ((UInt32)iData[64] << 8));
            uint msgID = (UInt32)(iData[58] + ((UInt32)iData[59] << 8) + ((UInt32)iData[60] << 16) + ((UInt32)iData[61] << 24));        //Hisi 消息ID

            int oMsgLen = -1;
            int oMsgPos = -1;
            int outTotalLen = 0;
            byte[] outBuf;

            //#0值如果大于HisiBytePos，消息可能是被分段的
            if (encMsg.HisiBytePos > 53)
            {
                //有些消息的#0可能大于HisiBytePos，以下代码兼容此类消息，所有Hisi消息#29以后的固定4个字节必须为00，g_Hisi中存放这4个字节，为0时表示未分段(最后一段)，
                //否则表示此消息已被分段，表示实际需要截取的数据len为该字段的值减去HisiBytePos(对于夹心消息为LteBytePos)
                if (encMsg.MsgClsID == Hisi_GSM_MSGClsID || encMsg.MsgClsID == Hisi_UMTS_MSGClsID)
                {
                    // GSM and UMTS replace msgLen with a little-endian 32-bit value from bytes
                    // 69–72.
                    if (len < LEN_HDR_HisiGDM)
                        return null;
                    msgLen = (UInt32)(iData[69] + ((UInt32)iData[70] << 8) + ((UInt32)iData[71] << 16) + ((UInt32)iData[72] << 24));
                }
                else
                {
                    // For other classes, the excess of HisiBytePos over 53 is subtracted when
                    // msgLen is larger than it. For example, HisiBytePos 60 and msgLen 100 give li
                    // = 7, so msgLen becomes 93.
                    int li = encMsg.HisiBytePos - 53;
                    if (msgLen > li && li > 0)
                        msgLen -= (UInt32)li;
                }
            }

            // oMsgLen is where the payload begins in the output, and oMsgPos is how many input
            // bytes remain from the copy start. For example, len 100, HisiBytePos 50 and
            // QuacHdrLen 20 give oMsgLen 32, li2 62 and oMsgPos 38.
            oMsgLen = encMsg.QuacHdrLen + 12;
            oMsgPos = len - 12 - encMsg.HisiBytePos;
            int li2 = 12 + encMsg.HisiBytePos;
            // 以下日志需要从 MsgLen 后减1
            if (encMsg.LogCode == 0xB0C0 || encMsg.LogCode == 0xB821
            || encMsg.LogCode == 0x412F)
            {
                // For these log codes the copy starts one byte later, so the available count and
                // the payload length each drop by one, without going below zero.
                li2++;
                if (oMsgPos > 0)
                    oMsgPos--;
                if (msgLen != 0)
                    msgLen--;
            }
            // Clamps the copy to the bytes actually present. In the example above, msgLen 50
            // becomes 38, so Array.Copy stays within len.
            if (msgLen > oMsgPos)
                msgLen = (uint)oMsgPos;

            // 以下日志的 uDirect 调整
            if (encMsg.LogCode == 0x713A)
            {
                // Direction remap for two log codes: 0x713A turns 2 into 1 and 1 into 0, and
                // 0x512F turns 2 into 0 and 1 into 8. Other values pass unchanged.
                if (uDirect == 2)
                    uDirect = 1;
                else if (uDirect == 1)
                    uDirect = 0;
            }
            else if (encMsg.LogCode == 0x512F)
            {
                if (uDirect == 2)
                    uDirect = 0;
                else if (uDirect == 1)
                    uDirect = 8;
            }

            // Only the low 16 bits of this total are written into bytes 0–1.
            outTotalLen = oMsgLen + (int)msgLen;
            outBuf = new byte[outTotalLen];
            // Bytes 4–11 keep the input's values, while bytes 0–3 are overwritten just below.
            Array.Copy(iData, 0, outBuf, 0, 12);
            Array.Copy(iData, li2, outBuf, oMsgLen, msgLen);
            outBuf[0] = (byte)(outTotalLen & 0xff);
            outBuf[1] = (byte)(outTotalLen >> 8);
            // The log code is stored little-endian in bytes 2–3.
            outBuf[2] = (byte)(encMsg.LogCode & 0xff);
            outBuf[3] = (byte)((encMsg.LogCode >> 8));

            //encode OTA fields
            EncodeOTAField(outBuf, encMsg.Channel);
            // Channel, above, uses the default -1, so it is written only when its descriptor has a
            // positive Value. Direction, id and length pass computed values, which a positive
            // descriptor Value still overrides.
            EncodeOTAField(outBuf, encMsg.Direct, uDirect);
            EncodeOTAField(outBuf, encMsg.MsgId, msgID);
            EncodeOTAField(outBuf, encMsg.MsgLen, msgLen);
            
            //encode OTA user fields
            foreach (Decoder.OTAEncodeField otaF in encMsg.EncFields)
                EncodeOTAField(outBuf, otaF);

            return outBuf;
        }

        /// <summary>
        /// Writes one field at bit 96 + BitPos, choosing the 8-, 16- or 32-bit writer by width. It
        /// does nothing for widths of 0 or above 32, negative positions, a negative final value, or
        /// a field that would run past the buffer.
        /// </summary>
        private static void EncodeOTAField(byte[] iData, Decoder. OTAEncodeField otaField, long fieldValue = -1)
        {
            if (otaField.BitLen == 0 || otaField.BitPos < 0 || otaField.BitLen > 32)
                return;

            // The default -1 becomes all ones as UInt64 and reads back as -1 as Int64, so a field
            // with no value and no descriptor Value is skipped.
            UInt64 enValue = (UInt64)fieldValue;
            if (otaField.Value > 0)
                enValue = (UInt64)otaField.Value;
            if ((Int64)enValue < 0)
                return;

            int bitLen = otaField.BitLen;
            int bitPos = 12 * 8 + otaField.BitPos;
            // For example, BitPos 5 and BitLen 3 give bitPos 101, with last bit 103 in byte 12,
            // which must be inside iData.
            if (bitLen < 0 || (bitPos + bitLen - 1) / 8 >= iData.Length)
                return;

            if (otaField.BitLen <= 8)
                SetBit8(iData, bitPos, bitLen, (UInt32)enValue);
            else if (otaField.BitLen <= 16)
                SetBit16(iData, bitPos, bitLen, (UInt32)enValue);
            else if (otaField.BitLen <= 32)
                SetBit32(iData, bitPos, bitLen, (UInt32)enValue);
        }

        //由bit位置和长度以及值，编码到iData中
        private static void SetBit8(byte[] enBytes, int bitPosition, int bitLen, UInt32 iValue)
        {
            if (bitLen > (8))
                return;

            int iPos = bitPosition / 8;
            int bitPos = bitPosition % 8;
            int bitRemLen = bitPos + bitLen;
            // Keeps only the low bitLen bits. For example, bitLen 3 gives the mask 0x07.
            iValue &= (UInt32)(0xff >> (8 - bitLen));
            if (bitRemLen > 8)
            {
                enBytes[iPos + bitRemLen / 8] &= (Byte)(0xff << (8 - bitPos));

                enBytes[iPos] &= (Byte)(0xFF >> (bitRemLen - 8));
                enBytes[iPos + 1] |= (Byte)(iValue >> (bitRemLen - 8));     //enBytes[iPos + 1]一定会左移到下一位
                enBytes[iPos] |= (Byte)(iValue << (16 - bitRemLen));
            }
            else
            {
                // Within one byte, bits count from the most significant end. For example,
                // bitPosition 101 and length 3 give byte 12 at bit 5 and bitRemLen 8. The mask
                // 0xF8 clears the low three bits, and a value of 5 is ORed in unshifted.
                enBytes[iPos] &= (Byte)(0xff << (8 - bitPos) | 0xff >> bitRemLen);
                enBytes[iPos] |= (Byte)(iValue << (8 - bitRemLen));
            }
        }

        //由bit位置和长度以及值，编码到iData中
        private static void SetBit16(byte[] enBytes, int bitPosition, int bitLen, UInt32 iValue)
        {
            if (bitLen > 16)
                return;

            int iPos = bitPosition / 8;
            int bitPos = bitPosition % 8;
            int bitRemLen = bitPos + bitLen; //remain length
            // Keeps only the low bitLen bits of the value.
            iValue &= (UInt32)(0xffff >> (16 - bitLen));
            

            if (bitRemLen > 16)
            {
                UInt32 uTmp = iValue >> (bitRemLen - 16);
                enBytes[iPos + 2] |= (Byte)(0xFF & (uTmp >> 8));
                enBytes[iPos + 1] = (Byte)(0xFF & uTmp);
                enBytes[iPos] |= (Byte)(0xFF & (iValue << (24 - bitRemLen)));
            }
            else
            {
                // The shifted value is stored as a little-endian 16-bit word at iPos. For example,
                // bitPosition 96, length 16 and value 0x1234 assign 0x34 to byte 12 and OR 0x12
                // into byte 13.
                UInt32 uTmp = iValue << (16 - bitRemLen);
                enBytes[iPos + 1] |= (Byte)(0xFF & (uTmp >> 8));
                enBytes[iPos] = (Byte)(0xFF & uTmp);
            }
        }

        //由bit位置和长度以及值，编码到iData中
        private static void SetBit32(byte[] enBytes, int bitPosition, int bitLen, UInt32 iValue)
        {
            if (bitLen > 32)
                return;

            int iPos = bitPosition / 8;
            int bitPos = bitPosition % 8;
            int bitRemLen = bitPos + bitLen;
            iValue &= (UInt32)(UInt32.MaxValue >> (32 - bitLen));
            // Clears the bits of the first byte from bitPos onward and keeps the leading bitPos
            // bits.
            enBytes[iPos] &= (Byte)(0xff << (8 - bitPos));

            if (bitRemLen > 32)
            {
                UInt32 uTmp = (UInt32)(iValue >> (bitRemLen - 32));
                enBytes[iPos + 4] |= (Byte)(0xFF & (uTmp >> 24));
                enBytes[iPos + 3] = (Byte)(0xFF & (uTmp >> 16));
                enBytes[iPos + 2] = (Byte)(0xFF & (uTmp >> 8));
                enBytes[iPos + 1] = (Byte)(0xFF & uTmp);
                enBytes[iPos] |= (Byte)(0xFF & (iValue << (40 - bitRemLen)));
            }
            else if (bitRemLen > 24)
            {
                // Fields ending in the fourth byte are stored little-endian across four bytes. For
                // example, bitPosition 96, length 32 and value 0x12345678 give bytes 12–15 of
                // 0x78, 0x56, 0x34 and, ORed, 0x12.
                UInt32 uTmp = (UInt32)(iValue << (32 - bitRemLen));
                enBytes[iPos + 3] |= (Byte)(0xFF & (uTmp >> 24));
                enBytes[iPos + 2] = (Byte)(0xFF & (uTmp >> 16));
                enBytes[iPos + 1] = (Byte)(0xFF & (uTmp >> 8));
                enBytes[iPos] = (Byte)(0xFF & uTmp);
            }
            else
            {
                // Fields ending within three bytes are written the same way as SetBit16's
                // bitRemLen > 16 branch.
                UInt32 uTmp = (UInt32)(iValue >> (bitRemLen - 16));
                enBytes[iPos + 2] |= (Byte)(0xFF & (uTmp >> 8));
                enBytes[iPos + 1] = (Byte)(0xFF & uTmp);
                enBytes[iPos] |= (Byte)(0xFF & (iValue << (24 - bitRemLen)));
            }
        }
    }
}
