/*
 * Reads packet logs from an IPF file, either a finished file on disk or one still being written,
 * in which case the stream, live header values and a named mutex come from IpfWriter ("share
 * mode"). The file holds a fixed 0x65a8-byte header whose table points at segment indexes. Each
 * segment index points at up to 256 block index records, and each block index gives where its up
 * to 255 packets start. A packet number therefore splits into segment (index / 0xff00) and block
 * ((index % 0xff00) / 0xff), followed by a short forward walk with Step. Open must run first; most
 * public calls then run Initialize lazily, take lockobject, and wrap stream access in
 * LockFile/UnlockFile. SetFilter switches packet numbering to FilterHelper's per-block counts of
 * matching message ids, and times read from the header or packets have GetTimeOffsetDo added
 * before they are returned.
 */
namespace DorveTia.IO.Ipf
{
    using DorveTia.Core.Services;
    using DorveTia.IO.Debug;
    using DorveTia.IO.Ipf.FileInfo;
    using DorveTia.IO.Packet;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Every reader call shares one Stream and one position, so most public methods run under
    /// lockobject. The private helpers assume the caller already holds lockobject and, in share
    /// mode, the file mutex.
    /// </summary>
    internal sealed class IpfReaderV3 : IReader, IDisposable
    {
        /// <summary>
        /// Set by Open when IpfWriter already holds a stream for the same name. Reads then go
        /// through that stream, totals and begin/end times come from ipfHeaderKeyInfo, and segment
        /// and block indexes are reloaded on each lookup so newly appended data is seen.
        /// </summary>
        private bool isShareMode;
        private string fileName;
        private Stream fileStream;
        /// <summary>
        /// Scratch space for the header (0x65a8 bytes), a segment index (0x442c bytes) and block
        /// index records (at most 0x32d bytes). Its 0x93a8 bytes cover the largest of these.
        /// </summary>
        private byte[] buffer;
        private FileHeader fileHeader;
        public const long TimeStampCountOfMinute = 600000000L;
        /// <summary>
        /// One slot per segment number (256 slots), filled lazily by LoadSegments. A null slot
        /// means the segment is not loaded or not present in the file.
        /// </summary>
        private SegmentIndex[] segmentIndexes;
        /// <summary>
        /// Holds the block indexes of the segment named by currentSegmentNo only.
        /// LoadBlockIndexOfSegment clears and refills all 256 slots, so switching segments makes
        /// earlier entries meaningless.
        /// </summary>
        private BlockIndex[] blockIndexes;
        private int currentSegmentNo;
        private IpfFilterCondition filterCondition;
        private bool disposed;
        /// <summary>
        /// Eight-byte scratch shared by ReadInt16, ReadUInt16, ReadInt32 and the timestamp reads.
        /// Each read overwrites it, so a value must be used before the next read.
        /// </summary>
        private readonly byte[] timeStampBuffer = new byte[8];
        /// <summary>
        /// Headers of one 255-packet block, filled by BuildCache. The PacketHeader objects are
        /// reused across rebuilds rather than replaced.
        /// </summary>
        private PacketHeader[] packetHeaderCache;
        /// <summary>
        /// BeginIndexInCache and EndIndexInCache form the inclusive range of packet numbers
        /// currently held in packetHeaderCache.
        /// </summary>
        private int BeginIndexInCache;
        private int EndIndexInCache;
        /// <summary>
        /// Raw bytes of the cached block. BuildCache grows it when needed, and only CloseFile drops
        /// it.
        /// </summary>
        private byte[] blockCache;
        private const int PrepareMaxBlockSize = 0x3d090;
        private long streamLength;
        private bool isOpened;
        private bool initializeCompleted;
        private IpfLogFetcherSIB ipfLogFetcherSIB;
        private FilterHelper filterHelper;
        private const int MaxBatchSegmentNum = 20;
        /// <summary>
        /// Running global block number (segment * 256 + block) last handed to FilterHelper.
        /// Starting at -1 makes the first block 0, and UpdateFilterCache continues counting from
        /// here.
        /// </summary>
        private int lastBlockNo = -1;
        /// <summary>
        /// Live header values published by the writer, fetched together with the mutex. Only
        /// share-mode code reads it.
        /// </summary>
        private IpfHeaderKeyInfo ipfHeaderKeyInfo;
        private readonly object lockobject = new object();
        /// <summary>
        /// Named mutex shared with the writer. In share mode LockFile waits on it and UnlockFile
        /// releases it around each stream access.
        /// </summary>
        private Mutex accessMutex;
        /// <summary>
        /// Environment.TickCount at the last UpdateFilterCache call; Count uses it to refresh the
        /// filter count at most about once a second.
        /// </summary>
        private int _lastFilterTime = 0;

        public event EventHandler<NewPacketReceivedEventArgs> NewPacketReceivedHandler;

        internal IpfReaderV3()
        {
            this.InitBuffer();
        }

        /// <summary>
        /// Also called by Open, because CloseFile sets buffer to null and a later Open must
        /// allocate it again.
        /// </summary>
        private void InitBuffer()
        {
            this.buffer = new byte[0x93a8];
            this.packetHeaderCache = new PacketHeader[0xff];
        }

        /// <summary>
        /// Reports whether the file can be opened for reading. It returns false on an empty name or
        /// on any exception.
        /// </summary>
        public bool IsReady(string ipfFileName)
        {
            if (string.IsNullOrEmpty(ipfFileName))
            {
                return false;
            }
            try
            {
                // A writer stream for this name means the file is still being written, and that
                // stream's CanRead decides the result. With no writer stream there is nothing to
                // check, so the method reports true.
                Stream fileStreambyName = IpfWriter.GetFileStream(ipfFileName);
                if (fileStreambyName == null)
                {
                    return true;
                }
                bool canRead = fileStreambyName.CanRead;
                // Returns the stream obtained above through IpfWriter.CloseFileStream before
                // reporting the result.
                IpfWriter.CloseFileStream(ipfFileName);
                return canRead;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the named file. If the same name is already open, it returns true without
        /// reopening. Otherwise it closes the previous stream, chooses share mode or a plain read
        /// stream, checks the format and parses the header. It throws on an empty name, a missing
        /// local file or a stream failure, and returns false when the header cannot be loaded.
        /// </summary>
        public bool Open(string ipfFileName, bool useCache)
        {
            if (this.isOpened && ipfFileName == this.fileName)
            {
                return true;
            }
            if (string.IsNullOrEmpty(ipfFileName))
            {
                throw new ArgumentNullException("IpfFileName");
            }
            if (!ipfFileName.StartsWith("fs://") && !System.IO.File.Exists(ipfFileName))
            {
                throw new ArgumentException("File not Exists.");
            }
            lock (this.lockobject)
            {
                // CloseFile only acts when isOpened is set, so a stream left over from a failed
                // earlier Open stays assigned here.
                if (this.fileStream != null)
                {
                    this.CloseFile();
                }
                this.fileName = ipfFileName;
                if (this.buffer == null)
                {
                    this.InitBuffer();
                }
                // Per-file share state is reset so that a previous file's mutex and key info are
                // not reused for this one.
                this.isShareMode = false;
                this.accessMutex = null;
                this.ipfHeaderKeyInfo = null;
                try
                {
                    // A non-null writer stream puts the reader in share mode. Otherwise the file
                    // is opened read-only with FileShare.ReadWrite, so another process may keep
                    // writing to it.
                    this.fileStream = IpfWriter.GetFileStream(this.fileName);
                    if (this.fileStream != null)
                    {
                        this.isShareMode = true;
                    }
                    else
                    {
                        this.fileStream = FileStreamManager.GetFileStream(this.fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                }
                catch (Exception exception)
                {
                    throw new IpfFileException("Open file fail." + exception.Message);
                }
                if (this.isShareMode)
                {
                    // The mutex and ipfHeaderKeyInfo must be in place before LoadHeader runs and
                    // before FileHeaderTotalPackets is read, because in share mode both depend on
                    // them.
                    this.GetFileLockMutex();
                }
                // IsValidIpfFile reads from the stream's current position, which just after
                // opening is the start of the file. In share mode it accepts the file without
                // reading anything.
                if (!this.IsValidIpfFile())
                {
                    try
                    {
                        if (this.isShareMode)
                        {
                            IpfWriter.CloseFileStream(this.fileName);
                        }
                        else
                        {
                            this.fileStream.Close();
                        }
                    }
                    catch (Exception)
                    {
                        throw new IpfFileException("Invalid File Format.");
                    }
                }
                // On a header failure the stream is released and false is returned, with isOpened
                // still false.
                if (!this.LoadHeader())
                {
                    if (this.isShareMode)
                    {
                        IpfWriter.CloseFileStream(this.fileName);
                    }
                    else
                    {
                        this.fileStream.Close();
                    }
                    return false;
                }
                // Share-mode files build their indexes now. Plain files defer Initialize until the
                // first call that needs a position.
                if (this.isShareMode)
                {
                    this.Initialize();
                }
                this.isOpened = true;
                return true;
            }
        }

        /// <summary>
        /// Allocates both 256-slot index arrays, then loads segment 0 and its block indexes under
        /// the file lock. initializeCompleted is set only when both loads succeed. Until then,
        /// every caller that checks the flag runs this method again, including the array
        /// allocation, for example while a writer has not yet produced a first segment.
        /// </summary>
        private void Initialize()
        {
            if (this.initializeCompleted)
            {
                return;
            }
            this.segmentIndexes = new SegmentIndex[0x100];
            this.blockIndexes = new BlockIndex[0x100];
            if (!this.LockFile())
            {
                return;
            }
            try
            {
                if (!this.LoadSegments(0))
                {
                    return;
                }
                if (!this.LoadBlockIndexOfSegment(0))
                {
                    return;
                }
            }
            finally
            {
                this.UnlockFile();
            }
            this.initializeCompleted = true;
        }

        /// <summary>
        /// Reads the first 0x65a8 bytes into buffer and records the stream length, then parses the
        /// FileHeader after releasing the lock. It returns false if the stream is missing or
        /// unreadable, the lock is not obtained, an IOException occurs, or parsing throws.
        /// </summary>
        private bool LoadHeader()
        {
            if ((this.fileStream == null) || !this.fileStream.CanRead)
            {
                return false;
            }
            if (!this.LockFile())
            {
                return false;
            }
            try
            {
                this.fileStream.Seek(0L, SeekOrigin.Begin);
                this.fileStream.Read(this.buffer, 0, 0x65a8);
                // streamLength is a snapshot. Step, Read and the filter walks compare positions
                // against it, so in share mode they see appended bytes only after LoadHeader runs
                // again, which LoadSegments does on each call in that mode.
                this.streamLength = this.fileStream.Length;
            }
            catch (IOException exception)
            {
                this.Log((Exception)exception);
                return false;
            }
            finally
            {
                this.UnlockFile();
            }
            try
            {
                this.fileHeader = FileHeader.FromBytes(this.buffer, 0, 0x65a8);
            }
            catch (Exception exception2)
            {
                this.Log(exception2);
                return false;
            }
            return true;
        }

        private void Log(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg);
        }

        /// <summary>
        /// Logs a fixed message with FileName through the logging service. The exception's own
        /// details are not part of the logged text.
        /// </summary>
        private void Log(Exception exception)
        {
            DorveTia.Core.Services.ServiceManager.LoggingService.Error((object)("IPF file error,the file maybe corrupted." + Environment.NewLine + "FileName: " + this.FileName), false);
        }

        /// <summary>
        /// Clears slot i first, so any failure below leaves it null. It returns false when i is
        /// beyond the header's offset table or when the stored offset is 0, meaning no segment has
        /// been written there.
        /// </summary>
        private bool LoadSegments(int i)
        {
            this.segmentIndexes[i] = null;
            if (i >= this.fileHeader.SegmentIndexOffsets.Length)
            {
                return false;
            }
            try
            {
                if (this.isShareMode)
                {
                    // In share mode the header is re-read so that segment offsets added by the
                    // writer since the last read become visible.
                    if (!this.LoadHeader())
                    {
                        return false;
                    }
                }
                if (this.fileHeader.SegmentIndexOffsets[i] == 0)
                {
                    return false;
                }
                this.fileStream.Seek((long)this.fileHeader.SegmentIndexOffsets[i], SeekOrigin.Begin);
                this.fileStream.Read(this.buffer, 0, 0x442c);
                // The slot was set to null at the start, so FromBytes receives a null ref and
                // fills the slot from buffer.
                this.segmentIndexes[i] = SegmentIndex.FromBytes(this.buffer, 0, ref this.segmentIndexes[i]);
                return true;
            }
            catch (Exception exception)
            {
                this.Log(exception);
                return false;
            }
        }

        /// <summary>
        /// Loads segment sindex if needed, then reads each block index record listed in it into
        /// blockIndexes. It returns false on the first bad record, leaving earlier slots filled and
        /// later slots null.
        /// </summary>
        private bool LoadBlockIndexOfSegment(int sindex)
        {
            if (sindex >= this.segmentIndexes.Length)
            {
                return false;
            }
            // Share mode always reloads the segment index, because the writer may have added block
            // offsets since it was last read.
            if ((this.segmentIndexes[sindex] == null) || this.isShareMode)
            {
                if (!this.LoadSegments(sindex))
                {
                    return false;
                }
            }
            SegmentIndex segmentIndex = this.segmentIndexes[sindex];
            if (segmentIndex == null)
            {
                return false;
            }
            // All 256 slots are cleared so that no block of the previously loaded segment survives
            // under the new segment number.
            for (int i = 0; i < this.blockIndexes.Length; i++)
            {
                this.blockIndexes[i] = null;
            }
            // A block offset of 0 or less leaves that slot null, and the loop moves on to the next
            // block.
            for (int j = 0; j < segmentIndex.FixedPart.Count; j++)
            {
                if (j >= segmentIndex.BlockIndexOffsets.Length)
                {
                    return false;
                }
                if (segmentIndex.BlockIndexOffsets[j] > 0L)
                {
                    this.fileStream.Seek(segmentIndex.BlockIndexOffsets[j], SeekOrigin.Begin);
                    int num3;
                    long num2 = segmentIndex.BlockIndexOffsets[j];
                    // At least 0x30 bytes must remain after the record offset, or the segment is
                    // treated as unreadable.
                    if ((this.fileStream.Length - this.fileStream.Position) < 0x30L)
                    {
                        return false;
                    }
                    try
                    {
                        // The first two bytes of a block index record give its length. They are
                        // peeked here and the stream is moved back, so the read below takes the
                        // whole record including those two bytes.
                        num3 = this.ReadInt16();
                    }
                    catch (IOException exception)
                    {
                        this.Log((Exception)exception);
                        return false;
                    }
                    this.fileStream.Seek(-2L, SeekOrigin.Current);
                    // Only lengths from 1 to 0x32d are accepted, which also keeps the record
                    // inside buffer.
                    if ((num3 <= 0) || (num3 > 0x32d))
                    {
                        return false;
                    }
                    try
                    {
                        // After the peek and seek-back, the position must be exactly the recorded
                        // offset again before the record is read.
                        if (num2 != this.fileStream.Position)
                        {
                            return false;
                        }
                        if (this.buffer == null)
                        {
                            return false;
                        }
                        this.fileStream.Read(this.buffer, 0, (int)num3);
                        this.blockIndexes[j] = BlockIndex.FromBytes(this.buffer, 0, num3, this.blockIndexes[j]);
                    }
                    catch (IOException exception2)
                    {
                        this.Log((Exception)exception2);
                        return false;
                    }
                }
            }
            // currentSegmentNo changes only after every record has loaded. On any early return it
            // still names the old segment, even though blockIndexes has already been cleared.
            this.currentSegmentNo = sindex;
            return true;
        }

        /// <summary>
        /// Reads two bytes at the current position into timeStampBuffer and converts them in the
        /// machine's byte order, as BitConverter does; the position moves forward by the bytes
        /// read. ReadUInt16 and ReadInt32 work the same way with two and four bytes.
        /// </summary>
        private short ReadInt16()
        {
            this.fileStream.Read(this.timeStampBuffer, 0, 2);
            return BitConverter.ToInt16(this.timeStampBuffer, 0);
        }

        private ushort ReadUInt16()
        {
            this.fileStream.Read(this.timeStampBuffer, 0, 2);
            return BitConverter.ToUInt16(this.timeStampBuffer, 0);
        }

        private int ReadInt32()
        {
            this.fileStream.Read(this.timeStampBuffer, 0, 4);
            return BitConverter.ToInt32(this.timeStampBuffer, 0);
        }

        /// <summary>
        /// Accepts a file at least 0x65a8 bytes long whose first six bytes are: a ushort equal to 0
        /// or 0x65a8, a ushort equal to 1, a zero byte, and a version byte equal to VERSION_2 or
        /// VERSION_3. Any read exception counts as invalid.
        /// </summary>
        private bool IsValidIpfFile()
        {
            ushort num;
            if (this.isShareMode)
            {
                return true;
            }
            if (this.fileStream.Length < 0x65a8L)
            {
                return false;
            }
            try
            {
                num = this.ReadUInt16();
            }
            catch (Exception)
            {
                return false;
            }
            if ((num != 0) && (num != 0x65a8))
            {
                return false;
            }
            try
            {
                num = this.ReadUInt16();
            }
            catch (Exception)
            {
                return false;
            }
            if (num != 1)
            {
                return false;
            }
            byte num2 = 0;
            try
            {
                num2 = (byte)this.fileStream.ReadByte();
            }
            catch (Exception)
            {
                return false;
            }
            if (num2 != 0)
            {
                return false;
            }
            byte num3 = 0;
            try
            {
                num3 = (byte)this.fileStream.ReadByte();
            }
            catch (Exception)
            {
                return false;
            }
            if ((num3 != FileHeader.VERSION_2) && (num3 != FileHeader.VERSION_3))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Computes MD5 over everything after the 0x65a8-byte header and compares it with the
        /// header's signature through CompareSign. The stream is left at end of file. Share mode
        /// returns true without hashing, and a hashing exception returns false.
        /// </summary>
        public bool VerifySignuare()
        {
            if (this.isShareMode)
            {
                return true;
            }
            lock (this.lockobject)
            {
                MD5 md = new MD5CryptoServiceProvider();
                this.fileStream.Seek(0x65a8L, SeekOrigin.Begin);
                byte[] array;
                try
                {
                    array = md.ComputeHash(this.fileStream);
                }
                catch (Exception)
                {
                    return false;
                }
                return this.fileHeader.CompareSign(array);
            }
        }

        /// <summary>
        /// Fills header for packet number index. With no FilterHelper, the header comes from the
        /// block cache. Otherwise the method moves to the packet and reads its 12-byte prefix: a
        /// 2-byte length, a 2-byte message id, then 8 bytes whose timestamp starts at byte 2 of
        /// that group.
        /// </summary>
        public bool PeekPacketHeader(ref PacketHeader header, int index)
        {
            lock (this.lockobject)
            {
                if (!this.initializeCompleted)
                {
                    this.Initialize();
                }
                if (!this.isOpened)
                {
                    return false;
                }
                if (((index < 0) || (this.fileHeader == null)) || (index > this.FileHeaderTotalPackets))
                {
                    return false;
                }
                // This test is on filterHelper, not on filterCondition. After SetFilterOff clears
                // only the condition, this method keeps reading from the stream.
                if (this.filterHelper == null)
                {
                    return this.FindInCache(ref header, index);
                }
                if (!this.LockFile())
                {
                    return false;
                }
                try
                {
                    if (this.GotoIndex(index))
                    {
                        // A full 12-byte prefix must fit inside the recorded stream length.
                        if ((this.fileStream.Position + 12L) > this.streamLength)
                        {
                            return false;
                        }
                        try
                        {
                            header.Length = this.ReadInt16();
                            header.MessageId = this.ReadUInt16();
                            this.fileStream.Read(this.timeStampBuffer, 0, 8);
                            header.TimeStamp = PacketHeader.BytesToTimeStampEx(this.timeStampBuffer, 2);
                            // The stored time becomes a display time by adding GetTimeOffsetDo,
                            // the same shift BuildCache applies to cached headers.
                            header.TimeStamp += this.GetTimeOffsetDo();
                            this.fileStream.Seek(-14L, SeekOrigin.Current);
                        }
                        catch (Exception exception)
                        {
                            this.Log(exception);
                            return false;
                        }
                        return true;
                    }
                }
                finally
                {
                    this.UnlockFile();
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the block cache when index lies outside the cached range, then returns the
        /// cached header. An exception in BuildCache is logged and control falls through to the
        /// range check, which fails if nothing usable was cached.
        /// </summary>
        private bool FindInCache(ref PacketHeader header, int index)
        {
            if ((this.blockCache == null) || (index < this.BeginIndexInCache) || (index > this.EndIndexInCache))
            {
                if (!this.LockFile())
                {
                    return false;
                }
                try
                {
                    try
                    {
                        if (!this.BuildCache(index))
                        {
                            return false;
                        }
                    }
                    catch (Exception exception)
                    {
                        this.Log(exception);
                    }
                }
                finally
                {
                    this.UnlockFile();
                }
            }
            // Example: with BeginIndexInCache 510 and EndIndexInCache 764, index 600 maps to slot
            // 90. An index above the parsed range gives false.
            int num = index - this.BeginIndexInCache;
            if ((num < 0) || (num > (this.EndIndexInCache - this.BeginIndexInCache)))
            {
                return false;
            }
            // header becomes the cached object itself. BuildCache overwrites that object on the
            // next rebuild, so callers must copy any fields they want to keep.
            header = this.packetHeaderCache[index - this.BeginIndexInCache];
            return header != null;
        }

        /// <summary>
        /// Loads the raw bytes of the block holding index and parses up to 255 packet headers from
        /// them. Example: index 70000 gives segment 70000 / 65280 = 1 and block 70000 / 255 - 256 =
        /// 274 - 256 = 18, so the cache covers packets 69870 to 70124 if all 255 parse.
        /// </summary>
        private bool BuildCache(int index)
        {
            int num = index / 0xff00;
            int num2 = (index / 0xff) - (num * 0x100);
            if ((num != this.currentSegmentNo) || this.isShareMode)
            {
                if (!this.LoadBlockIndexOfSegment(num))
                {
                    return false;
                }
            }
            if (num2 >= this.blockIndexes.Length)
            {
                return false;
            }
            BlockIndex blockIndex = this.blockIndexes[num2];
            // 0x3d090 bytes is the read size used when no block index gives an exact size.
            int num3 = 0x3d090;
            long num4 = -1L;
            if (blockIndex != null)
            {
                // For an indexed block, the packets lie between PacketStartOffset and the block's
                // own index record, so the difference of the two offsets is the byte count.
                num3 = ((int)this.segmentIndexes[num].BlockIndexOffsets[num2]) - ((int)blockIndex.FixedPart.PacketStartOffset);
                num4 = blockIndex.FixedPart.PacketStartOffset;
            }
            else if (((num2 - 1) >= 0) && (this.blockIndexes[num2 - 1] != null))
            {
                // When this block has no index but the previous block does, reading starts at the
                // previous block's index offset plus its FixedPart.PacketLength and runs to the
                // end of the file.
                num4 = this.segmentIndexes[num].BlockIndexOffsets[num2 - 1] + this.blockIndexes[num2 - 1].FixedPart.PacketLength;
                num3 = (int)(this.fileStream.Length - num4);
            }
            else
            {
                // When neither block is indexed, reading starts just after the segment's
                // 0x442c-byte index record and runs to the end of the file.
                num4 = this.segmentIndexes[num].FixedPart.StartOffset + 0x442c;
                num3 = (int)(this.fileStream.Length - num4);
            }
            if (this.blockCache == null)
            {
                this.blockCache = new byte[0x3d090];
            }
            else if (this.blockCache.Length < num3)
            {
                // When the cache is too small it grows by at least 0xc350 bytes. Example: a
                // 250000-byte cache and a 260000-byte request differ by 10000, so both the new
                // size and the read size become 300000, which the clip below can shorten to the
                // bytes left in the file.
                if ((num3 - this.blockCache.Length) < 0xc350)
                {
                    num3 = this.blockCache.Length + 0xc350;
                }
                this.blockCache = new byte[num3];
            }
            if ((num4 < 0L) || (num4 >= this.fileStream.Length))
            {
                return false;
            }
            this.fileStream.Seek(num4, SeekOrigin.Begin);
            // The read size is cut to the bytes between the start offset and the end of the file.
            if ((this.fileStream.Length - num4) < num3)
            {
                num3 = (int)(this.fileStream.Length - num4);
            }
            if (num3 <= 0)
            {
                return false;
            }
            try
            {
                this.fileStream.Read(this.blockCache, 0, num3);
            }
            catch (Exception exception)
            {
                this.Log(exception);
                return false;
            }
            // Rounds down to the block's first packet number. Example: 600 becomes (600 / 255) *
            // 255 = 510.
            this.BeginIndexInCache = (index / 0xff) * 0xff;
            this.EndIndexInCache = 0;
            int num5 = 0;
            // Parses headers back to back, each at offset num5 and advancing by its Length, for at
            // most 255 headers. Parsing stops when fewer than 12 bytes remain.
            while (this.EndIndexInCache < 0xff)
            {
                if ((num5 < 0) || (num5 > num3))
                {
                    break;
                }
                if ((num5 + 12) > num3)
                {
                    break;
                }
                // Existing PacketHeader objects are reused; new ones are created only for slots
                // not yet filled.
                PacketHeader header = this.packetHeaderCache[this.EndIndexInCache];
                if (header == null)
                {
                    header = new PacketHeader();
                }
                header.Length = BitConverter.ToInt16(this.blockCache, num5);
                header.MessageId = BitConverter.ToUInt16(this.blockCache, num5 + 2);
                header.TimeStamp = PacketHeader.HeaderBytesToTimestamp(this.blockCache, num5);
                header.TimeStamp += this.GetTimeOffsetDo();
                this.packetHeaderCache[this.EndIndexInCache] = header;
                num5 += header.Length;
                this.EndIndexInCache++;
            }
            // Turns the count of parsed headers into an inclusive last index. Example: 255 headers
            // from 510 give 764. Zero headers give 509, an empty range that FindInCache rejects.
            this.EndIndexInCache += this.BeginIndexInCache - 1;
            return true;
        }

        /// <summary>
        /// Copies one whole packet, whose length comes from its 2-byte prefix and includes that
        /// prefix, into data starting at beginIndex. It returns the count Stream.Read gives, which
        /// can be less than the packet length, or -1 on bad arguments, a closed reader, a failed
        /// lock, or a failed move to the packet.
        /// </summary>
        public int Read(int index, ref byte[] data, int beginIndex)
        {
            lock (this.lockobject)
            {
                if ((data == null) || (beginIndex < 0))
                {
                    return -1;
                }
                if (index < 0)
                {
                    return -1;
                }
                // index equal to the total passes this test, but GotoIndex then rejects it.
                if (index > this.FileHeaderTotalPackets)
                {
                    return -1;
                }
                if (!this.initializeCompleted)
                {
                    this.Initialize();
                }
                if (!this.isOpened)
                {
                    return -1;
                }
                if (!this.LockFile())
                {
                    return -1;
                }
                try
                {
                    if (this.GotoIndex(index))
                    {
                        if ((this.fileStream.Position + 4L) > this.streamLength)
                        {
                            return -1;
                        }
                        short num = this.ReadInt16();
                        // The length is only peeked; the stream moves back so the copy below
                        // starts at the packet's first byte.
                        this.fileStream.Seek(-2L, SeekOrigin.Current);
                        if (num <= 0)
                        {
                            return -1;
                        }
                        if (data.Length < num)
                        {
                            // When data is too small, the stream skips past the packet and the
                            // call returns -1.
                            this.fileStream.Seek((long)num, SeekOrigin.Current);
                            return -1;
                        }
                        try
                        {
                            return this.fileStream.Read(data, beginIndex, num);
                        }
                        catch (Exception)
                        {
                            return -1;
                        }
                    }
                }
                finally
                {
                    this.UnlockFile();
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the message id at offset + 2. Only the two ids listed here are passed on to
        /// IpfLogFetcher.IsBcchSib; any other id returns false.
        /// </summary>
        public bool IsOtaSibMessage(byte[] data, int offset, short length)
        {
            ushort msgId = BitConverter.ToUInt16(data, offset + 2);
            if ((msgId != 0x412F) && (msgId != 0xD0E3))
            {
                return false;
            }
            return IpfLogFetcher.IsBcchSib(data, offset, length, msgId);
        }

        /// <summary>
        /// Moves to packet index and lets IpfLogFetcherSIB parse it into sibMessages. messageId
        /// receives the packet's id, or 0 when the call fails before the packet is read.
        /// </summary>
        public int ReadSib(int index, byte[] data, ref List<SibMessage> sibMessages, out ushort messageId)
        {
            messageId = 0;
            lock (this.lockobject)
            {
                if ((data == null) || (index < 0))
                {
                    return -1;
                }
                if (index > this.FileHeaderTotalPackets)
                {
                    return -1;
                }
                if (!this.initializeCompleted)
                {
                    this.Initialize();
                }
                if (!this.isOpened)
                {
                    return -1;
                }
                if (!this.LockFile())
                {
                    return -1;
                }
                try
                {
                    if (this.GotoIndex(index))
                    {
                        if ((this.fileStream.Position + 4L) > this.streamLength)
                        {
                            return -1;
                        }
                        short num = this.ReadInt16();
                        messageId = this.ReadUInt16();
                        // Both prefix fields are peeked and the stream moves back four bytes, so
                        // the fetcher reads the packet from its start.
                        this.fileStream.Seek(-4L, SeekOrigin.Current);
                        if (num <= 0)
                        {
                            return -1;
                        }
                        if (data.Length < num)
                        {
                            this.fileStream.Seek((long)num, SeekOrigin.Current);
                            return -1;
                        }
                        try
                        {
                            if (this.ipfLogFetcherSIB == null)
                            {
                                // One fetcher is created on first use and reused afterwards.
                                // SetMessageId updates it for each packet.
                                this.ipfLogFetcherSIB = new IpfLogFetcherSIB();
                            }
                            this.ipfLogFetcherSIB.SetMessageId(messageId);
                            return this.ipfLogFetcherSIB.ReadSib(this.fileStream, num, data, ref sibMessages);
                        }
                        catch (Exception)
                        {
                            return -1;
                        }
                    }
                }
                finally
                {
                    this.UnlockFile();
                }
            }
            return -1;
        }

        /// <summary>
        /// Leaves the stream at the start of packet index, counted among all packets when no filter
        /// is set, or among matching packets when one is. Valid indexes run from 0 to the total
        /// minus 1.
        /// </summary>
        private bool GotoIndex(int index)
        {
            if (!this.initializeCompleted)
            {
                this.Initialize();
            }
            if ((index < 0) || (index >= this.FileHeaderTotalPackets))
            {
                return false;
            }
            if (this.filterCondition == null)
            {
                return this.GotoIndexInNoFilterMode(index);
            }
            return this.GotoIndexInFilterMode(index);
        }

        /// <summary>
        /// Unfiltered seek. Example: index 70000 gives segment 1 and block (70000 - 65280) / 255 =
        /// 18. The seek lands on packet 65280 + 18 * 255 = 69870, and Step walks the remaining 130
        /// packets.
        /// </summary>
        private bool GotoIndexInNoFilterMode(int index)
        {
            int num = index / 0xff00;
            int num3 = (index - (num * 0xff00)) / 0xff;
            // Share mode reloads the indexes on each call so that blocks added by the writer can
            // be found.
            if ((this.currentSegmentNo != num) || this.isShareMode)
            {
                if (this.segmentIndexes[num] == null)
                {
                    this.LoadSegments(num);
                }
                if (this.segmentIndexes[num] != null)
                {
                    this.LoadBlockIndexOfSegment(num);
                }
            }
            // A missing or empty segment index sets the block to -1, which means walking from the
            // segment's first packet.
            if ((this.segmentIndexes[num] == null) || (this.segmentIndexes[num].FixedPart.Count == 0))
            {
                num3 = -1;
            }
            // In share mode, a block without an index falls back one block and walks forward from
            // there. Block 0 falls back to the start of the segment instead.
            if (this.isShareMode)
            {
                if ((num3 == -1) || (this.blockIndexes[num3] == null))
                {
                    if (num3 > 0)
                    {
                        num3--;
                    }
                    else
                    {
                        num3 = -1;
                    }
                }
            }
            int num2 = -1;
            if (num3 != -1)
            {
                if (this.blockIndexes[num3] == null)
                {
                    return false;
                }
                if ((this.blockIndexes[num3].FixedPart.PacketStartOffset < 0L) || (this.blockIndexes[num3].FixedPart.PacketStartOffset >= this.fileStream.Length))
                {
                    return false;
                }
                this.fileStream.Seek(this.blockIndexes[num3].FixedPart.PacketStartOffset, SeekOrigin.Begin);
                // Packet number of the first packet in the chosen block.
                num2 = (num * 0xff00) + (num3 * 0xff);
            }
            else
            {
                if (this.segmentIndexes[num] != null)
                {
                    // The segment's 0x442c-byte index record sits at its header offset, and the
                    // packets follow directly after it.
                    int offset = this.fileHeader.SegmentIndexOffsets[num] + 0x442c;
                    this.fileStream.Seek((long)offset, SeekOrigin.Begin);
                    if ((offset < 0) || (offset >= this.fileStream.Length))
                    {
                        return false;
                    }
                    num2 = num * 0xff00;
                }
                else
                {
                    // With no segment index at all, the walk starts just after the file header and
                    // the first segment index, counting from packet 0.
                    this.fileStream.Seek((long)(Constants.FileHeaderSize + Constants.SegmentIndexSize), SeekOrigin.Begin);
                    num2 = 0;
                }
            }
            // Step returns a positive length for a counted packet, 0 for a packet with id 2 or 3
            // (skipped but not counted), and a negative code when it cannot move. A negative code
            // makes the seek fail.
            while (num2 < index)
            {
                long num4 = this.Step();
                if (num4 < 0L)
                {
                    return false;
                }
                if (num4 > 0L)
                {
                    num2++;
                }
            }
            try
            {
                // With fewer than four bytes left, the method reports success and leaves the
                // stream at the end.
                if ((((long)this.fileStream.Position) + 4L) >= this.fileStream.Length)
                {
                    return true;
                }
                short num5 = this.ReadInt16();
                ushort num6 = this.ReadUInt16();
                this.fileStream.Seek(-4L, SeekOrigin.Current);
                // When the target position holds an id 2 or 3 packet, the stream steps past it so
                // the caller lands on the next packet.
                if ((num6 == 3) || (num6 == 2))
                {
                    this.Step();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Filtered seek. index is a position among matching packets. FilterHelper gives the global
        /// block holding it, which is also stored in lastBlockIndex, and a count. Example: global
        /// block 300 splits into segment 300 / 256 = 1 and block 300 % 256 = 44. Up to 255 packets
        /// of that block are then scanned.
        /// </summary>
        private bool GotoIndexInFilterMode(int index)
        {
            int num;
            int blockIndex = this.filterHelper.GetBlockIndex(index, out num);
            this.filterHelper.lastBlockIndex = blockIndex;
            // The count is lowered by one so that the first matching packet raises it back. The
            // scan stops when the count equals index.
            num--;
            if (blockIndex < 0)
            {
                return false;
            }
            int num3 = blockIndex / 0x100;
            blockIndex %= 0x100;
            if ((num3 != this.currentSegmentNo) || this.isShareMode)
            {
                this.LoadBlockIndexOfSegment(num3);
            }
            if (this.blockIndexes[blockIndex] == null)
            {
                return false;
            }
            long packetStartOffset = this.blockIndexes[blockIndex].FixedPart.PacketStartOffset;
            this.fileStream.Seek(packetStartOffset, SeekOrigin.Begin);
            for (int i = 0; i < 0xff; i++)
            {
                if ((this.fileStream.Position + 4L) > this.streamLength)
                {
                    return false;
                }
                short num5 = this.ReadInt16();
                ushort item = this.ReadUInt16();
                // The whole packet must lie within streamLength before the scan continues.
                if ((this.fileStream.Position + num5) - 4L > this.streamLength)
                {
                    return false;
                }
                if (this.filterCondition.IsContainLogcode(item))
                {
                    num++;
                    if (num == index)
                    {
                        // Moves back over the length and id just read, so the caller starts at the
                        // packet's first byte.
                        this.fileStream.Seek(-4L, SeekOrigin.Current);
                        return true;
                    }
                }
                // The packet's length includes the four bytes already read, so skipping length - 4
                // reaches the next packet.
                this.fileStream.Seek((long)(num5 - 4), SeekOrigin.Current);
            }
            return false;
        }

        /// <summary>
        /// Moves past one packet. It returns the packet's length, 0 for an id 2 or 3 packet, -1
        /// when fewer than 12 bytes remain or the length is 0, -9 on a read exception, and -2 when
        /// the packet would run past streamLength (position restored to the packet start).
        /// </summary>
        private long Step()
        {
            if ((this.fileStream.Position + 12L) > this.streamLength)
            {
                return -1L;
            }
            short num = 0;
            ushort num2 = 0;
            try
            {
                num = this.ReadInt16();
                num2 = this.ReadUInt16();
            }
            catch (Exception)
            {
                return -9L;
            }
            if ((this.fileStream.Position + num) - 4L > this.streamLength)
            {
                this.fileStream.Seek(-4L, SeekOrigin.Current);
                return -2L;
            }
            // For ordinary ids, a zero length seeks by -4, which puts the position back at the
            // packet start before -1 is returned.
            if ((num2 != 3) && (num2 != 2))
            {
                this.fileStream.Seek((long)(num - 4), SeekOrigin.Current);
                if (num == 0)
                {
                    return -1L;
                }
                return num;
            }
            if ((this.fileStream.Position + num) - 4L > this.streamLength)
            {
                this.fileStream.Seek(-4L, SeekOrigin.Current);
                return -3L;
            }
            // Packets with id 2 or 3 are skipped and reported as 0, so GotoIndexInNoFilterMode
            // does not count them.
            this.fileStream.Seek((long)(num - 4), SeekOrigin.Current);
            return 0L;
        }

        /// <summary>
        /// Returns the header total without a filter, or FilterHelper's count of matching packets
        /// with one. It returns 0 when the reader is not open.
        /// </summary>
        public int Count()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0;
                }
                int filterCount = 0;
                if (this.filterCondition == null)
                {
                    filterCount = (this.fileHeader == null) ? 0 : this.FileHeaderTotalPackets;
                }
                else
                {
                    // In share mode the filter count is refreshed when more than 0x3e8 ms of
                    // TickCount have passed; Math.Abs also accepts a negative difference. Example:
                    // last refresh at 5000 and now 5600 gives 600, so the stale count is returned.
                    // A failed LockFile also returns the stale count.
                    if (this.isShareMode && (Math.Abs((int)(Environment.TickCount - this._lastFilterTime)) > 0x3e8))
                    {
                        if (this.LockFile())
                        {
                            try
                            {
                                this.UpdateFilterCache();
                            }
                            finally
                            {
                                this.UnlockFile();
                            }
                        }
                    }
                    filterCount = this.filterHelper.filterCount;
                }
                return filterCount;
            }
        }

        public int GetIndexOfFilterPacket()
        {
            return 0;
        }

        /// <summary>
        /// In share mode the value comes from the writer's key info, or 0 before that info is
        /// available. FileHeaderEndTime and FileHeaderTotalPackets follow the same rule.
        /// </summary>
        private long FileHeaderBeginTime
        {
            get
            {
                if (this.isShareMode)
                {
                    if (this.ipfHeaderKeyInfo != null)
                    {
                        return this.ipfHeaderKeyInfo.BeginTimestamp;
                    }
                    return 0L;
                }
                return this.fileHeader.FixedPart.BeginTime;
            }
        }

        private long FileHeaderEndTime
        {
            get
            {
                if (this.isShareMode)
                {
                    if (this.ipfHeaderKeyInfo != null)
                    {
                        return this.ipfHeaderKeyInfo.EndTimestamp;
                    }
                    return 0L;
                }
                return this.fileHeader.FixedPart.EndTime;
            }
        }

        private int FileHeaderTotalPackets
        {
            get
            {
                if (this.isShareMode)
                {
                    if (this.ipfHeaderKeyInfo != null)
                    {
                        return this.ipfHeaderKeyInfo.TotalPackets;
                    }
                }
                else
                {
                    return this.fileHeader.FixedPart.TotalPackets;
                }
                return 0;
            }
        }

        /// <summary>
        /// Loads the header if it is missing. It returns 0 when not open, -1 when the header is
        /// still missing, and otherwise the mode-dependent total.
        /// </summary>
        public int TotalPackets
        {
            get
            {
                lock (this.lockobject)
                {
                    if (this.fileHeader == null)
                    {
                        this.LoadHeader();
                    }
                    if (!this.isOpened)
                    {
                        return 0;
                    }
                    if (this.fileHeader == null)
                    {
                        return -1;
                    }
                    return this.FileHeaderTotalPackets;
                }
            }
        }

        /// <summary>
        /// A closed reader returns the fixed date 1980-01-06. Otherwise the header's RecordingTime
        /// is converted with MSTimestampToDateTime.
        /// </summary>
        public DateTime GetRecordTime()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return new DateTime(0x7bc, 1, 6);
                }
                return PacketHeader.MSTimestampToDateTime(this.fileHeader.FixedPart.RecordingTime);
            }
        }

        public byte GetSourceFileTypes()
        {
            return 1;
        }

        public long GetComputerTime()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0L;
                }
                return this.fileHeader.FixedPart.ComputerTime;
            }
        }

        /// <summary>
        /// Returns the raw header TimeOffset, without the time-zone part added by GetTimeOffsetDo.
        /// </summary>
        public long GetTimeOffset()
        {
            lock (this.lockobject)
            {
                return this.GetTimeOffsetOriginal();
            }
        }

        public byte GetVersion()
        {
            if (this.fileHeader != null)
            {
                return this.fileHeader.FixedPart.Version;
            }
            return 0;
        }

        /// <summary>
        /// For VERSION_3 files only the time-zone shift is added, because OriginalBeginTimestamp
        /// and OriginalEndTimestamp treat their stored times as already including TimeOffset. Other
        /// versions add TimeOffset as well.
        /// </summary>
        private long GetTimeOffsetDo()
        {
            if (this.fileHeader.FixedPart.Version == FileHeader.VERSION_3)
            {
                return PacketHeader.GetTimezoneTimestamp();
            }
            return (this.GetTimeOffsetOriginal() + PacketHeader.GetTimezoneTimestamp());
        }

        /// <summary>
        /// Returns 0 when the reader is not open, so offsets become neutral.
        /// </summary>
        private long GetTimeOffsetOriginal()
        {
            if (!this.isOpened)
            {
                return 0L;
            }
            return this.fileHeader.FixedPart.TimeOffset;
        }

        /// <summary>
        /// For VERSION_3 files the header's TimeOffset is subtracted to recover the stored begin
        /// time without it. Other versions return the begin time as stored.
        /// </summary>
        public long OriginalBeginTimestamp()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0L;
                }
                if (this.fileHeader.FixedPart.Version == FileHeader.VERSION_3)
                {
                    return this.FileHeaderBeginTime - this.GetTimeOffsetOriginal();
                }
                return this.FileHeaderBeginTime;
            }
        }

        public long BeginTimestamp(bool reload = false)
        {
            lock (this.lockobject)
            {
                return this.BeginTimestampDo();
            }
        }

        /// <summary>
        /// Adds GetTimeOffsetDo to the header begin time and clamps a negative result to 0.
        /// EndTimestamp does the same with the end time.
        /// </summary>
        private long BeginTimestampDo()
        {
            if (!this.isOpened)
            {
                return 0L;
            }
            long num = this.FileHeaderBeginTime + this.GetTimeOffsetDo();
            if (num < 0L)
            {
                num = 0L;
            }
            return num;
        }

        public long OriginalEndTimestamp()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0L;
                }
                if (this.fileHeader.FixedPart.Version == FileHeader.VERSION_3)
                {
                    return this.FileHeaderEndTime - this.GetTimeOffsetOriginal();
                }
                return this.FileHeaderEndTime;
            }
        }

        public long EndTimestamp()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0L;
                }
                long num = this.FileHeaderEndTime + this.GetTimeOffsetDo();
                if (num < 0L)
                {
                    num = 0L;
                }
                return num;
            }
        }

        /// <summary>
        /// Returns the count the header lists for messageid. It returns 0 for an unknown id or a
        /// closed reader.
        /// </summary>
        public int GetCountOfMessageId(ushort messageid)
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0;
                }
                if (this.fileHeader.MessageIds.ContainsKey(messageid))
                {
                    return this.fileHeader.MessageIds[messageid];
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns a new array of the header's message ids, or null when the reader is not open.
        /// </summary>
        public ushort[] GetAllMessageIds()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return null;
                }
                ushort[] destinationArray = new ushort[this.fileHeader.MessageIds.Keys.Count];
                this.fileHeader.MessageIds.Keys.CopyTo(destinationArray, 0);
                return destinationArray;
            }
        }

        public int GotoTimestamp(long timeStampArg)
        {
            lock (this.lockobject)
            {
                return this.GotoTimestampDO(timeStampArg);
            }
        }

        /// <summary>
        /// Returns the position of the first packet at or after timeStampArg: a packet number
        /// without a filter, or a count of matching packets with one. It returns -1 on a closed
        /// reader, an out-of-range time or a failed lock.
        /// </summary>
        private int GotoTimestampDO(long timeStampArg)
        {
            if (!this.initializeCompleted)
            {
                this.Initialize();
            }
            if (!this.isOpened)
            {
                return -1;
            }
            // Removes the display shift to compare against stored times. Example: an argument of
            // 1000 with a shift of 300 searches for 700.
            long timestamp = timeStampArg - this.GetTimeOffsetDo();
            if ((timestamp < 0L) || (timestamp > (PacketHeader.MaxTimestamp * 2L)))
            {
                return -1;
            }
            // Plain files reject times outside the header's begin and end. Share mode skips this
            // check.
            if (!this.isShareMode && ((timestamp < this.FileHeaderBeginTime) || (timestamp > this.FileHeaderEndTime)))
            {
                return -1;
            }
            if (!this.LockFile())
            {
                return -1;
            }
            try
            {
                // The segment is located again when the current one is missing or the time is not
                // in its range (BeginTime, EndTime]. A time equal to BeginTime also triggers a new
                // search.
                if ((((this.currentSegmentNo < 0) || (this.currentSegmentNo >= this.segmentIndexes.Length)) || (this.segmentIndexes[this.currentSegmentNo] == null)) || ((timestamp <= this.segmentIndexes[this.currentSegmentNo].FixedPart.BeginTime) || (timestamp > this.segmentIndexes[this.currentSegmentNo].FixedPart.EndTime)))
                {
                    this.currentSegmentNo = this.LocateSegmentByTimestamp(timestamp);
                    this.LoadBlockIndexOfSegment(this.currentSegmentNo);
                }
                int blockno = this.LocateBlockByTimestemp(timestamp);
                int num2 = 0;
                int num3 = 0;
                if (this.filterCondition != null)
                {
                    return this.GotoTimestampInFilter(this.currentSegmentNo, blockno, timestamp);
                }
                // With no block index, the walk starts at the segment's first packet and is
                // limited to the total minus that packet's number.
                if (this.blockIndexes[blockno] == null)
                {
                    this.fileStream.Seek((long)(this.segmentIndexes[this.currentSegmentNo].FixedPart.StartOffset + 0x442c), SeekOrigin.Begin);
                    num2 = this.currentSegmentNo * 0xff00;
                    num3 = this.FileHeaderTotalPackets - num2;
                }
                else
                {
                    this.fileStream.Seek(this.blockIndexes[blockno].FixedPart.PacketStartOffset, SeekOrigin.Begin);
                    num2 = (this.currentSegmentNo * 0xff00) + (blockno * 0xff);
                    num3 = this.blockIndexes[blockno].FixedPart.Count;
                }
                // Each packet's 12-byte prefix is read, its timestamp taken from byte 2 of the
                // last 8 bytes, and the rest skipped with length - 12. The result counts the
                // packets before the first packet that is not a GPS message id and whose time is
                // at or after the target.
                for (int i = 0; i < num3; i++)
                {
                    short num6 = this.ReadInt16();
                    ushort msgId = this.ReadUInt16();
                    try
                    {
                        this.fileStream.Read(this.timeStampBuffer, 0, 8);
                    }
                    catch (IOException exception)
                    {
                        this.Log(exception);
                        break;
                    }
                    long num7 = PacketHeader.BytesToTimeStampEx(this.timeStampBuffer, 2);
                    this.fileStream.Seek((long)(num6 - 12), SeekOrigin.Current);
                    if (!PacketHeader.IsGPSValidMessageId((int)msgId) && (num7 >= timestamp))
                    {
                        break;
                    }
                    num2++;
                }
                return num2;
            }
            finally
            {
                this.UnlockFile();
            }
        }

        /// <summary>
        /// Loads every segment index up to SizeOfSegment - 1, then searches by checking both ends
        /// and the midpoint. Example with segments 0 to 4 and a time in segment 3: neither end
        /// matches, the midpoint 2 ends earlier, so begin becomes 3, which matches. When no segment
        /// matches, begin is returned. SizeOfSegment 0 returns 0.
        /// </summary>
        private int LocateSegmentByTimestamp(long timeStamp)
        {
            int beginSegmentIndex = 0;
            int endSegmentIndex = this.fileHeader.FixedPart.SizeOfSegment - 1;
            for (int i = beginSegmentIndex; i <= endSegmentIndex; i++)
            {
                if (this.segmentIndexes[i] == null)
                {
                    this.LoadSegments(i);
                }
            }
            while (beginSegmentIndex < endSegmentIndex)
            {
                if ((timeStamp >= this.segmentIndexes[beginSegmentIndex].FixedPart.BeginTime) && (timeStamp <= this.segmentIndexes[beginSegmentIndex].FixedPart.EndTime))
                {
                    return beginSegmentIndex;
                }
                if ((timeStamp >= this.segmentIndexes[endSegmentIndex].FixedPart.BeginTime) && (timeStamp <= this.segmentIndexes[endSegmentIndex].FixedPart.EndTime))
                {
                    return endSegmentIndex;
                }
                int num = (beginSegmentIndex + endSegmentIndex) / 2;
                if ((timeStamp >= this.segmentIndexes[num].FixedPart.BeginTime) && (timeStamp <= this.segmentIndexes[num].FixedPart.EndTime))
                {
                    return num;
                }
                if (timeStamp < this.segmentIndexes[num].FixedPart.BeginTime)
                {
                    endSegmentIndex = num - 1;
                }
                else if (timeStamp > this.segmentIndexes[num].FixedPart.EndTime)
                {
                    beginSegmentIndex = num + 1;
                }
            }
            return beginSegmentIndex;
        }

        /// <summary>
        /// Searches the current segment's blocks the same way. Trailing unindexed blocks are
        /// dropped from the end first. It returns 0 when the segment has no blocks or when its
        /// first or last block is unindexed.
        /// </summary>
        private int LocateBlockByTimestemp(long timeStamp)
        {
            int beginBlockIndex = 0;
            if (this.segmentIndexes[this.currentSegmentNo].FixedPart.Count == 0)
            {
                return 0;
            }
            int endBlockIndex = this.segmentIndexes[this.currentSegmentNo].FixedPart.Count - 1;
            while (endBlockIndex > 0)
            {
                if (this.blockIndexes[endBlockIndex] != null)
                {
                    break;
                }
                endBlockIndex--;
            }
            if ((this.blockIndexes[endBlockIndex] == null) || (this.blockIndexes[beginBlockIndex] == null))
            {
                return 0;
            }
            while (beginBlockIndex < endBlockIndex)
            {
                if ((timeStamp >= this.blockIndexes[beginBlockIndex].FixedPart.BeginTime) && (timeStamp <= this.blockIndexes[beginBlockIndex].FixedPart.EndTime))
                {
                    return beginBlockIndex;
                }
                if ((timeStamp >= this.blockIndexes[endBlockIndex].FixedPart.BeginTime) && (timeStamp <= this.blockIndexes[endBlockIndex].FixedPart.EndTime))
                {
                    return endBlockIndex;
                }
                int num = (beginBlockIndex + endBlockIndex) / 2;
                if ((timeStamp >= this.blockIndexes[num].FixedPart.BeginTime) && (timeStamp <= this.blockIndexes[num].FixedPart.EndTime))
                {
                    return num;
                }
                if (timeStamp < this.blockIndexes[num].FixedPart.BeginTime)
                {
                    endBlockIndex = num - 1;
                }
                else if (timeStamp > this.blockIndexes[num].FixedPart.EndTime)
                {
                    beginBlockIndex = num + 1;
                }
            }
            return beginBlockIndex;
        }

        /// <summary>
        /// Applies filterConditionIn and returns the number of matching packets. A null condition
        /// or one with no ids returns 0 and leaves any existing filter in place.
        /// </summary>
        public int SetFilter(IpfFilterCondition filterConditionIn)
        {
            lock (this.lockobject)
            {
                if (!this.initializeCompleted)
                {
                    this.Initialize();
                }
                if (!this.isOpened)
                {
                    return 0;
                }
                if (((filterConditionIn == null) || (filterConditionIn.MessageIds == null)) || (filterConditionIn.MessageIds.Count == 0))
                {
                    return 0;
                }
                // FilterHelper is rebuilt only when the new condition differs from the current one
                // by Equals; otherwise the existing count is returned.
                if ((this.filterCondition == null) || !this.filterCondition.Equals(filterConditionIn))
                {
                    this.filterCondition = filterConditionIn;
                    // C# lock is reentrant for the same thread, so this inner lock on the already
                    // held object simply enters again.
                    lock (this.lockobject)
                    {
                        this.ProcessFilter();
                    }
                }
                if (this.filterHelper != null)
                {
                    return this.filterHelper.filterCount;
                }
                return 0;
            }
        }

        /// <summary>
        /// Builds FilterHelper's per-block counts for the current condition, starting again from
        /// global block 0.
        /// </summary>
        private void ProcessFilter()
        {
            if (!this.isShareMode)
            {
                // For plain files, ids absent from the header are removed from the condition
                // object, which is the caller's own instance. The i-- keeps the index on the
                // element that moves into the removed slot.
                for (int i = 0; i < this.filterCondition.MessageIds.Count; i++)
                {
                    if (!this.fileHeader.MessageIds.ContainsKey(this.filterCondition.MessageIds[i]))
                    {
                        this.filterCondition.MessageIds.Remove(this.filterCondition.MessageIds[i]);
                        i--;
                    }
                }
            }
            if (this.filterHelper == null)
            {
                this.filterHelper = new FilterHelper();
            }
            this.filterHelper.Initialize(this.filterCondition);
            this.lastBlockNo = -1;
            if (!this.LockFile())
            {
                return;
            }
            try
            {
                // A plain file with more than 20 segments is processed only up to segment 20 here
                // and marked incomplete. ProcessFilterComplete handles the rest.
                int num = this.fileHeader.FixedPart.SizeOfSegment;
                if (!this.isShareMode && (num > 20))
                {
                    num = 20;
                    this.filterHelper.IsCompleted = false;
                }
                else
                {
                    this.filterHelper.IsCompleted = true;
                }
                for (int i = 0; i < num; i++)
                {
                    bool firstBlockContainYSensorLog = false;
                    // The flag is set when the segment index lists any filtered id. Only then are
                    // the segment's block indexes loaded, and the flag is passed to DoFilter.
                    for (int j = 0; j < this.filterCondition.MessageIds.Count; j++)
                    {
                        if (this.segmentIndexes[i] == null)
                        {
                            this.LoadSegments(i);
                        }
                        if ((this.segmentIndexes[i] != null) && this.segmentIndexes[i].MessageIds.ContainsKey(this.filterCondition.MessageIds[j]))
                        {
                            firstBlockContainYSensorLog = true;
                            break;
                        }
                    }
                    if (firstBlockContainYSensorLog)
                    {
                        this.LoadBlockIndexOfSegment(i);
                    }
                    // A segment that cannot be loaded ends the whole pass.
                    if (this.segmentIndexes[i] == null)
                    {
                        return;
                    }
                    for (int k = 0; k < this.segmentIndexes[i].FixedPart.Count; k++)
                    {
                        // In share mode the last block of the last segment is left out of the
                        // counts.
                        if (this.isShareMode && ((i == (this.fileHeader.FixedPart.SizeOfSegment - 1)) && (k == (this.segmentIndexes[i].FixedPart.Count - 1))))
                        {
                            break;
                        }
                        FilterHelper helper = this.filterHelper;
                        BlockIndex block = this.blockIndexes[k];
                        IpfReaderV3 ipfReaderV = this;
                        // Each block gets the next global number whether or not its segment
                        // matched, so block numbers stay aligned with segment * 256 + block.
                        int blockno = ipfReaderV.lastBlockNo + 1;
                        ipfReaderV.lastBlockNo = blockno;
                        helper.DoFilter(block, blockno, firstBlockContainYSensorLog);
                    }
                }
            }
            finally
            {
                this.UnlockFile();
            }
        }

        /// <summary>
        /// Finishes the filter pass begun by ProcessFilter for segments 20 onward, continuing
        /// lastBlockNo from where that pass stopped, then marks the helper complete. It does
        /// nothing when there is no helper, the pass is already complete, or there are 20 segments
        /// or fewer.
        /// </summary>
        public void ProcessFilterComplete()
        {
            if (this.filterHelper == null)
            {
                return;
            }
            if (this.filterHelper.IsCompleted)
            {
                return;
            }
            int sizeOfSegment = this.fileHeader.FixedPart.SizeOfSegment;
            if (sizeOfSegment <= 20)
            {
                return;
            }
            DorveTia.Core.Services.LoggingService.LoggingService.Debug((object)"ProcessFilterComplete start", false);
            if (!this.LockFile())
            {
                return;
            }
            try
            {
                for (int i = 20; i < this.fileHeader.FixedPart.SizeOfSegment; i++)
                {
                    bool firstBlockContainYSensorLog = false;
                    for (int j = 0; j < this.filterCondition.MessageIds.Count; j++)
                    {
                        if (this.segmentIndexes[i] == null)
                        {
                            this.LoadSegments(i);
                        }
                        if ((this.segmentIndexes[i] != null) && this.segmentIndexes[i].MessageIds.ContainsKey(this.filterCondition.MessageIds[j]))
                        {
                            firstBlockContainYSensorLog = true;
                            break;
                        }
                    }
                    if (firstBlockContainYSensorLog)
                    {
                        this.LoadBlockIndexOfSegment(i);
                    }
                    if (this.segmentIndexes[i] == null)
                    {
                        return;
                    }
                    for (int k = 0; k < this.segmentIndexes[i].FixedPart.Count; k++)
                    {
                        if (this.isShareMode && ((i == (this.fileHeader.FixedPart.SizeOfSegment - 1)) && (k == (this.segmentIndexes[i].FixedPart.Count - 1))))
                        {
                            break;
                        }
                        FilterHelper helper = this.filterHelper;
                        BlockIndex block = this.blockIndexes[k];
                        IpfReaderV3 ipfReaderV = this;
                        int blockno = ipfReaderV.lastBlockNo + 1;
                        ipfReaderV.lastBlockNo = blockno;
                        helper.DoFilter(block, blockno, firstBlockContainYSensorLog);
                    }
                }
                this.filterHelper.IsCompleted = true;
            }
            finally
            {
                this.UnlockFile();
            }
            DorveTia.Core.Services.LoggingService.LoggingService.Debug((object)"ProcessFilterComplete end.", false);
        }

        /// <summary>
        /// Only the condition is cleared and filterHelper stays set, so GotoIndex returns to
        /// unfiltered positions while PeekPacketHeader keeps reading from the stream.
        /// </summary>
        public void SetFilterOff()
        {
            lock (this.lockobject)
            {
                this.filterCondition = null;
            }
        }

        public bool IsFiltered
        {
            get
            {
                bool flag;
                lock (this.lockobject)
                {
                    flag = this.filterCondition != null;
                }
                return flag;
            }
        }

        /// <summary>
        /// Counts matching packets before the first matching packet at or after timeStamp. The
        /// count starts from FilterHelper's total for earlier global blocks, then scans up to 255
        /// packets of block blockno. A blockno of -1 starts at segment 0's start offset.
        /// </summary>
        private int GotoTimestampInFilter(int segmentno, int blockno, long timeStamp)
        {
            int num = this.filterHelper.GetPacketCountBeforeBlock((segmentno * 0x100) + blockno);
            long offset = 0L;
            if (blockno == -1)
            {
                if (this.segmentIndexes[0] != null)
                {
                    offset = this.segmentIndexes[0].FixedPart.StartOffset;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                this.LoadBlockIndexOfSegment(segmentno);
                if ((blockno >= this.blockIndexes.Length) || (this.blockIndexes[blockno] == null))
                {
                    return -1;
                }
                offset = this.blockIndexes[blockno].FixedPart.PacketStartOffset;
            }
            this.fileStream.Seek(offset, SeekOrigin.Begin);
            for (int i = 0; i < 0xff; i++)
            {
                if ((this.fileStream.Position + 4L) > this.streamLength)
                {
                    break;
                }
                short num4 = this.ReadInt16();
                ushort key = this.ReadUInt16();
                if ((this.fileStream.Position + num4) - 4L > this.streamLength)
                {
                    break;
                }
                if (this.filterCondition.IsContainLogcode(key))
                {
                    long num5;
                    try
                    {
                        this.fileStream.Read(this.timeStampBuffer, 0, 8);
                    }
                    catch (IOException exception)
                    {
                        this.Log(exception);
                        break;
                    }
                    num5 = PacketHeader.BytesToTimeStampEx(this.timeStampBuffer, 2);
                    if (num5 >= timeStamp)
                    {
                        break;
                    }
                    // A matching packet has had 8 more bytes read, so the length is reduced by 8
                    // to keep the skip correct. Example: for length 40, 4 + 8 bytes are read and
                    // (40 - 8) - 4 = 28 more are skipped, 40 in total.
                    num4 -= 8;
                    num++;
                }
                this.fileStream.Seek((long)(num4 - 4), SeekOrigin.Current);
            }
            return num;
        }

        /// <summary>
        /// Feeds FilterHelper the blocks written since the last pass, up to the number of full
        /// 255-packet blocks in the total. Example: a total of 1000 gives 3 full blocks, so blocks
        /// 0 to 2 are considered. It stops at the first unindexed block, leaving lastBlockNo there
        /// for the next call, and returns the updated count.
        /// </summary>
        private int UpdateFilterCache()
        {
            int num = this.FileHeaderTotalPackets / 0xff;
            int num3 = this.lastBlockNo + 1;
            int num4 = -1;
            while (num3 < num)
            {
                // The segment's block indexes are reloaded only when the block number crosses into
                // a new segment.
                if ((num3 / 0x100) != num4)
                {
                    int no = num3 / 0x100;
                    num4 = no;
                    this.LoadBlockIndexOfSegment(no);
                }
                BlockIndex blockIndex = this.blockIndexes[num3 % 0x100];
                if (blockIndex != null)
                {
                    this.filterHelper.UpdateFilter(blockIndex, num3);
                }
                else
                {
                    break;
                }
                this.lastBlockNo = num3;
                num3++;
            }
            int num5 = 0;
            this._lastFilterTime = Environment.TickCount;
            return (this.filterHelper.filterCount + num5);
        }

        public void Close()
        {
            lock (this.lockobject)
            {
                this.CloseFile();
                this.isOpened = false;
            }
        }

        /// <summary>
        /// Does nothing unless the reader is open. It drops the caches, index arrays and filter
        /// condition, and disposes the header. In share mode the stream is handed back through
        /// IpfWriter and the fileStream reference is kept; a plain stream is closed and cleared.
        /// </summary>
        private void CloseFile()
        {
            if (!this.isOpened)
            {
                return;
            }
            this.isOpened = false;
            this.initializeCompleted = false;
            this.buffer = null;
            this.blockCache = null;
            this.filterCondition = null;
            this.segmentIndexes = null;
            this.blockIndexes = null;
            this.fileHeader.Dispose();
            this.fileHeader = null;
            if (this.isShareMode)
            {
                IpfWriter.CloseFileStream(this.fileName);
            }
            else
            {
                this.fileStream.Close();
                this.fileStream = null;
            }
        }

        /// <summary>
        /// Reports whether Dispose or the finalizer has run, not whether the file is open.
        /// </summary>
        public bool Closed
        {
            get
            {
                bool flag;
                lock (this.lockobject)
                {
                    flag = this.disposed;
                }
                return flag;
            }
        }

        public bool Opened
        {
            get
            {
                return this.isOpened;
            }
        }

        public byte[] GetId()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return null;
                }
                return this.fileHeader.GetFileId();
            }
        }

        public DateTime BeginTime
        {
            get
            {
                return PacketHeader.MSTimestampToDateTime(this.BeginTimestamp(false));
            }
        }

        public DateTime EndTime
        {
            get
            {
                return PacketHeader.MSTimestampToDateTime(this.EndTimestamp());
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        public byte[] GetImsi()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return null;
                }
                return this.fileHeader.GetImsi();
            }
        }

        public long GetGpsDistance()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0L;
                }
                return this.fileHeader.FixedPart.GpsDistance;
            }
        }

        public string SourceFile
        {
            get
            {
                return this.fileName;
            }
        }

        public long GetSourceFileSize()
        {
            return this.fileStream.Length;
        }

        /// <summary>
        /// A v3 file holds its own packets, so it names no filtered index.
        /// </summary>
        public string GetFilterIpxName(string fileName)
        {
            return null;
        }

        /// <summary>
        /// In share mode this returns a copy of the writer's id counts, taken under a lock on that
        /// dictionary. Otherwise it returns the header's own dictionary, so changes made by the
        /// caller also change the header.
        /// </summary>
        public Dictionary<ushort, int> LogCodes
        {
            get
            {
                lock (this.lockobject)
                {
                    if (!this.isOpened)
                    {
                        return null;
                    }
                    if ((this.isShareMode && (this.ipfHeaderKeyInfo != null)) && (this.ipfHeaderKeyInfo.LogcodeNumsDictionary != null))
                    {
                        Dictionary<ushort, int> dictionary = new Dictionary<ushort, int>();
                        lock (this.ipfHeaderKeyInfo.LogcodeNumsDictionary)
                        {
                            foreach (KeyValuePair<ushort, int> pair in this.ipfHeaderKeyInfo.LogcodeNumsDictionary)
                            {
                                dictionary.Add(pair.Key, pair.Value);
                            }
                        }
                        return dictionary;
                    }
                    return this.fileHeader.MessageIds;
                }
            }
        }

        public uint GetLastPacketOffset()
        {
            return 0;
        }

        public bool IsSourceFileExist()
        {
            return true;
        }

        public int BeginLongitude
        {
            get
            {
                return this.fileHeader.FixedPart.BeginLongitude;
            }
        }

        public int BeginLatitude
        {
            get
            {
                return this.fileHeader.FixedPart.BeginLatitude;
            }
        }

        public int EndLongitude
        {
            get
            {
                return this.fileHeader.FixedPart.EndLongitude;
            }
        }

        public int EndLatitude
        {
            get
            {
                return this.fileHeader.FixedPart.EndLatitude;
            }
        }

        /// <summary>
        /// A stored FirstBlockEndTime of 0 falls back to the header's BeginTime. Either value has
        /// GetTimeOffsetDo added.
        /// </summary>
        public long FirstBlockEndTime()
        {
            lock (this.lockobject)
            {
                if (!this.isOpened)
                {
                    return 0L;
                }
                if (this.fileHeader.FixedPart.FirstBlockEndTime == 0L)
                {
                    return this.fileHeader.FixedPart.BeginTime + this.GetTimeOffsetDo();
                }
                return (this.fileHeader.FixedPart.FirstBlockEndTime + this.GetTimeOffsetDo());
            }
        }

        ~IpfReaderV3()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Only an explicit Dispose closes the file; the finalizer path sets the disposed flag and
        /// nothing else.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed && disposing)
            {
                this.CloseFile();
            }
            this.disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static bool IsWriting(string fileName)
        {
            return IpfWriter.IsWriting(fileName);
        }

        /// <summary>
        /// Appends one line per message id, in the form "MessageId:{id},{count}".
        /// </summary>
        public void GetLogCodesCount(ref StringBuilder stringBuilder)
        {
            foreach (KeyValuePair<ushort, int> pair in this.fileHeader.MessageIds)
            {
                stringBuilder.AppendLine(string.Format("MessageId:{0},{1}", pair.Key, pair.Value));
            }
        }

        /// <summary>
        /// Appends text describing the header, each segment index and its block index records,
        /// stopping at the first segment with no blocks. The stream position is restored at the
        /// end.
        /// </summary>
        public void GetIndexInfo(ref StringBuilder stringBuilder)
        {
            long position = this.fileStream.Position;
            stringBuilder.AppendLine(DebugHelper.FileHeaderToString(this.fileHeader));
            this.Initialize();
            for (int i = 0; i < this.fileHeader.FixedPart.SizeOfSegment; i++)
            {
                this.LoadSegments(i);
                if (this.segmentIndexes[i].FixedPart.Count == 0)
                {
                    break;
                }
                stringBuilder.AppendLine(DebugHelper.SegmentToString(this.segmentIndexes[i], false));
                BlockIndex blockIndex = null;
                for (int j = 0; j < this.segmentIndexes[i].FixedPart.Count; j++)
                {
                    // Each block record is peeked for its 2-byte length and then read whole, as in
                    // LoadBlockIndexOfSegment but without the range checks.
                    this.fileStream.Seek(this.segmentIndexes[i].BlockIndexOffsets[j], SeekOrigin.Begin);
                    int num3 = this.ReadInt16();
                    this.fileStream.Seek(-2L, SeekOrigin.Current);
                    this.fileStream.Read(this.buffer, 0, num3);
                    blockIndex = BlockIndex.FromBytes(this.buffer, 0, num3, blockIndex);
                    stringBuilder.AppendLine(DebugHelper.BlockToString(blockIndex, false));
                }
            }
            this.fileStream.Seek(position, SeekOrigin.Begin);
        }

        /// <summary>
        /// Always succeeds for plain files. In share mode it waits at most 5 ms for the writer's
        /// mutex and returns false on timeout.
        /// </summary>
        private bool LockFile()
        {
            if (!this.isShareMode)
            {
                return true;
            }
            if (this.accessMutex != null)
            {
                try
                {
                    if (!this.accessMutex.WaitOne(5))
                    {
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    // An exception from WaitOne is logged, and the call still reports success.
                    this.Log("Fail to call Mutex.WaitOne in ipfReader" + exception.Message);
                }
            }
            else
            {
                // Without a mutex, the method tries to open one and returns true without waiting
                // on it.
                this.GetFileLockMutex();
            }
            return true;
        }

        /// <summary>
        /// Opens the writer's mutex and key info under a name formed from the file name with
        /// backslashes and colons replaced by underscores. Example: C:\logs\a.ipf becomes
        /// C__logs_a.ipf. Failure is logged and leaves accessMutex null.
        /// </summary>
        private void GetFileLockMutex()
        {
            if (this.accessMutex == null)
            {
                try
                {
                    string str = this.fileName.Replace(@"\", "_");
                    str = str.Replace(":", "_");
                    this.accessMutex = Mutex.OpenExisting(str);
                    this.ipfHeaderKeyInfo = IpfWriter.GetIpfHeaderKeyInfo(str);
                }
                catch (Exception exception)
                {
                    this.Log("Mutex does not exist in ipfReader." + exception.Message);
                }
            }
        }

        /// <summary>
        /// Releases the mutex in share mode. It returns false only when ReleaseMutex throws.
        /// </summary>
        private bool UnlockFile()
        {
            if (!this.isShareMode)
            {
                return true;
            }
            if (this.accessMutex != null)
            {
                try
                {
                    this.accessMutex.ReleaseMutex();
                }
                catch (Exception exception)
                {
                    this.Log("Fail to call Mutex.ReleaseMutex in ipfReader." + exception.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
