/*
 * Converts an IPF file back to DLF, packet by packet. A sequence reader from IpfReaderManager
 * walks the IPF, and its peeked header screens each packet by message id and logmask. Kept packets
 * are read into a local buffer and written to a DlfWriter under a free .dlf name. For version 3
 * and later, unless IsTimeOffsetNeed is set, each timestamp is reduced by the reader's time offset
 * before writing. Progress goes out every 10,000 written packets and once at the end.
 */
namespace DorveTia.IO.Converter {
    using System;
    using System.Diagnostics;
    using System.IO;
    using DorveTia.IO.Dlf;
    using DorveTia.IO.Ipf;
    using DorveTia.IO.Packet;

    /// <summary>
    /// <see cref="IFileConverter"/> 类型中 IPF 到 DLF 格式的转换的实现类。
    /// </summary>
    public class IpfToDlfFileConverter : IFileConverter {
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
        /// 描述文件转换事件的事件接口。
        /// </summary>
        public event EventHandler<ConvertingEventArgs> OnAfterConvertPacket;

        #endregion

        /// <summary>
        /// 转换文件。
        /// </summary>
        /// <param name="fileName">原始文件的文件名。</param>
        /// <returns>表示文件转换是否成功的字符串。</returns>
        private string ConvertFromIpf(string fileName) {
            // Returns a message for a missing file, an error text or exception message on failure,
            // and an empty string on success.
            if (!File.Exists(fileName)) {
                FileInfo di = new FileInfo(fileName);
                return "File not exists :" + di.Name;
            }

            //1 获取文件存储路径，并初始化转换事件参数
            byte[] buffer = new byte[10520];
            // The stem drops the last .ipf, e.g. C:\logs\a.ipf gives C:\logs\a; ConvertFile has
            // already required that ending.
            string dir = fileName.Remove(fileName.LastIndexOf(IpfToDlfFileConverter.IpfSrcFileExt, StringComparison.OrdinalIgnoreCase),
                IpfToDlfFileConverter.IpfSrcFileExt.Length);
            //2 计算新文件的存储路径及名称
            if (!string.IsNullOrEmpty(SavePath)) {
                string fs = Path.GetFileName(dir);
                dir = Path.Combine(SavePath, fs);
            }
            // Both handles start as null, so finally closes only what was created.
            DlfWriter dlfWriter = null;

            //3 执行文件转换工作
            ISequenceStepReader ipfLoader = null;
            try {
                // The DLF is named dir + ".dlf", or dir + "(0001).dlf" and on when that exists.
                string dlfFileName = FileConverterUtil.NamingIpf(dir, FileConvertType.Ipf2Dlf);
                dlfWriter = new DlfWriter();
                FileInfo di = new FileInfo(fileName);
                // Progress compares the bytes read with the IPF file size.
                this.convertArgs.TotalFileSize = di.Length;
                this.convertArgs.CurrentFileSize = 0;
                dlfWriter.Open(dlfFileName, false);
                ipfLoader = IpfReaderManager.CreateSequenceStepReader(fileName);
                ipfLoader.Open(fileName, false);

                Stopwatch sw = Stopwatch.StartNew();

                int count = 0;
                // The file version decides below whether timestamps are adjusted.
                byte version = ipfLoader.GetVersion();
                while (true) {
                    //使用break而不用判断IsStop的目的是不修改while判断条件的情况下，使得函数线程安全
                    if (this.IsStop) {
                        break;
                    }
                    //ipfLoader.HasNext已经预读了数据，当不需要时间戳，则直接将已经预读的
                    //数据写入文件
                    int readLength = ipfLoader.Next();
                    if (readLength <= 0 || !ipfLoader.HasNext()) {//当读取包长小于4字节，表示读取出现异常
                        break;
                    }
                    // The header is peeked first, so rejected packets are skipped before Read is
                    // called.
                    if (!ipfLoader.PeekPacketHeader(ref packetHeader)) {
                        break;
                    }
                    if (packetHeader.MessageId < MinMessageId) {//扩展对象的消息ID扩大到了4个字节，因此可以根据包头来判断该包是否有效
                        continue;
                    }
                    if (!this.logmaskSearcher.IsIncludeMessageId(this.packetHeader.MessageId)) {
                        continue;
                    }
                    readLength = ipfLoader.Read(ref buffer, 0);
                    if (readLength <= 0) {
                        break;
                    }
                    this.convertArgs.CurrentFileSize += readLength;
                    // The adjustment runs only when IsTimeOffsetNeed is false and the version is
                    // at least VERSION_3; otherwise the stored timestamps are written unchanged.
                    if (!this.IsTimeOffsetNeed && !(version < DorveTia.IO.Ipf.FileInfo.FileHeader.VERSION_3)) {
                        this.AdjustTimeOffset(ref buffer, ipfLoader);
                    }
                    readLength = dlfWriter.Write(buffer, 0, readLength);
                    if (!(readLength > 0)) {
                        return "Write ipf file error, code=" + readLength;
                    }
                    ++count;
                    //当需要显示进度的时候，通过事件通知进度条
                    ++this.convertArgs.ProcessedCount;
                    // Progress is reported at each 10,000th written packet, e.g. the 10,000th and
                    // the 20,000th, and once more after the loop.
                    if (count % 10000 != 0) continue;
                    this.convertArgs.ElapsedTime = sw.ElapsedMilliseconds;
                    this.ShowProgress(this.convertArgs);
                }
                this.convertArgs.ElapsedTime = sw.ElapsedMilliseconds;
                this.ShowProgress(this.convertArgs);
            }
            catch (Exception e) {
                // Exceptions are not logged here: the message is the return value, and finally
                // closes both files.
                return e.Message;
            }
            finally {
                if (ipfLoader != null) {
                    ipfLoader.Close();
                }
                if (dlfWriter != null) {
                    dlfWriter.Close();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 检查需要设置时间偏移参数。
        /// </summary>
        /// <param name="buffer">原始包。</param>
        /// <param name="lastTimeStamp">要写入的时间戳。</param>
        private void SetPacketTimestamp(byte[] buffer, long lastTimeStamp) {
            PacketHeader.SetPacketTimestampToBytes(buffer, 0, lastTimeStamp);
        }
        /// <summary>
        /// If the header fails to parse, the packet is left as is. Otherwise the reader's offset is
        /// subtracted, e.g. a stored 5,000,000 with an offset of 2,000,000 is written back as
        /// 3,000,000.
        /// </summary>
        private void AdjustTimeOffset(ref byte[] buffer, ISequenceStepReader ipfReader) {
//获取包头
            bool parseOk = PacketHeader.Parse(this.packetHeader, buffer, 0);
            //如果包头解析失败，则记录兑换事件信息
            if (!parseOk) {
                return;
            }
            long lastTimeStamp=this.packetHeader.TimeStamp - ipfReader.GetTimeOffset();
            //设置包头，不需要获取DigitalStateMirror参数，且使用原buffer
            SetPacketTimestamp(buffer, lastTimeStamp);
        }

        /// <summary>
        /// 通知进度条增长。
        /// </summary>
        /// <param name="convertingEventArgs">进度条事件参数。</param>
        private void ShowProgress(ConvertingEventArgs convertingEventArgs) {
            if (OnAfterConvertPacket != null) {
                OnAfterConvertPacket(this, convertingEventArgs);
            }
        }

        #region 数据成员
        /// <summary>
        /// 对象描述转换过程中的转换事件参数。
        /// </summary>
        private readonly ConvertingEventArgs convertArgs = new ConvertingEventArgs(0, 0);
        private PacketHeader packetHeader = new PacketHeader();
        private LogmaskSearcher logmaskSearcher = new LogmaskSearcher();

        private const string IpfSrcFileExt = ".ipf";
        private const int MinMessageId = 4;
        #endregion

        #region IFileConverter 成员

        /// <summary>
        /// 转换文件。
        /// </summary>
        /// <param name="fileName">原始文件的文件名。</param>
        /// <returns>表示文件转换是否成功的字符串。</returns>
        public string ConvertFile(string fileName, String baseDir) {
            // A name that does not end in .ipf, in any case, or is null or empty, gets a fixed
            // error message, and nothing is opened.
            if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(IpfToDlfFileConverter.IpfSrcFileExt, StringComparison.OrdinalIgnoreCase)) {
                return "文件格式与期望的格式不一致";
            }

            //当文件为 IPF 文件的时候，进行转换
            return this.ConvertFromIpf(fileName);
        }
        #endregion

        /// <summary>
        /// Sets the logmask that decides which message ids are copied.
        /// </summary>
        public void SetFilterLogmask(string logmask) {
            this.logmaskSearcher.SetFilterLogmask(logmask);
        }

    }
}
