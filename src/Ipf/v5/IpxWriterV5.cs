/*
 * Builds a v5 index file for an external packet data file: a fixed 37800-byte header, then
 * 17452-byte segment index records, 12-byte per-packet entries (4-byte offset into the data file
 * plus 8-byte timestamp), and a block index record after each run of entries. The constructor
 * derives the recorded source name, a name-based IMSI and a named mutex. Open creates the output
 * (optionally behind a MemoryStream), and InitializeHeader writes placeholder header and segment
 * records. Write appends entries while updating times, GPS bounds and message-id counts, closing a
 * block every 255 packets and a segment every 256 blocks. Periodic flushes rewrite the header and
 * segment in place, and Close finalizes, optionally signs, and closes the output.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DorveTia.IO.Marshal;
using DorveTia.IO.Packet;
using DorveTia.IO.Ipf.v4;
using DorveTia.IO.Ipf.FileInfo;
using DorveTia.Decoder;

namespace DorveTia.IO.Ipf.v5
{
    public class IpxWriterV5 : IDisposable
    {
        /// <summary>
        /// Path of the output file passed to Open.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Bare file name appended once to the header's DataFileNames; pcap inputs get ".skps"
        /// appended.
        /// </summary>
        private string sourceFileName;
        /// <summary>
        /// In-memory header; it is re-serialized and written over offset 0 each time
        /// WriteFileHeader runs.
        /// </summary>
        private v4.FileHeader fileHeader;
        /// <summary>
        /// Segment being filled; its record lives at SegmentIndexOffsets[SizeOfSegment - 1] and is
        /// overwritten in place.
        /// </summary>
        private SegmentIndex currentSegment;
        /// <summary>
        /// Block being filled; its index record is appended after its packet entries when it
        /// closes.
        /// </summary>
        private BlockIndex currentBlock;
        /// <summary>
        /// Target of every write; a MemoryStream when exchanging in memory, with the real file held
        /// in _excStream.
        /// </summary>
        private Stream fileStream;
        private GPSPacket lastGPSPacket;
        private PacketHeader currentPacketHeader;
        /// <summary>
        /// Largest accepted packet timestamp so far, excluding start-time packets; used as the end
        /// time of blocks, segments and the header.
        /// </summary>
        private long newestTimeStamp;
        /// <summary>
        /// Scratch for struct serialization, sized to the header, the largest record written.
        /// </summary>
        private byte[] buffer;
        private bool IsInitialized;
        private byte[] tempBlockBuffer;
        /// <summary>
        /// File-wide count of packets per message id, kept under its own lock.
        /// </summary>
        private Dictionary<uint, int> logcodeNumsDictionary;
        /// <summary>
        /// Serializes Write and Close, so packets are never appended during finalization.
        /// </summary>
        private object lockObject = new object();
        private const int FileHeaderLength = 37800;
        private const int SegmentIndexSize = 17452;
        private const int BlockIndexSize = 48;
        /// <summary>
        /// A block closes once it holds this many packets, so per-block byte counters cannot
        /// overflow.
        /// </summary>
        private const int MaxPacketCountPerBlock = 255;
        /// <summary>
        /// A segment closes after this many blocks; with 255 packets each that is 65280 packets,
        /// which still fits the ushort segment counters.
        /// </summary>
        private const int MaxBlockCountPerSegment = 256;
        /// <summary>
        /// With 256 segments the file holds at most 256 × 256 × 255 = 16,711,680 entries before
        /// FILE_STRUCTURE_ERROR.
        /// </summary>
        private const int MaxSegmentCount = 256;
        /// <summary>
        /// A packet with this id whose byte 12 equals StartPacketTypeMarker is a start-time packet:
        /// it is excluded from time tracking, and its IMSI is captured.
        /// </summary>
        private const ushort StartTimeMessageId = 4096;
        private const byte StartPacketTypeMarker = 254;
        private const byte CuOnlineFileType = 4;
        private const int CREATE_FILE_FAIL = 0;
        private const int INVALID_PARAM = -11;
        private const int PARSE_PACKET_ERROR = -2;
        private const int PACKET_LENGTH_ERROR = -3;
        private const int GPS_PACKET_ERROR = -4;
        private const int FILE_STRUCTURE_ERROR = -5;
        private long computerTime;
        private long timeOffset;
        private bool disposed = false;
        private long allBeginTimestamp;
        private long allEndTimestamp;
        /// <summary>
        /// Eight-byte scratch reused for both parts of an entry: four bytes of offset, then eight
        /// bytes of timestamp.
        /// </summary>
        private byte[] offsetInFileBytes = new byte[8];
        /// <summary>
        /// Name handed to FileHeader.NewFileHeader; for pcap inputs the numeric suffix is replaced
        /// by plain ".pcap", and the directory is kept.
        /// </summary>
        private string sourceFileNametype;
        private string dlfFileName;
        private byte[] fileID = null;
        /// <summary>
        /// Seventeen-byte IMSI parsed from the source name, used when the start packet supplies
        /// none.
        /// </summary>
        private byte[] imsiFromName = null;
        private bool _exchangeInMm = false;

        /// <summary>
        /// Real output file when exchanging in memory; FlushStreamToFile copies the memory stream
        /// over it.
        /// </summary>
        private Stream _excStream = null;
        /// <summary>
        /// Named mutex guarding flushes and finalization; writers using the same source path share
        /// it across processes.
        /// </summary>
        private System.Threading.Mutex _updateLock;
        /// <summary>
        /// Environment.TickCount of the last periodic flush, which limits ProcessingUpdate to about
        /// once per second.
        /// </summary>
        private long _lastFlushTime = 0;
        /// <summary>
        /// Raised with null event args after each periodic flush; Close clears it.
        /// </summary>
        public EventHandler OnAfterFlush;
        bool isPcapFile;

        public const int DISK_IO_ERROR = -100;
        public const int LOCKFILE_TIMEOUT = -1;
        public const int WRITE_SUCCESS = 1;

        /// <summary>
        /// Pcap example: "trace.pcap3" has extension ".pcap3", so sourceFileNametype becomes
        /// "trace.pcap" and sourceFileName becomes "trace.pcap3.skps". The mutex name replaces '.',
        /// '/', ':' and '\' with '_', so "C:\logs\a.dat" becomes "C__logs_a_dat".
        /// </summary>
        public IpxWriterV5(string sourceFileName, byte[] fileID = null, bool exchangeInMemory = false)
        {
            buffer = new byte[FileHeaderLength];
            tempBlockBuffer = new byte[1275];
            logcodeNumsDictionary = new Dictionary<uint, int>();
            this.fileID = fileID;
            dlfFileName = sourceFileName;
            imsiFromName = GetImsiFromName(sourceFileName);
            _exchangeInMm = exchangeInMemory;
            logcodeNumsDictionary = new Dictionary<uint, int>();

            string mutexName;
            if (MatchEndWithPcap(sourceFileName) || sourceFileName.EndsWith(".pcap", StringComparison.OrdinalIgnoreCase))
            {
                string pcapex = Path.GetExtension(sourceFileName);
                sourceFileNametype = sourceFileName.Remove(sourceFileName.LastIndexOf(pcapex, StringComparison.OrdinalIgnoreCase), pcapex.Length) + ".pcap";
                this.sourceFileName = Path.GetFileName(sourceFileName + ".skps");
            }
            else
            {
                this.sourceFileName = Path.GetFileName(sourceFileName);
                this.sourceFileNametype = sourceFileName;
            }
            mutexName = Regex.Replace(sourceFileName, @"[./:\\]", "_");
            _updateLock = new System.Threading.Mutex(false, mutexName);
        }
        /// <summary>
        /// Set once the start packet's IMSI is captured, so later start packets cannot replace it.
        /// </summary>
        private bool isFirstPacket1000 = false;
        /// <summary>
        /// IMSI captured from the start packet; it stays all zero until one arrives.
        /// </summary>
        byte[] ImsiBuffer = new byte[17];
        /// <summary>
        /// Does nothing if already open. FileMode.Create truncates any existing file. In memory
        /// mode the file stream is parked in _excStream and all writes go to a MemoryStream, which
        /// reaches the file only on flushes.
        /// </summary>
        public void Open(string ipxFileName, bool isPcapFile = false)
        {
            if (this.IsOpened)
                return;

            fileName = ipxFileName;
            this.isPcapFile = isPcapFile;
            fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (_exchangeInMm)
            {
                _excStream = fileStream;
                fileStream = new MemoryStream();
            }
            currentPacketHeader = new PacketHeader();
            lastGPSPacket = new GPSPacket();
            InitializeHeader();
            IsOpened = true;
        }

        /// <summary>
        /// Registers the first segment at offset 37800, writes the header and then that segment's
        /// placeholder (each write restores position 0), and finally seeks to 37800 + 17452 =
        /// 55252, where the first block's entries begin. The segment Count starts at 1 because the
        /// first block is already open.
        /// </summary>
        private void InitializeHeader()
        {
            fileHeader = v4.FileHeader.NewFileHeader(sourceFileNametype, fileID);
            fileHeader.SegmentIndexOffsets[(int)fileHeader.FixedPart.SizeOfSegment] = FileHeaderLength;
            fileHeader.FixedPart.SizeOfSegment++;
            WriteFileHeader();

            currentSegment = new SegmentIndex();
            currentSegment.FixedPart.Count++;
            currentSegment.FixedPart.StartOffset = (int)FileHeaderLength;
            WriteCurrentSegment();
            fileStream.Flush();
            currentBlock = new BlockIndex();
            currentBlock.FixedPart.PacketStartOffset = currentSegment.FixedPart.StartOffset + SegmentIndexSize;
            fileStream.Seek(FileHeaderLength + SegmentIndexSize, SeekOrigin.Begin);

            IsInitialized = true;
        }
        /// <summary>
        /// Public entry point. It runs WriteFile under lockObject and maps an IOException to
        /// DISK_IO_ERROR; other exceptions propagate. It returns WRITE_SUCCESS, a negative error
        /// code, or 0 when not open.
        /// </summary>
        public int Write(byte[] data, int offset, int length, uint offsetInFile, long timestampArg = -1, int baseBandChipType = 1)
        {
            lock (lockObject)
            {
                try
                {
                    return WriteFile(data, offset, length, offsetInFile, timestampArg, baseBandChipType);
                }
                catch (IOException)
                {
                    return DISK_IO_ERROR;
                }
            }
        }
        /// <summary>
        /// Flushes only the current stream; it neither rewrites the header nor copies the memory
        /// stream to the file.
        /// </summary>
        public void Flush()
        {
            fileStream.Flush();
        }
        /// <summary>
        /// lengthOffset is where GPS parsing starts relative to offset: 12 normally and 11 for the
        /// CU online type. The CU parser reads the packet from the start of data and skips the
        /// length check below.
        /// </summary>
        private int WriteFile(byte[] data, int offset, int length, uint offsetInFile, long timestampArg, int baseBandChipType = 0)
        {
            int lengthOffset = 12;
            if (!(data != null && offset >= 0 && length > 0))
                return INVALID_PARAM;
            if (!IsOpened)
                return 0;

            bool parsePacketSuccess = true;

            if (fileHeader.DataFileType == CuOnlineFileType)
            {
                lengthOffset = 11;
                parsePacketSuccess = CUFileParser.ParseHeader(data, currentPacketHeader, baseBandChipType);
            }
            else
            {
                parsePacketSuccess = PacketHeader.Parse(currentPacketHeader, data, offset);
            }

            if (!parsePacketSuccess)
            {
                return PARSE_PACKET_ERROR;
            }

            if (timestampArg > 0)
            {
                currentPacketHeader.TimeStamp = timestampArg;
            }
            if (currentPacketHeader.Length != length && fileHeader.DataFileType != CuOnlineFileType)
            {
                return PACKET_LENGTH_ERROR;
            }

            // newestTimeStamp only moves forward, only for valid file-time ids, never for
            // start-time packets, and only below MaxTimestamp. The || short-circuits, so data[12]
            // is read only when the id equals 4096.
            if (newestTimeStamp < currentPacketHeader.TimeStamp && PacketHeader.IsValidFileTimeMessageId(currentPacketHeader.MessageId))
            {
                if (StartTimeMessageId != currentPacketHeader.MessageId
                    || data[12] != StartPacketTypeMarker)
                {
                    if (currentPacketHeader.TimeStamp < PacketHeader.MaxTimestamp)
                    {
                        newestTimeStamp = currentPacketHeader.TimeStamp;
                    }
                }
            }

            // allBeginTimestamp keeps the first qualifying timestamp and allEndTimestamp the
            // largest. Neither has the MaxTimestamp cap, and both fill the header's times at
            // finish only if those are still zero.
            if (PacketHeader.IsValidFileTimeMessageId(currentPacketHeader.MessageId))
            {
                if (allBeginTimestamp == 0 && (StartTimeMessageId != currentPacketHeader.MessageId
                    || data[12] != StartPacketTypeMarker))
                {
                    allBeginTimestamp = currentPacketHeader.TimeStamp;
                }
                if (allEndTimestamp < currentPacketHeader.TimeStamp 
                    && (StartTimeMessageId != currentPacketHeader.MessageId
                    || data[12] != StartPacketTypeMarker))
                {
                    allEndTimestamp = currentPacketHeader.TimeStamp;
                }

                // The header begin time is set once, from newestTimeStamp, and UpdateBeginTime
                // rewrites the header immediately. A value preset through InitBeginTimestamp is
                // therefore kept.
                if (fileHeader.FixedPart.BeginTime == 0 && newestTimeStamp != 0
                    && (StartTimeMessageId != currentPacketHeader.MessageId
                    || data[12] != StartPacketTypeMarker))
                {
                    UpdateBeginTime(newestTimeStamp);
                }
            }

            // When GPS parsing fails the packet is rejected before counting and before its entry
            // is written. Its timestamps have already been taken into account.
            if (GPSPacket.IsGpsPacket(currentPacketHeader))
            {
                if (!GPSPacket.Parse(lastGPSPacket, data, offset + lengthOffset, currentPacketHeader))
                    return GPS_PACKET_ERROR;
                RefreshGPS();
            }
            UpdateLogcodeNum(currentPacketHeader.MessageId);

            // Example: offsetInFile 1000 and length 47 give LastPacketEnd 1047 and add 47 to
            // DataFileSize.
            fileHeader.LastPacketEnd = (uint)(offsetInFile + length);
            fileHeader.DataFileSize += (uint)length;
            GetImsiFromFirstPacket(data, length);
            #region write out
            // Each entry is 12 bytes at the current stream position. The first four come from
            // offsetInFile.
            ByteConverter.GetBytes(offsetInFile, offsetInFileBytes, 0);
            fileStream.Write(offsetInFileBytes, 0, 4);

            // Only -1 falls back to the parsed timestamp; any other value is written as given.
            long useTimestamp = timestampArg;
            if (useTimestamp == -1)
            {
                useTimestamp = currentPacketHeader.TimeStamp;
            }

            PacketHeader.SetPacketTimestampToBytesEx(offsetInFileBytes, useTimestamp);
            fileStream.Write(offsetInFileBytes, 0, 8);
            fileHeader.FixedPart.TotalPackets++;
            currentBlock.FixedPart.Count++;
            // When the block is full its index record is appended after its 255 entries (3060
            // bytes). A full segment is rewritten in place, and a fresh segment placeholder is
            // appended at the current end and registered. The error return leaves the block
            // unrestarted, after this packet's entry has been written.
            if (currentBlock.FixedPart.Count >= MaxPacketCountPerBlock)
            {
                WriteCurrentBlockIndex();
                // Throttles the costly header rewrite and copy to at most once per 1000 ms of
                // TickCount.
                if (_lastFlushTime + 1000 < Environment.TickCount)
                {
                    ProcessingUpdate();
                    _lastFlushTime = Environment.TickCount;
                }
                if (currentSegment.FixedPart.Count >= MaxBlockCountPerSegment)
                {
                    WriteCurrentSegment(true);
                    if (fileHeader.FixedPart.SizeOfSegment >= MaxSegmentCount)
                    {
                        return FILE_STRUCTURE_ERROR;
                    }
                    currentSegment.ReInitialize();
                    currentSegment.FixedPart.BeginTime = newestTimeStamp;
                    currentSegment.FixedPart.Count = 0;
                    // The post-increment stores the offset at the old SizeOfSegment. StartOffset
                    // then reads back that same slot, and later WriteCurrentSegment calls
                    // overwrite this placeholder.
                    fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment++] = (int)fileStream.Position;
                    StructConverter.StructToBytes(currentSegment.FixedPart, ref buffer);
                    fileStream.Write(buffer, 0, SegmentIndexSize);
                    currentSegment.FixedPart.StartOffset = fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment - 1];
                }
                currentBlock.ReInitialize();
                currentBlock.FixedPart.BeginTime = newestTimeStamp;
                // The next block's entries start right after the record just appended.
                currentBlock.FixedPart.PacketStartOffset = (int)fileStream.Position;
                currentBlock.FixedPart.Count = 0;
                // The block takes the segment's running Count as its slot in BlockIndexOffsets.
                // Count then counts blocks begun, so a new segment's first block is slot 0 and
                // Count becomes 1.
                currentSegment.CurrentBlockNo = currentSegment.FixedPart.Count++;
            }
            #endregion
            // Right after the first packet (TotalPackets is 1 here) the file gets a complete
            // header and segment.
            if (fileHeader.FixedPart.TotalPackets < 2)
            {
                ProcessingUpdate();
            }
            return WRITE_SUCCESS;
        }

        /// <summary>
        /// Adds one to the message id's count in four tables: the file-wide dictionary, the header,
        /// the current block (byte counter) and the current segment (ushort counter).
        /// </summary>
        private void UpdateLogcodeNum(ushort aMessageid)
        {
            ushort messageId = aMessageid;
            lock (logcodeNumsDictionary)
            {
                if (logcodeNumsDictionary.ContainsKey(messageId))
                {
                    logcodeNumsDictionary[messageId] = logcodeNumsDictionary[messageId] + 1;
                }
                else
                {
                    logcodeNumsDictionary.Add(messageId, 1);
                }
            }

            if (!fileHeader.MessageIds.ContainsKey(messageId))
            {
                fileHeader.MessageIds.Add(messageId, 1);
            }
            else
            {
                fileHeader.MessageIds[messageId] = fileHeader.MessageIds[messageId] + 1;
            }
            BlockIndex bi = currentBlock;
            if (!bi.MessageIds.ContainsKey(messageId))
            {
                bi.MessageIds.Add(messageId, (byte)1);
            }
            else
            {
                bi.MessageIds[messageId] = (byte)(bi.MessageIds[messageId] + 1);
            }

            SegmentIndex s = currentSegment;
            if (!s.MessageIds.ContainsKey(messageId))
            {
                s.MessageIds.Add(messageId, (ushort)1);
            }
            else
            {
                s.MessageIds[messageId] = (ushort)(s.MessageIds[messageId] + 1);
            }

        }
        /// <summary>
        /// Widens the block, segment and header boxes with the latest fix. int.MinValue means "no
        /// position yet"; the Begin fields keep the minimum and the End fields the maximum.
        /// </summary>
        private void RefreshGPS()
        {
            if (currentBlock.FixedPart.BeginLatitude == int.MinValue)
            {
                currentBlock.FixedPart.BeginLatitude = lastGPSPacket.Latitude;
                currentBlock.FixedPart.BeginLongitude = lastGPSPacket.Longitude;
                currentBlock.FixedPart.EndLatitude = lastGPSPacket.Latitude;
                currentBlock.FixedPart.EndLongitude = lastGPSPacket.Longitude;
            }
            else
            {
                currentBlock.FixedPart.BeginLatitude = Math.Min(lastGPSPacket.Latitude, currentBlock.FixedPart.BeginLatitude);
                currentBlock.FixedPart.BeginLongitude = Math.Min(lastGPSPacket.Longitude, currentBlock.FixedPart.BeginLongitude);
                currentBlock.FixedPart.EndLatitude = Math.Max(lastGPSPacket.Latitude, currentBlock.FixedPart.EndLatitude);
                currentBlock.FixedPart.EndLongitude = Math.Max(lastGPSPacket.Longitude, currentBlock.FixedPart.EndLongitude);
            }

            if (currentSegment.FixedPart.BeginLatitude == int.MinValue)
            {
                currentSegment.FixedPart.BeginLatitude = lastGPSPacket.Latitude;
                currentSegment.FixedPart.BeginLongitude = lastGPSPacket.Longitude;
                currentSegment.FixedPart.EndLatitude = lastGPSPacket.Latitude;
                currentSegment.FixedPart.EndLongitude = lastGPSPacket.Longitude;
            }
            else
            {
                currentSegment.FixedPart.BeginLatitude = Math.Min(lastGPSPacket.Latitude, currentSegment.FixedPart.BeginLatitude);
                currentSegment.FixedPart.BeginLongitude = Math.Min(lastGPSPacket.Longitude, currentSegment.FixedPart.BeginLongitude);
                currentSegment.FixedPart.EndLatitude = Math.Max(lastGPSPacket.Latitude, currentSegment.FixedPart.EndLatitude);
                currentSegment.FixedPart.EndLongitude = Math.Max(lastGPSPacket.Longitude, currentSegment.FixedPart.EndLongitude);
            }

            if (fileHeader.FixedPart.BeginLatitude == int.MinValue)
            {
                fileHeader.FixedPart.BeginLatitude = lastGPSPacket.Latitude;
                fileHeader.FixedPart.BeginLongitude = lastGPSPacket.Longitude;
                fileHeader.FixedPart.EndLatitude = lastGPSPacket.Latitude;
                fileHeader.FixedPart.EndLongitude = lastGPSPacket.Longitude;
            }
            else
            {
                fileHeader.FixedPart.BeginLatitude = Math.Min(lastGPSPacket.Latitude, fileHeader.FixedPart.BeginLatitude);
                fileHeader.FixedPart.BeginLongitude = Math.Min(lastGPSPacket.Longitude, fileHeader.FixedPart.BeginLongitude);
                fileHeader.FixedPart.EndLatitude = Math.Max(lastGPSPacket.Latitude, fileHeader.FixedPart.EndLatitude);
                fileHeader.FixedPart.EndLongitude = Math.Max(lastGPSPacket.Longitude, fileHeader.FixedPart.EndLongitude);
            }

            //UE里程更新
            if (!(lastGpsLatitude == 0 && lastGpsLongitude == 0) && lastGPSPacket.Latitude != 0 && lastGPSPacket.Longitude != 0)
            {
                // Distance is only accumulated after a nonzero reference fix exists, for a nonzero
                // new fix, and when more than Timestamp500ms units have passed. Example: distance
                // 20 over 1,000,000 units gives v = 20 and is added; a step of 1000 or more is
                // dropped. Either way the reference moves to the new fix.
                if (Math.Abs(lastGPSPacket.header.TimeStamp - lastGpsTimeStamp) > Timestamp500ms)
                {
                    long distance = GisDistance.GetDistanceMeter(
                        lastGpsLatitude,
                        lastGpsLongitude,
                        lastGPSPacket.Latitude,
                        lastGPSPacket.Longitude);
                    // The integer division happens in long before conversion to double: 20 ×
                    // 1,000,000 / 1,000,000 = 20.
                    double v = (distance * 1000000) / Math.Abs(lastGPSPacket.header.TimeStamp - lastGpsTimeStamp);
                    if (v < 138 && distance < 1000)
                    {
                        fileHeader.FixedPart.GpsDistance += distance;
                    }
                    lastGpsLatitude = lastGPSPacket.Latitude;
                    lastGpsLongitude = lastGPSPacket.Longitude;
                    lastGpsTimeStamp = lastGPSPacket.header.TimeStamp;
                }
            }
            // The first fix becomes the reference without adding distance. A zero fix leaves the
            // reference unset.
            if (lastGpsLatitude == 0 && lastGpsLongitude == 0)
            {
                lastGpsLatitude = lastGPSPacket.Latitude;
                lastGpsLongitude = lastGPSPacket.Longitude;
                lastGpsTimeStamp = lastGPSPacket.header.TimeStamp;
            }
        }
        /// <summary>
        /// Appends the block record (48 bytes plus the message-id table) at the end of the stream
        /// and stores its offset in the segment's BlockIndexOffsets slot. If seeking to the end
        /// does not land on Length, it writes nothing. FirstBlockEndTime is set only by the first
        /// closed block.
        /// </summary>
        private void WriteCurrentBlockIndex()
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
            int size = currentBlock.FillMessageId(ref tempBlockBuffer, 0);
            currentBlock.FixedPart.PacketLength = (short)(BlockIndexSize + size);
            long seekResult = fileStream.Seek(0, SeekOrigin.End);
            if (seekResult != fileStream.Length)
            {
                return;
            }
            currentSegment.BlockIndexOffsets[currentSegment.CurrentBlockNo] = (int)fileStream.Position;
            var tempPos = fileStream.Position;
            StructConverter.StructToBytes(currentBlock.FixedPart, ref buffer);
            fileStream.Write(buffer, 0, BlockIndexSize);
            fileStream.Write(tempBlockBuffer, 0, size);
        }

        /// <summary>
        /// Overwrites the current segment's record at its registered offset, then restores the
        /// append position in finally so later entries continue at the end. done fills a missing
        /// begin time; EndTime is always refreshed.
        /// </summary>
        private void WriteCurrentSegment(bool done = false)
        {
            int tmp = (int)fileStream.Position;
            if (done && currentSegment.FixedPart.BeginTime == 0)
            {
                currentSegment.FixedPart.BeginTime = newestTimeStamp;
            }
            currentSegment.FixedPart.EndTime = newestTimeStamp;

            int offset = fileHeader.SegmentIndexOffsets[fileHeader.FixedPart.SizeOfSegment - 1];
            long seekResult = fileStream.Seek(offset, SeekOrigin.Begin);
            if (seekResult != offset)
            {
                return;
            }
            try
            {
                currentSegment.FillMessageId();
                currentSegment.FillBlockIndexOffsets();
                StructConverter.StructToBytes(currentSegment.FixedPart, ref buffer);
                fileStream.Write(buffer, 0, SegmentIndexSize);
            }
            finally
            {
                fileStream.Seek(tmp, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Serializes the fixed part, then the v4 part with the data file names, over offset 0, and
        /// restores the caller's position. At finish, zero begin or end times fall back to
        /// allBeginTimestamp and allEndTimestamp.
        /// </summary>
        private void WriteFileHeader(bool isDone = false)
        {
            fileHeader.FixedPart.TimeOffset = timeOffset;
            fileHeader.FixedPart.Version = 5;
            int tempPostion = (int)fileStream.Position;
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
            // The loop yields true as soon as ImsiBuffer[0] is zero and false when ImsiBuffer[0]
            // is nonzero. The name-derived IMSI is therefore used whenever the captured one starts
            // with a zero byte.
            bool imsiCheckResult = false;
            foreach (byte b in ImsiBuffer)
            {
                if (b != 0)
                    break;
                else
                    imsiCheckResult = true;
            }
            SetImsi(imsiCheckResult ? imsiFromName : ImsiBuffer);
            fileHeader.FillMessageId();
            fileHeader.FillSegmentIndexOffsets();
            StructConverter.StructToBytes(fileHeader.FixedPart, ref buffer);
            if (!fileHeader.DataFileNames.Contains(sourceFileName))
            {
                fileHeader.DataFileNames.Add(sourceFileName);
            }
            fileHeader.ConvertV4PartToBytes(ref buffer, isPcapFile);
            fileStream.Seek(0, SeekOrigin.Begin);
            try
            {
                fileStream.Write(buffer, 0, FileHeaderLength);
            }
            finally
            {
                fileStream.Seek(tempPostion, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Running inside finally means a thread abort on .NET Framework waits until this
        /// completes. UpdateStatus finalizes and FlushStreamToFile pushes the result to the file.
        /// In memory mode the MemoryStream is left for Close to close; otherwise fileStream is
        /// nulled so Close skips it.
        /// </summary>
        private void WriteDone()
        {
            try
            {
            }
            finally
            {
                _updateLock.WaitOne();
                try
                {
                    UpdateStatus();
                    FlushStreamToFile();
                    if (_exchangeInMm)
                    {
                        _excStream.Flush();
                        _excStream.Close();
                    }
                    else
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                }
                finally
                {
                    _updateLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Under the named mutex it rewrites the header and segment in place, copies memory to the
        /// file when exchanging, returns to the append position, flushes, and then raises
        /// OnAfterFlush.
        /// </summary>
        private void ProcessingUpdate()
        {
            try
            {
            }
            finally
            {
                _updateLock.WaitOne();
                if (fileStream != null)
                {
                    try
                    {
                        long oldPosition = fileStream.Position;
                        FlushStreamToFile();
                        fileStream.Seek(oldPosition, SeekOrigin.Begin);
                        fileStream.Flush();
                        if (_excStream != null)
                        {
                            _excStream.Flush();
                        }

                        if (OnAfterFlush != null)
                        {
                            OnAfterFlush.Invoke(this, null);
                        }
                    }
                    finally
                    {
                        _updateLock.ReleaseMutex();
                    }
                }

            }
        }
        /// <summary>
        /// Closes a partly filled block and the current segment, fixes RecordingTime, and marks
        /// Status 1. It optionally stores an MD5, then writes the final header.
        /// </summary>
        private void UpdateStatus(bool calcSignature = true)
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
            if (this.Signature)
            {
                ComputeHash();
            }
            WriteFileHeader(true);
        }

        /// <summary>
        /// In memory mode the whole MemoryStream is copied from offset 0, and SetLength trims any
        /// longer tail already in the file.
        /// </summary>
        private void FlushStreamToFile()
        {
            WriteFileHeader(true);
            WriteCurrentSegment(true);
            if (_exchangeInMm)
            {
                _excStream.Seek(0, SeekOrigin.Begin);
                var oldPosotin = fileStream.Position;
                fileStream.Seek(0, SeekOrigin.Begin);
                try
                {
                    fileStream.CopyTo(_excStream);
                }
                finally
                {
                    fileStream.Seek(oldPosotin, SeekOrigin.Begin);
                }
                _excStream.SetLength(fileStream.Length);
            }
        }

        /// <summary>
        /// Same as FlushStreamToFile but without rewriting the current segment.
        /// </summary>
        private void UpdateFileHeaderAndFileStream()
        {
            WriteFileHeader(true);
            if (_exchangeInMm)
            {
                _excStream.Seek(0, SeekOrigin.Begin);
                var oldPosotin = fileStream.Position;
                fileStream.Seek(0, SeekOrigin.Begin);
                try
                {
                    fileStream.CopyTo(_excStream);
                }
                finally
                {
                    fileStream.Seek(oldPosotin, SeekOrigin.Begin);
                }
                _excStream.SetLength(fileStream.Length);
            }
        }

        /// <summary>
        /// Hashes everything from offset 37800 to the end: segments, entries and block records. The
        /// header is excluded, so storing the digest in it does not change the digest. Any
        /// exception leaves the sign data unset, and the stream is left at its end, which
        /// WriteFileHeader then restores.
        /// </summary>
        private void ComputeHash()
        {
            HashAlgorithm algorithm = new MD5CryptoServiceProvider();
            fileStream.Seek(FileHeaderLength, SeekOrigin.Begin);
            byte[] data;

            try
            {
                data = algorithm.ComputeHash(fileStream);
            }
            catch (Exception)
            {
                return;
            }
            fileHeader.SetSignData(data);
        }

        /// <summary>
        /// When true, finalization computes and stores an MD5 of the data after the header.
        /// </summary>
        public bool Signature { get; set; }

        /// <summary>
        /// Also fills a zero begin time on the open segment and block. It needs Open first, since
        /// it writes through fileHeader and fileStream.
        /// </summary>
        private void UpdateBeginTime(long timestamp)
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
        /// Presetting a begin time prevents WriteFile from replacing it, because WriteFile only
        /// sets it while it is zero.
        /// </summary>
        public void InitBeginTimestamp(long timestamp)
        {
            UpdateBeginTime(timestamp);
        }
        /// <summary>
        /// Encoding.Default is the ANSI code page on .NET Framework and UTF-8 on .NET Core. The
        /// header is rewritten at once, so Open must have run.
        /// </summary>
        public void UpdateVerAndPlan(string version, string plan)
        {
            byte[] versionBt = System.Text.Encoding.Default.GetBytes(version);
            byte[] planBt = System.Text.Encoding.Default.GetBytes(plan);
            fileHeader.SetVerAndPlan(versionBt, planBt);
            WriteFileHeader();
        }

        /// <summary>
        /// Called once at finish from UpdateStatus; a RecordingTime that is already nonzero is
        /// kept.
        /// </summary>
        private void CheckRecrodTime()
        {
            // A valid begin time (above 0, below MaxTimestamp) becomes the recording time;
            // otherwise the current local time is taken.
            if (fileHeader.FixedPart.RecordingTime == 0)
            {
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

        public bool IsOpened { get; private set; }
        /// <summary>
        /// Can be called repeatedly. Finalization runs only after InitializeHeader. Any stream
        /// still open (the MemoryStream in memory mode) is flushed and closed, and OnAfterFlush is
        /// cleared even when not open.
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
                    IsOpened = false;
                }
                OnAfterFlush = null;
            }
        }
        /// <summary>
        /// Copies data into a zeroed 17-byte array and then into the fixed Imsi buffer. Input must
        /// be at most 17 bytes; shorter input is zero-padded.
        /// </summary>
        unsafe public void SetImsi(byte[] data)
        {
            fixed (byte* ptr = fileHeader.FixedPart.Imsi)
            {
                byte[] newValue = new byte[17];
                data.CopyTo(newValue, 0);
                System.Runtime.InteropServices.Marshal.Copy(newValue, 0, (IntPtr)ptr, 17);
            }
        }
        public void SetUEVersion(byte[] data)
        {
        }
        /// <summary>
        /// Stored only; it reaches the file on the next header write. The method always returns
        /// true.
        /// </summary>
        public bool SetComputerTime(long time)
        {
            this.computerTime = time;
            return true;
        }
        /// <summary>
        /// Like SetComputerTime, it takes effect on the next WriteFileHeader.
        /// </summary>
        public void SetTimeOffset(long offset)
        {
            this.timeOffset = offset;
        }
        /// <summary>
        /// Returns the offset held in the header, which is updated only on header writes, and 0
        /// before Open.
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
        /// Finalization only releases the mutex; the file is not closed.
        /// </summary>
        ~IpxWriterV5()
        {
            this.Dispose(false);
        }
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Close();
                }
                if (this._updateLock != null)
                {
                    this._updateLock.Dispose();
                    this._updateLock = null;
                }
            }
            this.disposed = true;
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Takes the first 15 characters of the file name, or for names of 24 or more characters,
        /// characters 9 to 23. It writes them as ASCII digits in bytes 0 to 14, filling from the
        /// right. Example: "ABCDEFGHI123456789012345" gives '1'…'5' followed by two zero bytes.
        /// Failure returns all zeros, and a null name gives fifteen '0' characters.
        /// </summary>
        public static byte[] GetImsiFromName(string imsiFileName)
        {
            byte[] result = new byte[17];
            long imsi = 0;
            string fn = Path.GetFileName(imsiFileName);
            if (fn != null)
            {
                if (fn.Length < 15)
                    return result;

                string tmp = fn.Substring(0, 15);
                if (!long.TryParse(tmp, out imsi))
                {
                    if (fn.Length < 24)
                        return result;

                    tmp = fn.Substring(9, 15);
                    if (!long.TryParse(tmp, out imsi))
                        return result;

                }
            }
            result[15] = 0;
            result[16] = 0;
            for (int i = 0; i < 15; i++)
            {
                int mod = (int)(imsi % 10);
                imsi = imsi / 10;
                result[14 - i] = (byte)(0x30 + mod);
            }

            return result;
        }

        /// <summary>
        /// The unescaped '.' matches any character, followed by "pcap" and optional digits at the
        /// end: "a.pcap" and "a.pcap12" both match. The match is case-sensitive, and any exception
        /// gives false.
        /// </summary>
        public static bool MatchEndWithPcap(string fileName)
        {
            try
            {
                string pattern = @".pcap\d*$";
                bool result = Regex.IsMatch(fileName, pattern);
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Codes not listed, including DISK_IO_ERROR, LOCKFILE_TIMEOUT and WRITE_SUCCESS, map to
        /// the default text.
        /// </summary>
        public static string ErrorCodeToString(int code)
        {
            switch (code)
            {
                case CREATE_FILE_FAIL:
                    return "Create file fail.";
                case INVALID_PARAM:
                    return "Argument error.";
                case -13:
                case -12:
                    return "Invalid packet length.";
                case PARSE_PACKET_ERROR:
                    return "Can't parse packet.";
                case PACKET_LENGTH_ERROR:
                    return "Packet length error.";
                case GPS_PACKET_ERROR:
                    return "GPS Packet error.";
                case FILE_STRUCTURE_ERROR:
                    return "Ipf file structure error.";
                default:
                    return "write data fail.";
            }
        }

        /// <summary>
        /// Only the first start packet of exactly 47 bytes counts. Its bytes 30 to 46, the packet's
        /// last 17 bytes, become ImsiBuffer; indexes are relative to data and not to the write
        /// offset.
        /// </summary>
        private void GetImsiFromFirstPacket(byte[] data, int length)
        {
            if (StartTimeMessageId == currentPacketHeader.MessageId &&
                isFirstPacket1000 == false &&
                data[12] == StartPacketTypeMarker && length == 47)
            {
                isFirstPacket1000 = true;
                Buffer.BlockCopy(data, 30, ImsiBuffer, 0, 17);
            }
        }

        /// <summary>
        /// Reference fix for distance accumulation; zero latitude and longitude mean none yet.
        /// </summary>
        int lastGpsLatitude = 0;
        int lastGpsLongitude = 0;
        long lastGpsTimeStamp = 0;
        long Timestamp500ms = 500 * 1000;

        /// <summary>
        /// Sub IDs that IsPcapLogcode accepts.
        /// </summary>
        readonly List<int> PcapSubid = new List<int>
                {
                    109,
                    208,
                    308,
                    606,
                    193
                };

        /// <summary>
        /// Only SubInfoLog_New ids qualify. When that id has sub IDs, the decoder reads from byte
        /// 12 with a bit length of messagelength × 8, and the high 16 bits of the decoded id are
        /// looked up in PcapSubid.
        /// </summary>
        private bool IsPcapLogcode(uint messageId, int messagelength)
        {
            if (messageId != MessageId.eMessageId_SubInfoLog_New)
                return false;
            uint id = 0;
            uint sourceid = 0;
            uint timestamp39_32 = 0;
            uint timestamp7_0 = 0;
            PacketDecoder.LoadDecodeConfig();
            if (PacketInfo.GetSubIdNum((ushort)messageId) > 0)
            {
                uint ret = PacketDecoder.GetSubID(ref id, ref sourceid, ref timestamp39_32, ref timestamp7_0, 0, (ushort)messageId, buffer, 12, (uint)(messagelength * 8));
                return PcapSubid.Contains((short)(id >> 16));
            }
            return false;
        }
    }
}
