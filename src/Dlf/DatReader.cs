/*
 * Reads captured signalling trace packets, either from local .dat/.rct files (opened in place or
 * extracted from an archive) or from an HTTP log query, and turns each packet into a
 * DatPacketHeader. Open registers one BinaryReader per file in FileNameInfos, and
 * BuildPacketHeaders walks such a file packet by packet. The walk uses GetPacketLength to step,
 * GetLogCodeWithSubId to decode the time, interface and code, and ProcessPacketS1APId to pull
 * identity fields. AsyncQueryDataSource runs the same walk over a base64 buffer returned by the
 * server and caches that buffer and its file list by file id and query index. The format, picked
 * from the file name by GetFileFormat, decides byte order and field offsets. Close releases
 * readers and caches and is reached from Dispose and from the finalizer.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using DorveTia.IO.Packet;
using DorveTia.IO.dat;
using DorveTia.IO.Dlf;
using System.Threading.Tasks;
using DorveTia.Core.Services.LoggingService;
using DorveTia.Core.Services;
using System.Web.Script.Serialization;
using System.Net.Http;
using SevenZip;

namespace DorveTia.IO.Dlf
{
    /// <summary>
    /// Dat重放器
    /// </summary>
    public class DatReader : IRawDataReader, IDisposable
    {
        /// <summary>
        /// 跟踪开始时间
        /// </summary>
        private static DateTime TraceBeginTime = new DateTime(1970, 1, 1, 0, 0, 0, 0); //表示1970-01-01 00:00:00.000000000 UTC

        /// <summary>
        /// NR_NSA_CU的格式,每种subid的bit个数(位掩码 1-8)
        /// </summary>
        private static int[] M_CU_SCA_SubId2Len = { 2, 0, 0, 1, 3, 5, 2, 5 };
        /// <summary>
        /// NR_NSA_CU的格式,接subid偏移的位掩码(0-8)
        /// </summary>
        private static byte[] M_CU_SCA_BitMask = { 0, 128, 192, 224, 240, 248, 252, 254, 0xFF };

        /// <summary>
        /// NR_SCA_CMCC的格式,每种subid的bit个数(位掩码 1-8)
        /// </summary>
        private static int[] FM_CMCC_SCA_SubId2Len = { 2, 0, 0, 1, 3, 5, 2, 5 };
        /// <summary>
        /// NR_SCA_CMCC的格式,接subid偏移的位掩码(0-8)
        /// </summary>
        private static byte[] FM_CMCC_SCA_BitMask = { 0, 128, 192, 224, 240, 248, 252, 254, 0xFF };

        /// <summary>
        /// E6用,,位掩码(0-8)
        /// </summary>
        private static byte[] FM_QC_DLF_BitMask = { 0, 128, 192, 224, 240, 248, 252, 254, 0xFF };
        /// <summary>
        /// Indexed by the subsystem byte (0 to 7) in the FM_QC_DLF branch of GetLogCodeWithSubId;
        /// the entry becomes the value placed from bit 16 of the returned code.
        /// </summary>
        private static byte[] FM_QC_DLF_Subid1Map = { 0xA, 0x9, 0x9, 0xB, 0xC, 0xD, 0xE, 0xF };
        /// <summary>
        /// Indexed by subsystem; each entry is how many top bits of the byte at offset 4 form the
        /// FM_QC_DLF sub id. It selects the matching FM_QC_DLF_BitMask entry and a right shift of 8
        /// minus that count.
        /// </summary>
        private static byte[] FM_QC_DLF_Subid2Len = { 2, 0, 0, 1, 3, 5, 2, 5 };

        /// <summary>
        /// Whole decoded query buffers, keyed by (fileId, queryIndex) as passed to
        /// AsyncQueryDataSource. The header Offsets point into these buffers. The dictionary is
        /// created lazily there and set to null again by Close.
        /// </summary>
        public Dictionary<Tuple<long, int>, byte[]> DataCaches = null; //缓存每个文件的字节数据
        /// <summary>
        /// File entries (name, userId, end offset) from each query, under the same key as
        /// DataCaches; repeated queries with one key append to the existing list.
        /// </summary>
        public Dictionary<Tuple<long, int>, List<Tuple<string, long, long>>> FileListCaches = null; //缓存用户文件数据

        /// <summary>
        /// Path last passed to Open, stored as given.
        /// </summary>
        public string FileName;

        /// <summary>
        /// key=查询文件id + 查询索引; value=压缩包文件名，文件名
        /// </summary>
        public Dictionary<Tuple<long, int>, Tuple<string, string>> FileInfos = new Dictionary<Tuple<long, int>, Tuple<string, string>>();
        /// <summary>
        /// key=文件名,value=内存流
        /// </summary>
        public Dictionary<Tuple<string, string>, BinaryReader> FileNameInfos = new Dictionary<Tuple<string, string>,BinaryReader>();
        /// <summary>
        /// 是否是zip压缩包
        /// </summary>
        public bool IsZipFile = false;

        /// <summary>
        /// 打开文件
        /// </summary>
        /// <param name="fileName"></param>
        public void Open(string fileName)
        {
            FileName = fileName;
            // The extension alone decides the path, compared case-insensitively: .dat and .rct are
            // read in place under the key ("", path), and anything else is treated as an archive.
            // Opening the same path twice throws from Dictionary.Add on the duplicate key.
            if (string.Equals(Path.GetExtension(fileName), ".dat", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(fileName), ".rct", StringComparison.OrdinalIgnoreCase))
            {
                // FileShare.ReadWrite lets the file be opened while another process holds it for
                // writing; the stream stays open until Close disposes its reader.
                var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var fileNameInfo = new BinaryReader(fileStream);
                FileNameInfos.Add(new Tuple<string, string>("", fileName), fileNameInfo);
            }
            else
            {
                UZipFile(fileName);
                IsZipFile = true;
            }
        }

        /// <summary>
        /// Chooses the format from the upper-cased full path, so folder names count as well as the
        /// file name. An .rct extension is checked first: LTE_ gives HW_4G, NR_ gives HW_5G, and
        /// anything else gives FM_NOT_DEFINED without trying the vendor markers. Any other
        /// extension needs one of the two marker strings plus LTE_ or NR_. For example, a path
        /// containing the ZTE marker and LTE_ gives FM_CU_SCA_ZTE_4G. LTE_ is tested before NR_, so
        /// a name holding both gets the 4G format.
        /// </summary>
        public static DatFileFormat GetFileFormat(string fileName)
        {
            if (Path.GetExtension(fileName.ToLower()) == ".rct")
            {
                if (fileName.ToUpper().Contains("LTE_"))
                {
                    return DatFileFormat.FM_CU_SCA_HW_4G;
                }
                else if (fileName.ToUpper().Contains("NR_")) {
                    return DatFileFormat.FM_CU_SCA_HW_5G;
                }
            }
            else if (fileName.ToUpper().Contains("ZTE"))
            {
                if (fileName.ToUpper().Contains("LTE_"))
                {
                    return DatFileFormat.FM_CU_SCA_ZTE_4G;
                }
                else if (fileName.ToUpper().Contains("NR_"))
                {
                    return DatFileFormat.FM_CU_SCA_ZTE_5G;
                }
            }
            else if (fileName.ToUpper().Contains("HUAWEI"))
            {
                if (fileName.ToUpper().Contains("LTE_"))
                {
                    return DatFileFormat.FM_CU_SCA_HW_4G;
                }
                else if(fileName.ToUpper().Contains("NR_"))
                {
                    return DatFileFormat.FM_CU_SCA_HW_5G;
                }
            }


            return DatFileFormat.FM_NOT_DEFINED;
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex digits (two per byte through
        /// "x2"). UZipFile uses it so each archive path maps to the same temp folder on every Open.
        /// </summary>
        private string GetMD5WithString(string input)
        {
            System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            //用来存放加密后的数据
            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Extracts only the .dat and .rct entries of an archive into a temp folder named from the
        /// MD5 of the archive path. It then opens a reader for each entry under the key (archive
        /// path, entry name as stored in the archive).
        /// </summary>
        private void UZipFile(string fileName)
        {
            var extractPath = System.IO.Path.GetTempPath();
            var hashName = GetMD5WithString(fileName);
            extractPath = Path.Combine(extractPath, hashName);
            if (!Directory.Exists(extractPath))
            {
                Directory.CreateDirectory(extractPath);
            }


            // The full root gets a trailing separator so the StartsWith test below cannot match a
            // sibling folder whose name merely begins with the same hash.
            var extractRoot = Path.GetFullPath(extractPath);
            if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                extractRoot += Path.DirectorySeparatorChar;
            }

            using (var zip = new SevenZipExtractor(fileName))
            {
                for (int i = 0; i < zip.ArchiveFileData.Count; i++)
                {
                    var filePath = zip.ArchiveFileData[i].FileName;
                    // Entries with other extensions are neither extracted nor registered.
                    if (!string.Equals(Path.GetExtension(filePath), ".dat", StringComparison.OrdinalIgnoreCase) && 
                        !string.Equals(Path.GetExtension(filePath), ".rct", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Entry names are combined with the folder and resolved. A name such as
                    // "..\x.dat" resolves outside the root and is skipped rather than written.
                    var filePathOfTmp = Path.GetFullPath(Path.Combine(extractPath, filePath));
                    if (!filePathOfTmp.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A file left by an earlier Open of the same archive is reused as it stands
                    // instead of being extracted again.
                    if (!File.Exists(filePathOfTmp))
                    {
                        // Creates the subfolders that entries stored under nested directories need
                        // before the file stream can be created.
                        Directory.CreateDirectory(Path.GetDirectoryName(filePathOfTmp));
                        using (var unZipFileStream = new FileStream(filePathOfTmp, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            zip.ExtractFile(i, unZipFileStream);
                        }
                    }

                    // This key shape matches the values stored in FileInfos, which is how
                    // GetPacketLength and ReadDataByPosition find the reader for a query key.
                    var fileStream = new FileStream(filePathOfTmp, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    var fileNameInfo = new BinaryReader(fileStream);
                    FileNameInfos.Add(new Tuple<string, string>(fileName, filePath), fileNameInfo);

                }
            }
        }

        /// <summary>
        /// 移到下一个包，返回剩余的包数
        /// </summary>
        /// <returns></returns>
        public int Next(ref byte[] data, int beginIndex)
        {
            // Returns -1 for any input and leaves data unchanged.
            return -1;
        }

        /// <summary>
        /// 得到packet的长度
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="fileInfoKey"></param>
        /// <returns></returns>
        public int GetPacketLength(int pos, Tuple<long, int> fileInfoKey)
        {
            // Returns -1 when the query key has no file entry, and also when that entry has no
            // open reader.
            Tuple<string, string> fileInfo = null;
            if (!FileInfos.TryGetValue(fileInfoKey, out fileInfo))
            {
                return -1;
            }
            BinaryReader reader = null;
            if (!FileNameInfos.TryGetValue(fileInfo, out reader)) { 
                return -1;
            }

            var int16Buffer = new byte[2];
            // The format comes from Item2, the entry name or, for a file opened in place, its full
            // path.
            var fileFormat = GetFileFormat(fileInfo.Item2);

            // Two bytes are enough because only the length field at pos is read.
            return GetPacketLength(int16Buffer, pos, fileFormat, reader);
        }

        /// <summary>
        /// Reads the two length bytes at file offset pos into buffer[0] and buffer[1], overwriting
        /// the start of the caller's buffer, then decodes them.
        /// </summary>
        private int GetPacketLength(byte[] buffer, int pos, DatFileFormat fileFormat, BinaryReader reader)
        {
            ReadDataByPosition(buffer, pos, 2, reader);

            return GetPacketLength(buffer, fileFormat);
        }

        /// <summary>
        /// Decodes the two-byte length field at pos and adds 2 so the result also covers the field
        /// itself. Other formats return 0, which callers treat as a reason to stop.
        /// </summary>
        private int GetPacketLength(byte[] buffer, DatFileFormat fileFormat, int pos = 0) {
            
            int packetLength = 0;
            if (fileFormat == DatFileFormat.FM_CU_SCA_HW_4G || fileFormat == DatFileFormat.FM_CU_SCA_HW_5G)
            {
                // HW formats store the length high byte first: bytes 0x01 0x20 give 288 + 2 = 290.
                packetLength = (buffer[pos] << 8) + buffer[pos + 1] + 2;
            }
            else if ((fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ||
                       fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G))
            {
                // ZTE formats store it low byte first: the same bytes 0x01 0x20 give 0x2001 + 2 =
                // 8195.
                packetLength = (buffer[pos + 1] << 8) + buffer[pos + 0] + 2;
            }

            return packetLength;
        }

        /// <summary>
        /// 构建文件中所有包的包头
        /// </summary>
        /// <param name="headers"></param>
        public void BuildPacketHeaders(List<DatPacketHeader> headers, BinaryReader reader, DatFileFormat fileFormat)
        {
            // The largest length two bytes can give is 65535 + 2 = 65537, so any single packet
            // fits in this buffer.
            const int STRUCT_SIZE = 100000;
            byte[] tmpBuffer = new byte[STRUCT_SIZE];

            //计算Packet Buffer的起始位置
            //Version[i] * 49 + 0x44
            ReadDataByPosition(tmpBuffer, 67, 1, reader);
            // The byte at offset 67 is multiplied by 49 and added to 68 (0x44) to find the first
            // packet. For example, a value of 2 puts it at 68 + 98 = 166.
            int curPos = 68 + tmpBuffer[0] * 49;
            long fileLen = reader.BaseStream.Length;
            while (curPos < fileLen)
            {
                int packLength = GetPacketLength(tmpBuffer, curPos, fileFormat, reader);
                // A zero length comes from an unrecognised format or a zero field; the walk ends,
                // keeping the headers already added.
                if (packLength == 0) return; //错误，稳妥起见直接返回

                // A last packet running past the end of the file is not added.
                if (curPos + packLength > fileLen)
                {
                    return; //文件不合法
                }

                // The whole packet lands at index 0, so the offsets GetLogCodeWithSubId and
                // ProcessPacketS1APId read with pos 0 are relative to the packet start.
                ReadDataByPosition(tmpBuffer, curPos, packLength, reader);

                DatPacketHeader packetHeader = new DatPacketHeader();

                uint logCode = 0;
                // The return value is the combined code, with logCode in the low 16 bits and the
                // sub id above. Zero means an error or an unmatched format, and then the plain
                // logCode is stored.
                uint subId = GetLogCodeWithSubId(tmpBuffer, fileFormat, packetHeader,ref logCode);
                if (subId == 0)
                {
                    packetHeader.LogCode = logCode;
                    // Offset is the file position of the packet's length field, which
                    // ReadDataByPosition can later seek to.
                    packetHeader.Offset = curPos;
                }
                else
                {
                    packetHeader.LogCode = subId;
                    packetHeader.Offset = curPos;
                    // This must follow GetLogCodeWithSubId, because the 0x2003 and 0x2012 cases
                    // branch on the Direction it has just set.
                    ProcessPacketS1APId(tmpBuffer, packetHeader, subId, fileFormat);
                }

                headers.Add(packetHeader);
                curPos += packLength;
            }
        }

        #region LTE
        /// <summary>
        /// Fills a PacketHeader for the packet at startPos in a caller buffer. It uses a throwaway
        /// DatPacketHeader to run the decoder, then copies the low 16 bits of logCode into
        /// MessageId and the millisecond time into TimeStamp.
        /// </summary>
        public void BuildPacketHeader(byte[] buffer, PacketHeader packetHeader, DatFileFormat fileFormat, int startPos)
        {
            packetHeader.Length = (short)GetPacketLength(buffer, fileFormat, startPos);

            var datHeader = new DatPacketHeader();
            uint logCode = 0;
            uint subId = GetLogCodeWithSubId(buffer, fileFormat, datHeader, ref logCode, startPos);
            if (subId == 0)
            {
                packetHeader.MessageId = (ushort)logCode;
            }
            else
            {
                packetHeader.MessageId = (ushort)logCode;
            }
            packetHeader.TimeStamp = datHeader.TimeStamp;

        }

        /// <summary>
        /// Reads identity fields at fixed offsets from the packet start, chosen by the low 16 bits
        /// of the combined code. The 0x20x1 to 0x2004 cases read little-endian only for
        /// FM_CU_SCA_ZTE_4G, and the 0x2011 to 0x2052 cases only for FM_CU_SCA_ZTE_5G. Every other
        /// format reads big-endian, and single-byte fields are read directly. A code with no case,
        /// such as 0x2101 from an HW_4G record type other than 6, leaves the header unchanged.
        /// </summary>
        private void ProcessPacketS1APId(byte[] buffer, DatPacketHeader packetHeader, uint subId, DatFileFormat fileFormat, int pos = 0)
        {
            // Example: a combined code of 0x52002 masks to 0x2002, so sub id 5 with logCode 0x2002
            // takes the second case.
            var msgType = subId & 0xFFFF;
            if (msgType == 0x2001)
            {
                packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 20) : GetUInt16(buffer, pos + 20);
                packetHeader.ChannelType = buffer[pos + 22];
                packetHeader.CRNTI = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 23) : GetUInt16(buffer, pos + 23);
                packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 25) : GetUInt32(buffer, pos + 25);
                packetHeader.MMEGroupId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 29) : GetUInt16(buffer, pos + 29);
                packetHeader.MMECode = buffer[pos + 31];
            }
            else if (msgType == 0x2002)
            {
                // A type byte sits at offset 16, which moves the eNB and sector ids one byte later
                // than in 0x2001. The remaining fields are only filled when the type is 2.
                var initUEMessageType = buffer[pos + 16];
                packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 17) : GetUInt32(buffer, pos + 17);
                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 21) : GetUInt16(buffer, pos + 21);
                if (initUEMessageType == 2)
                {
                    packetHeader.ChannelType = buffer[pos + 17];
                    packetHeader.CRNTI = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 23) : GetUInt16(buffer, pos + 23);
                    packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 25) : GetUInt32(buffer, pos + 25);
                    packetHeader.MMEGroupId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 29) : GetUInt16(buffer, pos + 29);
                    packetHeader.MMECode = buffer[pos + 31];
                }
            }
            else if (msgType == 0x2003)
            {
                
                // Direction 2 stores the destination eNB first (offset 16) and this eNB second
                // (offset 20); any other direction has the reverse order.
                if (packetHeader.Direction == 2)
                {
                    packetHeader.DestinationENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                    packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 20) : GetUInt32(buffer, pos + 20);
                }
                else 
                {
                    packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                    packetHeader.DestinationENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 20) : GetUInt32(buffer, pos + 20);
                }

                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 24) : GetUInt16(buffer, pos + 24);
                packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 26) : GetUInt32(buffer, pos + 26);
                packetHeader.ENBUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 30) : GetUInt32(buffer, pos + 30);
                packetHeader.MMEGroupId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 34) : GetUInt16(buffer, pos + 34);
                packetHeader.MMECode = buffer[pos + 36];

            }
            else if (msgType == 0x2004)
            {
                
                // For FM_CU_SCA_ZTE_4G every field here sits 24 bytes further in than for the
                // other formats, for example the eNB id at 53 instead of 29.
                packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 53) : GetUInt32(buffer, pos + 29);
                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 57) : GetUInt16(buffer, pos + 33);
                packetHeader.MMEGroupId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt16(buffer, pos + 59) : GetUInt16(buffer, pos + 35);
                packetHeader.MMECode = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? buffer[pos + 61] : buffer[pos + 37];
                packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 62) : GetUInt32(buffer, pos + 38);
                packetHeader.ENBUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 66) : GetUInt32(buffer, pos + 42);
            }
            else if (msgType == 0x2011)
            {
                packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 20) : GetUInt16(buffer, pos + 20);
                packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 22) : GetUInt32(buffer, pos + 22);
                // The AMF UE NGAP id is a five-byte value spanning offsets 26 to 30, so the region
                // id follows at 31.
                packetHeader.AMFUENGAPId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTELong(buffer, pos + 26) : GetLong(buffer, pos + 26);
                packetHeader.AMFRegionId = buffer[pos + 31];
                packetHeader.AMFSetId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 32) : GetUInt16(buffer, pos + 32);
                packetHeader.AMFPointer = buffer[pos + 34];
            }
            else if (msgType == 0x2012)
            {
                // The same direction swap as 0x2003, with the two four-byte ids at offsets 16 and
                // 21.
                if (packetHeader.Direction == 2)
                {
                    packetHeader.DestinationENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                    packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 21) : GetUInt32(buffer, pos + 21);
                }
                else
                {
                    packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                    packetHeader.DestinationENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 21) : GetUInt32(buffer, pos + 21);
                }

                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 25) : GetUInt16(buffer, pos + 25);
                packetHeader.AMFUENGAPId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTELong(buffer, pos + 27) : GetLong(buffer, pos + 27);
                packetHeader.AMFRegionId = buffer[pos + 32];
                packetHeader.AMFSetId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 33) : GetUInt16(buffer, pos + 33);
                packetHeader.AMFPointer = buffer[pos + 35];
            }
            else if (msgType == 0x2051)
            {
                packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 16) : GetUInt32(buffer, pos + 16);
                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 20) : GetUInt16(buffer, pos + 20);
                packetHeader.ChannelType = buffer[pos + 22];
                packetHeader.CRNTI = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 23) : GetUInt16(buffer, pos + 23);
                packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 25) : GetUInt32(buffer, pos + 25);
                packetHeader.AMFUENGAPId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTELong(buffer, pos + 29) : GetLong(buffer, pos + 29);
                packetHeader.AMFRegionId = buffer[pos + 34];
                packetHeader.AMFSetId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 35) : GetUInt16(buffer, pos + 35);
                packetHeader.AMFPointer = buffer[pos + 37];
            }
            else if (msgType == 0x2052)
            {
                packetHeader.ENBId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 17) : GetUInt32(buffer, pos + 17);
                packetHeader.SectorId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 21) : GetUInt16(buffer, pos + 21);
                packetHeader.CRNTI = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 23) : GetUInt16(buffer, pos + 23);
                packetHeader.MMEUES1APId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 25) : GetUInt32(buffer, pos + 25);
                packetHeader.AMFUENGAPId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTELong(buffer, pos + 29) : GetLong(buffer, pos + 29);
                packetHeader.AMFRegionId = buffer[pos + 34];
                packetHeader.AMFSetId = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt16(buffer, pos + 35) : GetUInt16(buffer, pos + 35);
                packetHeader.AMFPointer = buffer[pos + 37];
            }
        }

        #endregion

        #region 5G

        /// <summary>
        /// Little-endian 32-bit read: bytes 01 02 03 04 give 0x04030201.
        /// </summary>
        public uint GetZTEUInt32(byte[] buffer, long offset)
        {
            return ((uint)buffer[offset + 3] << 24) + ((uint)buffer[offset + 2] << 16) + ((uint)buffer[offset + 1] << 8) + ((uint)buffer[offset]);
        }

        /// <summary>
        /// Five-byte little-endian read with the byte at offset + 4 as the highest byte. The low
        /// four bytes are summed as int, which turns negative when offset + 3 is 0x80 or more.
        /// Masking with the uint literal 0xFFFFFFFF widens to long and drops that sign extension,
        /// so 00 00 00 80 00 gives 2147483648.
        /// </summary>
        public long GetZTELong(byte[] buffer, long offset)
        {
            return (((long)buffer[offset + 4]) << 32) + (((((((int)buffer[offset + 3]) << 24) + ((int)buffer[offset + 2] << 16) + ((int)buffer[offset + 1] << 8) + ((int)buffer[offset]))) & 0xFFFFFFFF));
        }

        /// <summary>
        /// Little-endian 16-bit read: bytes 0x34 0x12 give 0x1234.
        /// </summary>
        public ushort GetZTEUInt16(byte[] buffer, long offset)
        {
            return (ushort)((buffer[offset + 1] << 8) + (buffer[offset]));
        }

        /// <summary>
        /// Big-endian 32-bit read: bytes 01 02 03 04 give 0x01020304.
        /// </summary>
        public uint GetUInt32(byte[] buffer, long offset)
        {
            return ((uint)buffer[offset] << 24) + ((uint)buffer[offset + 1] << 16) + ((uint)buffer[offset + 2] << 8) + buffer[offset + 3];
        }

        /// <summary>
        /// Five-byte big-endian read: the byte at offset is shifted by 32, and the next four bytes
        /// are masked the same way as in GetZTELong. For example, bytes 01 00 00 00 02 give
        /// 4294967298.
        /// </summary>
        public long GetLong(byte[] buffer, long offset)
        {
            return (((long)buffer[offset]) << 32) + (((((((int)buffer[offset + 1]) << 24) + ((int)buffer[offset + 2] << 16) + ((int)buffer[offset + 3] << 8) + ((int)buffer[offset + 4]))) & 0xFFFFFFFF));
        }

        /// <summary>
        /// Big-endian 16-bit read: bytes 0x12 0x34 give 0x1234.
        /// </summary>
        public ushort GetUInt16(byte[] buffer, long offset) {
            return (ushort)((buffer[offset] << 8) + buffer[offset + 1]);
        }
        
        /// <summary>
        /// Decodes the record at pos, fills timing, interface and direction fields on the header,
        /// sets logCode, and returns logCode plus the sub id shifted left 16. The 4G formats set
        /// MobileMode to 2 and the 5G formats to 3; FM_CMCC_SCA and FM_QC_DLF leave it unset. The
        /// return is 0 on the range checks below or for a format with no branch, and callers then
        /// store logCode instead.
        /// </summary>
        public uint GetLogCodeWithSubId(byte[] buffer, DatFileFormat fileFormat, DatPacketHeader packetHeader, ref uint logCode, int pos = 0)
        {
            if (fileFormat == DatFileFormat.FM_CU_SCA_HW_4G || fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G)
            {
                packetHeader.MobileMode = 2;
            }
            else if (fileFormat == DatFileFormat.FM_CU_SCA_HW_5G || fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G) {
                packetHeader.MobileMode = 3;
            }

            uint code = 0;
            if (DatFileFormat.FM_CU_SCA_ZTE_4G == fileFormat ||
                DatFileFormat.FM_CU_SCA_HW_4G == fileFormat)
            {
                // 4G layout: record type at 3, seconds at 4, nanoseconds at 8, network element at
                // 12, interface at 13 and direction at 14.
                uint recordType = buffer[pos + 3];
                long timeSec = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 4) : GetUInt32(buffer, pos + 4);
                long timeNSec = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_4G ? GetZTEUInt32(buffer, pos + 8) : GetUInt32(buffer, pos + 8);
                // Example: 10 seconds and 2,500,000 ns give 10002 ms and 10,002,500,000 ns.
                // Integer division drops the sub-millisecond part from TimeStamp only.
                long millSec = timeSec * 1000 + timeNSec / 1000000;
                long nanoSec = timeSec * 1000000000 + timeNSec;

                packetHeader.TimeStamp = millSec;
                packetHeader.Nanosecond = nanoSec;
                packetHeader.NetElement = buffer[pos + 12];

                ushort interFace = buffer[pos + 13];
                packetHeader.Interface = interFace;
                packetHeader.Direction = buffer[pos + 14];

                if (DatFileFormat.FM_CU_SCA_HW_4G == fileFormat)
                {
                    // HW_4G with record type 6 and interface 3 gives 0x2003; any other record type
                    // gives 0x2103. The ZTE format always uses 0x2000 plus the interface.
                    if (6 == recordType)
                    {
                        logCode = 0x2000u + interFace;
                    }
                    else
                    {
                        logCode = 0x2100u + interFace;
                    }
                }
                else
                {
                    logCode = 0x2000u + interFace;
                }

                long subId = 0;
                if (interFace == 1)
                {
                    uint realSubIdLen = 0;
                    uint subIdFlag = buffer[pos + 22];
                    // The flag indexes an eight-entry table, so values above 7 return 0. logCode
                    // is already set by then, so the caller still gets a usable LogCode.
                    if (subIdFlag > 7)
                    {
                        //错误
                        return 0;
                    }

                    // When byte 2 is 3, the sub id byte is at 32. Otherwise byte 32 holds a count
                    // of bytes to skip, so the sub id byte is at 32 + count + 1.
                    if (buffer[pos + 2] == 3)
                    {
                        // 没有头
                        realSubIdLen = 32;
                    }
                    else
                    {
                        realSubIdLen = (uint)(buffer[pos + 32] + 32 + 1);
                    }

                    // Takes the top n bits of the sub id byte, where n comes from the flag, and
                    // stores them above the flag. For example, flag 4 gives n = 3 and mask 224;
                    // byte 0xA0 gives 160 >> 5 = 5, so subId = 4 + (5 << 4) = 84.
                    int remainSubId = (buffer[pos + realSubIdLen] & M_CU_SCA_BitMask[M_CU_SCA_SubId2Len[subIdFlag]]) >> (8 - M_CU_SCA_SubId2Len[subIdFlag]);
                    subId = subIdFlag + (remainSubId << 4);
                }
                else if (interFace == 2)
                {
                    // Interface 2 keeps its sub id in the single byte at offset 16.
                    subId = buffer[pos + 16];

                }
                else if (interFace == 3 || interFace == 4)
                {
                    //重要的跟踪消息
                    int temp1 = 1 + buffer[pos + 15];
                    // The byte at 15 plus one is skipped. Bits 5 and 6 of the next byte give len1,
                    // and the byte after that gives type1. For example, 2 at offset 15, 0x40 at 18
                    // and 7 at 19 give 7 * 3 + 2 = 23.
                    int len1 = (buffer[pos + 15 + temp1] & 0x60) >> 5;
                    byte type1 = buffer[pos + 15 + temp1 + 1];
                    subId = type1 * 3 + len1;
                }

                // Casting to uint keeps only the low 16 bits of subId above logCode. Example:
                // logCode 0x2002 with subId 5 gives 0x52002.
                code = logCode + (uint)(subId << 16);
            }
            else if (DatFileFormat.FM_CU_SCA_ZTE_5G == fileFormat ||
                     DatFileFormat.FM_CU_SCA_HW_5G == fileFormat) {

                // 5G layout is one byte shorter at the front: seconds at 3, nanoseconds at 7,
                // element at 11, interface at 12 and direction at 13; the variable fields start at
                // 14.
                long timeSec = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 3) : GetUInt32(buffer, pos + 3);
                long timeNSec = fileFormat == DatFileFormat.FM_CU_SCA_ZTE_5G ? GetZTEUInt32(buffer, pos + 7) : GetUInt32(buffer, pos + 7);
                long millSec = timeSec * 1000 + timeNSec / 1000000;
                long nanoSec = timeSec * 1000000000 + timeNSec;

                packetHeader.TimeStamp = millSec;
                packetHeader.Nanosecond = nanoSec;
                packetHeader.NetElement = buffer[pos + 11];

                ushort interFace = buffer[pos + 12];
                packetHeader.Interface = interFace;
                packetHeader.Direction = buffer[pos + 13];

                uint curpos1 = 14;
                // Interfaces 17 and 18 keep this default, giving 0x2011 and 0x2012, while 1 and 2
                // override it below. These four values are the 5G cases ProcessPacketS1APId reads.
                logCode = 0x2000u + interFace;


                long subId = 0;
                if (1 == interFace)
                {
                    logCode = 0x2051;
                    uint realSubIdLen = 0;
                    // The byte at 14 plus one is the distance from 14 to the sub id byte, and the
                    // channel subtype at 22 plays the role the 4G flag plays.
                    uint subIdFlag = buffer[pos + curpos1] + 1u;
                    byte chanSubType = buffer[pos + (int)curpos1 + 8];
                    if (chanSubType > 7)
                    {
                        //错误
                        return 0;
                    }
                    realSubIdLen = curpos1 + subIdFlag;
                    int remainSubId = (buffer[pos + realSubIdLen] & FM_CMCC_SCA_BitMask[M_CU_SCA_SubId2Len[chanSubType]]) >> (8 - M_CU_SCA_SubId2Len[chanSubType]);
                    subId = chanSubType + (remainSubId << 4);

                }
                else if (2 == interFace)
                {
                    logCode = 0x2052;
                    // Interface 2 keeps its sub id in the byte at 15.
                    subId = buffer[pos + curpos1 + 1];

                }
                else if (interFace == 17)
                {
                    //重要的跟踪消息
                    int temp1 = 1 + buffer[pos + curpos1];
                    // Same skip-then-read scheme as the 4G interfaces 3 and 4, counted from offset
                    // 14.
                    int len1 = (buffer[pos + (int)curpos1 + temp1] & 0x60) >> 5;
                    byte type1 = buffer[pos + (int)curpos1 + temp1 + 1];
                    subId = type1 * 3 + len1;

                }
                else if (interFace == 18)
                {
                    //重要的跟踪消息
                    int temp1 = 1 + buffer[pos + curpos1];
                    int len1 = (buffer[pos + (int)curpos1 + temp1] & 0x60) >> 5;
                    uint type1 = buffer[pos + (int)curpos1 + temp1 + 1];
                    subId = type1 * 3 + len1;

                }
                code = logCode + (uint)(subId << 16);
            }
            else if (DatFileFormat.FM_CMCC_SCA == fileFormat)
            {
                // This format records only the interface and code, with no timestamp, direction or
                // MobileMode.
                ushort interFace = buffer[pos + 13];
                packetHeader.Interface = interFace;

                long subId = 0;
                if (interFace == 1)
                {
                    long realSubIdLen = 0;
                    // Interfaces 1 and 2 use the fixed codes 0x200 and 0x201, with the sub id
                    // decoded as in the 4G path.
                    logCode = 0x200;
                    uint subIdFlag = buffer[pos + 22];
                    if (buffer[pos + 2] == 3)
                    {
                        // 没有头
                        realSubIdLen = 32;
                    }
                    else
                    {
                        realSubIdLen = buffer[pos + 32] + 32 + 1;
                    }

                    if (subIdFlag > 7)
                    {
                        //错误
                        return 0;
                    }

                    int remainSubId = (buffer[pos + realSubIdLen] & FM_CMCC_SCA_BitMask[FM_CMCC_SCA_SubId2Len[subIdFlag]]) >> (8 - FM_CMCC_SCA_SubId2Len[subIdFlag]);
                    subId = subIdFlag + (remainSubId << 4);
                }
                else if (interFace == 2)
                {
                    logCode = 0x201;
                    subId = buffer[pos + 16];
                }
                else if (interFace == 3)
                {
                    // For interface 3 the byte at 26 is a skip length and is used only below 8.
                    // The decoded type and length go into logCode itself, so subId stays 0. A
                    // length of 8 or more leaves logCode as the caller passed it, which is 0 in
                    // this class, and the code is then 0.
                    uint curpos1 = 26;
                    uint tubesize = buffer[pos + curpos1];
                    if (tubesize < 8)
                    {
                        curpos1 = curpos1 + 1 + tubesize;
                        int len1 = (buffer[pos + (int)curpos1] & 0x60) >> 5;
                        byte type1 = buffer[pos + curpos1 + 1];
                        logCode = 0x202 + type1 * 3u + (uint)len1;
                    }
                }
                else
                {
                    // Any other interface falls back to 0x2000 plus the interface number, with sub
                    // id 0.
                    logCode = 0x2000u + interFace;
                }

                code = logCode + (uint)(subId << 16);
            }
            else if (fileFormat == DatFileFormat.FM_QC_DLF)
            {
                // Interface is byte 2 and subsystem is byte 3, and the subsystem is also kept as
                // ChannelType.
                ushort interFace = buffer[pos + 2];
                packetHeader.Interface = interFace;

                ushort subsystem = buffer[pos + 3];
                packetHeader.ChannelType = subsystem;

                // Only interface 0 with a subsystem of 7 or less gets the 0xB0C0 code. Anything
                // else leaves code at 0.
                if (interFace == 0)
                {
                    if (!(subsystem > 7))
                    {
                        logCode = 0xB0C0;
                    }
                }

                if (logCode == 0xB0C0)
                {
                    // The subsystem, already limited to 0 to 7, picks the value placed at bit 16.
                    uint subId1 = FM_QC_DLF_Subid1Map[subsystem];
                    int subIdLen = 4;
                    long tempSubId;

                    // Subsystem 3 always gets a zero sub id.
                    if (3 == subsystem)
                    {
                        tempSubId = 0;
                    }
                    else
                    {
                        // Takes the top n bits of the byte at offset 4, with n taken from
                        // FM_QC_DLF_Subid2Len for the subsystem.
                        tempSubId = (buffer[pos + subIdLen] & FM_QC_DLF_BitMask[FM_QC_DLF_Subid2Len[subsystem]]) >> (8 - FM_QC_DLF_Subid2Len[subsystem]);

                        // When the mapped value is 15 and the first read gives 16 or more, the
                        // byte is reread as its top five bits shifted right by 2. Results of 48 or
                        // more become 60. For example, byte 0xC0 first gives 24, then 192 >> 2 =
                        // 48, then 60.
                        if (subId1 == 15 && tempSubId >= 16)
                        {
                            tempSubId = (buffer[pos + subIdLen] & FM_QC_DLF_BitMask[5]) >> 2;
                            if (tempSubId >= 48) tempSubId = 60;
                        }

                    }

                    // Example: tempSubId 60 with mapped value 15 gives (60 << 20) + (15 << 16) +
                    // 0xB0C0.
                    code = (uint)(tempSubId << 20) + (subId1 << 16) + 0xB0C0;

                }
            }

            // Zero here means an error, an unmatched format, or an FM_QC_DLF packet outside the
            // accepted interface and subsystem.
            return code;
        }

        /// <summary>
        /// 1）使用http查询指定时间范围文件
        /// 2）返回文件数据
        /// </summary>
        /// <param name="messageAddress"></param>
        /// <param name="messagePort"></param>
        /// <param name="parameters"></param>
        /// <param name="printInfo"></param>
        /// <param name="version"></param>
        /// <param name="queryVersion">查询接口版本</param>
        /// <returns></returns>
        public async Task<Dictionary<Tuple<long, int>, List<DatPacketHeader>>> AsyncQueryDataSource(string messageAddress, int messagePort,
            Dictionary<string, object> parameters,
            string printInfo, ulong version, int queryVersion, int queryIndex, HashSet<Tuple<long, long>> hasPacketHeaders, long fileId = -1 , long userId = -1
            )
        {
            // Null parameters return null before any request is made.
            if (parameters == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            // Builds "key=value" pairs joined by "&". A null value leaves an empty value, and
            // other values are appended as their Convert.ToString text.
            foreach (var parameter in parameters)
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }

                builder.Append(parameter.Key);
                builder.Append("=");
                if (parameter.Value == null)
                {
                    builder.Append(string.Empty);
                }
                else
                {
                    var value = Convert.ToString(parameter.Value);
                    builder.Append(value);
                }
            }

            // queryVersion picks the fetch_log_v endpoint, and logmask=0 is always appended after
            // the caller's parameters.
            var url = string.Format("http://{0}:{1}/logquery/fetch_log_v{2}?{3}&logmask=0",
                messageAddress, messagePort, queryVersion, builder);

            //打印查询索引和跟踪ID
            if (!string.IsNullOrEmpty(printInfo))
            {
                // The version and full URL are appended to printInfo and logged only when
                // printInfo is non-empty; the extended text is also used in the catch block.
                printInfo += string.Format(":  Version:{0}\n {1}", version, url);
                LoggingService.Error(printInfo,true);
            }

            try
            {
                // A new HttpClient is made and disposed for each call.
                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(url);
                    var jsonData = await response.Content.ReadAsStringAsync();

                    //反序列化
                    var serializer = new JavaScriptSerializer();
                    // A body that isn't a JSON object makes this cast or a later lookup throw, and
                    // the catch then returns null.
                    var json = (Dictionary<string, object>)serializer.DeserializeObject(jsonData);
                    if (!json.ContainsKey("data"))
                    {
                        return null;
                    }

                    var data = json["data"] as Dictionary<string, object>;
                    if (data == null)
                    {
                        return null;
                    }

                    // The indexer throws KeyNotFoundException when rawData is absent, which is
                    // caught, while a present null value returns null here.
                    var rawData = data["rawData"];
                    if (rawData == null)
                    {
                        return null;
                    }

                    // The decoded buffer holds the packets of every listed file back to back.
                    var buffer = Convert.FromBase64String(Convert.ToString(rawData));

                    // A fileList that is present but not an array skips the loop. The result is
                    // then an empty dictionary, and the buffer is still cached.
                    var fileList = data["fileList"] as object[];

                    // pos is shared across all files, so each entry's end offset is absolute
                    // within the buffer and entries must follow buffer order.
                    int pos = 0;
                    var length = buffer.Length;
                    var headerInfos = new Dictionary<Tuple<long, int>, List<DatPacketHeader>>();
                    List<Tuple<string, long, long>> fileInfoLists = new List<Tuple<string, long, long>>();
                    if (fileList != null && fileList.Length > 0)
                    {
                        for (int i = 0; i < fileList.Length; i++)
                        {
                            var fileInfo = fileList[i];
                            var info = Convert.ToString(fileInfo);
                            // Each entry is a string "id,name,endOffset". An entry with fewer than
                            // three parts, or with parts that are not numbers, throws and ends the
                            // call with null.
                            var infos = info.Split(",".ToCharArray());
                            var curFileId = Convert.ToInt64(infos[0]);
                            var fileName = infos[1];
                            var fileFormat = DatReader.GetFileFormat(fileName);
                            var endPos = Convert.ToInt32(infos[2]);

                            // Headers are grouped by (file id, queryIndex), so entries repeating
                            // an id add to the same list.
                            var key = new Tuple<long, int>(curFileId, queryIndex);
                            List<DatPacketHeader> headers;
                            if (!headerInfos.TryGetValue(key, out headers))
                            {
                                headers = new List<DatPacketHeader>();
                                headerInfos.Add(key, headers);
                            }

                            fileInfoLists.Add(new Tuple<string, long, long>(fileName, userId, endPos));
                            while (pos < endPos && pos < length)
                            {
                                // Each packet is preceded by a four-byte big-endian index, and the
                                // length field starts right after it.
                                var packetIndex = GetUInt32(buffer, pos);
                                pos += 4;
                                var packLength = GetPacketLength(buffer, fileFormat, pos);
                                // Headers already built for the same (file id, packet index) are
                                // skipped. New keys are recorded before the validity checks, so a
                                // key whose packet then fails those checks is still recorded.
                                if (hasPacketHeaders != null)
                                {
                                    //如果包已经构建过直接跳过
                                    var packetHeaderKey = new Tuple<long, long>(curFileId, packetIndex);
                                    if (hasPacketHeaders.Contains(packetHeaderKey))
                                    {
                                        pos += packLength;
                                        continue;
                                    }

                                    hasPacketHeaders.Add(packetHeaderKey);
                                } 
                                
                                // A zero length or an overrun ends only the current file; the next
                                // entry resumes from the same pos.
                                if (packLength == 0)
                                {
                                    break; //错误，稳妥起见直接返回
                                }

                                if (pos + packLength > endPos)
                                {
                                    break; //文件不合法
                                }

                                var packetHeader = new DatPacketHeader()
                                {
                                 
                                    QueryIndex = queryIndex,
                                };
         
                                uint logCode = 0;
                                // Passing pos makes every offset read relative to the packet
                                // inside the shared buffer. Offset stores that buffer position,
                                // which indexes the buffer kept in DataCaches.
                                uint subId = GetLogCodeWithSubId(buffer, fileFormat, packetHeader, ref logCode,pos);
                                if (subId == 0)
                                {
                                    packetHeader.LogCode = logCode;
                                    packetHeader.Offset = pos;
                                }
                                else
                                {
                                    packetHeader.LogCode = subId;
                                    packetHeader.Offset = pos;
                                    ProcessPacketS1APId(buffer, packetHeader, subId, fileFormat, pos);
                                }

                                headers.Add(packetHeader);
                                pos += packLength;
                            }
                            headers = null;
                        }
                    }

                    if (DataCaches == null)
                    {
                        DataCaches = new Dictionary<Tuple<long, int>, byte[]>();
                    }

                    // The cache key uses the fileId argument (default -1), not the ids from
                    // fileList. Another query with the same key replaces the buffer, while its
                    // file list entries are appended.
                    var fileInfoKey = new Tuple<long, int>(fileId, queryIndex);
                    DataCaches[fileInfoKey] = buffer;

                    if (FileListCaches == null)
                    {
                        FileListCaches = new Dictionary<Tuple<long, int>, List<Tuple<string,long, long>>>();
                    }

                    List<Tuple<string, long, long>> fileInfosCaches;
                    if (FileListCaches.TryGetValue(fileInfoKey, out fileInfosCaches))
                    {
                        fileInfosCaches.AddRange(fileInfoLists);
                    }
                    else {
                        FileListCaches.Add(fileInfoKey, fileInfoLists);
                    }             

                    return headerInfos;
                }
            }
            catch (Exception ex)
            {
                // Network, JSON, base64 and parse failures all end here: they are logged and the
                // method returns null.
                LoggingService.Error("Async Query Data Source failed:" + ex, false);
                //显示错误数据信息
                if (!string.IsNullOrEmpty(printInfo))
                {
                    // The inner exception's message is preferred because it usually holds the
                    // underlying network error text.
                    string resultMessage = (ex.InnerException != null) ? ex.InnerException.Message : null;
                    if (string.IsNullOrEmpty(resultMessage))
                    {
                        resultMessage = ex.Message;
                    }

                    printInfo = printInfo + "\nResult:" + resultMessage;

                    LoggingService.Error(printInfo, true);
                }
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Disposes every reader and clears both file maps, then drops both caches; any exception
        /// is swallowed, so Dispose and the finalizer never throw from here.
        /// </summary>
        public void Close()
        {
            try
            {
                foreach (var item in FileNameInfos)
                {
                    item.Value.Close();
                    item.Value?.Dispose();
                }
                // 释放所有读取器
                if (FileNameInfos != null)
                {
                    foreach (BinaryReader disposable in FileNameInfos.Values)
                    {
                        disposable.Dispose();
                    }
                }

                // The dictionaries are cleared rather than set to null, so Open can be called
                // again on the same instance afterwards.
                FileNameInfos?.Clear();
                FileInfos?.Clear();
                DataCaches = null;
                FileListCaches = null;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs Close when the instance is collected, so readers are released even without a
        /// Dispose call.
        /// </summary>
        ~DatReader()
        {
            Close();
        }

        /// <summary>
        /// Same effect as Close.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #region Stub
        /// <summary>
        /// GetPosition, GetLength and the plain ReadData overloads return -1; GotoPosition, Write
        /// and EditData do nothing.
        /// </summary>
        public long GetPosition()
        {
            return -1;
        }

        public void GotoPosition(long pos)
        {
        }

        public void Write(byte[] data, int offset, int size)
        {
        }

        public void EditData(int length, byte[] mGPSBuffer, int bytesNum)
        { }

        public long GetLength()
        {
            return -1;
        }

        public int ReadData(byte[] data, int offset, int length)
        {
            return -1;
        }

        /// <summary>
        /// Returns -1; reads go through the overloads that take a query key or a reader.
        /// </summary>
        public int ReadDataByPosition(byte[] data, int position, int length)
        {
            return -1;
        }

        /// <summary>
        /// Resolves the query key to (archive, entry) and then to its reader, returning -1 when
        /// either lookup misses.
        /// </summary>
        public int ReadDataByPosition(byte[] data, int position, int length, Tuple<long, int> fileInfoKey)
        {
            Tuple<string, string> fileInfo = null;
            if (!FileInfos.TryGetValue(fileInfoKey, out fileInfo))
            {
                return -1;
            }

            BinaryReader reader = null;
            if (!FileNameInfos.TryGetValue(fileInfo, out reader))
            {
                return -1;
            }

            return ReadDataByPosition(data, position, length, reader);
        }


        /// <summary>
        /// Seeks to position and does one Read into data from index 0. The returned count can be
        /// smaller than length near the end of the stream, and is 0 at or past the end.
        /// </summary>
        public int ReadDataByPosition(byte[] data, int position, int length, BinaryReader reader)
        {
            reader.BaseStream.Position = position;
            int n = reader.BaseStream.Read(data, 0, length);
            return n;
        }

        #endregion
    }
}
