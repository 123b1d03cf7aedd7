/*
 * Reads a DLF packet log with DlfBufferReader and records each packet's position in an index
 * through IpfWriterV4, and in filter mode also copies the accepted packets into a reduced log.
 * ConvertFile and IpxLogcodeFilter set up the paths, the writer and the reader. They optionally
 * run findGpsPacket to compute a time offset, which rewinds the reader afterwards, and then hand
 * control to ConvertToIpfIdxDo. That loop filters packets by message id, by timestamp jumps and by
 * GPS position jumps. Packets held back by ProcessTimeAbnormalIdx are re-read from breakPosition
 * once a normal timestamp arrives, get the last good time written into both the buffer and the
 * source file, and are indexed then. Per-run state lives in fields (buffers, counters, last
 * timestamp, GPS reference, open streams), so one instance serves one run at a time, and both
 * entry points close the reader, the writer and the rewrite stream in their finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using DorveTia.Core.Services.LoggingService;
using DorveTia.Decoder;
using DorveTia.IO.Dlf;
using DorveTia.IO.Ipf;
using DorveTia.IO.Ipf.v4;
using DorveTia.IO.Packet;
using System.Text;
using System.Text.RegularExpressions;

namespace DorveTia.IO.Converter
{
    public class IpxFileFilter : IFileConverter
    {

        #region Constants

        /// <summary>
        /// One object is reused for every progress event, so handlers see the same instance with
        /// its fields updated in place.
        /// </summary>
        private ConvertingEventArgs convertArgs;

        public string SavePath { get; set; }

        public event EventHandler<ConvertingEventArgs> OnAfterConvertPacket;

        public event EventHandler<ConvertCompleteArgs> OnConvertComplete;

        /// <summary>
        /// When true, both entry points run findGpsPacket first, and the main loop writes
        /// timestamps shifted by timeOffset back into the source log.
        /// </summary>
        public bool IsTimeOffsetNeed { get; set; }

        private const string DlfFileExt = ".dlf";

        private const string IpfFileExt = ".ipf";

        private const string IpxFileExt = ".ipx";

        private const int MaxExceptionPacketNum = 10;
        /// <summary>
        /// Both limits are set in the constructor from FileConverterUtil values. For example, a
        /// MaxTimeSpanOfPacket of 5 gives a forward limit of 300,000,000, and a backward setting of
        /// 2 gives 2,000,000.
        /// </summary>
        private readonly long maxTimeStamp;
        private readonly long maxTimeStampBackward;


        private string fileNameWithoutExtension;

        private readonly PacketHeader packetHeader = new PacketHeader();

        /// <summary>
        /// Decides which message ids are kept. IpxLogcodeFilter replaces it, SetFilterLogmask
        /// configures it, and ConvertFile opens it to every id from 0 to 0xFFFF when no filter is
        /// active.
        /// </summary>
        private LogmaskSearcher logmaskSearcher = new LogmaskSearcher();
        /// <summary>
        /// Holds the current packet. It is shared by the main loop, findGpsPacket,
        /// CheckGpsException, CheckCustomSplitFile and GetFirstPacketTimestamp, so these overwrite
        /// each other's data.
        /// </summary>
        private byte[] buffer = new byte[0x2918];
        /// <summary>
        /// Separate from buffer because the replay in ProcessTimeAbnormalIdx reads older packets
        /// while the main loop still needs the current packet in buffer after the replay returns.
        /// </summary>
        private byte[] adjustBuffer = new byte[0x2918];
        /// <summary>
        /// Batches packets bound for the reduced log. It is flushed to DlffileStream before a
        /// packet would push it past 65536 bytes, and once more after the loop.
        /// </summary>
        private byte[] dlfbuffer = new byte[65536];

        public bool IsStop { get; set; }

        private const long IpfIdxLengthLimit = 200000000;
        /// <summary>
        /// When non-null, new index files are named inside an area subdirectory through
        /// NamingIpfWithSubPath.
        /// </summary>
        private Dictionary<string, string> splitGisAreas;

        private string sourceFileName;


        #endregion Constants

        private const int maxDlfBufferSize = 65536;

        /// <summary>
        /// Destination of the reduced log: either the caller's memory stream or a FileStream opened
        /// on dlfFilterFile.
        /// </summary>
        private System.IO.Stream DlffileStream;

        private System.String dlfFileName;

        /// <summary>
        /// Passed with every index write. It is only updated during the replay in
        /// ProcessTimeAbnormalIdx, from the high 16 bits of subId.
        /// </summary>
        private ushort subid;

        /// <summary>
        /// Stays null until the replay assigns a fresh 2-byte array. It is always passed together
        /// with extendDataLength, which is 2.
        /// </summary>
        private byte[] extendData;

        /// <summary>
        /// Byte offset recorded for the current packet: its position in the source log, or its
        /// position in the reduced log during a replay in filter mode.
        /// </summary>
        private System.UInt32 offsetInFile;

        private string ipxFilterFile;
        private string dlfFilterFile;
        /// <summary>
        /// The 20 bytes read from offset 80 of the index handed to IpxLogcodeFilter; they are given
        /// to the new IpfWriterV4.
        /// </summary>
        private byte[] fileID = new byte[20];


        private const string pcapSrcFileExt = ".pcap";

        private bool isExportLog = false;

        /// <summary>
        /// Index writer for the current run. startNewIpxFile closes it and replaces it.
        /// </summary>
        private IpfWriterV4 ipfWriteridx;

        /// <summary>
        /// startNewIpfFile closes this writer before replacing it, so it must already be set when
        /// that method runs.
        /// </summary>
        private IpfWriter ipfWriter;

        /// <summary>
        /// Number of held-back packets since breakPosition. A value of 0 means no replay is
        /// pending.
        /// </summary>
        private int exceptionPacketNum;

        /// <summary>
        /// Largest timestamp seen among time-adjusted message ids. It is the basis for the jump
        /// checks and supplies the replacement time for held-back packets.
        /// </summary>
        private long lastTimeStamp;

        /// <summary>
        /// GPS-derived time minus log time, as computed by findGpsPacket. A value of 0 means no
        /// shift is applied.
        /// </summary>
        private long timeOffset;

        /// <summary>
        /// Reader position of the first held-back packet; 0 means none is pending.
        /// </summary>
        private long breakPosition;

        /// <summary>
        /// Bytes written to the reduced log in this run, counting those still in dlfbuffer. It is
        /// the offset the next packet will get in that log.
        /// </summary>
        private int dlfFilterTotalLen = 0;

        /// <summary>
        /// Bytes currently waiting in dlfbuffer.
        /// </summary>
        private UInt32 dlfFilterLen = 0;

        /// <summary>
        /// Only ever set to true, by IpxLogcodeFilter or by a non-empty SetFilterLogmask, so filter
        /// mode stays on for the rest of the instance's life.
        /// </summary>
        private bool isLogCodeFilter = false;

        private string ipfFilePathWithoutSubDir;

        private string ipfFileNameWithoutSuffix;

        private string lastGisAreaName;

        private string currentGisAreaName;

        public IpxFileFilter()
        {
            convertArgs = new ConvertingEventArgs(0, 0);
            IsTimeOffsetNeed = false;
            maxTimeStamp = FileConverterUtil.MaxTimeSpanOfPacket * 60000000;
            maxTimeStampBackward = FileConverterUtil.MaxTimeSpanOfBackwardSecond * 1000000;
        }

        public bool RetainDirectory { get; set; }

        /// <summary>
        /// Builds a filtered index and reduced log from an existing index. It takes the source
        /// log's name from the index header, writes the reduced log into dlffilterStream, and
        /// writes a new index under a GUID-suffixed name. It returns the new index path on success,
        /// null on an exception or a write failure, and a message string for missing input.
        /// </summary>
        public string IpxLogcodeFilter(string fileName, System.IO.MemoryStream ipxfilterStream, System.IO.MemoryStream dlffilterStream, LogmaskSearcher logmaskSearcher1)
        {
            this.timeOffset = 0;
            this.logmaskSearcher = logmaskSearcher1;

            this.isLogCodeFilter = true;


            // Bad input yields message text rather than null, so callers must tell it apart from
            // the path returned on success.
            if (!File.Exists(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                return "File not exists :" + fi.Name;
            }
            else if (ipxfilterStream == null || dlffilterStream == null)
            {
                return "ipx or dlf stream is null";
            }
            // The filter stream is rewound before the writer receives it in Open.
            ipxfilterStream.Seek(0, SeekOrigin.Begin);
            // For example, C:\logs\a.ipx becomes C:\logs\a_filter_<guid>, to which .dlf and .ipx
            // are appended. The GUID makes every call's output unique.
            this.fileNameWithoutExtension = Path.GetDirectoryName(fileName)
                                                      + @"\" + Path.GetFileNameWithoutExtension(fileName) + "_filter_" + System.Guid.NewGuid();
            dlfFilterFile = this.fileNameWithoutExtension + DlfFileExt;
            ipxFilterFile = this.fileNameWithoutExtension + IpxFileExt;
            using (FileStream fsRead2 = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fsRead2.Seek(26028, SeekOrigin.Begin);
                fsRead2.Read(buffer, 0, 256);
                // The 256 bytes are decoded with Encoding.Default and the nulls are stripped. Only
                // the file name part is kept and joined to the index's own directory, so the
                // source log must sit beside the index.
                string dir = System.Text.Encoding.Default.GetString(buffer, 0, 256);
                sourceFileName = Path.GetFileName(dir.Replace("\0", ""));
                sourceFileName = Path.GetDirectoryName(fileName) + "\\" + sourceFileName;
                fsRead2.Seek(80, SeekOrigin.Begin);
                fsRead2.Read(fileID, 0, 20);
            }
            if (File.Exists(dlfFilterFile))
            {
                File.Delete(dlfFilterFile);
            }
            if (File.Exists(ipxFilterFile))
            {
                File.Delete(ipxFilterFile);
            }
            // The progress total is the source log's size, because the loop reads that file and
            // not the index.
            this.Initialization(sourceFileName);
            this.ipfWriteridx = new IpfWriterV4(dlfFilterFile, fileID);
            DlfBufferReader inputFileBuf = new DlfBufferReader();
            try
            {
                this.ipfWriteridx.Open(this.ipxFilterFile, ipxfilterStream);
                inputFileBuf.Open(this.sourceFileName, true);
                // findGpsPacket scans ahead and then rewinds the reader to 0, so conversion still
                // starts at the beginning of the file.
                if (this.IsTimeOffsetNeed)
                    this.findGpsPacket(inputFileBuf, this.ipfWriteridx);


                return this.ConvertToIpfIdxDo(inputFileBuf, dlffilterStream);

            }
            catch (Exception e)
            {
                LoggingService.Error(e);
                return null;
            }
            finally
            {
                // Closing errors are swallowed, so a failure here cannot replace the value already
                // returned from the try block.
                try
                {
                    inputFileBuf.Close();
                    // The count goes to Close and is then reset, so the next run starts counting
                    // from 0.
                    ipfWriteridx.Close(convertedPacketNum);
                    this.convertedPacketNum = 0;

                    // Releases the stream used to rewrite timestamps in the source log.
                    this.CloseModifyDlf();
                }
                catch (Exception ex)
                {
                }
            }

        }

        /// <summary>
        /// 将dlf文件索引为同目录下的ipx文件；成功返回null，失败返回错误信息。
        /// </summary>
        public string ConvertFile(string fileName, string baseDir)
        {
            // Only .dlf and .mdm names, in any letter case, are processed. Any other name returns
            // null, the same as success, with nothing written.
            if (string.IsNullOrEmpty(fileName)
                || !(fileName.EndsWith(DlfFileExt, StringComparison.OrdinalIgnoreCase)
                     || fileName.EndsWith(".mdm", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            if (!File.Exists(fileName))
            {
                return "File not exists :" + Path.GetFileName(fileName);
            }
            // With no filter active, all 65536 ids are allowed, so every packet whose header
            // parses passes the message id check.
            if (!this.isLogCodeFilter)
            {
                this.logmaskSearcher.SetFilterLogmask(Enumerable.Range(0, 0x10000).Select(id => (uint)id));
            }
            this.timeOffset = 0;
            this.sourceFileName = fileName;
            // For example, C:\logs\a.dlf yields C:\logs\a.ipx and C:\logs\a_filter.dlf.
            this.fileNameWithoutExtension = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName));
            this.ipxFilterFile = this.fileNameWithoutExtension + IpxFileExt;
            this.dlfFilterFile = this.fileNameWithoutExtension + "_filter" + DlfFileExt;
            this.Initialization(fileName);
            // In filter mode the index refers to the reduced log; otherwise it refers to the
            // source log itself.
            this.ipfWriteridx = new IpfWriterV4(this.isLogCodeFilter ? this.dlfFilterFile : fileName);
            DlfBufferReader inputFileBuf = new DlfBufferReader();
            // Collects reduced-log bytes in memory. They are written to disk only in filter mode;
            // otherwise the main loop never writes to this stream.
            MemoryStream dlfStream = new MemoryStream();
            try
            {
                this.ipfWriteridx.Open(this.ipxFilterFile);
                inputFileBuf.Open(fileName, true);
                if (this.IsTimeOffsetNeed)
                    this.findGpsPacket(inputFileBuf, this.ipfWriteridx);
                string result = this.ConvertToIpfIdxDo(inputFileBuf, dlfStream);
                if (this.isLogCodeFilter)
                {
                    File.WriteAllBytes(this.dlfFilterFile, dlfStream.ToArray());
                }
                // The loop returns the index path on success, which becomes null here. A null from
                // the loop becomes an error message, and an exception yields an empty string.
                return result == null ? "Write ipx file error" : null;
            }
            catch (Exception e)
            {
                LoggingService.Error(e);
                return string.Empty;
            }
            finally
            {
                inputFileBuf.Close();
                this.ipfWriteridx.Close(this.convertedPacketNum);
                this.convertedPacketNum = 0;
                this.CloseModifyDlf();
            }
        }
        /// <summary>
        /// Always paired with extendData in index writes.
        /// </summary>
        private int extendDataLength = 2;
        /// <summary>
        /// subId and the three lengths are ref outputs of PacketDecoder.GetSubID. They keep their
        /// values between packets, so a packet without sub ids reuses the last subId found.
        /// </summary>
        private UInt32 subId = 0;//subid
        private UInt32 subLen1 = 0;
        private UInt32 subLen2 = 0;
        private UInt32 subLen3 = 0;

        /// <summary>
        /// Main conversion loop. It resets the per-run counters and then reads records until IsStop
        /// is set or the reader reports an end or error value. It returns ipxFilterFile, or null if
        /// an index write fails. Each packet's steps run in this order: parse the header, check its
        /// message id, check its time, check GPS, track lastTimeStamp, optionally shift its time,
        /// then write it to the index and, in filter mode, to the reduced log.
        /// </summary>
        private string ConvertToIpfIdxDo(DlfBufferReader dlfReader, System.IO.MemoryStream dlfFilterStream = null)
        {
            this.lastTimeStamp = 0;
            this.exceptionPacketNum = 0;
            this.breakPosition = 0;
            // A run that ended with null left these set; the new output starts empty.
            this.dlfFilterLen = 0;
            this.dlfFilterTotalLen = 0;
            this.convertedPacket = 0;
            int discardCount = 0;
            Stopwatch watch = Stopwatch.StartNew();

            this.gisDlfFileLen = 0;
            this.InitializationGpsPacketLatLong();

            // Decoder configuration is loaded before this run's packets are decoded.
            PacketDecoder.LoadDecodeConfig();

            if (dlfFilterStream != null)
            {
                this.DlffileStream = dlfFilterStream;
            }
            else
            {
                this.DlffileStream = new FileStream(dlfFilterFile, FileMode.OpenOrCreate, System.IO.FileAccess.Write, FileShare.Write);
            }

            // Output starts at the beginning of the stream, whichever kind it is.
            this.DlffileStream.Seek(0, SeekOrigin.Begin);

            while (!IsStop)
            {
                // A return of int.MaxValue is skipped. Otherwise the first two reads are dropped
                // whatever their length. After that, a positive value is a packet length, -4 skips
                // the record, and any other non-positive value ends the loop.
                int length = dlfReader.Next(ref this.buffer);
                if (int.MaxValue == length)
                {
                    continue;
                }
                else if (discardCount < 2)
                {
                    discardCount++;
                    continue;
                }
                else if (length > 0)
                {
                    // This counts the bytes of every record that reaches this point, including
                    // records filtered out further down.
                    convertArgs.CurrentFileSize = convertArgs.CurrentFileSize + length;
                    bool res = PacketHeader.Parse(packetHeader, buffer);
                    if (!res)
                    {
                        LoggingService.Error("Packet parse fail.");
                        continue;
                    }
                    // Ids outside the logmask are dropped before the time check, so they never
                    // affect lastTimeStamp or the held-back count.
                    if (!this.logmaskSearcher.IsIncludeMessageIdInt(this.packetHeader.MessageId))
                        continue;

                    // A result of 1 means this packet is held back, and 2 means a replayed packet
                    // failed to write. A result of 0 means proceed; any held-back packets have by
                    // then been indexed ahead of this one, so index order follows file order.
                    int ProcessTimeAbnormalResult = ProcessTimeAbnormalIdx(dlfReader, length);

                    if (ProcessTimeAbnormalResult == 1) continue;
                    if (ProcessTimeAbnormalResult == 2) return null;

                    // GPS packets are dropped entirely in filter mode. Otherwise they are dropped
                    // when CheckGpsException flags a position jump.
                    if (PacketHeader.IsGPSValidMessageId(packetHeader.MessageId))
                    {
                        if (isLogCodeFilter)
                        {
                            continue;
                        }
                        var checkResult = CheckGpsException(packetHeader, buffer);
                        if (checkResult)
                        {
                            continue;
                        }
                    }
                    // lastTimeStamp only grows. For example, timestamps 100, 90, 120 leave it at
                    // 100, 100, then 120. Held-back packets never reach this point.
                    if (PacketHeader.IsNeedTimeAdjustMessageId(packetHeader.MessageId))
                    {
                        if (packetHeader.TimeStamp > lastTimeStamp)
                        {
                            lastTimeStamp = packetHeader.TimeStamp;
                        }
                    }

                    //如果需要时间轴偏移，且时间轴偏移值不为0
                    if (IsTimeOffsetNeed && timeOffset != 0 && packetHeader.TimeStamp + timeOffset > 0 && packetHeader.TimeStamp + timeOffset < PacketHeader.MaxTimestamp)
                    {
                        PacketHeader.SetPacketTimestampToBytes(buffer, 0, packetHeader.TimeStamp + timeOffset);
                        this.ModifyDlfPacketTime(buffer, dlfReader);
                    }
                    // The reader sits just after the packet. For example, position 5000 after a
                    // 120-byte packet gives offset 4880. The offset must fit in a UInt32.
                    offsetInFile = (UInt32)(dlfReader.GetPosition() - length);

                    int convRes = 0;
                    if (isLogCodeFilter)
                    {
                        // Flush before overflowing. For example, with 65500 bytes waiting, a
                        // 100-byte packet first writes those 65500 bytes out and is then copied to
                        // position 0 of the buffer.
                        if (this.dlfFilterLen + length > 65536)
                        {
                            ByteConverter.WriteBufferToFile(this.dlfbuffer, (int)this.dlfFilterLen, this.DlffileStream);
                            dlfFilterLen = 0;
                            this.convertedPacket = 0;
                        }

                        // The offset recorded is the reduced-log total before this packet is
                        // added, which is exactly where the packet will land in that log.
                        convRes = ipfWriteridx.Write(buffer, 0, length, (UInt32)this.dlfFilterTotalLen, extendData, extendDataLength, this.subid);
                        Buffer.BlockCopy(this.buffer, 0, dlfbuffer, (int)this.dlfFilterLen, length);
                        this.dlfFilterTotalLen += length;
                        this.dlfFilterLen += (UInt32)length;
                        this.convertedPacket++;
                    }
                    else
                    {
                        convRes = ipfWriteridx.Write(buffer, 0, length, offsetInFile, extendData, extendDataLength, this.subid);

                    }
                    // This counts every write attempt, including those the writer rejects with -4.
                    // The total is handed to Close.
                    convertedPacketNum++;
                    //处理GPS异常包
                    if (convRes == -4)
                    {
                        LoggingService.Error("Bad Gps packet.");
                        continue;
                    }

                    if (convRes <= 0)
                    {
                        return null;
                    }
                    // discardCount keeps increasing from here on, so it also serves as the running
                    // count that ShowProgress tests against 10000.
                    ShowProgress(discardCount++, watch.ElapsedMilliseconds);
                    convertArgs.ElapsedTime = watch.ElapsedMilliseconds;

                }
                else if (length == -4)
                {
                    continue;
                }
                else
                {
                    break;
                }
            }
            // Flushes whatever is still in dlfbuffer. convertedPacket counts the packets buffered
            // since the last flush.
            if (this.isLogCodeFilter)
            {
                if (this.convertedPacket > 0)
                {
                    ByteConverter.WriteBufferToFile(this.dlfbuffer, (int)this.dlfFilterLen, this.DlffileStream);
                    this.dlfFilterLen = 0;
                    this.convertedPacket = 0;
                }
                this.dlfFilterTotalLen = 0;
            }
            this.dlfFilterTotalLen = 0;
            ShowProgress(discardCount, watch.ElapsedMilliseconds);
            convertArgs.ElapsedTime = watch.ElapsedMilliseconds;


            //返回ipx文件路径
            return this.ipxFilterFile;
        }


        #region ModifyFile
        /// <summary>
        /// Opened on the source log on the first timestamp rewrite and kept open for later ones.
        /// The entry points close it through CloseModifyDlf.
        /// </summary>
        System.IO.FileStream dlfwrite;
        /// <summary>
        /// 打开正在写的dlf文件，修改其中的时间
        /// </summary>
        /// <param name="timeBuffer"></param>
        /// <param name="dlfReader"></param>
        private void ModifyDlfPacketTime(byte[] timeBuffer, DlfBufferReader dlfReader)
        {
            if (dlfwrite == null)
            {
                dlfwrite = new FileStream(this.sourceFileName, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            // The reader sits after the packet; its length is in the first 2 bytes of timeBuffer.
            long tmpOffsetInFile = dlfReader.GetPosition() - BitConverter.ToUInt16(timeBuffer, 0);
            dlfwrite.Seek(tmpOffsetInFile, SeekOrigin.Begin);
            // Only the packet's first 12 bytes are overwritten. SetPacketTimestamp changes bytes 6
            // to 11 within that range.
            dlfwrite.Write(timeBuffer, 0, 12);
        }
        /// <summary>
        /// Setting the field to null makes the next rewrite reopen the file.
        /// </summary>
        private void CloseModifyDlf()
        {
            if (dlfwrite != null)
            {
                dlfwrite.Close();
                dlfwrite = null;
            }
        }
        #endregion

        #region splitFile

        /// <summary>
        /// Returns the text before the second-to-last underscore, skipping the character just
        /// before the last one. For example, "log_001_5.dlf" gives a tmp of "log_00" and returns
        /// "log". It returns null when either underscore is missing.
        /// </summary>
        private string GetFilePrefix(string fileName)
        {
            int idx1 = fileName.LastIndexOf('_');
            if (idx1 == -1) return null;
            string tmp = fileName.Substring(0, idx1 - 1);
            idx1 = tmp.LastIndexOf('_');
            if (idx1 == -1) return null;
            return fileName.Substring(0, idx1);
        }
        /// <summary>
        /// Parses the text between the last underscore and the last dot. For example,
        /// "log_001_5.dlf" and "log_001_05.dlf" both give 5. A missing separator or non-numeric
        /// text gives -1.
        /// </summary>
        private int GetFileNum(string fileName)
        {
            int idx = fileName.LastIndexOf('.');
            int idxTime = fileName.LastIndexOf('_');
            if (idx == -1 || idxTime == -1) return -1;
            string fileNum = fileName.Substring(idxTime + 1, idx - idxTime - 1);
            int num = -1;
            if (int.TryParse(fileNum, out num))
            {
                return num;
            }
            return -1;
        }
        #endregion


        /// <summary>
        /// 过滤GPS异常点，避免日志中出现GPS点跳变的情况。
        /// </summary>
        /// <param name="header"></param>
        /// <param name="gpsBuffer"></param>
        /// <returns>ture ：异常，false：正常</returns>
        private bool CheckGpsException(PacketHeader header, byte[] gpsBuffer)
        {
            if (!GPSPacket.Parse(gpsPacket, buffer, 12, packetHeader))
            {
                return false;
            }
            if (gpsPacket.Longitude == 0 && gpsPacket.Latitude == 0)
            {
                this.mLastGpsLat = 0;
                this.mLastGpsLong = 0;
                this.mLastTime = 0;
                return false;
            }
            // A reference with both coordinates at or near zero counts as unset, so the current
            // point becomes the new reference without any comparison.
            if (this.mLastGpsLat <= 0.000001 && this.mLastGpsLong <= 0.0000001)
            {
                this.mLastGpsLat = gpsPacket.Lat;
                this.mLastGpsLong = gpsPacket.Long;
                this.mLastTime = header.TimeStamp;
                return false;
            }
            double distance = GisDistance.GetDistance(gpsPacket.Lat, gpsPacket.Long, this.mLastGpsLat, this.mLastGpsLong);
            distance *= 1000;
            long elapsed = header.TimeStamp - this.mLastTime;
            double speed = distance * 1000000 / elapsed;
            if (distance > 1000 && speed > 250)
            {
                LoggingService.Error("GPS异常点：lat=" + gpsPacket.Lat + ",long=" + gpsPacket.Long);
                this.errorGpsPointNum++;
                // Counts consecutive flagged points. Once there are more than 20, the reference
                // moves to each flagged point, so a genuine relocation stops being dropped once
                // the speed between successive points is back in range.
                if (this.errorGpsPointNum > 20)
                {
                    this.mLastGpsLat = gpsPacket.Lat;
                    this.mLastGpsLong = gpsPacket.Long;
                    this.mLastTime = header.TimeStamp;
                }
                return true;
            }
            this.errorGpsPointNum = 0;
            this.mLastGpsLat = gpsPacket.Lat;
            this.mLastGpsLong = gpsPacket.Long;
            this.mLastTime = header.TimeStamp;
            return false;
        }

        /// <summary>
        /// Reference position and time for the next GPS comparison.
        /// </summary>
        private double mLastGpsLat, mLastGpsLong;
        private long mLastTime;

        /// <summary>
        /// mLastTime is not cleared here, because a zero reference position makes the next valid
        /// point set it again.
        /// </summary>
        private void InitializationGpsPacketLatLong()
        {
            this.mLastGpsLat = 0;
            this.mLastGpsLong = 0;
            this.errorGpsPointNum = 0;
        }



        /// <summary>
        /// Reused parse target for every GPS packet.
        /// </summary>
        private GPSPacket gpsPacket = new GPSPacket();

        /// <summary>
        /// Number of packets in dlfbuffer since its last flush, in filter mode.
        /// </summary>
        private int convertedPacket = 0;

        /// <summary>
        /// Number of index writes for the current index file, handed to IpfWriterV4.Close.
        /// </summary>
        private int convertedPacketNum = 0;

        #region 时间异常处理

        /// <summary>
        /// Incremented for each new index file and used in its name.
        /// </summary>
        private int fileSplitNum = 0;

        private bool isdlfFilterMemoryStream = false;

        long fileTimeoffset = 0;


        private bool isOffsetChange = false;

        bool isContinuousFile = false;

        private string lastFileName = null;

        private int checkTimeOverlayParam = -1;

        #endregion



        /// <summary>
        /// Checks only time-adjusted ids with a nonzero timestamp, once lastTimeStamp is set. A
        /// forward jump over maxTimeStamp or a backward jump over maxTimeStampBackward holds the
        /// packet back and returns 1. The next packet that passes without being held back ends the
        /// hold. If that packet is a time-adjusted id, the held-back span is replayed and indexed;
        /// in either case the counters are cleared and 0 is returned. A failed write during the
        /// replay returns 2.
        /// </summary>
        private int ProcessTimeAbnormalIdx(DlfBufferReader dlfReader, int length)
        {
            if (this.lastTimeStamp != 0 && PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId)
                 && this.packetHeader.TimeStamp != 0 && (this.packetHeader.TimeStamp - this.lastTimeStamp > maxTimeStamp
                    || this.lastTimeStamp - this.packetHeader.TimeStamp > maxTimeStampBackward))
            {
                // Only the first held-back packet sets breakPosition, so a replay starts from the
                // earliest one.
                if (this.breakPosition == 0)
                {
                    this.breakPosition = dlfReader.GetPosition() - length;
                }
                this.exceptionPacketNum++;
                return 1;
            }
            //如果正常，且之前部分为异常，进行补录
            else if (this.exceptionPacketNum > 0)
            {
                if (PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId))
                {
                    long markPos = dlfReader.GetPosition();
                    dlfReader.GotoPosition(this.breakPosition);
                    // The replay stops at the start of the current packet. For example, with
                    // markPos at 10,000 and a 200-byte packet, it stops once the position reaches
                    // 9,800.
                    while (dlfReader.GetPosition() < markPos - length)
                    {
                        int adjustLength = dlfReader.Next(ref this.adjustBuffer);
                        // An oversize packet is passed over, as in the main loop.
                        if (adjustLength == -4)
                        {
                            continue;
                        }
                        if (adjustLength <= 0)
                        {
                            break;
                        }

                        bool res = PacketHeader.Parse(this.adjustPacketHeader, this.adjustBuffer);
                        // Packets the main loop passed over before the time check stay out here
                        // too.
                        if (!res || !this.logmaskSearcher.IsIncludeMessageIdInt(this.adjustPacketHeader.MessageId))
                        {
                            continue;
                        }


                        if (PacketHeader.IsNeedTimeAdjustMessageId(this.adjustPacketHeader.MessageId))
                        {
                            // Each replayed time-adjusted packet gets the last good time plus the
                            // offset. For example, a lastTimeStamp of 5,000,000 with no offset
                            // stores 4000 in each of them.
                            this.SetPacketTimestamp(adjustBuffer, this.lastTimeStamp + this.timeOffset);
                            this.ModifyDlfPacketTime(adjustBuffer, dlfReader);
                        }

                        /*补偿时，如果时间未修复，可能出现误判影响，需要先修修复下再去处理*/
                        if (adjustPacketHeader.MessageId == 0xB126)//重定向功能暂时不能过滤
                        {
                            continue;
                        }
                        if (0 < PacketInfo.GetSubIdNum(this.adjustPacketHeader.MessageId))
                        {
                            // The return value is discarded; only the ref outputs are used, read
                            // from bit 12 onward over adjustLength × 8 bits.
                            System.UInt32 extendDataTmp = PacketDecoder.GetSubID(ref subId, ref subLen1, ref subLen2, ref subLen3, 0, (uint)adjustPacketHeader.MessageId, this.adjustBuffer, 12, (uint)(adjustLength * 8));
                        }
                        // This is taken even when the packet has no sub ids, so the previous subId
                        // carries over.
                        this.subid = (ushort)(this.subId >> 16);
                        extendData = new byte[2];
                        this.offsetInFile = (UInt32)(dlfReader.GetPosition() - adjustLength);
                        if (isLogCodeFilter)
                        {
                            // As in the main loop, the packet goes into the reduced log and is
                            // indexed at its offset there.
                            if (this.dlfFilterLen + adjustLength > 65536)
                            {
                                ByteConverter.WriteBufferToFile(this.dlfbuffer, (int)this.dlfFilterLen, this.DlffileStream);
                                dlfFilterLen = 0;
                                this.convertedPacket = 0;
                            }
                            // In filter mode the index offset is the packet's position in the
                            // reduced log, not in the source log.
                            this.offsetInFile = (UInt32)this.dlfFilterTotalLen;
                            Buffer.BlockCopy(this.adjustBuffer, 0, dlfbuffer, (int)this.dlfFilterLen, adjustLength);
                            this.dlfFilterTotalLen += adjustLength;
                            this.dlfFilterLen += (UInt32)adjustLength;
                            this.convertedPacket++;
                        }
                        int convRes = this.ipfWriteridx.Write(this.adjustBuffer, 0, adjustLength, this.offsetInFile, this.extendData, this.extendDataLength, this.subid);
                        if (convRes <= 0)
                        {
                            return 2;
                        }
                    }
                    // Returns the reader to just after the current packet so the main loop carries
                    // on from there.
                    dlfReader.GotoPosition(markPos);
                }

                this.exceptionPacketNum = 0;
                this.breakPosition = 0;
                return 0;
            }
            else//正常包，且之前正常
            {
                return 0;
            }
        }

        /// <summary>
        /// Closes the current writer and opens a new one, named in an area subdirectory when
        /// splitGisAreas is set. Time state is reset so the new file's first packet is not compared
        /// with the previous file.
        /// </summary>
        private string startNewIpfFile()
        {
            this.ipfWriter.Close();
            this.ipfWriter = new IpfWriter();
            string tmpIpfFileName = FileConverterUtil.NamingIpf(fileNameWithoutExtension, FileConvertType.Dlf2Ipf);
            if (splitGisAreas != null)
            {
                tmpIpfFileName = NamingIpfWithSubPath();
            }
            this.ipfWriter.Open(tmpIpfFileName, false);
            lastTimeStamp = 0;
            exceptionPacketNum = 0;

            return tmpIpfFileName;
        }
        /// <summary>
        /// Closes the current index with its write count, bumps fileSplitNum for the new name, and
        /// opens a new index. When gisChanged is set, the new index refers to a .dlf of the same
        /// name beside it; otherwise it refers to the source log. Time state is reset as in
        /// startNewIpfFile.
        /// </summary>
        private string startNewIpxFile()
        {
            this.ipfWriteridx.Close(this.convertedPacketNum);
            this.gisDlfFileLen = 0;
            this.gisDlfFileLen = 0;
            this.convertedPacketNum = 0;
            fileSplitNum++;
            string tmpIpfFileName = FileConverterUtil.NamingIpx(fileNameWithoutExtension, FileConvertType.Dlf2Ipx, fileSplitNum);
            if (splitGisAreas != null)
            {
                // This must come before NamingIpfWithSubPath, which builds the path from
                // ipfFileNameWithoutSuffix.
                this.ipfFileNameWithoutSuffix = Path.GetFileNameWithoutExtension(tmpIpfFileName);
                tmpIpfFileName = NamingIpfWithSubPath();
            }
            if (this.gisChanged)
            {
                string modifyDlfPath = Path.GetDirectoryName(tmpIpfFileName) + @"\" + Path.GetFileNameWithoutExtension(tmpIpfFileName) + DlfFileExt;
                this.ipfWriteridx = new IpfWriterV4(modifyDlfPath, null);
            }
            else
            {
                this.ipfWriteridx = new IpfWriterV4(this.sourceFileName, null);
            }
            this.ipfWriteridx.Open(tmpIpfFileName, null);

            lastTimeStamp = 0;
            exceptionPacketNum = 0;

            return tmpIpfFileName;
        }
        #region TLB
        /// <summary>
        /// Resets progress for a run: the total becomes the file's length and the processed count
        /// goes back to 0.
        /// </summary>
        private void Initialization(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);
            convertArgs.TotalFileSize = fi.Length;
            convertArgs.CurrentFileSize = 0;
        }
        #endregion

        /// <summary>
        /// 查找GPS时间于时间戳偏差值
        /// </summary>
        /// <param name="dlfReader"></param>
        /// <param name="ipfWriter"></param>
        private void findGpsPacket(DlfBufferReader dlfReader, IpfWriterV4 ipfWriter)
        {
            lastTimeStamp = 0;
            while (true)
            {
                int length = dlfReader.Next(ref buffer);
                if (int.MaxValue == length)
                {
                    continue;
                }
                if (length <= 0)
                {
                    break;
                }
                bool res = PacketHeader.Parse(packetHeader, buffer);
                if (!res)
                {
                    continue;
                }


                if (PacketHeader.IsNeedTimeAdjustMessageId(packetHeader.MessageId))
                {
                    if (packetHeader.TimeStamp > lastTimeStamp)
                    {
                        lastTimeStamp = packetHeader.TimeStamp;
                    }
                }

                if (!GPSPacket.IsGpsMessageId(packetHeader.MessageId))
                {
                    continue;
                }
                if (lastTimeStamp > 0)
                {
                    GPSPacket.Parse(gpsPacket, buffer, 12, packetHeader);
                    long curTimeStamp = GetGPSTimestamp(packetHeader, lastTimeStamp, gpsPacket.GpsTime);
                    if (curTimeStamp > 0)
                    {
                        // For example, a lastTimeStamp of 3,600,000,000 and a GPS time of
                        // 01:00:05.000 give 3,605,000,000 and an offset of 5,000,000.
                        timeOffset = curTimeStamp - lastTimeStamp;
                        ipfWriter.SetComputerTime(curTimeStamp);
                        ipfWriter.SetTimeOffset(timeOffset);

                    }
                    break;
                }
            }
            dlfReader.GotoPosition(0);

        }

        /// <summary>
        /// Divides by 1250 and stores the low 6 bytes little-endian in bytes 6 to 11. For example,
        /// 5,000,000 gives 4000, stored as A0 0F 00 00 00 00.
        /// </summary>
        private void SetPacketTimestamp(byte[] buffer, long timeStamp)
        {
            long ts = (timeStamp / 1250);
            for (int i = 0; i < 6; i++)
            {
                buffer[6 + i] = (byte)(ts & 0xFF);
                ts >>= 8;
            }
        }


        /// <summary>
        /// A header timestamp past TimestampOfY2K is returned as it is. Otherwise the GPS time is
        /// read from fixed positions: hours at 0-1, minutes at 3-4, seconds at 6-7, and
        /// milliseconds from position 9 to the end. It returns 0 when the string is shorter than 10
        /// characters, when a field fails to parse, or when the time is exactly midnight.
        /// </summary>
        private long GetGPSTimestamp(PacketHeader header, long lastTimeStampArg, string gpsTime)
        {
            if (header.TimeStamp > PacketHeader.TimestampOfY2K)
            {
                return header.TimeStamp;
            }
            else if (gpsTime.Length < 10)
            {
                return 0;
            }
            else
            {
                try
                {
                    string h = gpsTime.Substring(0, 2);
                    string m = gpsTime.Substring(3, 2);
                    string s = gpsTime.Substring(6, 2);
                    string ms = gpsTime.Substring(9, gpsTime.Length - 9);
                    int tmpH = Int32.Parse(h);
                    int tmpM = Int32.Parse(m);
                    int tmpS = Int32.Parse(s);
                    int tmpM1 = Int32.Parse(ms);
                    // For example, "12:34:56.789" gives (789 + 56,000 + 2,040,000 + 43,200,000) ×
                    // 1000 = 45,296,789,000.
                    long curTimeStamp = (tmpM1 + tmpS * 1000 + tmpM * 1000 * 60 + tmpH * 1000 * 60 * 60) * 1000L; //ms->us
                    if (curTimeStamp == 0)
                    {
                        return 0;
                    }
                    // Truncates the reference to the start of its day and adds the time of day, so
                    // the result falls on the same day as lastTimeStampArg.
                    long readTimestamp = lastTimeStampArg / KmsOfDay * KmsOfDay + curTimeStamp;

                    return readTimestamp;
                }
                catch (Exception e)
                {
                    return 0;
                }

            }
        }
        /// <summary>
        /// 86,400,000,000, one day at the scale of the ×1000 conversion above.
        /// </summary>
        private const long KmsOfDay = 24L * 60 * 60 * 1000 * 1000;
        
        /// <summary>
        /// ProcessedCount grows on every call. The event fires only when forced or when count + 1
        /// is a multiple of 10000, for example when count is 9999.
        /// </summary>
        public void ShowProgress(long count, long elapsedMilliseconds, bool force = false)
        {
            count++;
            convertArgs.ProcessedCount++;
            if (force || count % 10000 == 0)
            {
                convertArgs.ElapsedTime = elapsedMilliseconds;
                if (OnAfterConvertPacket != null)
                {
                    this.OnAfterConvertPacket(this, convertArgs);
                }

            }
        }
        #region AboutSort


        /// <summary>
        /// Orders entries by ascending Timestamp. A null or a different type compares as smaller
        /// than this entry.
        /// </summary>
        private class DlfFileTime : IComparable
        {
            public long Timestamp;
            public string FileName;

            #region IComparable 成员

            public int CompareTo(object obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                DlfFileTime o2 = obj as DlfFileTime;
                if (o2 == null)
                {
                    return 1;
                }
                if (o2.Timestamp > Timestamp)
                {
                    return -1;
                }
                else if (o2.Timestamp == Timestamp)
                {
                    return 0;
                }
                return 1;
            }

            #endregion
        }

        /// <summary>
        /// Returns the first record's timestamp, or 0 when there is no record or the header fails
        /// to parse. It overwrites the shared buffer and packetHeader, so it must not run during a
        /// conversion.
        /// </summary>
        private long GetFirstPacketTimestamp(string fileName)
        {
            DlfReader reader = new DlfReader();

            try
            {
                reader.Open(fileName);
                int length = reader.Next(ref buffer);
                if (length > 0)
                {
                    bool res = PacketHeader.Parse(packetHeader, buffer);
                    if (res)
                    {
                        return packetHeader.TimeStamp;
                    }
                }
                return 0;
            }
            finally
            {
                reader.Close();
                reader = null;
            }
        }

        /// <summary>
        /// Files whose first timestamp could not be read get 0 and sort first. Array.Sort is not
        /// stable, so files with equal timestamps may end up in any order.
        /// </summary>
        public string[] SortFileByFirstPacketTime(string[] fileNames)
        {
            DlfFileTime[] dft = new DlfFileTime[fileNames.Length];
            for (int i = 0; i < fileNames.Length; i++)
            {
                dft[i] = new DlfFileTime();
                dft[i].FileName = fileNames[i];
                dft[i].Timestamp = GetFirstPacketTimestamp(fileNames[i]);
            }
            Array.Sort(dft);
            string[] sortedNames = new string[dft.Length];
            for (int i = 0; i < dft.Length; i++)
            {
                sortedNames[i] = dft[i].FileName;
            }
            return sortedNames;
        }

        #endregion

        #region Gis


        private int errorGpsPointNum = 0;


        PacketHeader adjustPacketHeader = new PacketHeader();

        private long gisDlfFileLen = 0;

        private bool gisChanged = false;

        private GPSPacket lastGPSPacket = new GPSPacket();
        /// <summary>
        /// Acts only on GPS packets in buffer that parse and have a position off zero. When
        /// currentGisAreaName differs from lastGisAreaName, it records the new area and starts a
        /// new index file with gisChanged set.
        /// </summary>
        private void CheckCustomSplitFile()
        {
            if (this.packetHeader == null)
            {
                return;
            }
            else if (!GPSPacket.IsGpsMessageId(packetHeader.MessageId))
            {
                return;
            }
            bool readRes = GPSPacket.Parse(lastGPSPacket, buffer, 12, packetHeader);
            if (!readRes)
            {
                return;
            }
            //无效GPS，无法判断
            if (lastGPSPacket.Lat < 0.000001 && lastGPSPacket.Long < 0.000001)
            {
                return;
            }
            //区域变化，准备拆分文件
            if (currentGisAreaName != lastGisAreaName)
            {
                LoggingService.Debug("新区域，拆分文件，旧区域=" + lastGisAreaName + ",新区域=" + currentGisAreaName);
                this.lastGisAreaName = currentGisAreaName;
                this.gisChanged = true;
                this.startNewIpxFile();
                this.gisDlfFileLen = 0;
            }
        }

        /// <summary>
        /// A null area becomes "Others". Characters not allowed in Windows file names are replaced,
        /// so "A/B" becomes "A_B". The subdirectory is created if missing, and the returned path
        /// always ends in .ipx.
        /// </summary>
        public string NamingIpfWithSubPath()
        {
            string ext = IpxFileExt;
            string areaName = this.currentGisAreaName;
            if (areaName == null)
            {
                areaName = "Others";
            }
            areaName = Regex.Replace(areaName, "[\\\\/:*?\"<>|]", "_");
            string subDir = this.ipfFilePathWithoutSubDir + "\\" + areaName;
            if (!Directory.Exists(subDir))
            {
                Directory.CreateDirectory(subDir);
            }
            string ipfPath = subDir + "\\" + this.ipfFileNameWithoutSuffix + ext;
            return ipfPath;
        }
        #endregion

        /// <summary>
        /// A null mask is ignored. An empty mask is still handed to the searcher but does not turn
        /// on filter mode; any other mask turns filter mode on for the rest of the instance's life.
        /// </summary>
        public void SetFilterLogmask(string logmask)
        {
            if (logmask == null)
            {
                return;
            }
            if (logmask != "")
            {
                this.isLogCodeFilter = true;
            }
            this.logmaskSearcher.SetFilterLogmask(logmask);
        }
    }
}
