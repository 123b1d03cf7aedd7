/*
 * Reads a packet log through a separate index file. The index has a fixed 37800-byte header,
 * per-segment and per-block index records, and one 12-byte entry per packet: a 4-byte offset into
 * the source data file plus 8 bytes that include the packet timestamp. Open validates the index
 * and loads the header, and the first read call runs Initialize, which loads segment 0 with its
 * block indexes and opens the source stream. Positioning methods turn a packet number or timestamp
 * into a seek on the index stream, then follow the stored offset into the source stream; only one
 * segment's block indexes are held at a time, tracked by currentSegmentNo. The read, seek and
 * filter entry points lock lockobject, header reloads also take a named mutex, a message-id filter
 * renumbers packets through FilterHelper, and a separate DLF path walks the source file by each
 * packet's length prefix on a second stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DorveTia.IO.Ipf.v4;
using DorveTia.IO.Ipf;
using System.IO;
using DorveTia.IO.Packet;
using DorveTia.IO.Ipf.FileInfo;

using System.Text.RegularExpressions;
using System.Threading;
using DorveTia.Core.Util;
using System.Security.Cryptography;
using System.Diagnostics;

using DorveTia.Core.Services;
using DorveTia.IO.Ipf.Dp;
using DorveTia.Core.Services.LoggingService;
using DorveTia.IO.Src.Ipf.CacheManagement;
using System.Runtime.InteropServices;

namespace DorveTia.IO.Ipf.v5
{
    /// <summary>
    /// Holds two streams at once: fileStream over the index and sourceFileStream over the packet
    /// data. Open must succeed before any read, and the first read call finishes setup lazily
    /// through Initialize.
    /// </summary>
    public sealed class IpxReaderV5 : IReader, IDisposable
    {
        #region define

        /// <summary>
        /// Equals 600,000,000, the number of 100-nanosecond DateTime ticks in one minute
        /// (10,000,000 per second times 60).
        /// </summary>
        public const long TimeStampCountOfMinute = 10000000L * 60L;
        private string fileName;
        private string sourceFileName;
        private Stream fileStream;
        private Stream sourceFileStream;
        /// <summary>
        /// Shared scratch for the small reads of index entries and packet headers. The helper
        /// readers and several methods overwrite it, so each value must be decoded before the next
        /// read.
        /// </summary>
        private readonly byte[] timeStampBuffer = new byte[30];
        /// <summary>
        /// Sized to the index header, and also reused for segment index records (17452 bytes) and
        /// block index records (at most 813 bytes), which both fit. CloseFile sets it to null and
        /// Open recreates it.
        /// </summary>
        private byte[] buffer;
        private DorveTia.IO.Ipf.v4.FileHeader fileHeader;//Ipx文件头。
        /// <summary>
        /// Slots are filled lazily by LoadSegments; a null slot means the segment is not loaded yet
        /// or does not exist.
        /// </summary>
        private SegmentIndex[] segmentIndexes;//基于ipx的段索引。
        /// <summary>
        /// Overwritten wholesale by LoadBlockIndexOfSegment, so its entries belong only to
        /// currentSegmentNo.
        /// </summary>
        private BlockIndex[] blockIndexes;//基于ipx的块索引，当前段对应的块索引。
        private int currentSegmentNo;
        /// <summary>
        /// When non-null, packet numbers given to GotoIndex count only packets whose message id
        /// matches, and Count returns the filtered total.
        /// </summary>
        private IpfFilterCondition filterCondition;
        private bool disposed;
        private long streamLength;
        private bool isOpened;
        private bool initializeCompleted;
        /// <summary>
        /// Guards the streams and index state. Monitor locks are re-entrant, so nested paths do not
        /// block: PeekPacketHeader calling GotoTimestamp, or SetFilter locking a second time.
        /// </summary>
        private readonly object lockobject = new object();
        /// <summary>
        /// Compared with the lower-cased extension of the resolved source file name to decide
        /// whether the source is read through the zip manager.
        /// </summary>
        private string sourceExt = new string(new char[] { '.', 's', 'k', 'z' }); 
        private const int FileHeaderLength = 37800;
        private CUFileParser cuFileParser;
        /// <summary>
        /// Named system mutex created in Open from the file's base name. Readers in other processes
        /// that open a file with the same base name wait on each other while the header is
        /// reloaded.
        /// </summary>
        private Mutex _readLock;
        /// <summary>
        /// Second view of the source data, used only by the DLF stepping methods; its position is
        /// independent of sourceFileStream.
        /// </summary>
        private Stream sourceFileMomStream;
        private ZipFileManger zf;
        private const int MaxDlfSizeInMemory = 10485760;
        private FilterHelper filterHelper;
        /// <summary>
        /// Number of segments SetFilter processes synchronously; segments past this count are
        /// handled later by ProcessFilterComplete.
        /// </summary>
        private const int MaxBatchSegmentNum = 20;
        /// <summary>
        /// Used only by the block dump in printBlockInfo.
        /// </summary>
        private const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss.ffff";

        #region cache
        private Dictionary<uint, ushort> filterFileMessageIds;
        private Dictionary<uint, ushort> filterSegmentMessageIds;
        #endregion cache

        #region only for dlf
        /// <summary>
        /// Holds one CU record: an 11-byte header plus the payload length stored in its bytes 9 and
        /// 10. A record longer than 65535 bytes in total is rejected.
        /// </summary>
        private byte[] bufferCU = new byte[0xffff];
        /// <summary>
        /// Set from Open's useCache argument. When true, the whole index file is copied into memory
        /// and fileStream becomes that MemoryStream.
        /// </summary>
        private bool _isUseIndexCache = false;
        private Stream _cacheUsefileStream = null;
        /// <summary>
        /// Reused for every CU header parse in the timestamp and filter scans, so its content
        /// reflects only the last parsed packet.
        /// </summary>
        private PacketHeader packetHeaderCU = new PacketHeader();
        public int checkinx = 0;

        #endregion only for dlf

        #endregion define

        /// <summary>
        /// Allocates the header buffer up front so LoadHeader can run right after Open.
        /// </summary>
        public IpxReaderV5()
        {
            InitBuffer();
        }

        private void InitBuffer()
        {
            buffer = new byte[FileHeaderLength];
        }
        #region IReader Members

        /// <summary>
        /// IpfFile是否生成完毕。
        /// </summary>
        /// <param name="ipfFileName">IpfFile文件名。</param>
        /// <returns>是否生成完毕。</returns>
        /// 
        public bool IsReady(string ipfFileName)
        {
            // Reads the status field of the header already loaded by Open, so the answer refers to
            // the currently opened file. A header must have been loaded first.
            return fileHeader.FixedPart.Status == 1;
        }

        /// <summary>
        /// Does nothing when a .dlf or .mdm path was opened. Otherwise it opens the index read-only
        /// while still sharing write access, optionally swaps in an in-memory copy, then validates
        /// and loads the header.
        /// </summary>
        private void PrepareDataStream(string idxFileName)
        {
            if (!IsDlfLoaded())
            {
                this.fileStream = FileStreamManager.GetFileStream(idxFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                if (_isUseIndexCache)
                {
                    // The file stream is kept as the copy source. The new MemoryStream starts
                    // empty and is filled inside UpdateIndexes.
                    _cacheUsefileStream = fileStream;
                    fileStream = new MemoryStream();
                }

                UpdateIndexes();
            }
        }
        /// <summary>
        /// Validates and loads the index header while holding the named mutex, refreshing the
        /// in-memory copy first when caching is on. Either check closes fileStream and throws
        /// IpfFileException on failure, which Open wraps in another IpfFileException.
        /// </summary>
        private void UpdateIndexes()
        {
            // With the body placed in finally, a thread abort cannot cut in between WaitOne and
            // ReleaseMutex on runtimes that support aborts, because finally blocks run to
            // completion before an abort takes effect.
            try
            {
            }
            finally
            {
                _readLock.WaitOne();

                try
                {
                    // Saved so the copy below, which leaves the memory stream at its end, does not
                    // change where later reads start.
                    var pos = fileStream.Position;


                    if (_isUseIndexCache)
                    {
                        try
                        {
                            fileStream.Seek(0, SeekOrigin.Begin);

                            // CopyTo reads from the file stream's current position. On the first
                            // call that is the start of the file, so the memory stream receives
                            // the full index.
                            _cacheUsefileStream.CopyTo(fileStream);
                        }
                        finally
                        {
                            fileStream.Position = pos;

                        }
                    }


                    // Checks the magic fields before LoadHeader trusts the header layout.
                    if (!IsValidIpfFile())
                    {
                        fileStream.Close();
                        throw new IpfFileException("Invalid File Format.");
                    }
                    if (!LoadHeader())
                    {
                        fileStream.Close();
                        throw new IpfFileException("Load Header fail.");
                    }
                }
                finally
                {
                    _readLock.ReleaseMutex();
                }
            }
        }


        /// <summary>
        /// Returns true at once if already opened, without comparing ipfFileName with the opened
        /// file; useCache selects the in-memory index copy. Any failure while loading the index is
        /// rethrown as IpfFileException with the inner message appended.
        /// </summary>
        public bool Open(string ipfFileName, bool useCache = false)
        {
            if (isOpened)
            {
                return true;
            }
            if (string.IsNullOrEmpty(ipfFileName))
            {
                throw new ArgumentNullException("IpfFileName");
            }

            //File not exists
            if (!ipfFileName.StartsWith("fs://"))
            {
                if (!System.IO.File.Exists(ipfFileName))
                {
                    throw new ArgumentException("File not Exists.");
                }
            }

            // A .dlf or .mdm path is the data file itself. It becomes the source name, and the
            // index is expected beside it with the same base name and an .ipf extension:
            // logs/a.dlf gives logs/a.ipf.
            if (ipfFileName.EndsWith(".dlf", StringComparison.OrdinalIgnoreCase) || ipfFileName.EndsWith(".mdm", StringComparison.OrdinalIgnoreCase))
            {
                isDlfLoaded = true;
                this.sourceFileName = ipfFileName;
                fileName = ipfFileName.Remove(ipfFileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase)) + ".ipf";

            }
            // Encryption is inferred from the name: any occurrence of .dtf anywhere in the path,
            // case-insensitively, turns on XOR decryption of packet headers.
            this.IsEncrypt = ipfFileName.IndexOf(".dtf", StringComparison.OrdinalIgnoreCase) >= 0;

            // Only the base name feeds the mutex name, with '.', '/', ':' and backslash replaced
            // by underscores. Files with the same base name in different folders therefore share
            // one mutex.
            var naionalIpfFileName = Path.GetFileNameWithoutExtension(ipfFileName);
            var mutexIpfFileName = Regex.Replace(naionalIpfFileName, @"[./:\\]", "_");
            // Created unowned; UpdateIndexes acquires it around each header load and CloseFile
            // disposes it.
            this._readLock = new Mutex(false, mutexIpfFileName);


            _isUseIndexCache = useCache;

            lock (lockobject)
            {
                // A non-null stream here means an earlier open left state behind, and CloseFile is
                // asked to release it before reopening.
                if (fileStream != null)
                {
                    //ReOpen
                    CloseFile();
                }
                if (!IsDlfLoaded())
                {
                    // Outside DLF mode the given path is the index file itself.
                    fileName = ipfFileName;
                }
                //Create buffer if not exists.
                if (buffer == null)
                {
                    InitBuffer();
                }
                try
                {
                    PrepareDataStream(fileName);
                }
                catch (Exception e)
                {
                    throw new IpfFileException("Open file fail." + e.Message);
                }
                // Set only after the header has loaded, so a failed Open leaves the reader closed
                // and a retry goes through the full path again.
                isOpened = true;
            }
            return true;
        }

        /// <summary>
        /// Reloads the whole header, which also re-resolves sourceFileName and the zip flag, then
        /// reads the single byte at offset 26026 of the index. Returns 0 when the header cannot be
        /// read. It moves fileStream, so later reads must reposition through GotoIndex.
        /// </summary>
        public byte GetSourceFileTypes()
        {
            byte sourceFileTypes = 0;
            if (LoadHeader())
            {
                fileStream.Seek(26026, SeekOrigin.Begin);
                sourceFileTypes = (byte)fileStream.ReadByte();
            }
            return sourceFileTypes;
        }

        /// <summary>
        /// Completes the setup deferred from Open: 256 segment slots, segment 0 with its block
        /// indexes, the source stream and, for data file type 4, the CU parser. If segment 0 or its
        /// blocks fail to load, it returns without setting initializeCompleted, so the next read
        /// call tries again and the source stream stays unopened.
        /// </summary>
        private void Initialize()
        {
            if (initializeCompleted)
            {
                return;
            }

            segmentIndexes = new SegmentIndex[256];
            blockIndexes = new BlockIndex[Constants.MaxBlockCountPerSegment];

            if (!LoadSegments(0))
            {
                return;
            }

            if (!LoadBlockIndexOfSegment(0))
            {
                return;
            }
            OpenSourceFileStream();

            // A missing source stream leaves initializeCompleted false and surfaces as an
            // exception in the reading call.
            if (sourceFileStream == null)
            {
                throw new IpfFileException("OpenSourceFile Fail in initialize");
            }
            // Type 4 files are parsed through CUFileParser, which is built from vendor bytes at a
            // fixed offset of the source file. The stream is rewound afterwards so the probe does
            // not shift later reads.
            if (fileHeader.DataFileType == 4)
            {
                byte[] buff = new byte[CUFileParser.VENDOR_BYTES_NUM];

                sourceFileStream.Seek(CUFileParser.VENDOR_OFFSET, SeekOrigin.Begin);
                sourceFileStream.Read(buff, 0, CUFileParser.VENDOR_BYTES_NUM);
                sourceFileStream.Seek(0, SeekOrigin.Begin);
                this.cuFileParser = new CUFileParser(buff);
            }

            initializeCompleted = true;
        }

        /// <summary>
        /// Reads the fixed 37800-byte header into buffer and records the index length used by the
        /// bounds checks. It then resolves the source data file and parses the first 26024 bytes
        /// into fileHeader. Returns false instead of throwing when the stream is missing or
        /// unreadable, or parsing fails.
        /// </summary>
        private bool LoadHeader()
        {
            if (fileStream == null || !fileStream.CanRead)
            {
                return false;
            }
            try
            {
                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.Read(buffer, 0, FileHeaderLength);

                streamLength = fileStream.Length;

                //sourceFileName
                string name = Encoding.Default.GetString(buffer, 26028, 256);
                // The 256-byte name field at offset 26028 is decoded with the system default code
                // page, NULs are removed and only the file name part is kept. That name is joined
                // to the index file's folder, so field run.dat with index D:/x/run.ipf gives
                // D:/x/run.dat.
                sourceFileName = Path.GetFileName(name.Replace("\0", ""));
                sourceFileName = Path.GetDirectoryName(fileName) + "\\" + sourceFileName;
                //sourceFileName not exits
                if (!System.IO.File.Exists(sourceFileName))
                {
                    // When the data file is not found there, FileHeader.SearchDataFileName picks
                    // another candidate from the expected name and the index name.
                    sourceFileName = DorveTia.IO.Ipf.v4.FileHeader.SearchDataFileName(sourceFileName, fileName);
                }

                string ext = System.IO.Path.GetExtension(sourceFileName);
                // Lower-casing makes the .skz comparison case-insensitive.
                isZippedFile = (ext.ToLower() == sourceExt);
            }
            catch (IOException ex)
            {
                Log(ex);
                return false;
            }
            try
            {
                // A parse failure is logged and becomes false, which UpdateIndexes turns into an
                // IpfFileException.
                fileHeader = DorveTia.IO.Ipf.v4.FileHeader.FromBytes(buffer, 0, 26024);
            }
            catch (Exception ex)
            {
                Log(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears slot i first, so a failed load leaves null there. An index past the header's
        /// offset table or a zero offset means the segment does not exist. Segment index records
        /// are a fixed 17452 bytes, read into the shared buffer.
        /// </summary>
        private bool LoadSegments(int i)
        {
            segmentIndexes[i] = null;
            if (i >= fileHeader.SegmentIndexOffsets.Length)
            {
                return false;
            }
            try
            {
                if (fileHeader.SegmentIndexOffsets[i] == 0)
                {
                    return false;
                }
                fileStream.Seek(fileHeader.SegmentIndexOffsets[i], SeekOrigin.Begin);
                fileStream.Read(buffer, 0, 17452);
                segmentIndexes[i] = SegmentIndex.FromBytes(buffer, 0, ref segmentIndexes[i]);
                return true;
            }
            catch (Exception ex)
            {
                Log(ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces blockIndexes with the block index records of segment sindex, loading the
        /// segment record first if needed, and updates currentSegmentNo only on success. A failure
        /// part-way leaves earlier slots filled, later ones null and currentSegmentNo unchanged. A
        /// block offset of 0 leaves that slot null.
        /// </summary>
        private bool LoadBlockIndexOfSegment(int sindex)
        {
            if (sindex >= segmentIndexes.Length)
            {
                return false;
            }
            if (segmentIndexes[sindex] == null)
            {
                if (!LoadSegments(sindex))
                {
                    return false;
                }
            }
            var segmentIndex = segmentIndexes[sindex];
            if (segmentIndex == null)
            {
                return false;
            }
            // Clearing every slot first keeps blocks of the previously loaded segment from showing
            // through when this segment has fewer blocks.
            for (int i = 0; i < blockIndexes.Length; i++)
            {
                blockIndexes[i] = null;
            }
            for (int i = 0; i < segmentIndex.FixedPart.Count; i++)
            {
                if (i >= segmentIndex.BlockIndexOffsets.Length)
                {
                    return false;
                }
                if (segmentIndex.BlockIndexOffsets[i] > 0)
                {
                    fileStream.Seek(segmentIndex.BlockIndexOffsets[i], SeekOrigin.Begin);

                    int Length = 0;

                    long offset = segmentIndex.BlockIndexOffsets[i];
                    // At least 48 bytes must remain from the record's start, otherwise the record
                    // is treated as truncated and the load stops.
                    if (fileStream.Length - fileStream.Position < 48)
                    {
                        return false;
                    }
                    try
                    {
                        Length = ReadInt16();
                    }
                    catch (IOException ex)
                    {
                        Log(ex);
                        return false;
                    }
                    // The length prefix belongs to the record, so the stream moves back 2 bytes
                    // and the whole record, prefix included, is read below.
                    fileStream.Seek(-2, SeekOrigin.Current);
                    //Lenth == 0 
                    if (Length <= 0 || Length > 813)
                    {
                        // A zero, negative or longer-than-813 length aborts the whole segment
                        // load.
                        return false;
                    }

                    try
                    {
                        // Confirms that the stream sits at the recorded offset again before the
                        // record is read.
                        if (offset != fileStream.Position)
                        {
                            return false;
                        }
                        if (buffer == null)
                        {
                            return false;
                        }
                        fileStream.Read(buffer, 0, Length);
                        blockIndexes[i] = BlockIndex.FromBytes(buffer, 0, Length, blockIndexes[i]);
                    }
                    catch (IOException ex)
                    {
                        Log(ex);
                        return false;
                    }
                }
            }
            // Reached only after every record loaded, so a true result means currentSegmentNo
            // names the segment whose blocks fill blockIndexes.
            currentSegmentNo = sindex;
            return true;
        }
        /// <summary>
        /// Fills header with the length, message id, source offset and displayed timestamp of
        /// packet index without reading its payload, then leaves fileStream at the start of that
        /// packet's 12-byte entry. In filter mode GotoIndex reads index as a filtered number.
        /// Returns false for an unopened reader, an index outside the file, a short index stream, a
        /// length outside 1..17452 or a read error.
        /// </summary>
        public bool PeekPacketHeader(ref PacketHeader header, int index)
        {
            lock (lockobject)
            {
                if (!initializeCompleted)
                {
                    Initialize();
                }
                if (!isOpened)
                {
                    return false;
                }
                if (index < 0 || fileHeader == null)
                {
                    return false;
                }
                // An index equal to the total passes here but GotoIndex rejects it, so the usable
                // range is 0 to total minus one.
                if (index > FileHeaderTotalPackets)
                {
                    return false;
                }
                if (GotoIndex(index))
                {
                    // At least the 4-byte source offset of the entry has to be present.
                    if ((fileStream.Position + 4) > streamLength)
                    {
                        return false;
                    }
                    try
                    {
                        fileStream.Read(timeStampBuffer, 0, 4);
                        //Read Source file offset
                        uint pos = BitConverter.ToUInt32(timeStampBuffer, 0);

                        sourceFileStream.Seek(pos, SeekOrigin.Begin);
                        // Offset records where the packet starts in the source file.
                        header.Offset = (uint)sourceFileStream.Position;

                        // For type 4 the CU parser fills header from the source stream, with
                        // timeStampBuffer handed in as scratch, and the method returns with the
                        // display offset already added.
                        if (fileHeader.DataFileType == 4)
                        {
                            this.cuFileParser.ParseHeaderFromStream(sourceFileStream, header, timeStampBuffer);

                            header.TimeStamp = header.TimeStamp + GetTimeOffsetDo();
                            return true;

                        }
                        sourceFileStream.Read(timeStampBuffer, 0, 4);

                        if (IsEncrypt)
                        {
                            // Length and message id come from the decrypted first 4 source bytes.
                            // The next 8 index-entry bytes are then copied unencrypted into
                            // positions 4..11 of the decrypted copy, and the timestamp is read at
                            // offset 6, which is byte 2 of those 8 entry bytes.
                            byte[] data = DorveTia.IO.Dtf.DtfUtil.XorDecrypt(timeStampBuffer, 0, 12);
                            header.Length = BitConverter.ToInt16(data, 0);
                            header.MessageId = BitConverter.ToUInt16(data, 2);
                            fileStream.Read(data, 4, 8);
                            header.TimeStamp = PacketHeader.BytesToTimeStampEx(data, 6);

                            header.TimeStamp = header.TimeStamp + GetTimeOffsetDo();
                            // CurrentPacketIndex comes from a search for the adjusted timestamp;
                            // GotoTimestamp removes the same display offset again before
                            // searching.
                            header.CurrentPacketIndex = GotoTimestamp(header.TimeStamp);
                        }
                        else
                        {
                            // Same layout without decryption: bytes 0-1 are the length and 2-3 the
                            // message id from the source, bytes 4-11 come from the index entry,
                            // and the timestamp starts at byte 6.
                            header.Length = BitConverter.ToInt16(timeStampBuffer, 0);
                            header.MessageId = BitConverter.ToUInt16(timeStampBuffer, 2);
                            fileStream.Read(timeStampBuffer, 4, 8);
                            header.TimeStamp = PacketHeader.BytesToTimeStampEx(timeStampBuffer, 6);
                            header.TimeStamp = header.TimeStamp + GetTimeOffsetDo();
                            header.CurrentPacketIndex = GotoTimestamp(header.TimeStamp);
                        }

                        // Moves the index stream back by the 12 bytes consumed (the 4-byte offset
                        // plus 8 trailing bytes) so it points at the entry start again.
                        fileStream.Seek(-12, SeekOrigin.Current);

                        // The header is already filled when this range check fails; only the
                        // return value reports the bad length.
                        if (header.Length <= 0 || header.Length > 17452)
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex);
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the 16-bit message id stored in the two bytes after the 2-byte length, in
        /// machine byte order.
        /// </summary>
        private int GetLogCode(byte[] data, int offset)
        {
            return BitConverter.ToUInt16(data, offset + 2);
        }

        /// <summary>
        /// Wraps ReadPacket. When the packet's message id is 0x412F,
        /// IpfLogFetcherSIB.ProcessWcamdSib84 rewrites the packet in data and returns the new
        /// length. The id is read from data at beginIndex whatever ReadPacket returned.
        /// </summary>
        public int Read(int index, ref byte[] data, int beginIndex)
        {
            int retVal = ReadPacket(index, ref data, beginIndex);
            if (GetLogCode(data, beginIndex) == 0x412F)
            {
                retVal = IpfLogFetcherSIB.ProcessWcamdSib84(data, beginIndex, retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Copies packet index from the source file into data at beginIndex and returns the byte
        /// count. Returns -1 for bad arguments, an unopened reader, a packet that cannot be located
        /// in range or a read exception. Returns 0 when GotoIndex fails or the packet does not fit
        /// after beginIndex. fileStream ends just after the packet's index entry.
        /// </summary>
        public int ReadPacket(int index, ref byte[] data, int beginIndex)
        {
            lock (lockobject)
            {
                if (data == null || beginIndex < 0 || index < 0)
                {
                    return -1;
                }

                if (index > FileHeaderTotalPackets)
                {
                    return -1;
                }

                if (!initializeCompleted)
                {
                    Initialize();
                }
                if (!isOpened)
                {
                    return -1;
                }
                if (GotoIndex(index))
                {
                    // The full 12-byte entry must be present: 4 bytes are read now and the other 8
                    // at the end.
                    if ((fileStream.Position + 12) > streamLength)
                    {
                        return -1;
                    }
                    uint pos = ReadUInt32();

                    sourceFileStream.Seek(pos, SeekOrigin.Begin);
                    if (fileHeader.DataFileType == 4)
                    {
                        if (sourceFileStream.Position + 11 > sourceFileStream.Length)
                        {
                            return -1;
                        }

                        // The 11-byte CU header is peeked and rewound. Its bytes 9 and 10 hold the
                        // payload length, low byte first, so 0x20 and 0x01 give 288 and a 299-byte
                        // record.
                        sourceFileStream.Read(timeStampBuffer, 0, 11);
                        sourceFileStream.Seek(-11, SeekOrigin.Current);
                        int cucoolen = timeStampBuffer[9] + (timeStampBuffer[10] << 8);

                        if (sourceFileStream.Position + 11 + cucoolen > sourceFileStream.Length)
                        {
                            return -1;
                        }
                        // bufferCU holds 65535 bytes, so 11 plus the payload length must not
                        // exceed that.
                        if (11 + cucoolen > bufferCU.Length)
                        {
                            return -1;
                        }
                        sourceFileStream.Read(bufferCU, 0, 11 + cucoolen);
                        // CuToDlfPacket converts the CU record into the packet layout in data, and
                        // its return value goes straight to the caller.
                        int cuRead = this.cuFileParser.CuToDlfPacket(bufferCU, data, beginIndex, ref packetHeaderCU);

                        return cuRead;
                    }

               
                    // Reads only the 2-byte length prefix, decrypted if needed. The prefix counts
                    // the whole packet, since the full read below starts again at pos.
                    ushort packetLength = ReadPacketLength(sourceFileStream);
                    if (packetLength <= 0)
                    {
                        return -1;
                    }

                    // A buffer smaller than the packet is an error, while a packet that would fit
                    // at offset 0 but not at beginIndex returns 0. With 120 bytes, beginIndex 100
                    // and length 40, 140 > 120 gives 0.
                    if (data.Length < packetLength)
                    {
                        return -1;
                    }
                    if (beginIndex + packetLength > data.Length)
                    {
                        return 0;
                    }
                    try
                    {
                        // Returns to the length prefix so the packet is copied from its first
                        // byte.
                        sourceFileStream.Seek(pos, SeekOrigin.Begin);
                        int read = 0;
                        if (IsEncrypt)
                        {
                            read = sourceFileStream.Read(data, beginIndex, packetLength);
                            // XorDecrypt works in place on data from beginIndex, and its result
                            // replaces the count of bytes read.
                            read = DorveTia.IO.Dtf.DtfUtil.XorDecrypt(ref data, beginIndex, read);
                        }
                        else
                        {
                            read = sourceFileStream.Read(data, beginIndex, packetLength);
                        }

                        // Overwrites packet bytes 4..11 with the 8 remaining bytes of the index
                        // entry, so the returned packet carries the index's timestamp.
                        fileStream.Read(data, beginIndex + 4, 8);
                        return read;
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Copies the packet at the position set by the last NextDlf or PeekPacketHeaderDlf call,
        /// under the reader lock.
        /// </summary>
        public  int ReadStep(ref byte[] data, int beginIndex, int CurrentIndex)
        {

            lock (lockobject)
            {
                return ReadDlf(data, beginIndex,  CurrentIndex);
            }
        }

        /// <summary>
        /// 判断是否是 SIB 消息
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public bool IsOtaSibMessage(byte[] data, int offset, short length)
        {
            // Only two message ids, 0x412F and 0xD0E3, can be SIB messages; any other id is
            // rejected before the content check in IpfLogFetcher.IsBcchSib.
            ushort messageId = BitConverter.ToUInt16(data, offset + 2);
            if (messageId != 0x412F && messageId != 0xD0E3)
            {
                return false;
            }
            return IpfLogFetcher.IsBcchSib(data, offset, length, messageId);
        }

        /// <summary>
        /// 读取直播 SIB 消息
        /// </summary>
        /// <param name="index">索引值</param>
        /// <param name="data">数据缓存</param>
        /// <param name="sibMessages"></param>
        /// <param name="messageId">messageId, 在用于企标ipf时不得量用到</param>
        public int ReadSib(int index, byte[] data, ref List<SibMessage> sibMessages, out ushort messageId)
        {
            // Set before the lock so it is 0 on every failure path that returns before the header
            // is peeked.
            messageId = 0;
            lock (lockobject)
            {
                if (data == null || index < 0)
                {
                    return -1;
                }

                if (index > FileHeaderTotalPackets)
                {
                    return -1;
                }

                if (!initializeCompleted)
                {
                    Initialize();
                }
                if (!isOpened)
                {
                    return -1;
                }
                if (GotoIndex(index))
                {
                    uint pos = ReadUInt32();

                    sourceFileStream.Seek(pos, SeekOrigin.Begin);
                    // When the header records a data file size, fewer than 4 bytes before that
                    // size means no packet header can be read. A recorded size of 0 skips the
                    // check.
                    if (sourceFileStream.Position + 4 > (long)fileHeader.DataFileSize && fileHeader.DataFileSize != 0)
                    {
                        return -1;
                    }
                    short expectedLen = SourceReadInt16();
                    messageId = (ushort)SourceReadInt16();
                    // The 4 bytes just read are rewound so IpfLogFetcherSIB receives the stream at
                    // the packet start.
                    sourceFileStream.Seek(-4, SeekOrigin.Current);

                    if (expectedLen <= 0)
                    {
                        return -1;
                    }

                    if (data.Length < expectedLen)
                    {
                        // Skipping past the packet leaves sourceFileStream after it before -1 is
                        // returned.
                        sourceFileStream.Seek(expectedLen, SeekOrigin.Current);
                        return -1;
                    }

                    try
                    {
                        // The fetcher is created on first use and reused, with its message id set
                        // before each read.
                        if (ipfLogFetcherSIB == null)
                        {
                            ipfLogFetcherSIB = new IpfLogFetcherSIB();
                        }
                        ipfLogFetcherSIB.SetMessageId(messageId);
                        return ipfLogFetcherSIB.ReadSib(sourceFileStream, expectedLen, data, ref sibMessages);
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// 移动到指定下标的包头。
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private bool GotoIndex(int index)
        {
            //Not initialized
            if (!initializeCompleted)
            {
                Initialize();
            }
            if (index < 0 || index >= FileHeaderTotalPackets)
            {
                return false;
            }

            // With a filter set, index counts only matching packets, so the arithmetic below does
            // not apply.
            if (filterCondition != null)
            {
                return GotoIndexInFilterMode(index);
            }

            int segmentNo = index / (Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock);
            int blockNo = (index - segmentNo * (Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock))
                / Constants.MaxPacketCountOfBlock;

            // A different segment reloads blockIndexes; whether that worked shows up through the
            // null checks below.
            if (currentSegmentNo != segmentNo)
            {
                if (segmentIndexes[segmentNo] == null)
                {
                    LoadSegments(segmentNo);
                }
                if (segmentIndexes[segmentNo] != null)
                {
                    LoadBlockIndexOfSegment(segmentNo);
                }
            }

            // A missing or empty segment falls back to a segment-level start instead of a block.
            if (segmentIndexes[segmentNo] == null || segmentIndexes[segmentNo].FixedPart.Count == 0)
            {
                blockNo = -1;
            }

            int lastPacketAhead;
            if (blockNo != -1)
            {
                if (blockIndexes[blockNo] == null)
                {
                    return false;
                }
                // A block start outside the index stream makes the packet unreachable.
                if(blockIndexes[blockNo].FixedPart.PacketStartOffset < 0
                    || blockIndexes[blockNo].FixedPart.PacketStartOffset >= fileStream.Length)
                {
                    return false;
                }
                fileStream.Seek(blockIndexes[blockNo].FixedPart.PacketStartOffset, SeekOrigin.Begin);

                lastPacketAhead = segmentNo * (Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock)
                    + blockNo * Constants.MaxPacketCountOfBlock;
            }
            else
            {
                if (segmentIndexes[segmentNo] != null)
                {
                    // In a segment without usable blocks, the entries start right after its
                    // 17452-byte segment index record.
                    int pos = fileHeader.SegmentIndexOffsets[segmentNo] + 17452;
                    fileStream.Seek(pos, SeekOrigin.Begin);
                    if (pos < 0 || pos >= fileStream.Length)
                    {
                        return false;
                    }
                    lastPacketAhead = segmentNo * (Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock);
                }
                else
                {
                    // Without a segment record the scan starts at the fixed first-packet offset,
                    // and lastPacketAhead of -1 makes the skip index plus one entries.
                    fileStream.Seek(Constants.FirstPacketOffset, SeekOrigin.Begin);
                    lastPacketAhead = -1;
                }
            }
            // Each entry is 12 bytes, so the skip is difference times 12; nothing is skipped when
            // the block starts exactly at index.
            if (lastPacketAhead < index)
            {
                int difference = index - lastPacketAhead;
                fileStream.Seek(difference * 12, SeekOrigin.Current);
            }
            return true;
        }

        /// <summary>
        /// Positions both streams for packet index: fileStream just past the entry's 4-byte offset,
        /// and sourceFileStream at the packet start.
        /// </summary>
        internal bool GotoIndexStep(int index)
        {
            if (GotoIndex(index))
            {
                uint pos = ReadUInt32();
                sourceFileStream.Seek(pos, SeekOrigin.Begin);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Examines the next index entry and its source header. Returns 12 once the entry is
        /// consumed, and 0 for message ids 2 and 3 with the entry rewound. Returns -2, also
        /// rewound, when too little index remains for a packet header, and -9 on a read exception.
        /// Returns -1 without moving when under 4 bytes remain, and after consuming the entry when
        /// the length is negative or zero.
        /// </summary>
        short Step()
        {
            byte[] MessageBuf = new byte[12];
            //read 包长度不对
            if ((fileStream.Position + 4) > streamLength)
            {
                return -1;
            }
            short ExpectedLen;
            ushort messageId;
            uint pos;
            try
            {
                fileStream.Read(timeStampBuffer, 0, 12);
                //Read Source file offset
                pos = BitConverter.ToUInt32(timeStampBuffer, 0);

                sourceFileStream.Seek(pos, SeekOrigin.Begin);
                sourceFileStream.Read(timeStampBuffer, 0, 4);
                ExpectedLen = BitConverter.ToInt16(timeStampBuffer, 0);
                messageId = BitConverter.ToUInt16(timeStampBuffer, 2);
            }
            catch (Exception)
            {
                return -9;
            }
            //读包头出错
            if ((fileStream.Position + Constants.PacketHeaderSizeInIpf - 4) > streamLength)
            {
                fileStream.Seek(-12, SeekOrigin.Current);
                return -2;
            }
            //无效索引内容
            if (ExpectedLen < 0)
            {
                return -1;
            }

            // Message ids 2 and 3 are reported as 0, with the entry left unread for the caller.
            if (messageId == 3 || messageId == 2)
            {
                if (fileStream.Position > streamLength)
                {
                    fileStream.Seek(-12, SeekOrigin.Current);
                    return -3;
                }
                fileStream.Seek(-12, SeekOrigin.Current);
                return 0;
            }

            if (ExpectedLen == 0)
            {
                return -1;
            }

            //read result.
            return 12;
        }

        /// <summary>
        /// Reports the filtered total from FilterHelper while a filter is set.
        /// ProcessFilterComplete later feeds the remaining segments to the same helper.
        /// </summary>
        public int Count()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }
                //Count package
                int count = 0;
                if (filterCondition == null)
                {
                    count = fileHeader == null ? 0 : FileHeaderTotalPackets;
                }
                else
                {
                    count = filterHelper.filterCount;
                }
                return count;
            }
        }

        /// <summary>
        /// Offset added to stored timestamps to get displayed ones. Version 4 files add only the
        /// local time zone offset, while other versions also add the header's TimeOffset: with
        /// TimeOffset 5000 and a zone offset Z, a stored 100000 displays as 105000 + Z.
        /// </summary>
        long GetTimeOffsetDo()
        {
            if (fileHeader.FixedPart.Version == DorveTia.IO.Ipf.FileInfo.FileHeader.VERSION_4)
            {
                return PacketHeader.GetTimezoneTimestamp();
            }
            else
            {
                return GetTimeOffsetOriginal() + PacketHeader.GetTimezoneTimestamp();
            }
        }
        /// <summary>
        /// Returns 0 before Open, so no header is read then.
        /// </summary>
        long GetTimeOffsetOriginal()
        {
            if (!isOpened)
            {
                return 0;
            }

            return fileHeader.FixedPart.TimeOffset;
        }

        /// <summary>
        /// For version 4 the header's begin time minus TimeOffset is returned, for other versions
        /// the header value as is; neither includes the time zone offset.
        /// </summary>
        public long OriginalBeginTimestamp()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }
                //取回的其实都是ms数.
                if (fileHeader.FixedPart.Version == DorveTia.IO.Ipf.FileInfo.FileHeader.VERSION_4)
                {
                    return FileHeaderBeginTime - GetTimeOffsetOriginal();
                }
                else
                {
                    return FileHeaderBeginTime;
                }
            }
        }
        /// <summary>
        /// Adds the display offset to the header's begin time and clamps a negative result to 0.
        /// </summary>
        public long BeginTimestamp(bool reload = false)
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }

                //取回的其实都是ms数.
                long beginTimestamp = FileHeaderBeginTime + GetTimeOffsetDo();
                if (beginTimestamp < 0)
                {
                    beginTimestamp = 0;
                }
                return beginTimestamp;
            }
        }

        public long OriginalEndTimestamp()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }

                //取回的其实都是ms数.
                if (fileHeader.FixedPart.Version == DorveTia.IO.Ipf.FileInfo.FileHeader.VERSION_4)
                {
                    return FileHeaderEndTime - GetTimeOffsetOriginal();
                }
                else
                {
                    return FileHeaderEndTime;
                }
            }
        }

        public long EndTimestamp()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }

                //取回的其实都是ms数.
                long endTimestamp = FileHeaderEndTime + GetTimeOffsetDo();
                if (endTimestamp < 0)
                {
                    endTimestamp = 0;
                }
                return endTimestamp;
            }
        }

        /// <summary>
        /// Uses the file-wide per-message counts from the header; an unknown id gives 0.
        /// </summary>
        public int GetCountOfMessageId(ushort messageid)
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }

                if (fileHeader.MessageIds.ContainsKey(messageid))
                {
                    return fileHeader.MessageIds[messageid];
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// 全局码 目前预留为域名码
        /// </summary>
        public UInt32 GroupIdentity
        {
            get
            {
                if (fileHeader != null)
                {
                    return fileHeader.GroupIdentity;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns a new array of the header's message ids; null when closed.
        /// </summary>
        public ushort[] GetAllMessageIds()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return null;
                }

                ushort[] messageIds = new ushort[fileHeader.MessageIds.Keys.Count];
                fileHeader.MessageIds.Keys.CopyTo(messageIds, 0);
                return messageIds;
            }
        }

        /// <summary>
        /// Goto packet which's timestamp nearest to specified timestamp.
        /// </summary>
        /// <param name="timeStampArg">Destination timestamp</param>
        /// <returns>Index of the packet found.</returns>
        public int GotoTimestamp(long timeStampArg)
        {
            lock (lockobject)
            {
                return GotoTimestampDO(timeStampArg);
            }
        }

        /// <summary>
        /// Returns the number of packets before the first one whose index timestamp reaches
        /// timeStampArg, which is that packet's index. The argument is a displayed time, so the
        /// display offset is removed first. The segment and block are found by binary search over
        /// their time ranges, then the block's entries are scanned linearly.
        /// </summary>
        private int GotoTimestampDO(long timeStampArg)
        {
            if (!initializeCompleted)
            {
                Initialize();
            }
            if (!isOpened)
            {
                return -1;
            }
            long timeStamp = timeStampArg - GetTimeOffsetDo();
            //Check args
            if (timeStamp < 0 || timeStamp > (PacketHeader.MaxTimestamp * 2))
            {
                return -1;
            }

            // The current segment is kept only when the time is strictly after its begin time and
            // no later than its end; otherwise the segment is searched again and its block indexes
            // loaded.
            if (currentSegmentNo < 0
                || currentSegmentNo >= segmentIndexes.Length
                || segmentIndexes[currentSegmentNo] == null
                || (timeStamp <= segmentIndexes[currentSegmentNo].FixedPart.BeginTime
                || timeStamp > segmentIndexes[currentSegmentNo].FixedPart.EndTime))
            {
                currentSegmentNo = LocateSegmentByTimestamp(timeStamp);
                LoadBlockIndexOfSegment(currentSegmentNo);
            }

            //Locate blocks by timestamp
            int blockNo = LocateBlockByTimestemp(timeStamp);

            if (filterCondition != null)
            {
                return GotoTimestampInFilter(currentSegmentNo, blockNo, timeStamp);
            }

            int packetCountAhead;
            int countToScan;

            // Without a block record the scan starts after the segment index record and may run to
            // the end of the file; with one it covers only that block's entries.
            if (blockIndexes[blockNo] == null)
            {
                fileStream.Seek(segmentIndexes[currentSegmentNo].FixedPart.StartOffset + 17452, SeekOrigin.Begin);
                packetCountAhead = currentSegmentNo * (Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock);
                countToScan = FileHeaderTotalPackets - packetCountAhead;
            }
            else
            {
                fileStream.Seek(blockIndexes[blockNo].FixedPart.PacketStartOffset, SeekOrigin.Begin);
                packetCountAhead = currentSegmentNo * (Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock) + blockNo
                     * Constants.MaxPacketCountOfBlock;
                countToScan = blockIndexes[blockNo].FixedPart.Count;
            }
            for (int i = 0; i < countToScan; i++)
            {
                int messageId = 0;
                long tempTimestamp = 0;

                // Saves the source position so each pass restores it after peeking the packet
                // header.
                var curOffSet = sourceFileStream.Position;
                long datafilePos = ReadUInt32();
                // An offset beyond the source length ends the scan, returning the count so far.
                if (datafilePos < 0 || datafilePos > sourceFileStream.Length)
                {
                    break;
                }

                sourceFileStream.Seek(datafilePos, SeekOrigin.Begin);
                byte[] inVar1 = new byte[30];
                if (fileHeader.DataFileType != 4)
                {
                    short len = SourceReadInt16();
                    messageId = SourceReadUInt16();
                }
                else
                {
                    // The CU parser needs 27 bytes here; too few returns 0 rather than a count.
                    if (sourceFileStream.Position + 27 > sourceFileStream.Length)
                    {
                        return 0;
                    }
                    this.cuFileParser.ParseHeaderFromStream(sourceFileStream, packetHeaderCU, inVar1);
                    messageId = packetHeaderCU.MessageId;
                }

                try
                {
                    // Reads the remaining 8 bytes of the entry; the timestamp starts at byte 2 of
                    // them, matching byte 6 of the packet header.
                    fileStream.Read(timeStampBuffer, 0, 8);
                }
                catch (IOException ex)
                {
                    Log(ex);
                    break;
                }
                tempTimestamp = PacketHeader.BytesToTimeStampEx(timeStampBuffer, 2);

                sourceFileStream.Seek(curOffSet, SeekOrigin.Begin);

                //Check 
                if (!PacketHeader.IsGPSValidMessageId(messageId) && tempTimestamp >= timeStamp)
                {
                    // A GPS message id never stops the scan, so it is counted even when its
                    // timestamp is late. The first other packet at or after the target ends the
                    // scan.
                    break;
                }
                packetCountAhead++;
            }
            return packetCountAhead;
        }

        /// <summary>
        /// Used To check. Not use in other place.
        /// Return the fileoffset of packet which's index specified.
        /// </summary>
        /// <param name="index">Index of packet in file.</param>
        /// <returns>fileoffset of the packet:not Filter!</returns>
        public long GetPacketOffset(int index)
        {
            lock (lockobject)
            {
                //Check arg
                //Not initialized
                if (!initializeCompleted)
                {
                    Initialize();
                }
                if (!isOpened)
                {
                    return -1;
                }
                if (index < 0 || index > FileHeaderTotalPackets)
                {
                    return -2;
                }
                //Read value. 
                long oldPos = fileStream.Position;
                try
                {
                    if (GotoIndex(index))
                    {
                        if ((fileStream.Position + 4) > streamLength)
                        {
                            return -3;
                        }
                        try
                        {
                            fileStream.Read(timeStampBuffer, 0, 4);
                            //Read Source file offset
                            uint pos = BitConverter.ToUInt32(timeStampBuffer, 0);
                            return pos;
                        }
                        catch (Exception)
                        {
                            return -4;
                        }
                    }
                }
                finally
                {
                    fileStream.Seek(oldPos, SeekOrigin.Begin);
                }
            }
            return -5;
        }

        public void Close()
        {
            lock (lockobject)
            {
                CloseFile();
            }
        }

        /// <summary>
        /// Releases what Open and Initialize set up and resets the flags so Open can run again;
        /// does nothing when the reader is not open. The filter helper and the DLF step positions
        /// are kept.
        /// </summary>
        private void CloseFile()
        {
            if (!isOpened)
            {
                return;
            }

            if (_readLock != null)
            {
                _readLock.Dispose();
                _readLock = null;
            }

            // Clearing initializeCompleted makes the next read after reopening run Initialize
            // again, and clearing filterCondition drops any filter.
            this.isOpened = false;
            this.initializeCompleted = false;
            this.filterCondition = null;
            this.buffer = null;
            this.segmentIndexes = null;
            this.blockIndexes = null;
            this.fileHeader.Dispose();
            this.fileHeader = null;
            this.fileStream.Close();
            this.fileStream = null;

            if (_cacheUsefileStream != null)
            {
                _cacheUsefileStream.Close();
                _cacheUsefileStream = null;
            }

            if (sourceFileMomStream != null)
            {
                sourceFileMomStream.Close();
                sourceFileMomStream.Dispose();
                sourceFileMomStream = null;
            }
            if (sourceFileStream != null)
            {
                sourceFileStream.Close();
                sourceFileStream = null;
                // The zip stream is handed back to ZipFileManger only when a source stream was
                // open.
                if (_zipStream != null)
                {
                    ZipFileManger.Instance.RemoveZipFileStream(_zipStream);
                    _zipStream = null;
                }
            }
        }
        /// <summary>
        /// Reports whether Dispose has run, not whether Close was called.
        /// </summary>
        public bool Closed
        {
            get
            {
                lock (lockobject)
                {
                    return disposed;
                }
            }
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the reader disposed and does not touch the
        /// streams.
        /// </summary>
        ~IpxReaderV5()
        {
            Dispose(false);
        }
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    //do dispose.
                    CloseFile();
                }

            }
            disposed = true;
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion

        #region ip,mm

        /// <summary>
        /// Set by Open from the file name and read by every packet decode.
        /// </summary>
        bool IsEncrypt
        {
            get;
            set;
        }


        public bool IsSourceFileZipped()
        {
            return isZippedFile;
        }

        bool IsDlfLoaded()
        {
            return isDlfLoaded;
        }

        /// <summary>
        /// The source file stream is used for reading consistence.<br/>
        /// evt normal ipf mode zip condition
        /// </summary>
        void OpenSourceFileStream()
        {
            // Reuses an existing zip or source stream. Zipped sources go through the zip manager
            // only in index mode; DLF mode opens the data file directly.
            if (_zipStream != null)
            {
                return;
            }
            if (!IsDlfLoaded())// for ipf
            {
                if (sourceFileStream != null)
                {
                    return;
                }
                if (IsSourceFileZipped())
                {
                    this.sourceFileStream = OpenZippedFileStream();
                }
                else
                {
                    sourceFileStream = FileStreamManager.GetFileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
            }
            else //for dlf from flash
            {
                if (sourceFileStream != null)
                {
                    return;
                }

                sourceFileStream = FileStreamManager.GetFileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            }

        }


        /// <summary>
        /// The source file stream is used for reading consistence.
        /// </summary>
        public bool LoadSourceFileStream()
        {
            if (IsSourceFileZipped())
            {
                sourceFileMomStream = OpenZippedFileStream();
            }
            else
            {
                sourceFileMomStream = CacheManagerFactory.CacheFileManager.CreateFromFile(sourceFileName);
            }
            return true;
        }

        ZipStream _zipStream;
        /// <summary>
        /// Keeps the ZipStream so CloseFile can return it to the manager.
        /// </summary>
        Stream OpenZippedFileStream()
        {
            string zippedFileName = sourceFileName;
            _zipStream = ZipFileManger.Instance.CreateZipFileStream(zippedFileName);
            return _zipStream.Stream;
        }
        /// <summary>
        /// lastPacketOffset comes from the header. firstPacketOffset is 0 for sources ending in
        /// .skz (case-sensitive here); otherwise it is read as a uint32 at FirstPacketOffset of the
        /// index file through a separate file handle.
        /// </summary>
        public bool ReadIndexInfo(out long firstPacketOffset, out long lastPacketOffset)
        {
            lastPacketOffset = fileHeader.LastPacketEnd;
            if (Path.GetExtension(sourceFileName) == ".skz")
            {
                firstPacketOffset = 0;
            }
            else
            {
                firstPacketOffset = GetIndexFileFirstPacketOffset(fileName);
            }
            return true;
        }
        long GetIndexFileFirstPacketOffset(string indexFileName)
        {
            using (BinaryReader reader = new BinaryReader(new FileStream(indexFileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                reader.BaseStream.Seek(Constants.FirstPacketOffset, SeekOrigin.Begin);
                return reader.ReadUInt32();
            }
        }
        /// <summary>
        /// Consumes 2 bytes from s. Encrypted files combine them low byte first and decrypt the
        /// 16-bit value, plain files use BitConverter; the value is the total packet length.
        /// </summary>
        ushort ReadPacketLength(Stream s)
        {
            if (IsEncrypt)
            {
                s.Read(timeStampBuffer, 0, 2);
                return (ushort)DorveTia.IO.Dtf.DtfUtil.XorDecryptInt16((short)((timeStampBuffer[1] << 8) | timeStampBuffer[0]), 0);
            }
            else
            {
                s.Read(timeStampBuffer, 0, 2);
                return BitConverter.ToUInt16(timeStampBuffer, 0);
            }
        }

        /// <summary>
        /// Source offset of the packet the DLF stepping methods currently point at.
        /// </summary>
        uint sourceFilePos = 0;
        /// <summary>
        /// Length of that packet, set by NextDlf or PeekPacketHeaderDlf and used by ReadDlf.
        /// </summary>
        int packetLenNext = 0;
        /// <summary>
        /// Global number of the last block handed to FilterHelper.DoFilter; reset to -1 before each
        /// filter run.
        /// </summary>
        int lastBlockNo = -1;
        /// <summary>
        /// Walks the source file packet by packet without the index. For index 0 or 1 the start
        /// comes from the index entry; later indexes continue from sourceFilePos, so calls must
        /// come in order after the second stream is loaded. It returns the current packet's length
        /// and outputs the next one's offset: with sourceFilePos 1000 and length 40 it returns 40
        /// and pos 1040.
        /// </summary>
        internal int NextDlf(int index, ref long pos)
        {
            if (index <= 1)
            {
                if (GotoIndex(index))
                {
                    if ((fileStream.Position + 12) > streamLength)
                    {
                        return 0;
                    }
                    sourceFilePos = ReadUInt32();
                }
            }
            sourceFileMomStream.Seek(sourceFilePos, SeekOrigin.Begin);

            packetLenNext = ReadPacketLength(sourceFileMomStream);

            sourceFilePos += (uint)(packetLenNext);
            pos = sourceFilePos;
            return packetLenNext;
        }

        /// <summary>
        /// 直接通过dlf文件获得当前包的时间戳 比 GetCurrentTimestamp()获得的时间戳小头
        /// </summary>
        /// <returns>返回当前包的时间戳</returns>
        internal long GetCurrentTimestampDlf()
        {
            sourceFileStream.Read(timeStampBuffer, 0, 12);
            long timestamp = PacketHeader.HeaderBytesToTimestamp(timeStampBuffer, 0) + GetTimeOffsetDo();
            sourceFileStream.Seek(-12, SeekOrigin.Current);
            return timestamp;
        }

        /// <summary>
        /// The first call, while the second stream is absent, loads it and takes sourceFilePos from
        /// the index. Later calls read the header at sourceFilePos whatever Index is, so NextDlf
        /// must advance it. The stream is rewound and packetLenNext is set for ReadDlf.
        /// </summary>
        internal bool PeekPacketHeaderDlf(ref PacketHeader header, int Index)
        {
            if (header == null)
            {
                return false;
            }
            if (sourceFileMomStream == null)
            {
                this.LoadSourceFileStream();
                if (GotoIndex(Index))
                {
                    if ((fileStream.Position + 12) > streamLength)
                    {
                        return false;
                    }
                    sourceFilePos = ReadUInt32();
                }
            }
            sourceFileMomStream.Seek(sourceFilePos, SeekOrigin.Begin);

            sourceFileMomStream.Read(timeStampBuffer, 0, 12);
            header.Length = BitConverter.ToInt16(timeStampBuffer, 0);
            header.MessageId = BitConverter.ToUInt16(timeStampBuffer, 2);
            header.TimeStamp = PacketHeader.HeaderBytesToTimestamp(timeStampBuffer, 0);
            header.TimeStamp = header.TimeStamp + GetTimeOffsetDo();

            sourceFileMomStream.Seek(-12, SeekOrigin.Current);
            packetLenNext = header.Length;

            return true;
        }
        /// <summary>
        /// Reads a header at any source offset. For message ids that carry valid time, a timestamp
        /// more than 900000000 away from the last accepted one is replaced by it: last 1000000000
        /// and new 2000000000 differ by 1000000000, so 1000000000 is reported. Accepted values move
        /// the baseline, and Reset starts a new pass.
        /// </summary>
        public bool PeekPacketHeaderDlf(ref PacketHeader header, long pos)
        {
            sourceFileMomStream.Seek(pos, SeekOrigin.Begin);
            sourceFileMomStream.Read(timeStampBuffer, 0, 12);

            header.Length = BitConverter.ToInt16(timeStampBuffer, 0);
            header.MessageId = BitConverter.ToUInt16(timeStampBuffer, 2);
            header.TimeStamp = PacketHeader.HeaderBytesToTimestamp(timeStampBuffer, 0);
            header.TimeStamp = header.TimeStamp + GetTimeOffsetDo();
            if (PacketHeader.IsTimeValidMessageId(header.MessageId))
            {
                if (_timeValidPackets > 0 && Math.Abs(header.TimeStamp - _lastValidTimestamp) > 900000000L)
                {
                    header.TimeStamp = _lastValidTimestamp;
                }
                else
                {
                    _timeValidPackets++;
                    _lastValidTimestamp = header.TimeStamp;
                }
            }
            return true;
        }

        int _timeValidPackets;
        long _lastValidTimestamp;
        /// <summary>
        /// Clears the baseline, so the next time-valid packet is accepted whatever its value.
        /// </summary>
        public void Reset()
        {
            _lastValidTimestamp = -1;
            _timeValidPackets = 0;
        }

        /// <summary>
        /// Copies packetLenNext bytes from sourceFilePos into data and rewinds, so repeated calls
        /// return the same packet. Returns -4 when data lacks room after beginIndex.
        /// </summary>
        private int ReadDlf(byte[] data, int beginIndex, int Index)
        {
            if (packetLenNext > data.Length - beginIndex)
            {
                return -4;
            }

            sourceFileMomStream.Seek(sourceFilePos, SeekOrigin.Begin);
            
            int read = sourceFileMomStream.Read(data, beginIndex, packetLenNext);
            sourceFileMomStream.Seek(-packetLenNext, SeekOrigin.Current);

            return packetLenNext;
        }
        #endregion ip,mm

        #region Verify source file
        /// <summary>
        /// Hashes the index file with MD5 from the end of the 37800-byte header to its end, and
        /// lets the header compare that with its stored signature. A read failure returns false;
        /// fileStream is moved.
        /// </summary>
        public bool VerifySignuare()
        {
            lock (lockobject)
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                fileStream.Seek(FileHeaderLength, SeekOrigin.Begin);
                byte[] hashGiven;
                try
                {
                    hashGiven = md5.ComputeHash(fileStream);
                }
                catch (Exception)
                {
                    return false;
                }
                return fileHeader.CompareSign(hashGiven);
            }
        }
        #endregion checksum

        #region Helper functions
        /// <summary>
        /// Accepts the file only if it is at least header-sized, its first 16-bit field is 0 or
        /// 37800, the next is 1 and the following byte is 0.
        /// </summary>
        private bool IsValidIpfFile()
        {
            if (fileStream.Length < FileHeaderLength)
            {
                return false;
            }
            ushort dataOffset = 0;
            try
            {
                fileStream.Seek(0, SeekOrigin.Begin);
                dataOffset = ReadUInt16();

            }
            catch (Exception)
            {
                return false;
            }
            if (dataOffset != 0 && dataOffset != FileHeaderLength)
            {
                return false;
            }
            ushort formatDescriptor;
            try
            {
                formatDescriptor = ReadUInt16();
            }
            catch (Exception)
            {
                return false;
            }

            if (formatDescriptor != 1)
            {
                return false;
            }
            byte version;
            try
            {
                version = (byte)fileStream.ReadByte();
            }
            catch (Exception)
            {
                return false;
            }
            if (version != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads from the index stream's current position into the shared buffer; the Source
        /// variants below read from sourceFileStream instead.
        /// </summary>
        private short ReadInt16()
        {
            fileStream.Read(timeStampBuffer, 0, 2);
            return BitConverter.ToInt16(timeStampBuffer, 0);
        }

        private short SourceReadInt16()
        {
            sourceFileStream.Read(timeStampBuffer, 0, 2);
            return BitConverter.ToInt16(timeStampBuffer, 0);
        }

        private ushort ReadUInt16()
        {
            fileStream.Read(timeStampBuffer, 0, 2);
            return BitConverter.ToUInt16(timeStampBuffer, 0);
        }

        private ushort SourceReadUInt16()
        {
            sourceFileStream.Read(timeStampBuffer, 0, 2);
            return BitConverter.ToUInt16(timeStampBuffer, 0);
        }

        private ushort ReadUInt16(ushort offset)
        {
            fileStream.Read(timeStampBuffer, offset, 2);
            return BitConverter.ToUInt16(timeStampBuffer, 0);
        }

        /// <summary>
        /// Reads a full 12-byte entry and decodes the 16-bit value at offset within it.
        /// </summary>
        private short ReadInt16(ushort offset)
        {
            fileStream.Read(timeStampBuffer, 0, 12);
            return BitConverter.ToInt16(timeStampBuffer, offset);
        }
        /// <summary>
        /// Reads a full 12-byte entry and decodes the 32-bit value at offset within it.
        /// </summary>
        uint ReadUInt32(ushort offset)
        {
            fileStream.Read(timeStampBuffer, 0, 12);
            return BitConverter.ToUInt32(timeStampBuffer, offset);

        }

        private uint ReadUInt32()
        {
            fileStream.Read(timeStampBuffer, 0, 4);

            return BitConverter.ToUInt32(timeStampBuffer, 0);
        }

        int ReadInt32()
        {
            fileStream.Read(timeStampBuffer, 0, 4);

            return BitConverter.ToInt32(timeStampBuffer, 0);
        }
        void Log(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg);
        }
        /// <summary>
        /// Logs a fixed message naming the index file; the exception itself is not written.
        /// </summary>
        void Log(System.Exception exception)
        {
            ServiceManager.LoggingService.Error("IPF file error,the file maybe corrupted." + Environment.NewLine + "FileName: " + FileName);
        }
        long FileHeaderBeginTime
        {
            get
            {
                return fileHeader.FixedPart.BeginTime;
            }
        }
        long FileHeaderEndTime
        {
            get
            {
                return fileHeader.FixedPart.EndTime;
            }
        }

        /// <summary>
        /// Reads straight from fileHeader, so a header must be loaded.
        /// </summary>
        public int FileHeaderTotalPackets
        {
            get
            {
                return fileHeader.FixedPart.TotalPackets;
            }
        }
        #endregion helper functions

        #region IReader 成员
        /// <summary>
        /// Tries LoadHeader when no header is present. Returns 0 when not opened and -1 when a
        /// header still cannot be had.
        /// </summary>
        public int TotalPackets
        {
            get
            {
                lock (lockobject)
                {
                    if (fileHeader == null)
                    {
                        LoadHeader();
                    }
                    if (!isOpened)
                    {
                        return 0;
                    }
                    return fileHeader == null ? -1 : FileHeaderTotalPackets;
                }
            }
        }
        public DateTime GetRecordTime()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return new DateTime(1980, 1, 6);
                }

                return PacketHeader.MSTimestampToDateTime(fileHeader.FixedPart.RecordingTime);
            }
        }
        public long GetComputerTime()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }
                return fileHeader.FixedPart.ComputerTime;
            }
        }
        public long GetTimeOffset()
        {
            lock (lockobject)
            {
                return GetTimeOffsetOriginal();
            }
        }

        public byte GetVersion()
        {
            if (fileHeader != null)
            {
                return fileHeader.FixedPart.Version;
            }
            else
                return 0;
        }

        public bool Opened
        {
            get { return isOpened; }
        }

        public byte[] GetId()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return null;
                }
                return fileHeader.GetFileId();
            }
        }
        /// <summary>
        /// Goes through BeginTimestamp, so it includes the display offset and is clamped at 0.
        /// </summary>
        public DateTime BeginTime
        {
            get
            {
                return PacketHeader.MSTimestampToDateTime(BeginTimestamp());
            }
        }
        public DateTime EndTime
        {
            get
            {
                return PacketHeader.MSTimestampToDateTime(EndTimestamp());
            }
        }
        public string FileName
        {
            get { return fileName; }
        }
        public byte[] GetImsi()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return null;
                }
                return fileHeader.GetImsi();
            }
        }
        public long GetGpsDistance()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }
                return fileHeader.FixedPart.GpsDistance;
            }
        }
        public string SourceFile
        {
            get { return sourceFileName; }
        }
        /// <summary>
        /// 根据文件头中数据文件长度是否为0判断读取大小或读取ipf文件时间
        /// </summary>
        /// <returns></returns>
        public long GetSourceFileSize()
        {
            // A nonzero DataFileSize from the header is returned as is; otherwise the length of
            // the resolved source file is read from disk.
            if (fileHeader.DataFileSize != 0)
            {
                return fileHeader.DataFileSize;
            }

            System.IO.FileInfo fi = new System.IO.FileInfo(sourceFileName);
            return fi.Length;
        }
        /// <summary>
        /// Opens the given file separately. A zero byte at 26544 means no name; otherwise the
        /// following 256 bytes are decoded like the source name in LoadHeader, overwriting the
        /// start of buffer.
        /// </summary>
        public string GetFilterIpxName(string fileName)
        {
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fileStream.Seek(26544, SeekOrigin.Begin);
                int size = fileStream.ReadByte();
                if (size == 0)
                {
                    return null;
                }
                fileStream.Read(buffer, 0, 256);
                fileStream.Close();
                string name = Encoding.Default.GetString(buffer, 0, 256);
                name = Path.GetFileName(name.Replace("\0", ""));
                return name;
            }
        }
        public Dictionary<ushort, int> LogCodes
        {
            get
            {
                lock (lockobject)
                {
                    if (!isOpened)
                    {
                        return null;
                    }
                    return fileHeader.MessageIds;
                }
            }
        }

        /// <summary>
        /// Reads the uint32 at offset 26540 of the index, moving fileStream and overwriting the
        /// start of buffer.
        /// </summary>
        public uint GetLastPacketOffset()
        {
            fileStream.Seek(26540, SeekOrigin.Begin);
            fileStream.Read(buffer, 0, 4);
            uint end = BitConverter.ToUInt32(buffer, 0);
            return end;
        }

        /// <summary>
        /// Logs an error when the resolved source file is missing.
        /// </summary>
        public bool IsSourceFileExist()
        {
            if (System.IO.File.Exists(sourceFileName))
            {
                return true;
            }
            else
            {
                LoggingService.Error("sourceFile not exist: " + sourceFileName);
            }

            return false;
        }
        public int BeginLongitude
        {
            get
            {
                return fileHeader.FixedPart.BeginLongitude;
            }
        }
        public int BeginLatitude
        {
            get
            {
                return fileHeader.FixedPart.BeginLatitude;
            }
        }
        public int EndLongitude
        {
            get
            {
                return fileHeader.FixedPart.EndLongitude;
            }
        }
        public int EndLatitude
        {
            get
            {
                return fileHeader.FixedPart.EndLatitude;
            }
        }
        /// <summary>
        /// A zero FirstBlockEndTime falls back to the file's begin time, and the display offset is
        /// added either way.
        /// </summary>
        public long FirstBlockEndTime()
        {
            lock (lockobject)
            {
                if (!isOpened)
                {
                    return 0;
                }
                if (fileHeader.FixedPart.FirstBlockEndTime == 0)
                {
                    return fileHeader.FixedPart.BeginTime + GetTimeOffsetDo();
                }
                else
                {
                    return fileHeader.FixedPart.FirstBlockEndTime + GetTimeOffsetDo();
                }
            }
        }
        /// <summary>
        /// Loads every segment record first, then binary-searches by checking the left, right and
        /// middle ranges each round. A time in a gap returns the current left bound: with segments
        /// [0,99], [150,199], [200,299] and time 120, the middle segment starts after 120, so the
        /// right bound becomes 0 and 0 is returned.
        /// </summary>
        int LocateSegmentByTimestamp(long timeStamp)
        {
            int leftIndex = 0;
            int rightIndex = fileHeader.FixedPart.SizeOfSegment - 1;
            for (int i = leftIndex; i <= rightIndex; i++)
            {
                if (segmentIndexes[i] == null)
                {
                    LoadSegments(i);
                }
            }
            while (leftIndex < rightIndex)
            {
                if (timeStamp >= segmentIndexes[leftIndex].FixedPart.BeginTime &&
                    timeStamp <= segmentIndexes[leftIndex].FixedPart.EndTime)
                {
                    return leftIndex;
                }
                if (timeStamp >= segmentIndexes[rightIndex].FixedPart.BeginTime &&
                    timeStamp <= segmentIndexes[rightIndex].FixedPart.EndTime)
                {
                    return rightIndex;
                }
                int middle = (leftIndex + rightIndex) / 2;
                if (timeStamp >= segmentIndexes[middle].FixedPart.BeginTime &&
                    timeStamp <= segmentIndexes[middle].FixedPart.EndTime)
                {
                    return middle;
                }
                else if (timeStamp < segmentIndexes[middle].FixedPart.BeginTime)
                {
                    rightIndex = middle - 1;
                }
                else if (timeStamp > segmentIndexes[middle].FixedPart.EndTime)
                {
                    leftIndex = middle + 1;
                }
                else
                {
                    //Not possible here.
                }
            }
            return leftIndex;
        }
        /// <summary>
        /// Same search over the current segment's blocks. Trailing null block slots are trimmed
        /// first, and 0 is returned when the segment has no blocks or a bound is missing.
        /// </summary>
        int LocateBlockByTimestemp(long timeStamp)
        {
            int leftIndex = 0;
            //防止出现0块的情况
            if (segmentIndexes[currentSegmentNo].FixedPart.Count == 0)
            {
                return 0;
            }
            int rightIndex = segmentIndexes[currentSegmentNo].FixedPart.Count - 1;
            while (rightIndex > 0 && blockIndexes[rightIndex] == null)
            {
                rightIndex--;
            }
            if (blockIndexes[rightIndex] == null || blockIndexes[leftIndex] == null)
            {
                return 0;
            }
            while (leftIndex < rightIndex)
            {
                if (timeStamp >= blockIndexes[leftIndex].FixedPart.BeginTime &&
                    timeStamp <= blockIndexes[leftIndex].FixedPart.EndTime)
                {
                    return leftIndex;
                }
                if (timeStamp >= blockIndexes[rightIndex].FixedPart.BeginTime &&
                    timeStamp <= blockIndexes[rightIndex].FixedPart.EndTime)
                {
                    return rightIndex;
                }
                int middle = (leftIndex + rightIndex) / 2;
                if (timeStamp >= blockIndexes[middle].FixedPart.BeginTime &&
                    timeStamp <= blockIndexes[middle].FixedPart.EndTime)
                {
                    return middle;
                }
                else if (timeStamp < blockIndexes[middle].FixedPart.BeginTime)
                {
                    rightIndex = middle - 1;
                }
                else if (timeStamp > blockIndexes[middle].FixedPart.EndTime)
                {
                    leftIndex = middle + 1;
                }
                else
                {
                    //Not possible here.
                }
            }
            return leftIndex;
        }
        /// <summary>
        /// 设置过滤器时需调用Count()方法得到过滤后数据包总数
        /// </summary>
        /// <param name="filterConditionIn"></param>
        public int SetFilter(IpfFilterCondition filterConditionIn)
        {
            lock (lockobject)
            {
                if (!initializeCompleted)
                {
                    Initialize();
                }
                if (!isOpened)
                {
                    return 0;
                }
                if (filterConditionIn == null || filterConditionIn.MessageIds == null || filterConditionIn.MessageIds.Count == 0)
                {
                    return 0;
                }

                if (filterCondition == null || !filterCondition.Equals(filterConditionIn))
                {
                    filterCondition = filterConditionIn;

                    lock (lockobject)
                    {
                        ProcessFilter();
                    }

                }
                if (filterHelper != null)
                {
                    return filterHelper.filterCount;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Feeds the blocks of the first 20 segments to FilterHelper in global block order. A
        /// segment's block indexes are loaded only when its per-segment message ids include a
        /// filtered id, and DoFilter is told whether they were loaded.
        /// </summary>
        void ProcessFilter()
        {
            if (filterHelper == null)
            {
                filterHelper = new FilterHelper();
            }
            filterHelper.Initialize(filterCondition);
            lastBlockNo = -1;

            int segments = fileHeader.FixedPart.SizeOfSegment;

            // Larger files are split: only the first 20 segments are filtered now, and IsCompleted
            // false lets ProcessFilterComplete finish the rest.
            if (segments > MaxBatchSegmentNum)
            {
                segments = MaxBatchSegmentNum;
                filterHelper.IsCompleted = false;
            }
            else
            {
                filterHelper.IsCompleted = true;
            }

            for (int i = 0; i < segments; i++)
            {
                bool loadBlockIndex = false;

                for (int k1 = 0; k1 < filterCondition.MessageIds.Count; k1++)
                {
                    if (this.segmentIndexes[i] == null)
                    {
                        LoadSegments(i);
                    }
                    if (this.segmentIndexes[i] != null && this.segmentIndexes[i].MessageIds.ContainsKey(filterCondition.MessageIds[k1]))
                    {
                        loadBlockIndex = true;
                        break;
                    }
                }
                if (loadBlockIndex)
                {
                    LoadBlockIndexOfSegment(i);
                }
                // A segment that cannot be loaded ends the run, so later segments are not
                // filtered.
                if (this.segmentIndexes[i] == null)
                {
                    return;
                }
                for (int j = 0; j < segmentIndexes[i].FixedPart.Count; j++)
                {
                    // ++lastBlockNo numbers blocks across segments, so block j of segment i gets a
                    // running global number.
                    filterHelper.DoFilter(blockIndexes[j], ++lastBlockNo, loadBlockIndex);
                }
            }
        }

        void ProcessFilterV4()
        {

            uint a = 0;
            int b = 0;
            uint messId = 0;
            filterFileMessageIds = new Dictionary<uint, ushort>();
            filterSegmentMessageIds = new Dictionary<uint, ushort>();
            if (fileHeader.MessageIds != null)
            {
                foreach (var kvp in fileHeader.MessageIds)
                {

                    a = kvp.Key;
                    b = kvp.Value;
                    messId = (a >> 16);
                    if (!filterFileMessageIds.ContainsKey(messId))
                    {
                        filterFileMessageIds.Add(messId, 1);
                        filterFileMessageIds[messId] = (ushort)(filterFileMessageIds[messId] + b - 1);
                    }
                    else
                    {
                        filterFileMessageIds[messId] = (ushort)(filterFileMessageIds[messId] + b);
                    }
                }
            }
            if (filterHelper == null)
            {
                filterHelper = new FilterHelper();
            }
            filterHelper.Initialize(filterCondition);
            lastBlockNo = -1;

            int segments = fileHeader.FixedPart.SizeOfSegment;

            if (segments > MaxBatchSegmentNum)
            {
                segments = MaxBatchSegmentNum;
                filterHelper.IsCompleted = false;
            }
            else
            {
                filterHelper.IsCompleted = true;
            }

            for (int i = 0; i < segments; i++)
            {
                messId = 0;
                a = 0; b = 0;
                filterSegmentMessageIds.Clear();
                if (segmentIndexes[i] != null)
                {
                    foreach (var kvp in segmentIndexes[i].MessageIds)
                    {

                        a = kvp.Key;
                        b = kvp.Value;
                        messId = (a >> 16);
                        if (!filterSegmentMessageIds.ContainsKey(messId))
                        {
                            filterSegmentMessageIds.Add(messId, 1);
                            filterSegmentMessageIds[messId] = (ushort)(filterSegmentMessageIds[messId] + b - 1);
                        }
                        else
                        {
                            filterSegmentMessageIds[messId] = (ushort)(filterSegmentMessageIds[messId] + 1);
                        }
                    }
                }
                bool loadBlockIndex = false;
                for (int k1 = 0; k1 < filterCondition.MessageIds.Count; k1++)
                {
                    if (this.segmentIndexes[i] == null)
                    {
                        LoadSegments(i);
                    }
                    if (filterSegmentMessageIds != null)
                    {
                        if (filterSegmentMessageIds.ContainsKey((uint)filterCondition.MessageIds[k1]))
                        {
                            loadBlockIndex = true;
                            break;
                        }
                    }
                }
                if (loadBlockIndex)
                {
                    LoadBlockIndexOfSegment(i);
                }
                if (this.segmentIndexes[i] == null)
                {
                    return;
                }

                for (int j = 0; j < segmentIndexes[i].FixedPart.Count; j++)
                {
                    filterHelper.DoFilter(blockIndexes[j], ++lastBlockNo, loadBlockIndex);
                }
            }
            filterFileMessageIds.Clear();
        }

        /// <summary>
        /// Continues ProcessFilter from segment 20 to the end under the lock and marks the helper
        /// complete. It returns at once with no filter or helper, or when already complete.
        /// lastBlockNo carries on from ProcessFilter so block numbers stay global, and the last
        /// block of the last segment is not passed to DoFilter.
        /// </summary>
        public void ProcessFilterComplete()
        {
            lock (lockobject)
            {
                if (filterHelper == null || filterCondition == null)
                {
                    //异步情况，可能屏蔽已取消了
                    return;
                }
                if (filterHelper.IsCompleted)
                {
                    return;
                }

                if (fileHeader.FixedPart.SizeOfSegment <= MaxBatchSegmentNum)
                {
                    return;
                }

                LoggingService.Debug("ProcessFilterComplete start");
                for (int i = MaxBatchSegmentNum; i < fileHeader.FixedPart.SizeOfSegment; i++)
                {
                    bool loadBlockIndex = false;

                    for (int k1 = 0; k1 < filterCondition.MessageIds.Count; k1++)
                    {
                        if (this.segmentIndexes[i] == null)
                        {
                            LoadSegments(i);
                        }
                        if (this.segmentIndexes[i] != null && this.segmentIndexes[i].MessageIds.ContainsKey(filterCondition.MessageIds[k1]))
                        {
                            loadBlockIndex = true;
                            break;
                        }
                    }
                    if (loadBlockIndex)
                    {
                        LoadBlockIndexOfSegment(i);
                    }
                    // A segment that fails to load returns without setting IsCompleted.
                    if (this.segmentIndexes[i] == null)
                    {
                        return;
                    }
                    for (int j = 0; j < segmentIndexes[i].FixedPart.Count; j++)
                    {
                        if (i == fileHeader.FixedPart.SizeOfSegment - 1 && j == segmentIndexes[i].FixedPart.Count - 1)
                        {
                            break;
                        }
                        filterHelper.DoFilter(blockIndexes[j], ++lastBlockNo, loadBlockIndex);
                    }
                }
                filterHelper.IsCompleted = true;
                LoggingService.Debug("ProcessFilterComplete end.");
            }
        }

        /// <summary>
        /// Only clears the condition; the helper stays allocated and is reinitialized on the next
        /// SetFilter.
        /// </summary>
        public void SetFilterOff()
        {
            lock (lockobject)
            {
                filterCondition = null;
            }
        }

        public bool IsFiltered
        {
            get
            {
                lock (lockobject)
                {
                    return filterCondition != null;
                }
            }
        }


        /// <summary>
        /// Counts filtered packets before the target time. FilterHelper gives the count before the
        /// block, numbered segment*256+block, then up to 255 entries of the block are scanned,
        /// counting matching ids until one reaches the time. Non-matching packets are skipped
        /// whatever their time.
        /// </summary>
        int GotoTimestampInFilter(int segmentno, int blockno, long timeStamp)
        {
            //根据译码时间去读索引匹配箱子中的包
            int packetCountAhead = filterHelper.GetPacketCountBeforeBlock(segmentno * 256 + blockno);
            long pos = 0;
            if (blockno == -1)
            {
                if (segmentIndexes[0] != null)
                {
                    pos = segmentIndexes[0].FixedPart.StartOffset;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                LoadBlockIndexOfSegment(segmentno);
                if (blockno >= this.blockIndexes.Length)
                {
                    return -1;
                }
                if (blockIndexes[blockno] == null)
                {
                    return -1;
                }
                pos = blockIndexes[blockno].FixedPart.PacketStartOffset;
            }
            fileStream.Seek(pos, SeekOrigin.Begin);

            for (int i = 0; i < 255; i++)
            {
                if (fileStream.Position > streamLength)
                {
                    break;
                }

                byte[] inBuf = new byte[30];

                long pos1 = ReadUInt32();
                ushort messageId = 0;
                if (pos1 > sourceFileStream.Length)
                {
                    return 0;
                }
                sourceFileStream.Seek(pos1, SeekOrigin.Begin);
                if (fileHeader.DataFileType == 4)
                {
                    if (sourceFileStream.Position + 27 > sourceFileStream.Length)
                    {
                        return 0;
                    }
                    this.cuFileParser.ParseHeaderFromStream(sourceFileStream, packetHeaderCU, inBuf);
                    messageId = packetHeaderCU.MessageId;
                }
                else
                {
                    short len = SourceReadInt16();
                    messageId = SourceReadUInt16();
                }

                fileStream.Read(timeStampBuffer, 0, 8);
                if (fileStream.Position > streamLength)
                {
                    break;
                }

                if (filterCondition.IsContainLogcode(messageId))
                {
                    long tempTimestamp = 0;
                    tempTimestamp = PacketHeader.BytesToTimeStampEx(timeStampBuffer, 2);
                    if (tempTimestamp >= timeStamp)
                    {
                        break;
                    }

                    packetCountAhead++;
                }
            }
            return packetCountAhead;
        }
        int indexOfFilterPacket;
        public int GetIndexOfFilterPacket()
        {
            return indexOfFilterPacket;
        }
        /// <summary>
        /// Maps filtered packet number index to its index entry. FilterHelper returns a global
        /// block number, split into segment and block by the per-segment block count, and a packet
        /// count. That count is decremented once, then incremented for each matching packet until
        /// it equals index: a returned 10 becomes 9, and with index 11 the second match is chosen.
        /// fileStream ends at that entry's start.
        /// </summary>
        bool GotoIndexInFilterMode(int index)
        {
            #region Get block index,
            int packetCount;
            //blockno:全局带状态的索引；
            int blockno = filterHelper.GetBlockIndex(index, out packetCount);
            // Remembered in the helper as the last block used.
            filterHelper.lastBlockIndex = blockno;
            //packet count 
            packetCount--;
            //当前型号下第一个找到
            if (blockno < 0)
            {
                return false;
            }
            //segmentno 带状态的箱子码/256=> 纯箱子码  带状态的箱子码 对 
            int segmentno = blockno / (Constants.MaxBlockCountPerSegment);
            //带状态的箱子码% 256 => 当前段内的箱子码
            blockno = blockno % (Constants.MaxBlockCountPerSegment);
            if (segmentno != currentSegmentNo)
            {
                LoadBlockIndexOfSegment(segmentno);
            }

            //chk block index
            if (this.blockIndexes[blockno] == null)
            {
                return false;
            }

            long firstPacketOffset = this.blockIndexes[blockno].FixedPart.PacketStartOffset;
            //pos : start address of block
            //文件偏移位置 由时间戳找到的块的偏移位置
            fileStream.Seek(firstPacketOffset, SeekOrigin.Begin);
            #endregion


            #region get message index

            // Tracks the unfiltered number of the entry being examined; when a match is returned,
            // it holds that packet's unfiltered index.
            indexOfFilterPacket = segmentno * Constants.MaxBlockCountPerSegment * Constants.MaxPacketCountOfBlock
                + blockno * (Constants.MaxPacketCountOfBlock);
            for (int i = 0; i < Constants.MaxPacketCountOfBlock; i++)
            {
                if (fileStream.Position + 8 > streamLength)
                {
                    return false;
                }

                byte[] inBuff = new byte[30];
                fileStream.Read(inBuff, 0, 12);
                var pos = BitConverter.ToUInt32(inBuff, 0);
                sourceFileStream.Seek(pos, SeekOrigin.Begin);

                ushort messageId = 0;
                if (fileHeader.DataFileType == 4)
                {
                    if (sourceFileStream.Position + 27 > sourceFileStream.Length)
                    {
                        return false;
                    }
                    this.cuFileParser.ParseHeaderFromStream(sourceFileStream, packetHeaderCU, inBuff);
                    messageId = packetHeaderCU.MessageId;
                }
                else
                {
                    sourceFileStream.Read(inBuff, 0, 4);
                    //Back!
                    sourceFileStream.Seek(-4, SeekOrigin.Current);
                    messageId = BitConverter.ToUInt16(inBuff, 2);
                }

                if (fileStream.Position > streamLength)
                {
                    return false;
                }
                //valid packet.
                if (filterCondition.IsContainLogcode(messageId))
                {
                    packetCount++;
                    if (packetCount == index)
                    {
                        //Back!
                        fileStream.Seek(-12, SeekOrigin.Current);
                        return true;
                    }
                }
                indexOfFilterPacket++;
            }
            return false;
            #endregion
        }
        #endregion 

        #region LogCode

        /// <summary>
        /// Created on the first ReadSib and reused afterwards.
        /// </summary>
        private IpfLogFetcherSIB ipfLogFetcherSIB;
        /// <summary>
        /// Set by LoadHeader from the source file's extension.
        /// </summary>
        private bool isZippedFile;
        /// <summary>
        /// Set by Open for .dlf and .mdm paths and not reset by CloseFile.
        /// </summary>
        private bool isDlfLoaded;
        ///<summary>
        /// For the large-scale, iteration method
        ///</summary>

        private int UpdateFilterCache()
        {
            int blockCount = this.fileHeader.FixedPart.TotalPackets / 255;
            int lastValidBlock = lastBlockNo + 1;
            int lastValidSegment = -1;
            while (lastValidBlock < blockCount)
            {
                if (lastValidBlock / 256 != lastValidSegment)
                {
                    lastValidSegment = lastValidBlock / 256;
                    this.LoadBlockIndexOfSegment(lastValidSegment);
                }
                BlockIndex blockIndex = this.blockIndexes[lastValidBlock % 256];
                if (blockIndex == null)
                {
                    break;
                }
                lastBlockNo = lastValidBlock;
                lastValidBlock++;
            }

            int count = 0;
            _lastFilterTime = Environment.TickCount;
            return filterHelper.filterCount + count;
        }

        /// <summary>
        /// Tick count of the last UpdateFilterCache call.
        /// </summary>
        int _lastFilterTime = 0;
        #endregion

        #region IReader 成员

        public event EventHandler<NewPacketReceivedEventArgs> NewPacketReceivedHandler;


        #endregion

        #region V5Test

        /// <summary>
        /// Appends one line per header message id with its file-wide count.
        /// </summary>
        public void GetLogCodesCount(ref StringBuilder stringBuilder)
        {
            foreach (var kvp in fileHeader.MessageIds)
            {
                stringBuilder.AppendLine(string.Format("MessageId:{0},{1}", kvp.Key, kvp.Value));
            }
        }

        /// <summary>
        /// Writes a block's time range and, for up to 255 entries, times decoded from the source
        /// packet and from the index entry. It moves both streams and returns false on every path.
        /// </summary>
        private bool printBlockInfo(int blockno, ref StringBuilder stringBuilder)
        {
            stringBuilder.AppendLine("BlockNo:" + blockno + "  --------------   ");
            stringBuilder.AppendLine("BeginTime:" + Math2.MSTimestampToDateTime(this.blockIndexes[blockno].FixedPart.BeginTime).ToString(DateTimeFormat));
            stringBuilder.AppendLine("BeginTime:" + Math2.MSTimestampToDateTime(this.blockIndexes[blockno].FixedPart.EndTime).ToString(DateTimeFormat));

            long pos = this.blockIndexes[blockno].FixedPart.PacketStartOffset;
            fileStream.Seek(pos, SeekOrigin.Begin);
            int packetCount = 0;
            for (int i = 0; i < 255; i++)
            {
                if (fileStream.Position + 8 > streamLength)
                {
                    return false;
                }

                byte[] inBuff = new byte[30];
                fileStream.Read(inBuff, 0, 12);
                long pos1 = BitConverter.ToUInt32(inBuff, 0);
                sourceFileStream.Seek(pos1, SeekOrigin.Begin);

                sourceFileStream.Read(inBuff, 0, 4);
                sourceFileStream.Seek(-4, SeekOrigin.Current);
                ushort messageId = BitConverter.ToUInt16(inBuff, 2);

                sourceFileStream.Read(timeStampBuffer, 0, 8);
                long tempTimestamp = PacketHeader.BytesToTimeStampEx(timeStampBuffer, 2);
                long timestamp = PacketHeader.BytesToTimeStampEx(inBuff, 6);

                string printStr = "packet: " + packetCount + ",otime:" + Math2.MSTimestampToDateTime(tempTimestamp).ToString(DateTimeFormat) +
                      Math2.MSTimestampToDateTime(timestamp).ToString(DateTimeFormat);
                stringBuilder.AppendLine(printStr);

                if (fileStream.Position > streamLength)
                {
                    return false;
                }
                packetCount++;
            }
            return false;
        }

        #endregion
    }
}
