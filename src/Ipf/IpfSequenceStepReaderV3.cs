using System;
using System.Collections.Generic;
using System.IO;
using DorveTia.IO.Packet;
using DorveTia.IO.Ipf.FileInfo;
using System.Threading;


namespace DorveTia.IO.Ipf
{
    public class IpfSequenceStepReaderV3 : ISequenceStepReader, IDisposable
    {
        #region Fields
        string fileName;

        Stream fileStream;

        BinaryReader reader;

        byte[] buffer;

        short packetLength;

        FileHeader fileHeader;

        SegmentIndex[] segmentIndexes;

        BlockIndex[] blockIndexes;

        int currentPacketIndex;

        int currentSegmentNo;

        bool disposed;

        long streamLength;

        readonly object lockObject = new object(); 

        bool isOpened = false; 

        bool isInitialized;

        Thread _thread;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor,Initialize private variables.
        /// </summary>
        internal IpfSequenceStepReaderV3()
        {
            // The work buffer holds the 26024-byte header, the 17452-byte segment index records,
            // and block index records up to its own length.
            buffer = new byte[37800];
            _thread = Thread.CurrentThread;
        }
        #endregion

        #region Public Methods

        private void EnsureThreadContextValid()
        {
        }

        /// <summary>
        /// Open a Ipf file
        /// </summary>
        /// <param name="ipfFileName">Ipf file path</param>
        /// <returns>void</returns>
        /// <exception cref="ArgumentNullException">filename is null or is empty string.</exception>
        /// <exception cref="ArgumentException">file does not exist.</exception>
        /// <exception cref="IpfFileException">Open file fail or invalid file format.</exception>
        public void Open(string ipfFileName, bool shareMode = false)
        {
            // Opening the file that is already open does nothing, so the cache and read position
            // are kept.
            if(isOpened && ipfFileName == fileName)
            {
            }
            else
            {
                EnsureThreadContextValid();
                if (string.IsNullOrEmpty(ipfFileName))
                {
                    throw new ArgumentNullException("ipfFileName");
                }
                
                if (!File.Exists(ipfFileName))
                {
                    throw new ArgumentException("File not Exists.");
                }
                // Any previously opened file is closed before the new one replaces it.
                if (fileStream != null)
                {
                    Close();
                }
                // Close drops the work buffer, so it is recreated when the reader is reused.
                if (buffer == null)
                {
                    buffer = new byte[37800];
                }

                fileName = ipfFileName;
                try
                {
                    fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    //ipf如果被进程sky独自占用模式打开，必须将第二个participant都设置成System.IO.FileShare.ReadWrite，否则打开文件时会报错(base on experiment)
                    //   参考自msdn ： 要指示Windows操作系统允许其它同时删除手边档案，因应" 读写 "的模式工作档案应设定成为FileShare.Delete或是FileShare.ReadWrite，此设定工作档案"readWrite "的parameters。 
                }
                catch (Exception e)
                {
                    throw new IpfFileException("Open file fail." + e.Message);
                }

                reader = new BinaryReader(fileStream);
                streamLength = reader.BaseStream.Length;

                if (!IsValidIpfFile())
                {
                    reader.Close();
                    fileStream.Close();
                    throw new IpfFileException("Invalid File Format.");
                }

                LoadHeader();
                // isOpened is set only after the header has loaded, so a failed Open leaves the
                // reader marked closed.
                isOpened = true;
            }
        }

        /// <summary>
        /// 这个函数将会读取IPF文件中的Header信息，根据这些信息将第一个Segment的所有Block的Index信息读到内存中。
        /// 第一个Block的Cache里会读入基础数据。 
        /// </summary>
        /// <exception cref="IpfFileException">file stream is null.</exception>
        private void Initialize()
        {
            if(isInitialized)
            {

            }
            else
            {
                EnsureThreadContextValid();
                if (reader == null)
                {
                    // After Close the reader is null, so the stored file name is reopened here.
                    Open(fileName);
                }

                // These arrays cap segment and block counts at 256. LoadSegment and
                // LoadBlockIndexOfSegment reject larger counts.
                segmentIndexes = new SegmentIndex[256];
                blockIndexes = new BlockIndex[256];

                LoadSegment();

                //读入第一个Segment
                currentSegmentNo = 0;

                isInitialized = true;

                // Packet data begins right after the 26024-byte file header.
                reader.BaseStream.Seek(26024, SeekOrigin.Begin);

                // With sizeInBlock at 0, the refill seeks back nothing and starts exactly at the
                // data start.
                sizeInBlock = 0;
                blockCache = BlockCacheManager.GetFixedBlockCache();
                LoadBlockCache();
            }
        }

        /// <summary>
        /// Read header info from IPF file. include file tag and file version.
        /// </summary>
        private void LoadHeader()
        {
            EnsureThreadContextValid();
            reader.BaseStream.Seek(0, SeekOrigin.Begin);

            reader.Read(buffer, 0, 26024);
            fileHeader = FileHeader.FromBytes(buffer, 0, 26024);
        }

        /// <summary>
        /// return the version of current file
        /// </summary>
        /// <returns></returns>
        public byte GetVersion()
        {
            if (fileHeader != null)
                return fileHeader.FixedPart.Version;
            // Without a loaded header, before Open or after Close, VERSION_3 is reported.
            return DorveTia.IO.Ipf.FileInfo.FileHeader.VERSION_3;// default version
        }

        /// <summary>
        /// Initialize segment index objects.
        /// </summary>
        private void LoadSegment()
        {
            EnsureThreadContextValid();
            if (fileHeader.FixedPart.SizeOfSegment < 0 || fileHeader.FixedPart.SizeOfSegment > segmentIndexes.Length)
            {
                throw new IpfFileException(string.Format("Segment count out of range.segments:{0}", fileHeader.FixedPart.SizeOfSegment));
            }
            for (int i = 0; i < fileHeader.FixedPart.SizeOfSegment; i++)
            {
                reader.BaseStream.Seek(fileHeader.SegmentIndexOffsets[i], SeekOrigin.Begin);
                reader.Read(buffer, 0, 17452);
                // Each segment index record is read as a fixed 17452 bytes from the offset listed
                // in the header.
                segmentIndexes[i] = SegmentIndex.FromBytes(buffer, 0,ref segmentIndexes[i]);
            }
        }
        
        /// <summary>
        /// verification of a IPF file
        /// </summary>
        /// <returns>return true if the structure of this file is correct.</returns>
        private bool IsValidIpfFile()
        {
            // The only check is that the file is long enough to hold a full header.
            if (streamLength < 26024) return false;
            return true;
        }

        public bool VerifySignuare() //All return true 
        {
            return true;
        }

        public bool IsOpened()
        {
            return isOpened;
        }

        /// <summary>
        /// True while no data packet has been stepped over since Open or Reset.
        /// </summary>
        public bool IsFirstPacket()
        {
            return currentPacketIndex == 0;
        }

        /// <summary>
        /// Timestamp (with the time offset, as PeekPacketHeader) of the packet starting at the
        /// given file offset; -1 when no packet header fits there. The read position is kept.
        /// </summary>
        public long GetTimestampByOffset(long offset)
        {
            EnsureThreadContextValid();
            lock (lockObject)
            {
                // A full 12-byte packet header must fit between offset and the end of the file.
                if (offset < 0 || offset + 12 > streamLength)
                {
                    return -1;
                }
                // The position is restored afterwards so the cache stays aligned with the stream.
                long position = reader.BaseStream.Position;
                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                byte[] header = reader.ReadBytes(12);
                reader.BaseStream.Seek(position, SeekOrigin.Begin);
                return PacketHeader.HeaderBytesToTimestamp(header, 0) + this.GetTimeOffsetDo();
            }
        }

        /// <summary>
        /// Relocate to the first packet
        /// </summary>
        public void Reset()
        {
            EnsureThreadContextValid();
            if (!isInitialized)
            {
                Initialize();
            }
            lock (lockObject)
            {
                currentSegmentNo = 0;
                currentPacketIndex = 0;
                reader.BaseStream.Seek(26024, SeekOrigin.Begin);

                sizeInBlock = 0;
                // Zeroing both means LoadBlockCache seeks back nothing and refills from the data
                // start.
                positionInBlock = 0;
                LoadBlockCache();
            }
        }

        byte[] blockCache;
        int positionInBlock; //当前读取到Buffer的位置
        int sizeInBlock;     //Buffer的大小
        const int blockBufferSize = 65536;
                    // 当前文件流（fileStream)的位置要么在读完整个文件时指在文件尾，要么在Buffer的结尾指在Buffer尾部。关闭文件前，startPosition和readPostion应该相邻
        private void LoadBlockCache()
        {
            EnsureThreadContextValid();
            // The stream position always sits at the end of the cached bytes. Seeking back by the
            // unconsumed tail makes the refill start at the current packet. For example, with
            // sizeInBlock 1000 and positionInBlock 990, the stream goes back 10 bytes and those 10
            // bytes become the start of the new cache.
            int offsetBack = sizeInBlock - positionInBlock; //没有读入CACHE的数据量。
            if (offsetBack > 0)
            {
                reader.BaseStream.Seek(-offsetBack, SeekOrigin.Current);
            }
            sizeInBlock = blockCache.Length;
            var currentPosission = reader.BaseStream.Position;
            if (streamLength - currentPosission < sizeInBlock)
            {
                sizeInBlock = (int)(streamLength - currentPosission);
            }
            reader.Read(blockCache, 0, sizeInBlock);
            positionInBlock = 0;
        }
        #endregion

        #region Sequence Step Reader Interface
        
        /// <summary>
        /// Return whether there has more packets.
        /// </summary>
        /// <returns>
        /// <para>return true if there have more packet.</para>
        /// <para>return false if have no more packet.</para>
        /// <para>return false if can not open file stream.</para>
        /// </returns>
        public bool HasNext()
        {
            EnsureThreadContextValid();
            lock (lockObject)
            {
                if (!isInitialized)
                {
                    Initialize();
                }

                // A packet header is 12 bytes. More than 12 bytes must remain in the cache;
                // otherwise the cache is refilled from the current packet before deciding.
                if (positionInBlock + 12 < sizeInBlock)
                {
                    return true;
                }
                LoadBlockCache();
                // After a refill the cache holds at most the rest of the file. If 12 bytes or
                // fewer remain, no complete header is left.
                if (sizeInBlock > 12)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Read next packet from IPF file,calculate the total packets read.
        /// </summary>
        /// <returns>return packet length or -1</returns>
        /// <exception cref="IpfFileException">packet length out of buffer range,the file is corrupt.</exception>
        public int Next()
        {
            EnsureThreadContextValid();
            lock (lockObject)
            {
                if (!isInitialized)
                {
                    Initialize();
                }

                if (!HasNext())
                {
                    return -1;
                }

                packetLength = BitConverter.ToInt16(blockCache, positionInBlock);
                ushort messageid = BitConverter.ToUInt16(blockCache, positionInBlock + 2);
                // A packet that crosses the cache end is reloaded so that it starts at offset 0 of
                // the cache.
                if (positionInBlock + packetLength > sizeInBlock)
                {
                    LoadBlockCache();
                }
                // A length of zero or less would never advance the position. A packet that is
                // still past the cache end after a refill cannot be read whole. Both cases mean a
                // corrupt file.
                if (packetLength <= 0 || positionInBlock + packetLength > sizeInBlock)
                {
                    throw new IpfFileException("packet length out of range." + fileName);
                }

                positionInBlock += packetLength;

                // Only message ids above 3 count toward the packet index; lower ids are stepped
                // over without changing CurrentIndex. GotoIndex and LocateToTimestamp count the
                // same way, so indexes agree across all three.
                if (messageid > 3)//3+
                {
                    currentPacketIndex++;
                }

                return packetLength;
            }
        }

        /// <summary>
        /// Copy packet from cache to outside buffer.
        /// </summary>
        /// <param name="data">outside packet data will recieved here</param>
        /// <param name="beginIndex">starting index</param>
        /// <returns>the total length has copied of this packet. return zero if the packet length exceeded arrays limit.</returns>
        /// <exception cref="IpfFileException">packet length too large.</exception>
        /// <exception cref="IpfFileException">load cache fails.</exception>
        public int Read(ref byte[] data, int beginIndex)
        {
            // Copies the packet at the current position without advancing; Next moves past it.
            // Returns 0 and copies nothing when data cannot hold the packet from beginIndex.
            EnsureThreadContextValid();
            lock (lockObject)
            {
                if (!isInitialized)
                {
                    Initialize();
                }

                if (positionInBlock + packetLength > sizeInBlock)
                {
                    LoadBlockCache();
                }

                // The length is read again at the current position, because packetLength may still
                // hold the previous packet's value.
                packetLength = BitConverter.ToInt16(blockCache, positionInBlock);
                if (positionInBlock + packetLength > sizeInBlock)
                {
                    LoadBlockCache();
                }
                if (beginIndex + packetLength > data.Length)
                {
                    return 0;
                }

                if (positionInBlock < 0 || positionInBlock + packetLength > sizeInBlock)
                {
                    return 0;
                }

                Buffer.BlockCopy(blockCache, positionInBlock, data, beginIndex, packetLength);

                return packetLength;
            }
        }

        /// <summary>
        /// 读取当前包的包头
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        public bool PeekPacketHeader(ref PacketHeader header)
        {
            EnsureThreadContextValid();
            lock (lockObject)
            {
                if (!isInitialized)
                {
                    Initialize();
                }

                if (header == null)
                {
                    return false;
                }
                if (!HasNext())
                {
                    return false;
                }

                // Peeking leaves positionInBlock unchanged. The timestamp gets the same offset
                // that BeginTimestamp and EndTimestamp apply.
                header.Length = BitConverter.ToInt16(blockCache, positionInBlock);
                header.MessageId = BitConverter.ToUInt16(blockCache, positionInBlock + 2);
                header.TimeStamp = PacketHeader.HeaderBytesToTimestamp(blockCache, positionInBlock);
                header.TimeStamp = header.TimeStamp + this.GetTimeOffsetDo();
                return true;
            }
        }

        /// <summary>
        /// go to the special index. set the position to the special packet's start.
        /// </summary>
        /// <param name="index">the index should be locate,begin from zero.</param>
        /// <returns>return the index has actually locate. return -1 if index overflow total packets.nbr of index</returns>
        /// <exception cref="IpfFileException">locate to segment index error.</exception>
        public int GotoIndex(int index)
        {
            EnsureThreadContextValid();
            lock (lockObject)
            {
                if (!isInitialized)
                {
                    Initialize();
                }

                // Return codes: -1 when index is outside the file's total, -2 when the segment is
                // not in the header, -3 when the block is not in the segment.
                if (index < 0 || index >= fileHeader.FixedPart.TotalPackets)
                {
                    return -1;
                }

                // Packet indexes are laid out as 256 blocks of 255 counted packets per segment, so
                // 65280 per segment. For index 70000: sindex = 1, the remainder 4720 gives bindex
                // = 18, the block starts at index 65280 + 18*255 = 69870, and the loop below steps
                // over 130 more counted packets.
                int sindex = index / 65280;
                int bindex = (index - sindex * 65280) / 255;

                if (sindex < 0 || sindex >= fileHeader.FixedPart.SizeOfSegment)
                {
                    return -2;
                }

                LoadBlockIndexOfSegment(sindex);

                if (bindex < 0 || bindex >= segmentIndexes[sindex].FixedPart.Count)
                {
                    return -3;
                }

                LoadBlockDataIntoCache(bindex);


                //go to
                currentPacketIndex = sindex * 65280 + bindex * 255;
                // The first packet of the block is already at the cache start, so no walk is
                // needed.
                if (currentPacketIndex == index)
                {
                    return currentPacketIndex;
                }
                for (int i = 0; i < blockIndexes[bindex].FixedPart.Count; i++)
                {
                    packetLength = BitConverter.ToInt16(blockCache, positionInBlock);
                    ushort messageid = BitConverter.ToUInt16(blockCache, positionInBlock + 2);
                    positionInBlock += packetLength;

                    if (messageid > 3)//3+
                    {
                        currentPacketIndex++;
                    }

                    // The walk stops when the count reaches index, which leaves the position at
                    // the packet with that index.
                    if (currentPacketIndex >= index)
                    {
                        break;
                    }
                }

                return currentPacketIndex;
            }
        }

        /// <summary>
        /// load block indexs from base block to block index list.
        /// </summary>
        /// <param name="sindex">special segment</param>
        private void LoadBlockIndexOfSegment(int sindex)
        {
            EnsureThreadContextValid();
            long maxOffset = 0;

            SegmentIndex s = segmentIndexes[sindex];
            if (s.FixedPart.Count < 0 || s.FixedPart.Count > blockIndexes.Length)
            {
                throw new IpfFileException(string.Format("LoadBlockIndexOfSegment error.segment:{0},blocks:{1}", sindex, s.FixedPart.Count));
            }
            for (int i = 0; i < s.FixedPart.Count; i++)
            {
                reader.BaseStream.Seek(s.BlockIndexOffsets[i], SeekOrigin.Begin);
                // Each block index record starts with its own UInt16 size. Read that size, then
                // rewind two bytes so the whole record, size field included, goes to
                // BlockIndex.FromBytes.
                int size = reader.ReadUInt16();
                reader.BaseStream.Seek(-2, SeekOrigin.Current);
                // A record larger than the work buffer is reported as a corrupt file.
                if (size < 0 || size > buffer.Length)
                {
                    throw new IpfFileException(string.Format("LoadBlockIndexOfSegment error.segment:{0},block:{1}", sindex, i));
                }

                reader.Read(buffer, 0, size);

                blockIndexes[i] = BlockIndex.FromBytes(buffer, 0, size, blockIndexes[i]);

                long blockLen = s.BlockIndexOffsets[i] - blockIndexes[i].FixedPart.PacketStartOffset;
                if (blockLen > maxOffset)
                {
                    maxOffset = blockLen;
                }
            }
            currentSegmentNo = sindex;
        }

        /// <summary>
        /// the timestamp of specified packet.
        /// </summary>
        /// <param name="index">the index of the packet.begin from zero</param>
        /// <returns>return the timestamp of the packet</returns>
        /// <exception cref="IpfFileException">segment index load fails.</exception>
        public long GetTimestampByIndex(int index)
        {
            EnsureThreadContextValid();
            if (!isInitialized)
            {
                Initialize();
            }
            int ret = GotoIndex(index);
            if (ret == -1)
            {
                return -1;
            }

            PacketHeader packetHeader = new PacketHeader();
            do
            {
                if (!PeekPacketHeader(ref packetHeader))
                {
                    return -2;
                }

                // Packets whose id carries no valid time are stepped over until one does. If the
                // file ends first, the last peeked timestamp is returned. Returns -2 when no
                // header could be peeked.
                if (PacketHeader.IsTimeValidMessageId(packetHeader.MessageId))
                {
                    return packetHeader.TimeStamp;
                }
                else
                {
                    if (HasNext())
                    {
                        Next();
                    }
                    else
                    {
                        return packetHeader.TimeStamp;
                    }
                }

            } while (true);
        }

        /// <summary>
        /// get the current file operation position.
        /// </summary>
        /// <returns>return the position of the file</returns>
        public long GetFilePosition()
        {
            // This relies on the stream being positioned at the end of the cache. Subtracting the
            // cache size and adding the read offset gives the file offset of the current packet.
            return fileStream.Position - sizeInBlock + positionInBlock;
        }

        /// <summary>
        /// Go to the special time
        /// </summary>
        /// <param name="timeStamp">locate to the time</param>
        /// <returns>return the packet index. return -1 if illegal time.</returns>
        public int GotoTimestamp(long timeStamp)
        {
            EnsureThreadContextValid();
            lock (lockObject)
            {
                if (!isInitialized)
                {
                    Initialize();
                }

                try
                {
                    // The caller's timestamp includes the time offset. It is removed here so it
                    // can be compared with the raw times stored in the file.
                    return LocateToTimestamp(timeStamp - this.GetTimeOffsetDo());
                }
                catch (Exception)
                {
                    DorveTia.Core.Services.LoggingService.LoggingService.Error("Read IPF file fail,the file may be corrupted. please remove the file from stream. "
                                                        + Environment.NewLine + "FileName:" + string.Format("filename:{0}", FileName), false);
                    return -1;
                }
            }
        }

        /// <summary>
        /// load the current block into cache
        /// </summary>
        /// <param name="currentBlockNo">current block number</param>
        /// <exception cref="IpfFileException">block size invalid</exception>
        private void LoadBlockDataIntoCache(int currentBlockNo)
        {
            EnsureThreadContextValid();
            var blockStartPos = blockIndexes[currentBlockNo].FixedPart.PacketStartOffset;
            // A block's packets run from its PacketStartOffset up to the offset of its own index
            // record, so the record offset also marks the block end.
            var blockEndPos = segmentIndexes[currentSegmentNo].BlockIndexOffsets[currentBlockNo];

            reader.BaseStream.Seek(blockStartPos, SeekOrigin.Begin);
            sizeInBlock = (int)(blockEndPos - blockStartPos);

            // The cache grows to fit a block larger than itself. It is never shrunk here.
            if (sizeInBlock > blockCache.Length)
            {
                blockCache = new byte[sizeInBlock];
            }
            if (sizeInBlock <= 0)
            {
                throw new IpfFileException(string.Format("Block size invalid.segment:{0},block:{1}", currentSegmentNo, currentBlockNo));
            }

            // After this read the stream sits at the block end, which keeps the position rule used
            // by LoadBlockCache and GetFilePosition.
            reader.Read(blockCache, 0, sizeInBlock);
            positionInBlock = 0;
        }

        private int LocateToTimestamp(long timeStamp)
        {
            EnsureThreadContextValid();
            if (timeStamp < 0 || timeStamp > PacketHeader.MaxTimestamp)
            {
                return -1;
            }

            if (timeStamp < fileHeader.FixedPart.BeginTime || timeStamp > fileHeader.FixedPart.EndTime)
            {
                return -1;
            }

            // The file's begin time maps straight to the first packet of the first block without
            // any search.
            if (timeStamp == fileHeader.FixedPart.BeginTime)
            {
                LoadBlockIndexOfSegment(0);
                currentPacketIndex = 0;
                LoadBlockDataIntoCache(0);
                return currentPacketIndex;
            }

            // The current segment is reused only when the time is after its BeginTime and no later
            // than its EndTime; otherwise the segment is searched again.
            if (timeStamp <= segmentIndexes[currentSegmentNo].FixedPart.BeginTime
                || timeStamp > segmentIndexes[currentSegmentNo].FixedPart.EndTime)
            {
                currentSegmentNo = LocateSegmentByTimestamp(timeStamp);
            }

            LoadBlockIndexOfSegment(currentSegmentNo);

            int blockno = LocateBlockByTimestemp(timeStamp);

            currentPacketIndex = currentSegmentNo * 65280 + blockno * 255;
            //Load block into memory.
            LoadBlockDataIntoCache(blockno);

            // 找到时间戳大于指定时间的第一个包返回。
            for (int i = 0; i < blockIndexes[blockno].FixedPart.Count; i++)
            {
                packetLength = BitConverter.ToInt16(blockCache, positionInBlock);
                ushort messageid = BitConverter.ToUInt16(blockCache, positionInBlock + 2);

                long packettime = PacketHeader.HeaderBytesToTimestamp(blockCache, positionInBlock);

                // Stops at the first counted packet whose time is at or after the target. If the
                // block has no such packet, the position ends after the block's last packet.
                if (messageid > 3 && packettime >= timeStamp)//3+
                {
                    break;
                }

                positionInBlock += packetLength;

                if (messageid > 3)//3+
                {
                    currentPacketIndex++;
                }
            }

            return currentPacketIndex;
        }

        /// <summary>
        /// locate segement by the timestamp
        /// </summary>
        /// <param name="timeStamp">Definitely timestamp.</param>
        /// <returns>return segment index.</returns>
        private int LocateSegmentByTimestamp(long timeStamp)
        {
            EnsureThreadContextValid();
            int start = 0;
            int mid = 0;
            int end = fileHeader.FixedPart.SizeOfSegment - 1;

            // Each step tests both ends and the middle against a segment's BeginTime..EndTime.
            // When no range contains the time, start is returned. With no segments, end is -1 and
            // 0 is returned.
            while (start < end)
            {
                if (timeStamp >= segmentIndexes[start].FixedPart.BeginTime && timeStamp <= segmentIndexes[start].FixedPart.EndTime)
                {
                    return start;
                }
                else if (timeStamp >= segmentIndexes[end].FixedPart.BeginTime && timeStamp <= segmentIndexes[end].FixedPart.EndTime)
                {
                    return end;
                }

                mid = (start + end) / 2;

                if (timeStamp >= segmentIndexes[mid].FixedPart.BeginTime && timeStamp <= segmentIndexes[mid].FixedPart.EndTime)
                {
                    return mid;
                }
                else if (timeStamp < segmentIndexes[mid].FixedPart.BeginTime)
                {
                    end = mid - 1;
                }
                else if (timeStamp > segmentIndexes[mid].FixedPart.EndTime)
                {
                    start = mid + 1;
                }
                else
                {
                    break;
                }
            }

            return start;
        }

        /// <summary>
        /// locate block in segement list according the timestamp
        /// </summary>
        /// <param name="timeStamp">Definitely timestamp</param>
        /// <returns>return block index</returns>
        private int LocateBlockByTimestemp(long timeStamp)
        {
            EnsureThreadContextValid();
            int start = 0;
            int mid = 0;
            int end = segmentIndexes[currentSegmentNo].FixedPart.Count - 1;

            // Same search as LocateSegmentByTimestamp, applied to the blocks of the current
            // segment.
            while (start < end)
            {
                if (timeStamp >= blockIndexes[start].FixedPart.BeginTime && timeStamp <= blockIndexes[start].FixedPart.EndTime)
                {
                    return start;
                }
                else if (timeStamp >= blockIndexes[end].FixedPart.BeginTime && timeStamp <= blockIndexes[end].FixedPart.EndTime)
                {
                    return end;
                }

                mid = (start + end) / 2;

                if (timeStamp >= blockIndexes[mid].FixedPart.BeginTime && timeStamp <= blockIndexes[mid].FixedPart.EndTime)
                {
                    return mid;
                }
                else if (timeStamp < blockIndexes[mid].FixedPart.BeginTime)
                {
                    end = mid - 1;
                }
                else if (timeStamp > blockIndexes[mid].FixedPart.EndTime)
                {
                    start = mid + 1;
                }
                else
                {
                    break;
                }
            }

            return start;
        }

        /// <summary>
        /// Current packet index
        /// </summary>
        public int CurrentIndex
        {
            get { return currentPacketIndex; }
        }

        /// <summary>
        /// Indicate file had closed or not.
        /// </summary>
        public bool Closed
        {
            get { return disposed; }
        }

        /// <summary>
        /// Indicate file had filtered or not.
        /// </summary>
        public bool IsFiltered
        {
            get { return false; }
        }

        /// <summary>
        /// total packets of this file.
        /// </summary>
        public int TotalPackets
        {
            get { return fileHeader.FixedPart.TotalPackets; }
        }

        /// <summary>
        /// total packets of this file.
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return fileHeader.FixedPart.TotalPackets;
        }
        /// <summary>
        /// file recorded start time.
        /// </summary>
        /// <returns>return file recorded time</returns>
        public DateTime GetRecordTime()
        {
            return PacketHeader.MSTimestampToDateTime(fileHeader.FixedPart.RecordingTime);
        }

        /// <summary>
        /// Peer computer time.
        /// </summary>
        /// <returns>return peer computer timestamp</returns>
        public long GetComputerTime()
        {
            return fileHeader.FixedPart.ComputerTime;
        }

        /// <summary>
        /// TH7 computer time offset value.
        /// </summary>
        /// <returns>
        /// <para>Return TH7's timestamp offset value. witch should be add to all timestamps in file.</para>
        /// </returns>
        public long GetTimeOffset()
        {
            return fileHeader.FixedPart.TimeOffset;
        }

        /// <summary>
        /// TH7 computer time offset value + timezone offset
        /// </summary>
        /// <returns></returns>
        private long GetTimeOffsetDo()
        {
            // Version 3 files ignore the header TimeOffset and apply only the time zone offset;
            // other versions add both.
            if(fileHeader.FixedPart.Version == FileHeader.VERSION_3)
            {
                return PacketHeader.GetTimezoneTimestamp();
            }
            return GetTimeOffset() + PacketHeader.GetTimezoneTimestamp();
        }

        /// <summary>
        /// File start timestamp
        /// </summary>
        /// <returns>return file begining timestamp</returns>
        public long BeginTimestamp()
        {
            return fileHeader.FixedPart.BeginTime + GetTimeOffsetDo();
        }

        /// <summary>
        /// File end timestamp
        /// </summary>
        /// <returns>return file end timestamp</returns>
        public long EndTimestamp()
        {
            return fileHeader.FixedPart.EndTime + GetTimeOffsetDo();
        }

        /// <summary>
        /// get the integer of the messageid in this file return Or 0 if not found
        /// </summary>
        /// <param name="messageid">the messageid which want to find</param>
        /// <returns>return num of the packet in this file</returns>
        public int GetCountOfMessageId(ushort messageid)
        {
            if (fileHeader.MessageIds.ContainsKey(messageid))
            {
                return fileHeader.MessageIds[messageid];
            }
            return 0;
        }
        
        /// <summary>
        /// Get all of the messageids in this file,added by 201406
        /// </summary>
        /// <returns></returns>
        public ushort[] GetAllMessageIds()
        {
            ushort[] items = new ushort[fileHeader.MessageIds.Keys.Count];
            fileHeader.MessageIds.Keys.CopyTo(items, 0);
            return items;
        }

        /// <summary>
        /// this media sample id
        /// </summary>
        /// <returns>return file uid in bytes array</returns>
        public byte[] GetId()
        {
            return fileHeader.GetFileId();
        }

        /// <summary>
        /// File begin time
        /// </summary>
        public DateTime BeginTime
        {
            get { return PacketHeader.MSTimestampToDateTime(BeginTimestamp()); }
        }

        /// <summary>
        /// File end time
        /// </summary>
        public DateTime EndTime
        {
            get { return PacketHeader.MSTimestampToDateTime(EndTimestamp()); }
        }

        /// <summary>
        /// File name
        /// </summary>
        public string FileName
        {
            get { return fileName; }
        }

        /// <summary>
        /// Get Imsi
        /// </summary>
        /// <returns></returns>
        public byte[] GetImsi()
        {
            return fileHeader.GetImsi();
        }

        /// <summary>
        /// message dictionary of this file. when get IPF_QUERY_SUPPORTED_LOGS, passed log allway return the file logs.
        /// key is log message id and value is log count.
        /// </summary>
        public Dictionary<ushort, int> LogCodes
        {
            get { return fileHeader.MessageIds; }
        }

        #endregion

        #region Close & Dispose

        /// <summary>
        /// close fileStream if is not null and free resources.
        /// </summary>
        public void Close()
        {
            EnsureThreadContextValid();
            if (fileStream == null)
            {
                return;
            }

            reader.Close();
            fileStream.Close();

            // The block cache and index arrays exist only after Initialize, so they are released
            // only in that case.
            if(isInitialized)
            {
                BlockCacheManager.FreeFixedBlockCache(blockCache);
                buffer = null;
                segmentIndexes = null;
                blockIndexes = null;
            }
            
            fileHeader?.Dispose();
            fileHeader = null;
            reader = null;
            fileStream = null;
            isInitialized = false;

            isOpened = false;
        }

        /// <summary>
        /// the method of IDisposable.
        /// </summary>
        ~IpfSequenceStepReaderV3()
        {
            Dispose(false);
        }

        /// <summary>
        /// the method of IDisposable.
        /// </summary>
        /// <param name="disposing">if free managed resource.  you should not use fileStream how ever</param>
        private void Dispose(bool disposing)
        {
            EnsureThreadContextValid();
            // The finalizer passes false and does not call Close. Streams are closed only through
            // Dispose or Close.
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }
            }
            disposed = true;
        }

        /// <summary>
        /// destroy an object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
