/*
 * Builds a version 4 indexed packet file in a memory stream and copies it to disk when it is
 * closed. Open reserves a 37800-byte file header and a 17452-byte first segment index. For each
 * accepted packet, Write parses its header, updates timestamps, GPS bounds and per-message-id
 * counts, and appends a 4-byte offset of the packet in its source. Offsets are grouped into blocks
 * of 255, and each full block's index is appended after its offsets. After 256 blocks the segment
 * index is rewritten in place and a new one is reserved, up to 256 segments. Write and Close are
 * serialized through lockObject, and every header or segment rewrite restores the stream position
 * afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DorveTia.IO.Marshal;
using DorveTia.IO.Packet;
using DorveTia.IO.Ipf.FileInfo;
using System.Text.RegularExpressions;

namespace DorveTia.IO.Ipf.v4
{

    /// <summary>
    /// One instance writes one output file between Open and Close; the current block, the current
    /// segment and the file header are kept in memory and serialized into the stream as they fill.
    /// </summary>
    public class IpfWriterV4 : IDisposable
    {
        private string fileName;
        private string sourceFileName;
        private FileHeader fileHeader;
        private SegmentIndex currentSegment;
        private BlockIndex currentBlock;

        private System.IO.Stream fileStream;
        private GPSPacket lastGPSPacket;
        private PacketHeader currentPacketHeader;

        /// <summary>
        /// Collects bytes passed to WriteDlfFile until the next chunk would not fit; dlfGisSplitLen
        /// holds how many bytes are pending, and WriteDone appends the rest to the DLF file.
        /// </summary>
        byte[] dlfBuffer;
        /// <summary>
        /// Largest timestamp seen from messages accepted by IsValidFileTimeMessageId and below
        /// MaxTimestamp, leaving out 0x1000 packets whose byte 12 is 0xfe; it becomes the begin and
        /// end time of blocks, segments and the header.
        /// </summary>
        long newestTimeStamp;
        private const int maxFileSizeV4 = 65536;
        /// <summary>
        /// 37800 bytes, enough for the header image (37800), a segment index (17452) or a block
        /// fixed part (48); shared scratch space for each StructToBytes call.
        /// </summary>
        private byte[] buffer;
        private bool IsInitialized;

        /// <summary>
        /// Receives the current block's message-id table from FillMessageId before it is written
        /// after the block's fixed part.
        /// </summary>
        private byte[] tempBlockBuffer;

        /// <summary>
        /// Per-message-id packet counts for the whole writer; UpdateLogcodeNum locks on this
        /// dictionary itself, not on lockObject.
        /// </summary>
        private Dictionary<uint, int> logcodeNumsDictionary;

        // EDL 需要写入文件头部的时间跟时区时间
        private long computerTime;
        private long timeOffset;
        /**使用它是因为文件的时间 有有效值时才能被设置, 万一至始至终都没有设置过 还得写EndTime*/
        private long allBeginTimestamp;
        /// <summary>
        /// Tracks the largest timestamp of any packet except the 0x1000/0xfe kind, without the
        /// message-id and MaxTimestamp filters that newestTimeStamp uses.
        /// </summary>
        private long allEndTimestamp;

        private const int MaxBufferSize32 = 65536;
        private const int MaxBufferSize64 = 65536;

        private string dlfFileName;
        // NC DLF file stream
        private Stream DlfFileStream = null;
        private string sourceFileNametype;

        /// <summary>
        /// The header is flagged as pcap only when pcapLogcodeNum equals exactly this value, 5.
        /// </summary>
        private const int MaxPcapLogcodeCheck = 5;

        /// <summary>
        /// Timestamp of the last non-0x302 packet in a DataFileType 4 file, compared against later
        /// 0x302 packets.
        /// </summary>
        private long lastTempTimeStamp;

        public bool IsOpened { get; private set; } = false;
        private long filelength = 0;

        /// <summary>
        /// Return codes of Write; the negative codes from WriteFile are described by
        /// ErrorCodeToString.
        /// </summary>
        public const int DISK_IO_ERROR = -100;
        public const int LOCKFILE_TIMEOUT = -1;
        public const int WRITE_SUCCESS = 1;
        public long TotalDataBytes { get; private set; }
        private bool disposed = false;
        private object lockObject = new object();

        /// <summary>
        /// Holds the converted offsetInFile; only the first 4 bytes are written per packet.
        /// </summary>
        private byte[] offsetInFileBytes = new byte[5];
        private byte[] fileID = null;
        private bool isIpxFilterStream = false;
        byte[] imsiFromName = null;
        private uint pcapLogcodeNum = 0;
        //记录是否已经进入了第1000包
        bool isFirstPacket1000 = false;
        /// <summary>
        /// 17 IMSI bytes taken from the first 47-byte 0x1000 packet whose byte 12 is 0xfe;
        /// WriteFileHeader uses imsiFromName instead when its first byte is zero.
        /// </summary>
        byte[] ImsiBuffer = new byte[17];
        long dlfGisSplitLen;
        bool gisChanged = false;
        /// <summary>
        /// dlfFileName is set to the same source path, so WriteDlfFile and WriteDone open that path
        /// for the DLF output.
        /// </summary>
        public IpfWriterV4(string sourceFileName, byte[] fileID = null)
        {
            buffer = new byte[37800];
            tempBlockBuffer = new byte[1275];
            this.fileID = fileID;
            // Both size constants are 65536, so the buffer is the same size in 32-bit and 64-bit
            // processes.
            dlfBuffer = Environment.Is64BitProcess ? new byte[MaxBufferSize64] : new byte[MaxBufferSize32];
            dlfFileName = sourceFileName;
            imsiFromName = GetImsiFromName(sourceFileName);
            logcodeNumsDictionary = new Dictionary<uint, int>();
            // MatchEndWithPcap accepts numbered suffixes such as ".pcap2"; EndsWith adds a
            // case-insensitive match for a plain ".pcap".
            if (MatchEndWithPcap(sourceFileName) || sourceFileName.EndsWith(".pcap", StringComparison.OrdinalIgnoreCase))
            {
                string ext = Path.GetExtension(sourceFileName);
                // Example: "a.pcap3" has extension ".pcap3", so sourceFileNametype becomes
                // "a.pcap" and sourceFileName becomes "a.pcap3.skps".
                sourceFileNametype = sourceFileName.Remove(sourceFileName.LastIndexOf(ext, StringComparison.OrdinalIgnoreCase), ext.Length) + ".pcap";
                this.sourceFileName = Path.GetFileName(sourceFileName + ".skps");
            }
            else
            {
                this.sourceFileName = Path.GetFileName(sourceFileName);
                sourceFileNametype = sourceFileName;
            }
        }
        /// <summary>
        /// 从SDM00860000082_46001_20150611180218_20150611181318_O.sdm0中提取imsi
        /// </summary>
        /// <param name="imsiFileName"></param>
        /// <returns></returns>
        private byte[] GetImsiFromName(string imsiFileName)
        {
            byte[] imsibyte = new byte[17];
            long imsi = 0;
            string shortname = Path.GetFileName(imsiFileName);
            if (shortname != null)
            {
                if (shortname.Length < 15)
                {
                    return imsibyte;
                }
                string imsiString = shortname.Substring(0, 15);
                if (!long.TryParse(imsiString, out imsi))
                {
                    if (shortname.Length < 24)
                    {
                        return imsibyte;
                    }
                    //47020-20160112103902-20160112104323-E000032754-AT-8902061.qmdl
                    imsiString = shortname.Substring(9, 15);
                    if (!long.TryParse(imsiString, out imsi))
                    {
                        return imsibyte;
                    }
                }
            }
            imsibyte[15] = 0;
            imsibyte[16] = 0;
            //imsi 只有15 byte 最后一位是00
            for (int i = 0; i < 15; ++i)
            {
                // Digits are written from index 14 downwards, least significant first; for example
                // 460011234567890 puts '4' at index 0 and '0' at index 14. Shorter numbers are
                // padded with leading '0' characters.
                int res = (int)(imsi % 10);
                imsi = imsi / 10;
                imsibyte[14 - i] = (byte)('0' + res);
            }
            return imsibyte;
        }
        /// <summary>
        /// Returns false instead of throwing if the regex evaluation raises an exception.
        /// </summary>
        private bool MatchEndWithPcap(string fileName)
        {
            try
            {
                string pattern = @".pcap\d*$";
                bool isMatch = Regex.IsMatch(fileName, pattern);
                return isMatch;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 测试中少数固件会乱码，需要构造函数重载，避免警告
        /// </summary>
        public IpfWriterV4()
        {
            buffer = new byte[37800];
            tempBlockBuffer = new byte[1275];
            logcodeNumsDictionary = new Dictionary<uint, int>();
        }

        /// <summary>
        /// Does nothing while already open. A caller-supplied MemoryStream is written in place;
        /// otherwise a growable MemoryStream is created with an initial capacity of 65536.
        /// </summary>
        public void Open(string ipfFileName, MemoryStream ipxFilterStream = null)
        {
            if (IsOpened)
                return;

            fileName = ipfFileName;
            if (ipxFilterStream != null)
            {
                fileStream = ipxFilterStream;
                isIpxFilterStream = true;
            }
            else
            {
                fileStream = new MemoryStream(MaxBufferSize64);
            }

            currentPacketHeader = new PacketHeader();
            lastGPSPacket = new GPSPacket();
            // Must follow the fileStream assignment, because InitializeHeader writes the header
            // and the first segment index into it.
            InitializeHeader();
            IsOpened = true;
        }

        /// <summary>
        /// Lays out bytes 0 to 37799 as the file header and 37800 to 55251 as the first segment
        /// index; packet offsets start at 55252.
        /// </summary>
        private void InitializeHeader()
        {
            fileHeader = FileHeader.NewFileHeader(sourceFileNametype, fileID);
            // Registers segment 0 at 37800 and increments SizeOfSegment before any write, because
            // WriteCurrentSegment seeks to SegmentIndexOffsets[SizeOfSegment - 1].
            fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment] = 37800;
            fileHeader.FixedPart.SizeOfSegment++;
            WriteFileHeader();

            currentSegment = new SegmentIndex();
            // Counts the block opened below as already present in the segment.
            currentSegment.FixedPart.Count++;
            currentSegment.FixedPart.StartOffset = 37800;                     // v4 文件类型 segmentIndex 头部的长度
            WriteCurrentSegment();
            fileStream.Flush();

            currentBlock = new BlockIndex();
            // 37800 + 17452 = 55252, the first byte after the reserved segment index.
            currentBlock.FixedPart.PacketStartOffset = currentSegment.FixedPart.StartOffset + 17452;    // v4 SegmentIndex 的 Size = 17452

            // The header and segment writes restore the position to 0, so the stream is moved
            // explicitly to where packet offsets begin.
            fileStream.Seek(37800 + 17452L, SeekOrigin.Begin);
            IsInitialized = true;
        }

        /// <summary>
        /// Holds lockObject so writes cannot interleave with Close. An IOException becomes
        /// DISK_IO_ERROR (-100); other exceptions propagate to the caller.
        /// </summary>
        public int Write(byte[] data, int offset, int length,
            uint offsetInFile, byte[] extendData, int extendDataLength, ushort subid)
        {
            lock (lockObject)
            {
                try
                {

                    return WriteFile(data, offset, length, offsetInFile);
                }
                catch (IOException)
                {
                    return DISK_IO_ERROR;
                }
            }
        }

        /// <summary>
        /// 存储错误码对应的错误原因
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string ErrorCodeToString(int code)
        {
            switch (code)
            {
                case 0:
                    return "Create file fail.";
                case -11:
                    return "Argument error.";
                case -13:
                case -12:
                    return "Invalid packet length.";
                case -2:
                    return "Can't parse packet.";
                case -3:
                    return "Packet length error.";
                case -4:
                    return "GPS Packet error.";
                case -5:
                    return "Ipf file structure error.";
                default:
                    return "write data fail.";
            }
        }

        private int WriteFile(byte[] data, int offset, int length, uint offsetInFile)
        {
            // Byte offset of the GPS payload after the packet header: 12 normally, 11 for
            // DataFileType 4.
            int levelOffset = 12;
            if (data == null || offset < 0 || length <= 0)
            {
                return -11;
            }
            if (!IsOpened)
            {
                return 0;
            }
            bool isValid = true;
            // DataFileType 4 packets are parsed from index 0 by CUFileParser, and the length check
            // further down is skipped for them.
            if (fileHeader.DataFileType == 4)
            {
                levelOffset = 11;
                isValid = CUFileParser.ParseHeader(data, currentPacketHeader, 0);
                if (currentPacketHeader.MessageId == 0x302)
                {
                    // When a 0x302 packet is later than the last other packet by more than
                    // GetTimezoneTimestamp(), CuLocalGpsOffset is set to 1 and stays set.
                    if (lastTempTimeStamp > 0 && (currentPacketHeader.TimeStamp - lastTempTimeStamp > PacketHeader.GetTimezoneTimestamp()))
                    {
                        //NC 的cu文件转模拟器
                        fileHeader.CuLocalGpsOffset = 1;
                    }
                }
                else
                {
                    lastTempTimeStamp = currentPacketHeader.TimeStamp;
                }
            }
            else
            {
                isValid = PacketHeader.Parse(currentPacketHeader, data, offset);
            }
            if (!isValid)
            {
                return -2;
            }
            // Example: a header length of 52 with length 47 returns -3.
            if (currentPacketHeader.Length != length && fileHeader.DataFileType != 4)
            {
                return -3;
            }

            // The 0x1000 test recurring in the conditions below leaves out the IMSI-carrying
            // packets (byte 12 = 0xfe) that are captured further down.
            if (newestTimeStamp < currentPacketHeader.TimeStamp
                    && PacketHeader.IsValidFileTimeMessageId(currentPacketHeader.MessageId)
                    && (0x1000 != currentPacketHeader.MessageId ||
                    0xfe != data[12]))
            {
                if (currentPacketHeader.TimeStamp < PacketHeader.MaxTimestamp)
                {
                    newestTimeStamp = currentPacketHeader.TimeStamp;
                }
            }
            // Set from the first qualifying packet; a zero timestamp leaves it 0, so the next
            // packet tries again.
            if (allBeginTimestamp == 0 && (0x1000 != currentPacketHeader.MessageId ||
                    0xfe != data[12]))
            {
                allBeginTimestamp = currentPacketHeader.TimeStamp;
            }
            if (allEndTimestamp < currentPacketHeader.TimeStamp && (0x1000 != currentPacketHeader.MessageId ||
                    0xfe != data[12]))
            {
                allEndTimestamp = currentPacketHeader.TimeStamp;
            }
            // Runs once, when the first usable newest timestamp appears; UpdateBeginTime also
            // rewrites the header on the stream.
            if (fileHeader.FixedPart.BeginTime == 0 && newestTimeStamp != 0 && (0x1000 != currentPacketHeader.MessageId ||
                    0xfe != data[12]))
            {
                UpdateBeginTime(newestTimeStamp);
            }

            if (GPSPacket.IsGpsPacket(currentPacketHeader))
            {
                // A GPS parse failure returns -4 after the timestamps above have already been
                // updated.
                if (!GPSPacket.Parse(lastGPSPacket, data, offset + levelOffset, currentPacketHeader))
                {
                    return -4;
                }
                RefreshGPS();
            }
            // Message ids 0 to 3 only affect timestamps and GPS data; no offset is stored and no
            // counts change.
            if (currentPacketHeader.MessageId <= 3)
            {
                return WRITE_SUCCESS;
            }

            UpdateLogcodeNum(currentPacketHeader.MessageId);
            // Example: offsetInFile 1000 with length 47 gives LastPacketEnd 1047; DataFileSize
            // sums all stored lengths.
            fileHeader.LastPacketEnd = (uint)(offsetInFile + length);
            fileHeader.DataFileSize += (uint)length;
            // Captures once: bytes 30 to 46 of the first 47-byte 0x1000 packet whose byte 12 is
            // 0xfe.
            if (0x1000 == currentPacketHeader.MessageId && !isFirstPacket1000 && data[12] == 0xfe && length == 47)
            {
                isFirstPacket1000 = true;
                Buffer.BlockCopy(data, 30, ImsiBuffer, 0, 17);
            }
            ByteConverter.GetBytes(offsetInFile, offsetInFileBytes, 0);
            fileStream.Write(offsetInFileBytes, 0, 4);
            fileHeader.FixedPart.TotalPackets++;
            currentBlock.FixedPart.Count++;
            // On the 255th packet the block index is appended right after the block's offsets; the
            // segment is closed after its 256th block.
            if (currentBlock.FixedPart.Count >= 255)
            {
                WriteCurrentBlockIndex();
                if (currentSegment.FixedPart.Count >= 256)
                {
                    WriteCurrentSegment(true);
                    if (fileHeader.FixedPart.SizeOfSegment >= 256)
                    {
                        // At 256 segments the finished segment has already been written and the
                        // packet counted; -5 reports that no further segment can be reserved.
                        return -5;
                    }
                    currentSegment.ReInitialize();
                    currentSegment.FixedPart.BeginTime = newestTimeStamp;
                    currentSegment.FixedPart.Count = 0;
                    // The new segment is registered at the current end of the stream, and a
                    // 17452-byte placeholder is written there to reserve its space.
                    fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment++] = (int)fileStream.Position;
                    StructConverter.StructToBytes(currentSegment.FixedPart, ref buffer);
                    fileStream.Write(buffer, 0, 17452);
                    currentSegment.FixedPart.StartOffset = fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment - 1];
                }
                currentBlock.ReInitialize();
                currentBlock.FixedPart.BeginTime = newestTimeStamp;
                // The next block's offsets start immediately after the block index or the reserved
                // segment just written.
                currentBlock.FixedPart.PacketStartOffset = (int)fileStream.Position;
                currentBlock.FixedPart.Count = 0;
                // Assigns the new block the segment's current count as its number, then
                // increments; a fresh segment thus gives block 0 and a count of 1.
                currentSegment.CurrentBlockNo = currentSegment.FixedPart.Count++;
            }

            return WRITE_SUCCESS;
        }

        /// <summary>
        /// Opens the DLF stream on first use and buffers each chunk, flushing the pending bytes
        /// first when the chunk would not fit. Data is copied from data[0]. A chunk longer than
        /// 65536 bytes still does not fit after the flush, and BlockCopy throws.
        /// </summary>
        public int WriteDlfFile(byte[] data, int offset, int length)
        {
            if (DlfFileStream == null)
            {
                DlfFileStream = new FileStream(dlfFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            if (dlfGisSplitLen + length > dlfBuffer.Length)
            {
                ByteConverter.WriteBufferToFile(dlfBuffer, (int)dlfGisSplitLen, DlfFileStream);
                dlfGisSplitLen = 0;
            }
            Buffer.BlockCopy(data, 0, dlfBuffer, (int)dlfGisSplitLen, length);
            dlfGisSplitLen += length;
            gisChanged = true;
            return length;
        }

        /// <summary>
        /// Sub ids that IsPcapLogcode treats as pcap traffic.
        /// </summary>
        private readonly List<int> PcapSubid = new List<int> { 109, 208, 308, 606, 193 };

        /// <summary>
        /// Only 0x1000 messages qualify. The sub id is the high 16 bits of compositeLogCode, which
        /// GetSubID decodes from the shared buffer field starting at 12. Its last argument is the
        /// length times 8, for example 47 gives 376.
        /// </summary>
        bool IsPcapLogcode(uint messageId, int messagelength)
        {
            if (messageId != 0x1000)
            {
                return false;
            }
            uint compositeLogCode = 0;
            uint Service_Category16 = 0;
            uint Stratum_ID16 = 0;
            uint Command_Code8 = 0;
            Decoder.PacketDecoder.LoadDecodeConfig();
            if (Decoder.PacketInfo.GetSubIdNum(unchecked((ushort)messageId)) > 0)
            {
                uint errcode = Decoder.PacketDecoder.GetSubID(
                    ref compositeLogCode,
                    ref Service_Category16,
                    ref Stratum_ID16,
                    ref Command_Code8,
                    0x2,
                    messageId,
                    buffer,
                    12, //buffer[12]是interface id，12+1=13是subid的偏移量，4096包中，subid2字节
                    (uint)(messagelength * 8));
                ushort subid = (ushort)(compositeLogCode >> 16);
                if (PcapSubid.Contains(subid))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Adds one for the id in four tables: the writer dictionary, the file header, the current
        /// block and the current segment, so every table counts the same packets.
        /// </summary>
        void UpdateLogcodeNum(ushort aMessageid)
        {
            ushort messageId = (ushort)aMessageid;
            lock (logcodeNumsDictionary)
            {
                if (logcodeNumsDictionary.ContainsKey(messageId))
                {
                    logcodeNumsDictionary[messageId]++;
                }
                else
                {
                    logcodeNumsDictionary.Add(messageId, 1);
                }
            }
            FileHeader fHeader = fileHeader;
            if (!fHeader.MessageIds.ContainsKey(messageId))
            {
                fHeader.MessageIds.Add(messageId, 1);
            }
            else
            {
                fHeader.MessageIds[messageId]++;
            }
            BlockIndex blockIndex = currentBlock;
            if (!blockIndex.MessageIds.ContainsKey(messageId))
            {
                blockIndex.MessageIds[messageId] = 1;
            }
            else
            {
                blockIndex.MessageIds[messageId]++;
            }
            SegmentIndex segmentIndex = currentSegment;
            if (!segmentIndex.MessageIds.ContainsKey(messageId))
            {
                segmentIndex.MessageIds[messageId] = 1;
            }
            else
            {
                segmentIndex.MessageIds[messageId] = (ushort)(segmentIndex.MessageIds[messageId] + 1);
            }
        }


        /// <summary>
        /// 500 ms when timestamps are in microseconds, matching the times-1000000 factor in the
        /// speed formula below.
        /// </summary>
        private const int Timestamp500ms = 500000;

        /// <summary>
        /// int.MinValue marks unset bounds. Begin fields keep the minimum and End fields the
        /// maximum latitude and longitude at block, segment and file level.
        /// </summary>
        void RefreshGPS()
        {
            //global
            if (currentBlock.FixedPart.BeginLatitude == int.MinValue)
            {
                currentBlock.FixedPart.BeginLatitude
                    = currentBlock.FixedPart.EndLatitude = lastGPSPacket.Latitude;

                currentBlock.FixedPart.BeginLongitude
                    = currentBlock.FixedPart.EndLongitude = lastGPSPacket.Longitude;
            }
            else
            {
                currentBlock.FixedPart.BeginLatitude =
                    Math.Min(lastGPSPacket.Latitude, currentBlock.FixedPart.BeginLatitude);
                currentBlock.FixedPart.BeginLongitude =
                    Math.Min(lastGPSPacket.Longitude, currentBlock.FixedPart.BeginLongitude);

                currentBlock.FixedPart.EndLatitude =
                    Math.Max(lastGPSPacket.Latitude, currentBlock.FixedPart.EndLatitude);
                currentBlock.FixedPart.EndLongitude =
                    Math.Max(lastGPSPacket.Longitude, currentBlock.FixedPart.EndLongitude);
            }
            //segment
            if (currentSegment.FixedPart.BeginLatitude == int.MinValue)
            {
                currentSegment.FixedPart.BeginLatitude
                    = currentSegment.FixedPart.EndLatitude = lastGPSPacket.Latitude;

                currentSegment.FixedPart.BeginLongitude
                    = currentSegment.FixedPart.EndLongitude = lastGPSPacket.Longitude;
            }
            else
            {
                currentSegment.FixedPart.BeginLatitude =
                    Math.Min(lastGPSPacket.Latitude, currentSegment.FixedPart.BeginLatitude);
                currentSegment.FixedPart.BeginLongitude =
                    Math.Min(lastGPSPacket.Longitude, currentSegment.FixedPart.BeginLongitude);

                currentSegment.FixedPart.EndLatitude =
                    Math.Max(lastGPSPacket.Latitude, currentSegment.FixedPart.EndLatitude);
                currentSegment.FixedPart.EndLongitude =
                    Math.Max(lastGPSPacket.Longitude, currentSegment.FixedPart.EndLongitude);
            }

            //file
            if (fileHeader.FixedPart.BeginLatitude == int.MinValue)
            {
                fileHeader.FixedPart.BeginLatitude
                    = fileHeader.FixedPart.EndLatitude = lastGPSPacket.Latitude;

                fileHeader.FixedPart.BeginLongitude
                    = fileHeader.FixedPart.EndLongitude = lastGPSPacket.Longitude;
            }
            else
            {
                fileHeader.FixedPart.BeginLatitude =
                    Math.Min(lastGPSPacket.Latitude, fileHeader.FixedPart.BeginLatitude);
                fileHeader.FixedPart.BeginLongitude =
                    Math.Min(lastGPSPacket.Longitude, fileHeader.FixedPart.BeginLongitude);

                fileHeader.FixedPart.EndLatitude =
                    Math.Max(lastGPSPacket.Latitude, fileHeader.FixedPart.EndLatitude);
                fileHeader.FixedPart.EndLongitude =
                    Math.Max(lastGPSPacket.Longitude, fileHeader.FixedPart.EndLongitude);
            }

            //已存储的最后经纬度与本次解析到的gps经纬度都不为0
            if ((lastGpsLatitude != 0 || lastGpsLongitude != 0) && lastGPSPacket.Latitude != 0 && lastGPSPacket.Longitude != 0)
            {

                // Distance is added only for fixes more than 500000 units apart. Example: 100 m
                // over 2000000 µs gives 50 m/s, below 138 and under 1000 m, so it is added. The
                // reference point moves whether or not the distance was added.
                if (Math.Abs(lastGPSPacket.header.TimeStamp - lastGpsTimeStamp) > Timestamp500ms)
                {
                    long distance = GisDistance.GetDistanceMeter(lastGpsLatitude, lastGpsLongitude, lastGPSPacket.Latitude, lastGPSPacket.Longitude);
                    //由距离之差整除时间之差得到的速度m/s
                    double speed = (distance * 1000000) / Math.Abs(lastGPSPacket.header.TimeStamp - lastGpsTimeStamp);
                    if ((speed < 138) && (distance < 1000))
                    {
                        fileHeader.FixedPart.GpsDistance += distance;
                    }

                    lastGpsLatitude = lastGPSPacket.Latitude;
                    lastGpsLongitude = lastGPSPacket.Longitude;
                    lastGpsTimeStamp = lastGPSPacket.header.TimeStamp;
                }
            }

            // Seeds the reference point from the first fix, or again while the stored point is
            // still 0,0.
            if (lastGpsLatitude == 0 && lastGpsLongitude == 0)
            {
                lastGpsLatitude = lastGPSPacket.Latitude;
                lastGpsLongitude = lastGPSPacket.Longitude;
                lastGpsTimeStamp = lastGPSPacket.header.TimeStamp;
            }

        }


        int lastGpsLatitude = 0;
        int lastGpsLongitude = 0;
        long lastGpsTimeStamp = 0;

        /// <summary>
        /// Appends the block record at the end of the stream and records its position in
        /// BlockIndexOffsets[CurrentBlockNo]. Example: a message-id table of 30 bytes gives
        /// PacketLength 48 + 30 = 78.
        /// </summary>
        void WriteCurrentBlockIndex()
        {
            if (fileHeader.FixedPart.FirstBlockEndTime == 0)
            {
                fileHeader.FixedPart.FirstBlockEndTime = newestTimeStamp;
            }
            if (currentBlock.FixedPart.BeginTime == 0)
            {
                currentBlock.FixedPart.BeginTime = newestTimeStamp;
            }
            currentBlock.FixedPart.EndTime = newestTimeStamp;
            int blocklen = currentBlock.FillMessageId(ref tempBlockBuffer, 0);
            currentBlock.FixedPart.PacketLength = (short)(48 + blocklen);
            // Seeks to the end because header and segment rewrites return the position to wherever
            // it was; if the seek does not land on Length, nothing is written.
            long pos = fileStream.Seek(0, SeekOrigin.End);
            if (pos != fileStream.Length)
            {
                return;
            }
            currentSegment.BlockIndexOffsets[currentSegment.CurrentBlockNo]
                    = (int)fileStream.Position;

            StructConverter.StructToBytes(currentBlock.FixedPart, ref buffer);
            fileStream.Write(buffer, 0, 48);
            fileStream.Write(tempBlockBuffer, 0, blocklen);
        }

        /// <summary>
        /// Rewrites the most recently registered segment index in place and then restores the
        /// previous position. done fills in a missing BeginTime; EndTime is always refreshed.
        /// </summary>
        void WriteCurrentSegment(bool done = false)
        {
            int position = (int)fileStream.Position;
            if (done && currentSegment.FixedPart.BeginTime == 0)
            {
                currentSegment.FixedPart.BeginTime = newestTimeStamp;
            }
            currentSegment.FixedPart.EndTime = newestTimeStamp;
            int seekPos = fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment - 1];
            long pos = fileStream.Seek(seekPos, SeekOrigin.Begin);
            if (pos != seekPos)
            {
                return;
            }
            try
            {
                currentSegment.FillMessageId();
                currentSegment.FillBlockIndexOffsets();
                StructConverter.StructToBytes(currentSegment.FixedPart, ref buffer);
                fileStream.Write(buffer, 0, 17452);
            }
            finally
            {
                fileStream.Seek((int)position, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Rebuilds the full 37800-byte header from the in-memory state and writes it at position
        /// 0. With isDone, zero begin or end times fall back to the all-packet timestamps.
        /// </summary>
        void WriteFileHeader(bool isDone = false)
        {
            fileHeader.FixedPart.TimeOffset = timeOffset;
            fileHeader.FixedPart.Version = 4;
            int position = (int)fileStream.Position;
            fileHeader.FixedPart.ComputerTime = computerTime;
            fileHeader.FixedPart.EndTime = newestTimeStamp;
            if (isDone)
            {
                if (fileHeader.FixedPart.BeginTime == 0)
                {
                    fileHeader.FixedPart.BeginTime = allBeginTimestamp;
                }
                if (fileHeader.FixedPart.EndTime == 0)
                {
                    fileHeader.FixedPart.EndTime = allEndTimestamp;
                }
            }
            //check imsi
            bool isneed = false;
            // isneed becomes true as soon as the first byte is zero, whatever follows; a nonzero
            // first byte breaks out with isneed still false.
            foreach (byte b in ImsiBuffer)
            {
                if (0 != b)
                {
                    break;
                }
                isneed = true;
            }
            if (isneed)
            {
                SetImsi(imsiFromName);
            }
            else
            {
                SetImsi(ImsiBuffer);
            }

            fileHeader.FillMessageId();
            fileHeader.FillSegmentIndexOffsets();

            StructConverter.StructToBytes(fileHeader.FixedPart, ref buffer);
            // The source name is added once, after the fixed part is serialized but before the V4
            // part that carries the name list.
            if (!fileHeader.DataFileNames.Contains(sourceFileName))
            {
                fileHeader.DataFileNames.Add(sourceFileName);
            }
            bool isPcap = (pcapLogcodeNum == MaxPcapLogcodeCheck);
            fileHeader.ConvertV4PartToBytes(ref buffer, isPcap);
            fileStream.Seek(0, SeekOrigin.Begin);
            try
            {
                fileStream.Write(buffer, 0, 37800);
            }
            finally
            {
                fileStream.Seek(position, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Finishes the open block and segment, records the time, sets Status 1, then hashes.
        /// Hashing comes before the final header write so the signature covers bytes from 37800 on
        /// and is stored in the header. The pending DLF bytes and the memory stream are written out
        /// last.
        /// </summary>
        void WriteDone()
        {
            if (currentBlock.FixedPart.Count > 0)
            {
                WriteCurrentBlockIndex();
            }
            if (currentSegment.FixedPart.Count > 0)
            {
                WriteCurrentSegment(true);
            }
            CheckRecrodTime();
            fileHeader.FixedPart.Status = 1;
            if (Signature)
            {
                ComputeHash();
            }
            WriteFileHeader(true);
            if (gisChanged)
            {
                FileStream DlfFileStream = null;
                DlfFileStream = new FileStream(dlfFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                DlfFileStream.Seek(0, SeekOrigin.End);
                DlfFileStream.Write(dlfBuffer, 0, (int)dlfGisSplitLen);
                DlfFileStream.Close();
                gisChanged = false;
                dlfGisSplitLen = 0;

            }
            Console.WriteLine("write file:" + Environment.TickCount);
            // A caller-supplied filter stream is also a MemoryStream, so this path copies it to
            // fileName and closes it too.
            MemoryStream MemoryStreamRead = fileStream as MemoryStream;
            FileStream fileStreamWrite = null;
            fileStreamWrite = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            MemoryStreamRead.WriteTo(fileStreamWrite);
            fileStreamWrite.Close();
            MemoryStreamRead.Close();
            MemoryStreamRead.Dispose();
            // Setting fileStream to null makes Close skip its own flush and close.
            fileStream = null;
        }
        /// <summary>
        /// Performs the same finalization, but the DLF and output file are written only when
        /// convertPacket &gt; 0. A caller-supplied filter stream is neither copied nor closed, and
        /// any exception during output is discarded.
        /// </summary>
        void WriteDone(int convertPacket)
        {
            if (currentBlock.FixedPart.Count > 0)
            {
                WriteCurrentBlockIndex();
            }
            if (currentSegment.FixedPart.Count > 0)
            {
                WriteCurrentSegment(true);
            }
            CheckRecrodTime();
            fileHeader.FixedPart.Status = 1;
            if (Signature)
            {
                ComputeHash();
            }
            WriteFileHeader(true);
            MemoryStream MemoryStreamRead = fileStream as MemoryStream;
            FileStream fileStreamWrite = null;
            try
            {
                if (convertPacket > 0)
                {
                    if (gisChanged)
                    {
                        FileStream DlfFileStream = null;
                        DlfFileStream = new FileStream(dlfFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                        DlfFileStream.Seek(0, SeekOrigin.End);
                        DlfFileStream.Write(dlfBuffer, 0, (int)dlfGisSplitLen);
                        DlfFileStream.Close();
                        gisChanged = false;
                        dlfGisSplitLen = 0;

                    }
                    if (!isIpxFilterStream)
                    {
                        fileStreamWrite = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                        MemoryStreamRead.WriteTo(fileStreamWrite);
                        fileStreamWrite.Close();
                    }
                }
                if (!isIpxFilterStream)
                {
                    MemoryStreamRead.Close();
                    MemoryStreamRead.Dispose();
                    fileStream.Close();
                    fileStream = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// MD5 runs over everything after the 37800-byte header; on failure the signature is left
        /// unset. The stream is left positioned at its end.
        /// </summary>
        void ComputeHash()
        {
            MD5 hashProvider = new MD5CryptoServiceProvider();
            fileStream.Seek(37800, SeekOrigin.Begin);
            byte[] result;
            try
            {
                result = hashProvider.ComputeHash(fileStream);
            }
            catch (Exception)
            {
                return;
            }
            fileHeader.SetSignData(result);
        }

        public bool Signature { get; set; }

        /// <summary>
        /// 参数为解出来包的timestamp
        /// </summary>
        void UpdateBeginTime(long timestamp)
        {
            fileHeader.FixedPart.BeginTime = timestamp;
            if (currentSegment != null && currentSegment.FixedPart.BeginTime == 0)
            {
                currentSegment.FixedPart.BeginTime = timestamp;
            }
            if (currentBlock != null && currentBlock.FixedPart.BeginTime == 0)
            {
                currentBlock.FixedPart.BeginTime = timestamp;
            }
            WriteFileHeader();
        }

        /// <summary>
        /// Sets RecordingTime only once; both WriteDone variants call it before the final header
        /// write.
        /// </summary>
        void CheckRecrodTime()
        {
            if (fileHeader.FixedPart.RecordingTime == 0)
            {
                // A valid BeginTime (above 0, below MaxTimestamp) is used directly; otherwise the
                // current local time is recorded.
                if (fileHeader.FixedPart.BeginTime > 0 && fileHeader.FixedPart.BeginTime < PacketHeader.MaxTimestamp)
                {
                    fileHeader.FixedPart.RecordingTime = fileHeader.FixedPart.BeginTime;
                }
                else
                {
                    fileHeader.FixedPart.RecordingTime = PacketHeader.DateTimeToCount(DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Only the first call while open has any effect. WriteDone runs only after
        /// InitializeHeader, and the DLF stream is closed only if WriteDlfFile opened it.
        /// </summary>
        public void Close()
        {
            lock (lockObject)
            {
                if (IsOpened)
                {
                    if (IsInitialized)
                    {
                        WriteDone();
                    }
                    if (fileStream != null)
                    {
                        fileStream.Flush();
                        fileStream.Close();
                    }
                    if (DlfFileStream != null)
                    {
                        DlfFileStream.Close();
                        DlfFileStream.Dispose();
                    }
                    IsOpened = false;
                }
            }
        }

        //convertPacket返回值2，不写模拟器文件  NC中当只解析到未知包(当convertPacket>0时才写ipf,模拟器，dlf)

        public void Close(int convertPacket)
        {
            lock (lockObject)
            {
                if (IsOpened)
                {
                    if (IsInitialized)
                    {
                        WriteDone(convertPacket);
                    }
                    if (fileStream != null && !isIpxFilterStream)
                    {
                        fileStream.Flush();
                        fileStream.Close();
                    }
                    if (DlfFileStream != null)
                    {
                        DlfFileStream.Close();
                        DlfFileStream.Dispose();
                    }
                    IsOpened = false;
                }
            }
        }

        /// <summary>
        /// Requires Open to have created fileHeader. Input shorter than 17 bytes is zero-padded
        /// through the cache; longer input makes CopyTo throw.
        /// </summary>
        public unsafe void SetImsi(byte[] data)
        {
            fixed (byte* p = fileHeader.FixedPart.Imsi)
            {
                byte[] cache = new byte[17];
                data.CopyTo(cache, 0);
                System.Runtime.InteropServices.Marshal.Copy(cache, 0, (IntPtr)p, 17);
            }
        }

        /// <summary>
        /// Stored only; it reaches the header at the next WriteFileHeader, which includes the final
        /// one in Close, and the method always returns true.
        /// </summary>
        public bool SetComputerTime(long time)
        {
            computerTime = time;
            return true;
        }

        /// <summary>
        /// Like SetComputerTime, this is applied on the next header write.
        /// </summary>
        public void SetTimeOffset(long offset)
        {
            timeOffset = offset;
        }

        /// <summary>
        /// Returns the value from the last header write, or 0 before Open.
        /// </summary>
        public long GetTimeOffset()
        {
            if (fileHeader == null)
            {
                return 0;
            }
            return fileHeader.FixedPart.TimeOffset;
        }
        /// <summary>
        /// The finalizer path does not call Close, so unsaved data stays in memory unless Close or
        /// Dispose is called.
        /// </summary>
        ~IpfWriterV4()
        {
            Dispose(false);
        }

        /// <summary>
        /// disposing=true runs Close once; later calls only set disposed again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
