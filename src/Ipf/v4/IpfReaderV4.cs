/*
 * Maps packet numbers to packets in the data file named by a v4 index. Open reads the header and
 * the block records of every segment once. A packet number then goes to a block, to a 4-byte
 * data-file offset within that block, and finally to the packet itself. Only one block's entries
 * are cached, and a filter decides which of them count, so numbered calls run PacketOffset, then
 * LoadEntries, then ReadAt. The data-file stream is opened on first use through Source. The
 * members that seek a stream after Open serialize on lockObject, and Close drops the streams,
 * header, blocks and filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DorveTia.Core.Services;
using DorveTia.IO.Dtf;
using DorveTia.IO.Ipf.FileInfo;
using DorveTia.IO.Packet;
using DorveTia.IO.Src.Ipf.CacheManagement;

namespace DorveTia.IO.Ipf.v4
{
    /// <summary>
    /// Random access to a v4 index (IpfWriterV4): a 37800-byte header, segment indexes, one 4-byte
    /// data-file offset per packet and a block record after every 255 entries. The packets are read
    /// from the data file named in the header (.dlf/.mdm, .dtf, .skz zip or .cu).
    /// </summary>
    public class IpfReaderV4 : IReader
    {
        /// <summary>
        /// Each read is a seek followed by a read on a shared stream, and scratch and the cached
        /// block are shared too, so these must not interleave across threads.
        /// </summary>
        private readonly object lockObject = new object();
        private string fileName;
        private string sourceFileName;
        /// <summary>
        /// fileStream is the index itself; source is the data file, which stays null until Source
        /// first opens it.
        /// </summary>
        private Stream fileStream;
        private Stream source;
        private ZipStream zipStream;
        private FileHeader fileHeader;
        private List<BlockIndex> blocks;
        private bool isOpened;
        private bool disposed;
        /// <summary>
        /// Set when the data-file name contains the DTF extension anywhere; ReadAt then decrypts
        /// the length and the whole packet.
        /// </summary>
        private bool isEncrypt;
        private CUFileParser cuParser;
        private PacketHeader cuHeader = new PacketHeader();
        /// <summary>
        /// Sized 11 + 0xFFFF, so it fits an 11-byte record head plus the largest 16-bit body
        /// length.
        /// </summary>
        private byte[] cuRecord;
        /// <summary>
        /// ReadHeader and ReadSib decode into this buffer; outside the .cu path, a packet longer
        /// than it makes ReadAt return -1.
        /// </summary>
        private readonly byte[] scratch = new byte[17452];
        /// <summary>
        /// Reused by filtering, GotoTimestamp and GetTimestampByOffset, so scans allocate no header
        /// per entry.
        /// </summary>
        private readonly PacketHeader scanHeader = new PacketHeader();
        private IpfFilterCondition filterCondition;
        private FilterHelper filterHelper;
        private IpfLogFetcherSIB ipfLogFetcherSIB;
        /// <summary>
        /// Computed as block * PacketNumInBlock + position in block; with 255 per block, entry 3 of
        /// block 2 gives 513.
        /// </summary>
        private int indexOfFilterPacket;

        // Entries of the block entriesBlock: its data-file offsets, and the positions in it of the
        // packets that pass the filter (all of them without one).
        private readonly byte[] entryBytes = new byte[Constants.PacketNumInBlock * 4];
        private readonly uint[] offsets = new uint[Constants.PacketNumInBlock];
        private readonly List<int> entries = new List<int>();
        /// <summary>
        /// -1 means nothing is cached; it is also reset whenever the filter changes, because
        /// entries depend on the filter.
        /// </summary>
        private int entriesBlock = -1;

        public event EventHandler<NewPacketReceivedEventArgs> NewPacketReceivedHandler;

        /// <summary>
        /// Returns true at once when already open, even for another name. isOpened is set only
        /// after LoadIndex succeeds.
        /// </summary>
        public bool Open(string ipfFileName, bool useCache = false)
        {
            if (isOpened)
            {
                return true;
            }
            if (string.IsNullOrEmpty(ipfFileName))
            {
                throw new ArgumentNullException("ipfFileName");
            }
            if (!File.Exists(ipfFileName))
            {
                throw new ArgumentException("File not Exists.");
            }
            fileName = ipfFileName;
            try
            {
                // FileShare.ReadWrite lets other handles keep the index open, including for
                // writing.
                fileStream = FileStreamManager.GetFileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                LoadIndex();
            }
            catch (Exception e)
            {
                // Releases a half-opened stream and clears fields before the failure is wrapped in
                // IpfFileException.
                Close();
                throw new IpfFileException("Open file fail." + e.Message);
            }
            isOpened = true;
            return true;
        }

        /// <summary>
        /// Reads the header, the data file name and the block records of every segment.
        /// </summary>
        private void LoadIndex()
        {
            // This buffer is also reused for segment and block records. The first two bytes must
            // equal the header length, which serves as the format check.
            byte[] buffer = new byte[FileHeader.FileHeaderLength];
            if (fileStream.Read(buffer, 0, buffer.Length) < buffer.Length || BitConverter.ToUInt16(buffer, 0) != FileHeader.FileHeaderLength)
            {
                throw new IpfFileException("Invalid File Format.");
            }
            fileHeader = FileHeader.FromBytes(buffer, 0, buffer.Length);

            // The writer stores the name with Encoding.Default.
            string dataName = Path.GetFileName(Encoding.Default.GetString(buffer, 26028, 256).Replace("\0", ""));
            // Any path stored in the header is dropped, and the name is resolved next to the
            // index. SearchDataFileName is the fallback when no file is found there.
            sourceFileName = Path.Combine(Path.GetDirectoryName(fileName), dataName);
            if (!File.Exists(sourceFileName))
            {
                sourceFileName = FileHeader.SearchDataFileName(sourceFileName, fileName);
            }
            isEncrypt = dataName.IndexOf(DtfUtil.DtfFileExtension, StringComparison.OrdinalIgnoreCase) >= 0;

            // Block b of the file holds packets b * 255 on; a segment's block slots past the last
            // packet may hold stale offsets, so the packet count bounds the list.
            blocks = new List<BlockIndex>();
            for (int s = 0; s < fileHeader.FixedPart.SizeOfSegment; s++)
            {
                SegmentIndex segment = null;
                fileStream.Seek(fileHeader.SegmentIndexOffsets[s], SeekOrigin.Begin);
                fileStream.Read(buffer, 0, Constants.SegmentIndexSize);
                SegmentIndex.FromBytes(buffer, 0, ref segment);
                // Example with 600 packets and 255 per block: blocks are added at counts 0, 255
                // and 510; at 765 the loop stops, leaving three blocks.
                for (int b = 0; b < segment.FixedPart.Count && blocks.Count * Constants.PacketNumInBlock < TotalPackets; b++)
                {
                    fileStream.Seek(segment.BlockIndexOffsets[b], SeekOrigin.Begin);
                    fileStream.Read(buffer, 0, Constants.MaxBlockIndexSize);
                    // The record's own length comes from its first Int16.
                    blocks.Add(BlockIndex.FromBytes(buffer, 0, BitConverter.ToInt16(buffer, 0), null));
                }
            }
        }

        private Stream Source
        {
            get
            {
                // Done lazily, so opening an index works even when the data file is absent until a
                // packet is needed.
                if (source == null)
                {
                    if (sourceFileName.EndsWith(DtfUtil.SkzFileExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        zipStream = ZipFileManger.Instance.CreateZipFileStream(sourceFileName);
                        source = zipStream.Stream;
                    }
                    else
                    {
                        source = FileStreamManager.GetFileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    // For type 4, the vendor bytes at VENDOR_OFFSET configure CUFileParser before
                    // any record is converted.
                    if (fileHeader.DataFileType == 4)
                    {
                        byte[] vendor = new byte[CUFileParser.VENDOR_BYTES_NUM];
                        source.Seek(CUFileParser.VENDOR_OFFSET, SeekOrigin.Begin);
                        source.Read(vendor, 0, vendor.Length);
                        cuParser = new CUFileParser(vendor);
                        cuRecord = new byte[11 + 0xFFFF];
                    }
                }
                return source;
            }
        }

        /// <summary>
        /// Copies the packet at pos of the data file to data[begin..] as a DLF packet (a .cu record
        /// is converted, a .dtf packet decrypted); returns its length or -1.
        /// </summary>
        private int ReadAt(long pos, byte[] data, int begin)
        {
            // Touching Source first guarantees that source, cuParser and cuRecord exist for the
            // field accesses below.
            Source.Seek(pos, SeekOrigin.Begin);
            if (fileHeader.DataFileType == 4)
            {
                // A .cu record is an 11-byte head whose bytes 9 and 10 give the body length, low
                // byte first. Bytes 0x20 and 0x01 give 11 + 288 = 299 bytes. A short head yields
                // 0, which returns -1.
                int cuLength = source.Read(cuRecord, 0, 11) == 11 ? 11 + cuRecord[9] + (cuRecord[10] << 8) : 0;
                if (cuLength == 0 || source.Read(cuRecord, 11, cuLength - 11) < cuLength - 11)
                {
                    return -1;
                }
                return cuParser.CuToDlfPacket(cuRecord, data, begin, ref cuHeader);
            }
            // Other types start with a 12-byte header whose first Int16 is the packet length,
            // header included.
            if (begin < 0 || begin + 12 > data.Length || source.Read(data, begin, 12) < 12)
            {
                return -1;
            }
            short length = BitConverter.ToInt16(data, begin);
            if (isEncrypt)
            {
                // Only the length is decrypted here, because the whole packet is decrypted after
                // it has been read.
                length = DtfUtil.XorDecryptInt16(length);
            }
            // A length below 12 (negative values included), a packet that overruns data, or a
            // short read each gives -1.
            if (length < 12 || begin + length > data.Length || source.Read(data, begin + 12, length - 12) < length - 12)
            {
                return -1;
            }
            if (isEncrypt)
            {
                // Decrypts in place from begin, including the 12 header bytes already read.
                DtfUtil.XorDecrypt(ref data, begin, length);
            }
            return length;
        }

        /// <summary>
        /// Header of the packet at pos of the data file, its time as stored.
        /// </summary>
        private bool ReadHeader(long pos, PacketHeader header)
        {
            // Reads the whole packet, not just its header, so each header costs one full packet
            // read.
            if (ReadAt(pos, scratch, 0) <= 0)
            {
                return false;
            }
            PacketHeader.Parse(header, scratch, 0);
            // Index entries are 4-byte offsets, so the cast loses nothing for offsets taken from
            // the index.
            header.Offset = (uint)pos;
            return true;
        }

        /// <summary>
        /// Loads the entries of one block (see the fields); every walk over the index goes through
        /// here.
        /// </summary>
        private bool LoadEntries(int block)
        {
            if (block == entriesBlock)
            {
                return true;
            }
            // Invalidated before anything can fail, so a failed read never leaves a stale cache
            // behind.
            entriesBlock = -1;
            entries.Clear();
            if (block < 0 || block >= blocks.Count)
            {
                return false;
            }
            int count = blocks[block].FixedPart.Count;
            fileStream.Seek(blocks[block].FixedPart.PacketStartOffset, SeekOrigin.Begin);
            if (fileStream.Read(entryBytes, 0, count * 4) < count * 4)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                offsets[i] = BitConverter.ToUInt32(entryBytes, i * 4);
                // With a filter, every packet of the block is read from the data file, and only
                // packets whose message ID is in the condition are kept. A packet whose header
                // cannot be read is dropped.
                if (filterCondition == null || ReadHeader(offsets[i], scanHeader) && filterCondition.IsContainLogcode(scanHeader.MessageId))
                {
                    entries.Add(i);
                }
            }
            entriesBlock = block;
            return true;
        }

        /// <summary>
        /// Data-file offset of packet number index (a filtered number while a filter is set), or -1.
        /// </summary>
        private long PacketOffset(int index)
        {
            // Count is the filtered count while a filter is set, so index is checked against the
            // current numbering.
            if (index < 0 || index >= Count())
            {
                return -1;
            }
            // Unfiltered example with 255 per block: index 600 gives block 2, prior 510, and entry
            // 90.
            int block = index / Constants.PacketNumInBlock;
            int prior = block * Constants.PacketNumInBlock;
            if (filterCondition != null)
            {
                // With a filter, FilterHelper finds the block and how many filtered packets come
                // before it.
                block = filterHelper.GetBlockIndex(index, out prior);
                filterHelper.lastBlockIndex = block;
            }
            // Returns -1 when the block keeps fewer entries than index - prior.
            if (!LoadEntries(block) || index - prior >= entries.Count)
            {
                return -1;
            }
            indexOfFilterPacket = block * Constants.PacketNumInBlock + entries[index - prior];
            return offsets[entries[index - prior]];
        }

        public bool PeekPacketHeader(ref PacketHeader header, int index)
        {
            lock (lockObject)
            {
                long pos = PacketOffset(index);
                // PacketOffset runs before the null check, so indexOfFilterPacket is updated even
                // when header is null.
                if (header == null || pos < 0 || !ReadHeader(pos, header))
                {
                    return false;
                }
                // The stored time is shifted by the time zone only. CurrentPacketIndex keeps the
                // number the caller passed, filtered or not.
                header.TimeStamp += GetTimeOffsetDo();
                header.CurrentPacketIndex = index;
                return true;
            }
        }

        public int Read(int index, ref byte[] data, int beginIndex)
        {
            lock (lockObject)
            {
                long pos = PacketOffset(index);
                // A null data buffer gives -1 instead of an exception.
                int length = pos < 0 || data == null ? -1 : ReadAt(pos, data, beginIndex);
                // When the packet's message ID at bytes 2 and 3 is 0x412F, the length
                // ProcessWcamdSib84 returns replaces the one read.
                if (length > 0 && BitConverter.ToUInt16(data, beginIndex + 2) == 0x412F)
                {
                    length = IpfLogFetcherSIB.ProcessWcamdSib84(data, beginIndex, length);
                }
                return length;
            }
        }

        /// <summary>
        /// Timestamp (with the time zone, as PeekPacketHeader) of the packet at offset of the data
        /// file; -1 when none is there.
        /// </summary>
        internal long GetTimestampByOffset(long offset)
        {
            lock (lockObject)
            {
                // offset should be the start of a packet; it is not checked against the index.
                if (!isOpened || offset < 0 || !ReadHeader(offset, scanHeader))
                {
                    return -1;
                }
                return scanHeader.TimeStamp + GetTimeOffsetDo();
            }
        }

        /// <summary>
        /// Number of packets (filtered ones while a filter is set) before the first non-GPS packet
        /// at or after the time; -1 when the time is outside the file.
        /// </summary>
        public int GotoTimestamp(long timeStamp)
        {
            lock (lockObject)
            {
                // The caller's time carries the time zone, while stored times do not, so the zone
                // is removed before comparing.
                long time = timeStamp - GetTimeOffsetDo();
                if (!isOpened || blocks.Count == 0 || time < fileHeader.FixedPart.BeginTime || time > fileHeader.FixedPart.EndTime)
                {
                    return -1;
                }
                int block = 0;
                // Linear scan for the first block ending at or after time; if none does, the last
                // block is used.
                while (block < blocks.Count - 1 && blocks[block].FixedPart.EndTime < time)
                {
                    block++;
                }
                // The count before the block is block * PacketNumInBlock unfiltered, or
                // FilterHelper's count with a filter.
                int count = filterCondition == null ? block * Constants.PacketNumInBlock : filterHelper.GetPacketCountBeforeBlock(block);
                if (!LoadEntries(block))
                {
                    return -1;
                }
                foreach (int i in entries)
                {
                    // Packets with a GPS-valid message ID are counted whatever their time. A
                    // header read failure ends the count. If no entry stops it, the result points
                    // past the whole block.
                    if (!ReadHeader(offsets[i], scanHeader)
                        || !PacketHeader.IsGPSValidMessageId(scanHeader.MessageId) && scanHeader.TimeStamp >= time)
                    {
                        break;
                    }
                    count++;
                }
                return count;
            }
        }

        public int SetFilter(IpfFilterCondition condition)
        {
            lock (lockObject)
            {
                // A condition without message IDs leaves the current filter in place and returns
                // 0.
                if (!isOpened || condition == null || condition.MessageIds == null || condition.MessageIds.Count == 0)
                {
                    return 0;
                }
                // An equal condition skips the rescan and returns the count already held.
                if (filterCondition == null || !filterCondition.Equals(condition))
                {
                    filterCondition = condition;
                    entriesBlock = -1;
                    if (filterHelper == null)
                    {
                        filterHelper = new FilterHelper();
                    }
                    filterHelper.Initialize(condition);
                    // Each block record is passed to FilterHelper.DoFilter, and filterCount is
                    // read back afterwards.
                    for (int b = 0; b < blocks.Count; b++)
                    {
                        filterHelper.DoFilter(blocks[b], b, true);
                    }
                    filterHelper.IsCompleted = true;
                }
                return filterHelper.filterCount;
            }
        }

        /// <summary>
        /// SetFilter counts every block at once, so nothing is left to complete.
        /// </summary>
        public void ProcessFilterComplete()
        {
        }

        public void SetFilterOff()
        {
            lock (lockObject)
            {
                // filterHelper and indexOfFilterPacket are kept; only the filter and the cached
                // block are cleared.
                filterCondition = null;
                entriesBlock = -1;
            }
        }

        public bool IsFiltered => filterCondition != null;

        public int GetIndexOfFilterPacket() => indexOfFilterPacket;

        public int Count()
        {
            // Not locked, and it reads only fields.
            if (!isOpened)
            {
                return 0;
            }
            return filterCondition == null ? TotalPackets : filterHelper.filterCount;
        }

        /// <summary>
        /// Read from the header, so it is 0 before Open and after Close.
        /// </summary>
        public int TotalPackets => fileHeader == null ? 0 : fileHeader.FixedPart.TotalPackets;

        public bool IsOtaSibMessage(byte[] data, int offset, short length)
        {
            // data must hold at least offset + 4 bytes; only the two listed message IDs are passed
            // on.
            ushort messageId = BitConverter.ToUInt16(data, offset + 2);
            if (messageId != 0x412F && messageId != 0xD0E3)
            {
                return false;
            }
            return IpfLogFetcher.IsBcchSib(data, offset, length, messageId);
        }

        public int ReadSib(int index, byte[] data, ref List<SibMessage> sibMessages, out ushort messageId)
        {
            messageId = 0;
            lock (lockObject)
            {
                long pos = PacketOffset(index);
                // The packet is read into scratch, not into data, which is only checked for null
                // here.
                int length = pos < 0 || data == null ? -1 : ReadAt(pos, scratch, 0);
                if (length <= 0)
                {
                    return -1;
                }
                messageId = BitConverter.ToUInt16(scratch, 2);
                if (ipfLogFetcherSIB == null)
                {
                    ipfLogFetcherSIB = new IpfLogFetcherSIB();
                }
                // Created once and reused; its message ID is set on each call.
                ipfLogFetcherSIB.SetMessageId(messageId);
                // The data file itself, at the packet, so that later segments can be joined.
                source.Seek(pos, SeekOrigin.Begin);
                // The seek is needed because ReadAt left the stream past the end of the packet.
                return ipfLogFetcherSIB.ReadSib(source, length, data, ref sibMessages);
            }
        }

        /// <summary>
        /// True when the MD5 of the index after its header equals the signature the writer stored.
        /// </summary>
        public bool VerifySignuare()
        {
            lock (lockObject)
            {
                if (!isOpened)
                {
                    return false;
                }
                // The hash covers everything from the end of the header to the end of the index.
                // ComputeHash leaves the stream at its end, which is harmless because every other
                // read seeks first.
                fileStream.Seek(FileHeader.FileHeaderLength, SeekOrigin.Begin);
                using (MD5 md5 = MD5.Create())
                {
                    return fileHeader.CompareSign(md5.ComputeHash(fileStream));
                }
            }
        }

        /// <summary>
        /// A v4 index stores its times already shifted by the time offset: only the time zone is
        /// added.
        /// </summary>
        private long GetTimeOffsetDo() => PacketHeader.GetTimezoneTimestamp();

        /// <summary>
        /// A negative sum is clamped to 0, as it is in EndTimestamp.
        /// </summary>
        public long BeginTimestamp(bool reload = false) => isOpened ? Math.Max(0, fileHeader.FixedPart.BeginTime + GetTimeOffsetDo()) : 0;

        public long EndTimestamp() => isOpened ? Math.Max(0, fileHeader.FixedPart.EndTime + GetTimeOffsetDo()) : 0;

        /// <summary>
        /// Subtracts the stored TimeOffset and adds no time zone, which gives the times before
        /// shifting.
        /// </summary>
        public long OriginalBeginTimestamp() => isOpened ? fileHeader.FixedPart.BeginTime - fileHeader.FixedPart.TimeOffset : 0;

        public long OriginalEndTimestamp() => isOpened ? fileHeader.FixedPart.EndTime - fileHeader.FixedPart.TimeOffset : 0;

        public long FirstBlockEndTime()
        {
            if (!isOpened)
            {
                return 0;
            }
            // A zero FirstBlockEndTime falls back to BeginTime.
            long time = fileHeader.FixedPart.FirstBlockEndTime == 0 ? fileHeader.FixedPart.BeginTime : fileHeader.FixedPart.FirstBlockEndTime;
            return time + GetTimeOffsetDo();
        }

        public DateTime BeginTime => PacketHeader.MSTimestampToDateTime(BeginTimestamp());

        public DateTime EndTime => PacketHeader.MSTimestampToDateTime(EndTimestamp());

        /// <summary>
        /// Before Open, a fixed default date is returned.
        /// </summary>
        public DateTime GetRecordTime() => isOpened ? PacketHeader.MSTimestampToDateTime(fileHeader.FixedPart.RecordingTime) : new DateTime(1980, 1, 6);

        public long GetComputerTime() => isOpened ? fileHeader.FixedPart.ComputerTime : 0;

        public long GetTimeOffset() => isOpened ? fileHeader.FixedPart.TimeOffset : 0;

        public byte GetVersion() => fileHeader == null ? (byte)0 : fileHeader.FixedPart.Version;

        public byte GetSourceFileTypes() => fileHeader == null ? (byte)0 : fileHeader.DataFileType;

        public byte[] GetId() => isOpened ? fileHeader.GetFileId() : null;

        public byte[] GetImsi() => isOpened ? fileHeader.GetImsi() : null;

        public long GetGpsDistance() => isOpened ? fileHeader.FixedPart.GpsDistance : 0;

        public Dictionary<ushort, int> LogCodes => isOpened ? fileHeader.MessageIds : null;

        /// <summary>
        /// This member and those below it to EndLatitude read fileHeader without checking isOpened,
        /// so they need an open reader. When DataFileSize is 0, the size comes from the file on
        /// disk.
        /// </summary>
        public long GetSourceFileSize() => fileHeader.DataFileSize != 0 ? fileHeader.DataFileSize : new System.IO.FileInfo(sourceFileName).Length;

        public uint GetLastPacketOffset() => fileHeader.LastPacketEnd;

        public bool IsSourceFileExist() => File.Exists(sourceFileName);

        /// <summary>
        /// A v4 index stores no name of a filtered index.
        /// </summary>
        public string GetFilterIpxName(string fileName) => null;

        public int BeginLongitude => fileHeader.FixedPart.BeginLongitude;

        public int BeginLatitude => fileHeader.FixedPart.BeginLatitude;

        public int EndLongitude => fileHeader.FixedPart.EndLongitude;

        public int EndLatitude => fileHeader.FixedPart.EndLatitude;

        public bool Opened => isOpened;

        /// <summary>
        /// Reflects Dispose, not Close: a closed but undisposed reader reports false.
        /// </summary>
        public bool Closed => disposed;

        public string FileName => fileName;

        public string SourceFile => sourceFileName;

        /// <summary>
        /// Can be called more than once; a zip stream is also handed back to ZipFileManger.
        /// </summary>
        public void Close()
        {
            lock (lockObject)
            {
                fileStream?.Close();
                source?.Close();
                if (zipStream != null)
                {
                    ZipFileManger.Instance.RemoveZipFileStream(zipStream);
                }
                fileStream = source = null;
                zipStream = null;
                fileHeader = null;
                blocks = null;
                filterCondition = null;
                entriesBlock = -1;
                isOpened = false;
            }
        }

        public void Dispose()
        {
            // Closes first, so disposed is set only after the streams are released.
            Close();
            disposed = true;
        }
    }
}
