/*
 * Converts a DLF or MDM packet log into IPF output, one packet at a time. A DlfBufferReader fills
 * the shared buffer, PacketHeader parses each packet, the logmask filter drops unwanted message
 * ids, and an IPF writer stores the rest. Packets whose timestamps jump too far forward or back
 * are held back. If a normal timestamp follows, the held range is replayed with the last good
 * timestamp. If more than ten are held and another arrives, output is split into a new file and
 * reading restarts at the first held packet. ConvertFile takes the V4 .ipx path, which can
 * pre-scan for a GPS-based offset and also splits by packet count.
 */
namespace DorveTia.IO.Converter {
    using System;
    using System.Diagnostics;
    using System.IO;
    using DorveTia.Core.Services.LoggingService;
    using DorveTia.Decoder;
    using DorveTia.IO.Dlf;
    using DorveTia.IO.Ipf;
    using DorveTia.IO.Ipf.v4;
    using DorveTia.IO.Packet;

    /// <summary>
    /// <see cref="IFileConverter"/> 类型中 DLF 到 IPF 格式的转换的实现类。
    /// </summary>
    public class DlfToIpfFileConverter : IFileConverter {
        /// <summary>
        /// 对象描述转换过程中的转换事件参数。
        /// </summary>
        private ConvertingEventArgs convertArgs;
        /// <summary>
        /// Together with ".mdm", the only source extension ConvertFile accepts; the checks ignore
        /// case.
        /// </summary>
        private const string DlfFileExt = ".dlf";
        private const string IpfFileExt = ".ipf";
        /// <summary>
        /// ConvertToIpfIdex swaps the unique .ipf name for this extension, and its packet-count
        /// splits use it too.
        /// </summary>
        private const string IpxFileExt = ".ipx";
        /// <summary>
        /// Result code from the reader's Next and the writers' Write for a bad packet; the loops
        /// skip such a packet, while other non-positive read results end the input and failing
        /// write results abort the conversion.
        /// </summary>
        private const int ErrorPacket = -4;
        /// <summary>
        /// Byte offset where the payload starts after a header that carries a timestamp; GPS
        /// parsing and sub-id decoding begin here.
        /// </summary>
        private const int HeaderLengthWithTime = 12;

        /// <summary>
        /// Reused for every packet: each PacketHeader.Parse overwrites it, and the replay loops
        /// re-parse into it, so after a replay it describes the last packet read.
        /// </summary>
        private readonly PacketHeader packetHeader = new PacketHeader();
        /// <summary>
        /// Decides which message ids are kept; SetFilterLogmask configures it, and rejected packets
        /// are skipped in the main loops and in the replays.
        /// </summary>
        private readonly LogmaskSearcher logmaskSearcher = new LogmaskSearcher();
        /// <summary>
        /// Filled only in findGpsPacket, from the first GPS packet that follows a positive
        /// timestamp.
        /// </summary>
        private readonly GPSPacket gpsPacket = new GPSPacket();
        //description: ipf file name
        private string ipfFileName;
        /// <summary>
        /// Shared packet buffer for both conversions and findGpsPacket; it is passed by ref to
        /// Next, so the reader can replace the array.
        /// </summary>
        private byte[] buffer = new byte[10520];
        /// <summary>
        /// The anomaly that finds the held count above this triggers a split: with the count
        /// starting at 0, that is the twelfth anomalous packet without an intervening normal one.
        /// GetGPSTimestamp also uses it as the minimum text length.
        /// </summary>
        private const int MaxExceptionPacketNum = 10;
        public event EventHandler<ConvertingEventArgs> OnAfterConvertPacket;
        public event EventHandler<ConvertCompleteArgs>  OnConvertComplete;
        /// <summary>
        /// Difference between the GPS-derived time and the packet timestamps; assigned only in
        /// findGpsPacket, and 0 means nothing is added.
        /// </summary>
        private long timeOffset;
        /// <summary>
        /// Microseconds per day: 24 × 3600 × 1000 × 1000 = 86,400,000,000, computed in long because
        /// of the 24L.
        /// </summary>
        private const long KmsOfDay = 24L * 3600 * 1000 * 1000;
        /// <summary>
        /// Set by setIndoorGPSOffset; only ConvertToIpf passes the indoor values on to its first
        /// IpfWriter.
        /// </summary>
        private bool indoorGPSOffsetExists = false;
        private double indoorGPS_lon1;
        private double indoorGPS_lat1;
        private double indoorGPS_lon2;
        private double indoorGPS_lat2;
        private double indoor_angle;
        private int indoor_width;
        private int indoor_height;
        /// <summary>
        /// 初始化 <see cref="DlfToIpfFileConverter"/> 对象。
        /// </summary>
        public DlfToIpfFileConverter() {
            // The same argument object serves every conversion and every progress report of this
            // converter.
            this.convertArgs = new ConvertingEventArgs(0, 0);
            this.IsTimeOffsetNeed = false;
        }

        #region IFileConverter 成员

        /// <summary>
        /// 获取或设置是否需要在转换是修改包的时间戳。
        /// </summary>
        /// <value>
        /// <c>true</c> : 当需要时;
        /// <c>false</c> :  当不需要时。
        /// </value>
        public bool IsTimeOffsetNeed { get; set; }

        /// <summary>
        /// 获取或设置保存路径。
        /// </summary>
        /// <value>
        /// 表示保存路径的字符串。
        /// </value>
        public string SavePath { get; set; }

        /// <summary>
        /// 获取或设置转换是否终止。
        /// </summary>
        /// <value>
        /// <c>true</c> : 当转换终止时;
        /// <c>false</c> :  当转换没有终止时。
        /// </value>
        public bool IsStop { get; set; }

        /// <summary>
        /// 转换文件。
        /// </summary>
        /// <param name="fileName">原始文件的文件名。</param>
        /// <returns>表示文件转换是否成功的字符串。</returns>
        public string ConvertFile(string fileName, string baseDir) {
            // Only names ending in .dlf or .mdm are converted; anything else, including null or
            // empty, returns null, the same value a successful conversion returns.
            if (string.IsNullOrEmpty(fileName)
                || !(fileName.EndsWith(DlfToIpfFileConverter.DlfFileExt, StringComparison.OrdinalIgnoreCase)
                     || fileName.EndsWith(".mdm", StringComparison.OrdinalIgnoreCase))) {
                return null;
            }
            // ConvertFile always uses the V4 path that writes .ipx output, never ConvertToIpf.
            return ConvertToIpfIdex(fileName,true);
        }

        /// <summary>
        /// Returns the name set when the most recent conversion started, the first output file
        /// rather than any later split file; null before any conversion.
        /// </summary>
        public string GetLastIpfFileName() {
            return ipfFileName;
        }
       
        #endregion

        /// <summary>
        /// 转换为IPF文件。
        /// </summary>
        /// <param name="fileName">文件路径。</param>
        /// <returns>
        /// 转换操作是否成功。
        /// </returns>
        public string ConvertToIpf(string fileName, bool showProgress = true) {
            // A missing file is reported by message before any field changes; success returns
            // null.
            if (!File.Exists(fileName)) {
                FileInfo di = new FileInfo(fileName);
                return "File not exists :" + di.Name;
            }

            //1 获取文件存储路径，并初始化转换事件参数
            string dir;
            // The stem is the path with the last ".dlf", else the last ".mdm", removed, e.g.
            // C:\logs\a.dlf gives C:\logs\a; the name must contain one of the two.
            int index = fileName.LastIndexOf(DlfToIpfFileConverter.DlfFileExt, StringComparison.OrdinalIgnoreCase);
            if (index < 0) {
                index = fileName.LastIndexOf(".mdm", StringComparison.OrdinalIgnoreCase);
                dir = fileName.Remove(index, ".mdm".Length);

            }
            else {
                dir = fileName.Remove(index, DlfToIpfFileConverter.DlfFileExt.Length);
            }
            FileInfo fi = new FileInfo(fileName);
            // Progress reports compare the bytes read so far with the source file size.
            this.convertArgs.TotalFileSize = fi.Length;
            this.convertArgs.CurrentFileSize = 0;
            //2 计算新文件的存储路径及名称
            if (!string.IsNullOrEmpty(SavePath)) {
                // With SavePath set, only the stem's last segment is kept, e.g. D:\out with
                // C:\logs\a gives D:\out\a.
                string fs = Path.GetFileName(dir);
                dir = Path.Combine(SavePath, fs);
            }
            // NamingIpf returns the first free name, e.g. D:\out\a.ipf, or D:\out\a(0001).ipf when
            // that exists.
            this.ipfFileName = FileConverterUtil.NamingIpf(dir, FileConvertType.Dlf2Ipf);

            //3 执行文件转换工作
            index = this.ipfFileName.LastIndexOf(DlfToIpfFileConverter.IpfFileExt, StringComparison.OrdinalIgnoreCase);
            // Removing four characters at the .ipf index leaves the chosen stem, e.g.
            // D:\out\a(0001), which names split files.
            dir = this.ipfFileName.Remove(index, DlfToIpfFileConverter.DlfFileExt.Length);//dir 从新命名ipf，作为分割ipf时使用
            long lastTimeStamp = 0;
            // Forward jump limit in timestamp units: minutes × 1000 × 1000 × 60, so the default of
            // 1 gives 60,000,000.
            long maxTimeStamp = FileConverterUtil.MaxTimeSpanOfPacket * 1000 * 1000 * 60;
            // Backward jump limit: seconds × 1,000,000, so the default of 10 gives 10,000,000.
            long maxTimeBackWard = FileConverterUtil.MaxTimeSpanOfBackwardSecond * 1000 * 1000;
            // exceptionPacketCount counts held anomalous packets, and lastSuccessfulPacketPos is
            // the reader position of the first one; 0 means none is held.
            int exceptionPacketCount = 0;
            long lastSuccessfulPacketPos = 0;

            try {
                IpfWriter ipfWriter = new IpfWriter();
                // If either Open throws, the outer catch logs the exception and returns an empty
                // string.
                ipfWriter.Open(this.ipfFileName, false);
                if (indoorGPSOffsetExists) {
                    ipfWriter.setIndoorGPSOffset(indoorGPS_lon1, indoorGPS_lat1, indoorGPS_lon2, indoorGPS_lat2, indoor_angle, indoor_width, indoor_height);
                }

                DlfBufferReader dlfReader = new DlfBufferReader();
                dlfReader.Open(fileName, false);
                try {
                    Stopwatch sw = Stopwatch.StartNew();

                    int count = 0;

                    //4 循环转换文件 
                    while (true) {
                        // Stopping breaks out normally: the partial output is closed, the
                        // completion event still fires and null is returned.
                        if (this.IsStop) {
                            break;
                        }


                        // Next fills buffer from offset 0 and returns the packet length;
                        // ErrorPacket skips one bad packet, while 0 or any other negative value
                        // ends the input.
                        int readLength = dlfReader.Next(ref buffer, 0);
                        if (readLength <= 0) {
                            if (readLength == ErrorPacket) {
                                continue;
                            }
                            else {
                                break;
                            }
                        }

                        //描述itertor表述未转换部分dlf占源文件的百分比
                        this.convertArgs.CurrentFileSize += readLength;
                        //获取包头
                        bool parseOk = PacketHeader.Parse(this.packetHeader, buffer, 0);
                        //如果包头解析失败，则记录兑换事件信息
                        if (!parseOk) {
                            // Unparseable packets are logged and dropped, but their bytes already
                            // count toward progress.
                            LoggingService.Error("Packet parse fail.");
                            continue;
                        }
                        if (!this.logmaskSearcher.IsIncludeMessageId(this.packetHeader.MessageId)) {
                            continue;
                        }
                        //如果包的时间戳有损坏，则分包写文件。
                        if (lastTimeStamp != 0 &&
                            PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId) &&
                            this.packetHeader.TimeStamp != 0 &&
                            (this.packetHeader.TimeStamp - lastTimeStamp > maxTimeStamp || lastTimeStamp - this.packetHeader.TimeStamp > maxTimeBackWard)) {
                            // This branch takes a time-adjusted packet with a nonzero timestamp
                            // when a baseline exists and the packet is more than maxTimeStamp
                            // ahead or maxTimeBackWard behind. For example, with a last timestamp
                            // of 1,000,000,000, a value of 1,070,000,000 is 70,000,000 ahead and
                            // 985,000,000 is 15,000,000 behind.
                            if (exceptionPacketCount > MaxExceptionPacketNum) {
                                LoggingService.Info("Splite file cause by:" + string.Format("{0:X000}",this.packetHeader.MessageId));
                                ipfWriter.Close();
                                // The current file is closed and the next free NamingIpf name on
                                // the same stem is opened, e.g. D:\out\a(0001).ipf when
                                // D:\out\a.ipf exists.
                                ipfWriter = new IpfWriter();
                                string ipfWriterNew = FileConverterUtil.NamingIpf(dir, FileConvertType.Dlf2Ipf);
                                ipfWriter.Open(ipfWriterNew, false);
                                // With lastTimeStamp at 0 the jump check is off until the next
                                // time-adjusted packet sets a new baseline, so the reread packets
                                // go into the new file.
                                lastTimeStamp = 0;
                                exceptionPacketCount = 0;
                                // Everything from the first held packet on is read again,
                                // including the non-time packets skipped while holding.
                                dlfReader.GotoPosition(lastSuccessfulPacketPos);//跳回出问题处，开始转换
                                lastSuccessfulPacketPos = 0;
                            }
                            else {
                                if (lastSuccessfulPacketPos == 0) {
                                    // Only the first anomaly records a position: the reader
                                    // position after Next minus the packet's length, its start.
                                    lastSuccessfulPacketPos = dlfReader.GetPosition() - readLength;
                                }
                                exceptionPacketCount++;
                            }
                            continue;
                        }
                        //如果不是分包，则重设有问题包之前正常时间戳
                        else {
                            // A normal time-adjusted packet after held ones replays the held
                            // range. Every filtered packet from the first held one up to the
                            // current one is written, and time-adjusted ones get lastTimeStamp as
                            // their timestamp.
                            if (exceptionPacketCount > 0) {
                                if (PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId)) {
                                    long curPos = dlfReader.GetPosition();
                                    dlfReader.GotoPosition(lastSuccessfulPacketPos);
                                    readLength = dlfReader.Next(ref buffer, 0);
                                    // The loop ends when the position reaches the current packet's
                                    // end, which leaves that packet in buffer and packetHeader for
                                    // the normal write below.
                                    while (dlfReader.GetPosition() < curPos) {
                                        // The message id is read straight from bytes 2–3, which
                                        // also covers the first replayed packet, read without a
                                        // parse.
                                        if (PacketHeader.IsNeedTimeAdjustMessageId(BitConverter.ToUInt16(buffer, 2))) {
                                            SetPacketTimestamp(buffer, lastTimeStamp);
                                        }

                                        // During the replay a bad packet is only logged; any other
                                        // non-positive result returns a message after finally
                                        // closes both files.
                                        int ret = ipfWriter.Write(buffer, 0, readLength);
                                        if (ret == ErrorPacket) {
                                            LoggingService.Error("Found bad gps packet.");
                                        }
                                        else if (!(ret > 0)) {
                                            return "Write ipf file error2, code=" + ret;
                                        }
                                        // Packets the main loop passed over before the time
                                        // check are passed over here too.
                                        do {
                                            readLength = dlfReader.Next(ref buffer, 0);
                                        } while (readLength == ErrorPacket || (readLength > 0 &&
                                            !(PacketHeader.Parse(this.packetHeader, buffer, 0) &&
                                              this.logmaskSearcher.IsIncludeMessageId(this.packetHeader.MessageId))));
                                        if (readLength <= 0) {
                                            break;
                                        }
                                    }
                                    exceptionPacketCount = 0;
                                    lastSuccessfulPacketPos = 0;
                                }
                                else {
                                    // Other packets that arrive while anomalies are held are
                                    // skipped here; the replay writes them later, or a split
                                    // rereads them.
                                    continue;
                                }
                            }

                            //更新时间戳（时间戳统一，目前时间戳基于时间轴0）
                            //如果不是需要时间戳的消息ID，则跳过接下来的设置步骤
                            if ((PacketHeader.IsNeedTimeAdjustMessageId(packetHeader.MessageId) &&
                                packetHeader.TimeStamp > lastTimeStamp)) {
                                // lastTimeStamp only moves forward, to the largest timestamp seen
                                // among time-adjusted packets, e.g. 5, 7, 6 leaves 7.
                                lastTimeStamp = packetHeader.TimeStamp;
                            }
                            // The offset is added only when the sum stays below
                            // PacketHeader.MaxTimestamp, otherwise the packet keeps its timestamp;
                            // lastTimeStamp above is taken first, so the jump check always uses
                            // raw timestamps.
                            if (IsTimeOffsetNeed && timeOffset != 0 && packetHeader.TimeStamp + timeOffset < PacketHeader.MaxTimestamp) {
                                PacketHeader.SetPacketTimestampToBytes(buffer, 0, packetHeader.TimeStamp + timeOffset);
                            }
                            //设置包头，不需要获取DigitalStateMirror参数，且使用原buffer
                            readLength = ipfWriter.Write(null, buffer, 0, readLength, null);
                            if (readLength == ErrorPacket) {
                                LoggingService.Error("Bad Gps packet.");
                                continue;
                            }
                            if (!(readLength > 0)) {
                                return "Write ipf file error, code=" + readLength;
                            }
                            //当需要显示进度的时候，通过事件通知进度条
                            ShowProgress(count++, sw.ElapsedMilliseconds);
                        }
                    }
                    //event notify progress bar
                    ShowProgress(count, sw.ElapsedMilliseconds, true);
                }
                catch (Exception e) {
                    // Failures inside the loop return the exception message, and the finally block
                    // still closes both files.
                    return e.Message;
                }
                finally {
                    dlfReader.Close();
                    ipfWriter.Close();
                }
                //当转换完成的时候，通过转换完成事件通知外部，不处理。
                if (OnConvertComplete != null) {
                    // DoEvents processes pending Windows Forms messages before the handler runs;
                    // the event carries only the first output name.
                    System.Windows.Forms.Application.DoEvents();
                    var args = new ConvertCompleteArgs();
                    args.FileName = this.ipfFileName;
                    OnConvertComplete(this, args);
                }
                return null;
            }
            catch (Exception e) {
                LoggingService.Error(e);
                // Errors outside the loop, such as a failing Open, are logged and returned as an
                // empty string rather than null.
                return string.Empty;
            }
        }

        /// <summary>
        /// 转换为IPF文件。
        /// </summary>
        /// <param name="fileName">文件路径。</param>
        /// <returns>
        /// 转换操作是否成功。
        /// </returns>
        public string ConvertToIpfIdex(string fileName, bool showProgress = true) {
            // The decoder configuration is loaded on every call, before the existence check.
            PacketDecoder.LoadDecodeConfig();
            if (!File.Exists(fileName)) {
                FileInfo di = new FileInfo(fileName);
                return "File not exists :" + di.Name;
            }

            //1 获取文件存储路径，并初始化转换事件参数
            string dir;
            int index = fileName.LastIndexOf(DlfToIpfFileConverter.DlfFileExt, StringComparison.OrdinalIgnoreCase);
            if (index < 0) {
                index = fileName.LastIndexOf(".mdm", StringComparison.OrdinalIgnoreCase);
                dir = fileName.Remove(index, ".mdm".Length);

            }
            else {
                dir = fileName.Remove(index, DlfToIpfFileConverter.DlfFileExt.Length);
            }
            FileInfo fi = new FileInfo(fileName);
            this.convertArgs.TotalFileSize = fi.Length;
            this.convertArgs.CurrentFileSize = 0;
            //2 计算新文件的存储路径及名称
            if (!string.IsNullOrEmpty(SavePath)) {
                string fs = Path.GetFileName(dir);
                dir = Path.Combine(SavePath, fs);
            }
            this.ipfFileName = FileConverterUtil.NamingIpf(dir, FileConvertType.Dlf2Ipf);

            index = this.ipfFileName.LastIndexOf(DlfToIpfFileConverter.IpfFileExt, StringComparison.OrdinalIgnoreCase);
            dir = this.ipfFileName.Remove(index, DlfToIpfFileConverter.DlfFileExt.Length);
            // The output keeps the unique .ipf stem but ends in .ipx, e.g. D:\out\a.ipx, and that
            // is the name the events report.
            this.ipfFileName = dir + IpxFileExt;

            //3 执行文件转换工作

            long lastTimeStamp = 0;
            long maxTimeStamp = FileConverterUtil.MaxTimeSpanOfPacket * 1000 * 1000 * 60;
            long maxTimeBackWard = FileConverterUtil.MaxTimeSpanOfBackwardSecond * 1000 * 1000;
            int exceptionPacketCount = 0;
            int count = 0;
            long lastSuccessfulPacketPos = 0;

            try {
                // The V4 writer is built with the source path and opened with no further options.
                IpfWriterV4 ipfWriter = new IpfWriterV4(fileName);
                ipfWriter.Open(this.ipfFileName, null);

                DlfBufferReader dlfReader = new DlfBufferReader();
                dlfReader.Open(fileName, false);
                // With IsTimeOffsetNeed set, findGpsPacket reads ahead, sets timeOffset and hands
                // it to the writer, then rewinds the reader to the start.
                if (IsTimeOffsetNeed) {
                    findGpsPacket(dlfReader, ipfWriter);
                }
                try {
                    Stopwatch sw = Stopwatch.StartNew();

                    // fileIndex numbers packet-count splits, so the first one gives
                    // a_splitipf_(0001).ipx.
                    int fileIndex = 0;

                    //4 循环转换文件 
                    while (true) {
                        if (this.IsStop) {
                            break;
                        }


                        int readLength = dlfReader.Next(ref buffer, 0);
                        if (readLength <= 0) {
                            if (readLength == ErrorPacket) {
                                continue;
                            }
                            else {
                                break;
                            }
                        }

                        //描述itertor表述未转换部分dlf占源文件的百分比
                        this.convertArgs.CurrentFileSize += readLength;
                        //获取包头
                        bool parseOk = PacketHeader.Parse(this.packetHeader, buffer, 0);
                        //如果包头解析失败，则记录兑换事件信息
                        if (!parseOk) {
                            LoggingService.Error("Packet parse fail.");
                            continue;
                        }
                        if (!this.logmaskSearcher.IsIncludeMessageId(this.packetHeader.MessageId)) {
                            continue;
                        }

                        //如果包的时间戳有损坏，则分包写文件。
                        if (lastTimeStamp != 0 &&
                            PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId) &&
                            this.packetHeader.TimeStamp != 0 &&
                            (this.packetHeader.TimeStamp - lastTimeStamp > maxTimeStamp || lastTimeStamp - this.packetHeader.TimeStamp > maxTimeBackWard)) {
                            if (exceptionPacketCount > MaxExceptionPacketNum) {
                                LoggingService.Info("Splite file cause by:" + string.Format("{0:X000}", this.packetHeader.MessageId));
                                ipfWriter.Close();
                                ipfWriter = new IpfWriterV4(fileName);
                                // Timestamp splits here still take an .ipf name on the stem; only
                                // packet-count splits below use NamingIpx.
                                string ipfWriterNew = FileConverterUtil.NamingIpf(dir, FileConvertType.Dlf2Ipf);
                                ipfWriter.Open(ipfWriterNew, null);
                                lastTimeStamp = 0;
                                exceptionPacketCount = 0;
                                dlfReader.GotoPosition(lastSuccessfulPacketPos);//跳回出问题处，开始转换
                                lastSuccessfulPacketPos = 0;
                            }
                            else {
                                if (lastSuccessfulPacketPos == 0) {
                                    lastSuccessfulPacketPos = dlfReader.GetPosition() - readLength;
                                }
                                exceptionPacketCount++;
                            }
                            continue;
                        }
                            //如果不是分包，则重设有问题包之前正常时间戳
                        else {
                            if (exceptionPacketCount > 0) {
                                if (PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId)) {
                                    long curPos = dlfReader.GetPosition();
                                    dlfReader.GotoPosition(lastSuccessfulPacketPos);
                                    readLength = dlfReader.Next(ref buffer, 0);
                                    while (dlfReader.GetPosition() < curPos) {
                                        if (PacketHeader.IsNeedTimeAdjustMessageId(BitConverter.ToUInt16(buffer, 2))) {
                                            SetPacketTimestamp(buffer, lastTimeStamp);
                                        }
                                        // The V4 write also receives the packet's start offset in
                                        // the source file as a uint; here only a negative result
                                        // aborts, so 0 is accepted.
                                        int ret = ipfWriter.Write(buffer, 0, readLength, (uint)(dlfReader.GetPosition() - readLength), null, 0, 0);
                                        if (ret == ErrorPacket) {
                                            LoggingService.Error("Found bad gps packet.");
                                        }
                                        else if (ret < 0) {
                                            return "Write ipf file error2, code=" + ret;
                                        }
                                        // Packets the main loop passed over before the time
                                        // check are passed over here too.
                                        do {
                                            readLength = dlfReader.Next(ref buffer, 0);
                                        } while (readLength == ErrorPacket || (readLength > 0 &&
                                            !(PacketHeader.Parse(this.packetHeader, buffer, 0) &&
                                              this.logmaskSearcher.IsIncludeMessageId(this.packetHeader.MessageId))));
                                        if (readLength <= 0) {
                                            break;
                                        }
                                    }
                                    exceptionPacketCount = 0;
                                    lastSuccessfulPacketPos = 0;
                                }
                                else {
                                    continue;
                                }
                            }



                            //更新时间戳（时间戳统一，目前时间戳基于时间轴0）
                            //如果不是需要时间戳的消息ID，则跳过接下来的设置步骤
                            if ((PacketHeader.IsNeedTimeAdjustMessageId(packetHeader.MessageId) &&
                                packetHeader.TimeStamp > lastTimeStamp)) {
                                lastTimeStamp = packetHeader.TimeStamp;
                            }
                            if (IsTimeOffsetNeed && timeOffset != 0 && packetHeader.TimeStamp + timeOffset < PacketHeader.MaxTimestamp) {
                                PacketHeader.SetPacketTimestampToBytes(buffer, 0, packetHeader.TimeStamp + timeOffset);
                            }

                            // The sub-id fields stay 0 unless the message id has sub ids. In that
                            // case GetSubID decodes them from the payload after the 12-byte
                            // header, with the packet length given in bits (100 bytes is 800
                            // bits).
                            uint SubId_PackIdNo = 0; uint SubId_LogicSubIdNo = 0; uint SubId_PackSubIdNo = 0; uint SubId_FrameId = 0;
                            if (0 < PacketInfo.GetSubIdNum(this.packetHeader.MessageId))
                            {
                                PacketDecoder.GetSubID(ref SubId_PackIdNo, ref SubId_LogicSubIdNo, ref SubId_PackSubIdNo, ref SubId_FrameId, 0,
                      (uint)this.packetHeader.MessageId, buffer, HeaderLengthWithTime, (uint)(readLength * 8));
                            }

                            // The upper 16 bits of SubId_PackIdNo go to the writer, e.g.
                            // 0x00050003 gives 5; the offset is the reader position minus the
                            // packet length.
                            readLength = ipfWriter.Write(buffer, 0, readLength, (uint)(dlfReader.GetPosition() - readLength), null, 0, (ushort)(SubId_PackIdNo >> 16));
                            if (readLength == ErrorPacket) {
                                LoggingService.Error("Bad Gps packet.");
                                continue;
                            }
                            if (!(readLength > 0)) {
                                return "Write ipf file error, code=" + readLength;
                            }
                            // Splits on packet count: once more than 16,581,375 packets have been
                            // written to the current file, output moves to
                            // base_splitipf_(NNNN).ipx.
                            if ((count) > 16581375)
                            {
                                LoggingService.Info("Splite file cause by:" + string.Format("{0:X000}",this.packetHeader.MessageId));
                                ipfWriter.Close();
                                fileIndex++; 
                                ipfWriter=new IpfWriterV4(fileName);
                                string ipfWriterNew = FileConverterUtil.NamingIpx(dir, FileConvertType.Dlf2Ipx,fileIndex);//在ipf后缀就改为了ipx
                                ipfWriter.Open(ipfWriterNew, null);
                                // Resetting count also restarts the every-10,000 progress cadence
                                // for each new file.
                                count = 0;
                            }
                            //当需要显示进度的时候，通过事件通知进度条
                            ShowProgress(count++, sw.ElapsedMilliseconds);
                        }
                    }
                    //event notify progress bar
                    ShowProgress(count, sw.ElapsedMilliseconds, true);
                    // The elapsed milliseconds are also written to the console.
                    Console.WriteLine("  time" + sw.ElapsedMilliseconds);
                }
                catch (Exception e) {
                    return e.Message;
                }
                finally {
                    dlfReader.Close();
                    ipfWriter.Close();
                }
                //当转换完成的时候，通过转换完成事件通知外部，不处理。
                if (OnConvertComplete != null) {
                    System.Windows.Forms.Application.DoEvents();
                    var args = new ConvertCompleteArgs();
                    args.FileName = this.ipfFileName;
                    OnConvertComplete(this, args);
                }
                return null;
            }
            catch (Exception e) {
                LoggingService.Error(e);
                return string.Empty;
            }
        }
        /// <summary>
        /// 检查需要设置时间偏移参数。
        /// </summary>
        /// <param name="buffer">原始包。</param>
        /// <param name="lastTimeStamp">要写入的时间戳。</param>
        private void SetPacketTimestamp(byte[] buffer, long lastTimeStamp) {
            // Overwrites the timestamp in the header at the start of buffer; the replays use it to
            // stamp held packets.
            PacketHeader.SetPacketTimestampToBytes(buffer, 0, lastTimeStamp);
        }

        /// <summary>
        /// Uses the header timestamp when it is later than TimestampOfY2K. Otherwise it rebuilds a
        /// time from the time-of-day text and places it on the day of lastTimeStamp; 0 means no
        /// usable time.
        /// </summary>
        private long GetGPSTimestamp(PacketHeader header,long lastTimeStamp, string gpsTime) {
            if (header.TimeStamp > PacketHeader.TimestampOfY2K) {
                return header.TimeStamp;
            }
            // Text shorter than 10 characters, the value of MaxExceptionPacketNum, yields 0.
            if (gpsTime.Length < MaxExceptionPacketNum) {
                return 0;
            }
            try {
                // Fields are taken by position: hours at 0–1, minutes at 3–4, seconds at 6–7, and
                // everything from 9 as milliseconds; the separator characters are not checked.
                string hs = gpsTime.Substring(0, 2);
                string ms = gpsTime.Substring(3, 2);
                string ss = gpsTime.Substring(6, 2);
                string ds = gpsTime.Substring(9, gpsTime.Length - 9);

                int hour = int.Parse(hs);
                int min = int.Parse(ms);
                int seconds = int.Parse(ss);
                int mSecond = int.Parse(ds);
                // For example, 12:34:56.789 gives 789 + 56,000 + 2,040,000 + 43,200,000 =
                // 45,296,789 ms, and × 1000 that is 45,296,789,000 µs.
                long timestamp = (mSecond + seconds * 1000 + min * 1000 * 60 + hour * 1000 * 60 * 60) * 1000L;//us
                if (timestamp == 0) {
                    return 0;
                }
                // Integer division drops lastTimeStamp to its day start, e.g. 90,000,000,000
                // becomes 86,400,000,000, and adding 45,296,789,000 gives 131,696,789,000.
                long ret = lastTimeStamp / KmsOfDay * KmsOfDay + timestamp;
                return ret;
            }
            catch (Exception) {
                // A non-numeric field makes int.Parse throw, which also yields 0.
                return 0;
            }
        }
        /// <summary>
        /// 设置了clock offset参数之后，内存解析出来就是加了偏移值的，写入文件更新包头时间戳时也会造成文件被截断，因此需要预读文件获取offset。
        /// </summary>
        private void findGpsPacket(DlfBufferReader dlfReader,IpfWriterV4 ipfWriter ) {
            // Reads from the reader's current position and tracks the largest time-adjusted
            // timestamp until the first GPS packet that follows a positive one.
            long lastTimeStamp = 0;

            // Any non-positive read, including ErrorPacket, ends the scan, unlike the main loops.
            while (dlfReader.Next(ref buffer, 0)>0) {
                //获取包头
                bool parseOk = PacketHeader.Parse(this.packetHeader, buffer, 0);
                // Unparseable headers are skipped, and the logmask filter is not applied in this
                // scan.
                if (!parseOk) {
                    continue;
                }
                if (PacketHeader.IsNeedTimeAdjustMessageId(this.packetHeader.MessageId)
                    && this.packetHeader.TimeStamp >lastTimeStamp) {
                    lastTimeStamp = this.packetHeader.TimeStamp;
                }
                if (!GPSPacket.IsGpsMessageId(packetHeader.MessageId)) {
                    continue;
                }
                if (lastTimeStamp > 0) {//gps所在包都有时间戳，这个包在发生错误时间之前
                    GPSPacket.Parse(this.gpsPacket, buffer, HeaderLengthWithTime, packetHeader);
                    long newTimestamp = GetGPSTimestamp(packetHeader, lastTimeStamp, gpsPacket.GpsTime);
                    // A zero result leaves timeOffset and the writer unchanged, but the scan still
                    // stops at this packet.
                    if (newTimestamp > 0) {
                        // For example, a GPS time of 131,696,789,000 against a lastTimeStamp of
                        // 131,000,000,000 gives an offset of 696,789,000.
                        timeOffset = newTimestamp - lastTimeStamp;
                        ipfWriter.SetComputerTime(newTimestamp);
                        ipfWriter.SetTimeOffset(timeOffset);
                    }
                    break;
                }
            }
            dlfReader.GotoPosition(0);//把打开的文件重新定位到文件开头


        }

        /// <summary>
        /// 通知进度条增长。
        /// </summary>
        /// <param name="count">包个数。</param>
        /// <param name="elapsedMilliseconds">已用毫秒数。</param>
        /// <param name="force">是否强制更新。</param>
        private void ShowProgress(long count, long elapsedMilliseconds, bool force = false) {
            // count arrives as the number of packets before this one, so after ++count the event
            // fires on the 10,000th, 20,000th and so on (9999 becomes 10000); force always fires.
            ++count;
            // The forced final report counts no packet of its own.
            if (!force) this.convertArgs.ProcessedCount++;
            if (!force && count % 10000 != 0) return;

            this.convertArgs.ElapsedTime = elapsedMilliseconds;
            if (OnAfterConvertPacket != null) {
                OnAfterConvertPacket(this, this.convertArgs);
            }
        }
        /// <summary>
        /// Stores the indoor reference values and marks them present for a later ConvertToIpf.
        /// </summary>
        public void setIndoorGPSOffset(double lon1,double lat1,double lon2,double lat2,double angle,int imageWidth,int imageHeight) {
            indoorGPSOffsetExists = true;
            indoorGPS_lon1 = lon1;
            indoorGPS_lat1 = lat1;
            indoorGPS_lon2 = lon2;
            indoorGPS_lat2 = lat2;
            indoor_width = imageWidth;
            indoor_height = imageHeight;
            indoor_angle = angle;
        }
        /// <summary>
        /// Sets the filter that the main loops and the replays use to drop message ids.
        /// </summary>
        public void SetFilterLogmask(string logmask) {
            this.logmaskSearcher.SetFilterLogmask(logmask);
        }

    }

}
