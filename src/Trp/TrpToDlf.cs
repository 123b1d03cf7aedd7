/*
 * Converts a trp archive into dlf files. Start extracts the archive beside itself, then loads the
 * GPS track and the content start time. Each .log is then inflated to a .log2 and becomes one .dlf
 * in an output folder named after the archive. Each log is read twice as alternating 20-byte
 * headers and bodies sized by header bytes 18-19. The first pass finds a run of close packet
 * times, which gives a start offset and a time shift. The second pass writes packets from that
 * offset, inserting a GPS packet when a track point is near.
 */
using System;
using System.IO;
using System.Linq;
using DorveTia.IO.Src.Trp;
using DorveTia.IO.Packet;
using System.Collections.Generic;
using System.Collections;
using DorveTia.IO.Converter.GPS;
using DorveTia.Core.Services;
namespace DorveTia.IO.Src.Trp
{
    public class TrpToDlf
    {
        // Variables
        private static DateTime _systemBeginTime = new DateTime(1980, 01, 06, 0, 0, 0, 0);
        /// <summary>
        /// Timestamps above this many microseconds map to DateTime.MaxValue in
        /// MSTimestampToDateTime.
        /// </summary>
        private const long MaxTimestamp = 12614400000000000;

        ///<summary>
        ///trp路径;
        /// </summary>
        private string _trpFilePath;
        private string mSearchPattern = ".trp";
        /// <summary>
        /// 返回路径
        /// </summary>
        private string _dlfFilePath;
        /// <summary>
        /// The GPS track in file order. LocateToTime's binary search relies on it being sorted by
        /// Timestamp.
        /// </summary>
        private List<GpsItem> _mGpsItems;
        /// <summary>
        /// Holds the .log files found, then is replaced in GetAllLogFile by the output folder's
        /// files, which Start checks.
        /// </summary>
        private FileInfo[] _logFilesFileInfos;
        /// <summary>
        /// 记录读取conntent文件中gps的长度
        /// </summary>
        private int _nCount;//
        /// <summary>
        /// Set when the track has points. InsertGpsPacket runs only then, so _mGpsItems is never
        /// empty there.
        /// </summary>
        private bool _gpSflag = false;
        /// <summary>
        /// 记录文件转换过程中gps的内容
        /// </summary>
        private byte[] byBuf = new byte[1024 * 1000];
        /// <summary>
        /// Counts the bodies SetByte stripped in the current log. Zero means the .dlf is deleted.
        /// </summary>
        private int _dCount = 0;

        /// <summary>
        /// Scratch space reused for every inserted GPS packet.
        /// </summary>
        private byte[] _mGpsBuffer = new byte[100];
        /// <summary>
        /// Index of the next track point to try, or -1 before the first match in a log.
        /// </summary>
        private int _mLastGpsIndex = -1;
        /// <summary>
        /// 时戳
        /// </summary>
        private byte[] buffer = new byte[1024 * 10];
        /// <summary>
        /// Header length of a built GPS packet; BuildInsertGps copies these first 12 bytes from the
        /// buffer field.
        /// </summary>
        private const int LENGTH_TIMESTAMP = 12;
        /// <summary>
        /// Content start time in microseconds since _systemBeginTime. The first stable packet is
        /// aligned to this time.
        /// </summary>
        private long _logtimestamp = 0;
        private long tempTimestamp = 0;
        /// <summary>
        /// Shift added to each packet's own time to place it on the track's clock: _logtimestamp
        /// minus the time of the first stable packet.
        /// </summary>
        private long _lastTimeStamp=0;//gps时间戳的内容
        /// <summary>
        /// True while the first pass is still looking for a stable run, and cleared once a run of
        /// five is found.
        /// </summary>
        private bool _lastTimeFlag = true;
        /// <summary>
        /// Time of the previous marker packet in the first pass, used for the gap check.
        /// </summary>
        private long _lastTimeData = 0;

        private PacketHeader mPacketHeader = new PacketHeader();
        /// <summary>
        /// During the first pass, the bytes consumed so far. Once a run is found, it holds that
        /// run's first file offset, which the second pass skips to.
        /// </summary>
        private int _readLength;
        /// <summary>
        /// When set, packets without the marker are rebuilt through the one-argument SetByte. It
        /// starts false.
        /// </summary>
        private bool _byBufFlag = false;
        /// <summary>
        /// Candidates for the run, each a one-entry dictionary mapping a packet's time to its
        /// header's file offset.
        /// </summary>
        private ArrayList arr = new ArrayList();
        /// <summary>
        /// Length of the current run.
        /// </summary>
        private int _num= 0;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="trpFilePath">trp文件路径</param>
        /// <param name="dlfFilePath">转存dlf文件路径</param>
        public TrpToDlf(string trpFilePath, string dlfFilePath)
        {
            _trpFilePath = trpFilePath;
            _dlfFilePath = dlfFilePath;
        }
        /// <summary>
        /// 执行
        /// </summary>
        /// <returns></returns>
        public string Start()
        {
            string dirPath = Path.GetDirectoryName(_trpFilePath);
            string trpName = Path.GetFileNameWithoutExtension(_trpFilePath);
            // The archive is extracted into a folder beside it with the same base name, so
            // D:\in\a.trp extracts to D:\in\a.
            string dirPathAll = Path.Combine(dirPath, trpName);

            // 解压trp文件
            FileUtil.CompressFile(_trpFilePath, dirPathAll);

            // GetGPSFile appends to this list, so the list must exist first.
            _mGpsItems = new List<GpsItem>();
            //读取gps文件
            GetGPSFile(dirPathAll);
            //读取content文件
            GetContent(dirPathAll);

            if (_mGpsItems.Count > 0)//如果存在gps，那么为true；
            {
                _gpSflag = true;
            }

            // 获取文件夹内所以的.log文件
            string resule = GetAllLogFile(dirPathAll);

            // By now _logFilesFileInfos lists the output folder's files as found before empty ones
            // were deleted, so an empty string means that folder held no files at all.
            if (_logFilesFileInfos == null || _logFilesFileInfos.Length == 0)
            {
                return string.Empty;
            }
            return resule;
        }

        /// <summary>
        /// 获取gps文件
        /// </summary>
        /// <param name="dataPath"></param>
        private void GetGPSFile(string dataPath)
        {
            var GPSFilePath = Path.Combine(dataPath, "trp", "positions", "wptrack.xml");
            var trkpts = Trkpt.GetGPSFile(GPSFilePath);
            foreach (var trkpt in trkpts)
            {
                // The time is converted to UTC and then to microseconds since
                // PacketHeader.SystemBeginTime. For example, 1.5 s after it gives 1500 ms × 1000 =
                // 1,500,000.
                trkpt.timestamp = (long)((DateTime.Parse(trkpt.time).ToUniversalTime() - PacketHeader.SystemBeginTime).TotalMilliseconds * 1000d);
                GetGpsItem(trkpt);
            }
        }

        private void GetContent(string dataPath)
        {
            // content.xml must hold StartTime and StopTime rows. Without them StartTime is null
            // and the next line throws.
            var GPSFilePath = Path.Combine(dataPath, "trp", "content.xml");
            var content = ContentTime.GetContent(GPSFilePath);
            //系统开始时间对应时间戳
            _logtimestamp = (long)((content.StartTime.Time.ToUniversalTime() - _systemBeginTime).TotalMilliseconds * 1000d);
            tempTimestamp = (long)((content.StopTime.Time.ToUniversalTime() - _systemBeginTime).TotalMilliseconds * 1000d);
        }



        /// <summary>
        /// 添加GPS条目
        /// </summary>
        private void GetGpsItem(Trkpt modelTrkpt)
        {
            // GpsItem takes longitude before latitude.
            var gpsEntry = new GpsItem(modelTrkpt.timestamp, modelTrkpt.lon, modelTrkpt.lat, modelTrkpt.time, modelTrkpt.geoidheight);
            _mGpsItems.Add(gpsEntry);
        }

        /// <summary>
        /// 获取文件夹内所有文件的路径
        /// </summary>
        /// <param name="dataPath"></param>
        /// <returns></returns>
        private string GetAllLogFile(string dataPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(dataPath);
            // Every .log under the extracted folder is converted, including those in subfolders.
            _logFilesFileInfos = dirInfo.GetFiles("*.log", SearchOption.AllDirectories);

            // _dlfFilePath is replaced by the per-archive subfolder, so every later use builds on
            // that path, including a second Start.
            _dlfFilePath = Path.Combine(_dlfFilePath, Path.GetFileNameWithoutExtension(_trpFilePath));
            if (!Directory.Exists(_dlfFilePath))
            {
                Directory.CreateDirectory(_dlfFilePath);
            }
            foreach (var fileInfo in _logFilesFileInfos)
            {
                try
                {
                    // Decompressed logs are written beside the source with a .log2 extension;
                    // failures of one log are swallowed so the rest still convert from a clean state.
                    var logfileName = Path.Combine(fileInfo.DirectoryName, Path.GetFileNameWithoutExtension(fileInfo.FullName) + ".log2");
                    FileUtil.DecompressFile(fileInfo.FullName, logfileName);
                    FileInfo info = new FileInfo(logfileName);
                    DlfWrite(info);
                }
                catch(Exception ex)
                {
                    // DlfWrite skipped its own Reset when it threw.
                    Reset();
                }
            }
            // After conversion, files of zero length in the output folder are deleted, and a
            // failed delete is ignored.
            dirInfo = new DirectoryInfo(_dlfFilePath);
            _logFilesFileInfos = dirInfo.GetFiles("*.*", SearchOption.AllDirectories);
            foreach (var fileInfo in _logFilesFileInfos)
            {
                try
                {
                    if (fileInfo.Length == 0)
                    {
                        fileInfo.Delete();
                    }
                }
                catch
                { ; }
            }
            return _dlfFilePath;
        }

        private void DlfWrite(FileInfo fileInfo)
        {
            string fileName=string.Empty;
             if (fileInfo.Directory != null)
                {
                    // The name's parts come from the last three folders of the .log2 path, so
                    // C:\w\a\b\c\d gives _b_c_d. A path with fewer than five parts skips the log.
                    string[] str = fileInfo.Directory.ToString().Split(new char[] { Path.DirectorySeparatorChar });

                    if (str.Length < 5)
                    {
                        Reset();//在第二次开始时需要重置状态
                        return;
                    }

                    Random indexRandom = new Random();
                    // The name is DorveTia_, the current date as yyyyMMdd, a random number from
                    // 1000 to 9999, and the three folder names. The number is redrawn while
                    // Path.Combine(_dlfFilePath, fileName), without the .dlf extension, names an
                    // existing file.
                    fileName = "DorveTia_" + DateTime.Now.ToString("yyyyMMdd") + "_" + indexRandom.Next(1000, 10000) + "_" + str[str.Length - 3] + "_" + str[str.Length - 2] + "_" + str[str.Length - 1];
                    while (true)
                    {
                        if (System.IO.File.Exists(Path.Combine(_dlfFilePath, fileName)))
                        {
                            fileName = "DorveTia_" + DateTime.Now.ToString("yyyyMMdd") + "_" + indexRandom.Next(1000, 10000) + "_" + str[str.Length - 3] + "_" + str[str.Length - 2] + "_" + str[str.Length - 1];
                            continue;
                        }
                        break;
                    }

                    try
                    {
                        using (FileStream fsReadbw = new FileStream(fileInfo.FullName, FileMode.Open))
                        {
                          // First pass: it expects a 20-byte header first and alternates header
                          // and body reads. It stops at end of file or once setLastTimeStamp has
                          // found a run.
                          int   length =20;
                          bool readflag = true;
                          while (true)
                          {
                              // Each read gets a fresh array of the expected size, so a short read
                              // at the end leaves trailing zeros in it.
                              byBuf = new byte[length];
                              this._nCount = fsReadbw.Read(byBuf, 0,length);//有效内容读取到字节数组中，并记录读有效内容的长度
                              if (this._nCount == 0)//读取文件中字节数等于0，退出：
                              {
                                  break;
                              }
                              setLastTimeStamp(byBuf, readflag, ref length);
                              if (!_lastTimeFlag)
                              {
                                  break;
                              }
                              readflag = !readflag;
                          }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Without a finished first pass the offset and time shift are unknown,
                        // so this log is skipped like one with no stable run.
                        Reset();
                        return;
                    }

                    // OpenOrCreate does not truncate, so an existing file of this name is
                    // overwritten from its start.
                    FileStream fsWrite = new FileStream(Path.Combine(_dlfFilePath, fileName + ".dlf"), FileMode.OpenOrCreate);


                    try
                    {
                        using (FileStream fsRead = new FileStream(fileInfo.FullName, FileMode.Open))
                        {
                            // Skips to the first header of the run found by the first pass; an
                            // offset of 20 or less skips nothing. If no run was found, _readLength
                            // has grown past the file's end, so the whole file is skipped and the
                            // log yields no packets.
                            if (_readLength > 20)
                            {
                                byBuf = new byte[_readLength];
                                fsRead.Read(byBuf, 0, _readLength);
                            }
                            int length = 20;
                            bool readflag = true;
                            while (true)
                            {
                                byBuf = new byte[length];
                                this._nCount = fsRead.Read(byBuf, 0, length);//有效内容读取到字节数组中，并记录读有效内容的长度
                                if (this._nCount == 0)//读取文件中字节数等于0，退出：
                                {
                                    break;
                                }
                                // SetByte returns bytes only for bodies, when readflag is false.
                                // Header calls only set the length of the next body.
                                byte[] buf = SetByte(byBuf, readflag, ref length);
                                if (!readflag)
                                {
                                    if (buf != null)
                                    {
                                        try
                                        {
                                            // The packet time sits at offset 6 of the stripped
                                            // bytes and is kept in mPacketHeader for
                                            // InsertGpsPacket.
                                            long packetTimeStamp = DorveTia.IO.Packet.PacketHeader.BytesToTimeStampEx(buf, 6);
                                            mPacketHeader.TimeStamp = packetTimeStamp;
                                            // Bytes 0-1 hold a little-endian length, and the
                                            // packet is written only if it matches the stripped
                                            // length. For example, a 56-byte body stripped to 50
                                            // must start with 50, 0.
                                            Int16 len = (Int16)(buf[0] + (buf[1] << 8));
                                            if (buf.Length == len)
                                            {
                                                fsWrite.Write(buf, 0, buf.Length);
                                                if (_gpSflag)
                                                {
                                                    InsertGpsPacket(fsWrite);//插入Gps数据
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A packet that throws is logged, and the loop moves
                                            // on to the next header.
                                            ServiceManager.LoggingService.Error(ex, false);
                                        }
                                    }
                                }
                                readflag = !readflag;
                            }
                        }
                        fsWrite.Close();
                    }
                    finally
                    {
                        fsWrite.Close();
                    }
                    // _dCount counts stripped bodies before the length check, so a .dlf with
                    // nothing written can be kept here. The zero-length sweep in GetAllLogFile
                    // then deletes it.
                    if (_dCount == 0)//解析后为空，则删除解析文件
                    {
                       FileInfo fileInfo1=new FileInfo(Path.Combine(_dlfFilePath, fileName + ".dlf"));
                       fileInfo1.Delete();
                    }
                }

                // Together with the early returns above, every normal exit resets the per-log
                // state. GetAllLogFile resets after a throw.
                Reset();//在第二次开始时需要重置状态
            }

            /// <summary>
            /// Clears the per-log search and insertion state. _lastTimeStamp and the GPS track are
            /// kept.
            /// </summary>
            private void Reset()
            {
                //还原，重置
                _mLastGpsIndex = -1;
                _dCount = 0;
                _lastTimeFlag = true;
                _lastTimeData = 0;

                _num = 0;
                 _readLength = 0;
            }
            private byte[] SetByte(byte[] byBuf, bool flag, ref int offset)
            {
                if (flag)
                {
                    // Header reads take the next read size from bytes 18-19 as a little-endian
                    // Int16, so 0x32 0x00 gives 50. Values of 0x8000 and up turn negative, and the
                    // next array allocation throws.
                    Int16 length = (Int16)(byBuf[18] + (byBuf[19] << 8));
                    offset = length;//下次读包体长度
                }
                else
                {
                    offset = 20;//下次读20个字节
                    if (byBuf.Length > 3)
                    {
                        // A body starting 00 02 10 00 loses its first 6 bytes and is counted in
                        // _dCount, so 56 bytes become 50.
                        if (byBuf[0] == 0x00 && byBuf[1] == 0x02 && byBuf[2] == 0x10 && byBuf[3] == 0x00)
                        {
                            byte[] buf = new byte[byBuf.Length - 6];
                            for (int i = 6; i < byBuf.Length; i++)
                            {
                                buf[i - 6] = byBuf[i];
                            }
                            _dCount++;
                            return buf;
                        }
                        else
                        {
                            return _byBufFlag ? SetByte(byBuf) : null;//根据判断os包和lidar包决定是否插入
                        }
                    }
                    else
                    {
                        return null;//长度小于4的包丢弃不要，这样处理不影响系统
                    }
                }
                return null;
            }
            
            //插入系统的时间设备
            private void setLastTimeStamp(byte[] byBuf, bool flag, ref int offset)
            {
                // Mirrors SetByte's header and body handling. It adds each header's 20 bytes and
                // each body's array length to _readLength, so the stored offsets are file
                // positions.
                if (flag)
                {
                    Int16 length = (Int16)(byBuf[18] + (byBuf[19] << 8));
                    offset = length;//下次读包体长度
                    _readLength+=20;

                }
                else
                {
                    offset = 20;//下次读20个字节
                    _readLength+=byBuf.Length;
                    if (byBuf.Length > 3)
                    {
                        //data设备包
                        if (byBuf[0] == 0x00 && byBuf[1] == 0x02 && byBuf[2] == 0x10 && byBuf[3] == 0x00)
                        {
                            byte[] buf = new byte[byBuf.Length- 6];
                            for (int i = 6; i < byBuf.Length; i++)
                            {
                                buf[i - 6] = byBuf[i];
                            }
                            if (_lastTimeFlag)//判断时间戳是否需要获取
                            {
                                long packetTimeStamp = PacketHeader.BytesToTimeStampEx(buf, 6);
                                long tem = packetTimeStamp - _lastTimeData;
                                // A run grows while each marker packet is within 100000 µs of the
                                // previous one, and at five entries the first entry's time and
                                // offset are taken. For example, a first header at 0 with a
                                // 50-byte body gives _readLength 70, so the stored offset is 70 -
                                // 50 - 20 = 0.
                                if (Math.Abs(tem) < 100000)
                                {
                                    //保存符合条件的容器
                                    Dictionary<long, int> dic = new Dictionary<long, int>();
                                    dic.Add(packetTimeStamp, _readLength - byBuf.Length - 20);
                                    arr.Add(dic);

                                    _num++;
                                    if (arr.Count >= 5)//前五次时间间隔都要求一致才考虑计算时间戳
                                    {
                                        //第一次插入
                                        Dictionary<long, int> dic1 = arr[0] as Dictionary<long, int>;
                                        // For example, a content start of 1,000,000,000 and a
                                        // first packet time of 5,000 give a shift of 999,995,000.
                                        _lastTimeStamp = _logtimestamp - dic1.First().Key;

                                        _lastTimeData = packetTimeStamp;
                                        _lastTimeFlag = false;
                                        //第一个符合条件包的位置
                                        _readLength = dic1.First().Value;
                                        arr.Clear();
                                    }
                                }
                                else
                                {
                                    // A larger gap ends the run, and below, the packet that broke
                                    // it starts a new run if its time is positive. The first
                                    // packet in a log is compared with 0, so it usually starts the
                                    // first run here.
                                    arr.Clear();
                                    _num = 0;//间隔不到5次重新开始
                                }
                                if (_num == 0 && packetTimeStamp > 0)
                                {
                                    //保存符合条件的容器
                                    Dictionary<long, int> dic = new Dictionary<long, int>();
                                    dic.Add(packetTimeStamp, _readLength - byBuf.Length - 20);
                                    arr.Add(dic);
                                    _num++;
                                }
                                _lastTimeData = packetTimeStamp;
                            }
                        }
                    }
                }
            }

            private byte[] SetByte(byte[] byBuf)
            {
                byte[] buf = new byte[byBuf.Length + 12];
                // Rebuilds a body starting 00 02 or 00 03 into a packet 10 bytes longer. Bytes 0-1
                // hold the new length little-endian, bytes 2-3 are F0 1F, bytes 4-11 are zero, and
                // body bytes from index 2 onward land at index 12 onward. A 30-byte body becomes
                // 40 bytes starting 40, 0.
                if (byBuf[0] == 0x00 && (byBuf[1] == 0x02 || byBuf[1] == 0x03) && byBuf.Length > 3)
                {
                    buf = new byte[byBuf.Length + 10];
                    buf[0] = (byte)(buf.Length & 0xff);
                    buf[1] = (byte)((buf.Length >> 8) & 0xff);
                    buf[2] = 0xF0;
                    buf[3] = 0x1F;
                    for (int i = 0; i < 8; i++)
                    {
                        buf[i + 4] = 0x00;
                    }
                    for (int i = 2; i < byBuf.Length; i++)
                    {
                        buf[i + 10] = byBuf[i];
                    }
                    return buf;
                }
                else
                {
                    return null;
                }
            }

            private void InsertGpsPacket(FileStream fsWrite)
            {
                int gpsIndex = -1;

                // The first match binary-searches the track; after that the cursor moves forward
                // one point per insertion and past points that fell behind the packets.
                if (_mLastGpsIndex == -1)
                {
                    // Adding _lastTimeStamp to the packet time places the packet on the track's
                    // clock.
                    gpsIndex = LocateToTime(mPacketHeader.TimeStamp + _lastTimeStamp);
                }
                else
                {
                    gpsIndex = _mLastGpsIndex;
                    // Once the cursor passes the last point, no later packet in this log gets a
                    // GPS insertion.
                    if (gpsIndex > _mGpsItems.Count - 1)
                    {
                        gpsIndex = -1;
                    }
                }

                // A packet outside the track leaves the cursor at -1, so the next packet searches
                // again.
                if (gpsIndex == -1)
                {
                    return;
                } // 查找不到对应GPS条目则说明数据包超出了GPS条目之外

                // Points more than 200000 µs behind the packet are skipped, stopping at the last
                // point.
                while (gpsIndex < _mGpsItems.Count - 1 && _mGpsItems[gpsIndex].Timestamp - (mPacketHeader.TimeStamp + _lastTimeStamp) <= -200000)
                {
                    gpsIndex++;
                }

                long diff = _mGpsItems[gpsIndex].Timestamp - (mPacketHeader.TimeStamp+ _lastTimeStamp);
                // For example, a point at 1,000,000 and a packet at 900,000 give a diff of
                // 100,000, so a GPS packet is inserted. A packet at 1,300,000 gives -300,000, so
                // the loop above would already have moved past that point unless it was the last
                // one.
                if ((-200000 < diff) && (diff < 800000)) // 时差在 -200ms 到 800ms 之间
                {
                    int len = BuildInsertGps(_mGpsItems[gpsIndex], _mGpsBuffer, mPacketHeader.Length);// 构建一个视景器包，包含GPS数据

                    // 修改为当前GPS的时戳
                    PacketHeader.SetPacketTimestampToBytes(_mGpsBuffer, 0, _mGpsItems[gpsIndex].Timestamp);
                    fsWrite.Write(_mGpsBuffer, 0, len);

                    // Each point is inserted at most once per log. A point outside the window
                    // stays current for the next packet.
                    gpsIndex++;
                }

                _mLastGpsIndex = gpsIndex;
            }

            //写入GPS时间戳（UTC时间），geoidHeight 为高度
            private int BuildInsertGps(GpsItem gpsEntry, byte[] aGpsBuffer, int length)
            {
                // 包头
                Array.Copy(buffer, aGpsBuffer, LENGTH_TIMESTAMP);

                // Bytes 0-1 become 0x37, 0, which is 55 little-endian, equal to the returned
                // LENGTH_TIMESTAMP + 43. The rest of the first 12 bytes come from the buffer
                // field.
                aGpsBuffer[0] = (byte)0x37;
                aGpsBuffer[1] = 0;
                aGpsBuffer[2] = 0xEE;
                aGpsBuffer[3] = 0x1F;

                // 存入GPS数据
                int offset = LENGTH_TIMESTAMP;

                DateTime time = MSTimestampToDateTime(gpsEntry.Timestamp);
                // The time field is GetTime's seconds-of-day text, and up to 10 characters of it
                // are written.
                string timeStr = GetTime((time).TimeOfDay.ToString());

                char[] ar = timeStr.ToCharArray();
                for (int i = 0; i < 10; i++)
                {
                    if (i < ar.Length)
                    {
                        aGpsBuffer[offset++] = (byte)ar[i];
                    }
                }

                // Longitude gets a sign and loses its point. For example, 116.39712 becomes
                // +116.39712 and then +11639712, and -73.5 becomes -07350000.
                string longtitudeStr = gpsEntry.Longtitude.ToString("000.00000", System.Globalization.CultureInfo.InvariantCulture);
                if (gpsEntry.Longtitude >= 0)
                {
                    longtitudeStr = "+" + longtitudeStr;
                }
                ar = longtitudeStr.Replace(".", string.Empty).ToCharArray();
                foreach (char ch in ar)
                {
                    aGpsBuffer[offset++] = (byte)ch;
                }

                // Latitude is handled the same way, so 39.9 becomes +39.90000 and then +3990000.
                string latitude = gpsEntry.Latitude.ToString("00.00000", System.Globalization.CultureInfo.InvariantCulture);
                if (gpsEntry.Latitude >= 0)
                {
                    latitude = "+" + latitude;
                }

                ar = latitude.Replace(".", string.Empty).ToCharArray();
                foreach (char ch in ar)
                {
                    aGpsBuffer[offset++] = (byte)ch;
                }

                // Altitude keeps its point, so 43.5 becomes +00043.50.
                string altitude = (gpsEntry.Altitude).ToString("00000.00", System.Globalization.CultureInfo.InvariantCulture);
                if (gpsEntry.Altitude >= 0)
                {
                    altitude = "+" + altitude;
                }
                ar = altitude.ToCharArray();
                foreach (char ch in ar)
                {
                    aGpsBuffer[offset++] = (byte)ch;
                }

                return LENGTH_TIMESTAMP + 43;
            }

            /// <summary>
            /// Turns TimeSpan text of the form hh:mm:ss[.fffffff] into seconds of day padded to six
            /// digits, plus three fraction digits. For example, 13:05:09.1234567 gives 47109,
            /// padded to 047109, then .123 is added. Text without a fraction gets .000, and if any
            /// part fails to parse the seconds are 0.
            /// </summary>
            private string GetTime(string str)
            {

                int hour = 0;
                int minute = 0;
                int second = 0;
                long time = 0;
                string ms;
                string num = null;
                if (int.TryParse(str.Substring(0, 2), out hour)
                    && int.TryParse(str.Substring(3, 2), out minute)
                    && int.TryParse(str.Substring(6, 2), out second))
                {
                    time = hour * 3600 + minute * 60 + second;
                }
                ms = time.ToString();
                if (ms.Length < 6)
                {
                    for (int i = 0; i < (6 - ms.Length); i++)
                    {
                        num = num + "0";
                    }
                    ms = num + ms;
                }

                if (str.Length < 12)
                {
                    return ms += (".000");
                }
                else
                {
                    return ms += ("." + str.Substring(9, 3));
                }
            }

            /// <summary>
            /// 根据时间戳，定位时间最接近且小于该时戳的GPS条目。
            /// </summary>
            /// <param name="timeStamp"></param>
            /// <returns></returns>
            private int LocateToTime(long timeStamp)
            {
                // 如果时间戳超过了GPS条目所包含的时戳范围
                if (IsTimeOutOfGpsEntries(timeStamp))
                {
                    return -1;
                }

                // 开始二分查找合适的GPS条目
                int low = 0;
                // An exact match returns at once. Otherwise the range narrows, and low is returned
                // when it meets high, which may be the point after the time. For example, points
                // at 0, 1,000,000 and 2,000,000 with time 1,500,000 return index 2.
                int high = _mGpsItems.Count - 1;

                while ((low < high))
                {
                    if ((timeStamp >= _mGpsItems[low].Timestamp) && (timeStamp <= _mGpsItems[low].Timestamp))
                    {
                        return low;
                    }

                    if ((timeStamp >= _mGpsItems[high].Timestamp) && (timeStamp <= _mGpsItems[high].Timestamp))
                    {
                        return high;
                    }

                    int middle = (low + high) / 2;
                    if ((timeStamp >= _mGpsItems[middle].Timestamp) && (timeStamp <= _mGpsItems[middle].Timestamp))
                    {
                        return middle;
                    }

                    if (timeStamp < _mGpsItems[middle].Timestamp)
                    {
                        high = middle - 1;
                    }
                    else if (timeStamp > _mGpsItems[middle].Timestamp)
                    {
                        low = middle + 1;
                    }
                }

                return low;
            }

            /// <summary>
            /// 时间戳是否超出了GPS列表的范围
            /// </summary>
            /// <param name="timeStamp"></param>
            /// <returns></returns>
            private bool IsTimeOutOfGpsEntries(long timeStamp)
            {
                // 插入的时间在GPS列表之前
                if (timeStamp + 500000 < _mGpsItems[0].Timestamp)
                {
                    // With the first point at 1,000,000, a time of 400,000 falls outside and
                    // 600,000 falls inside.
                    return true;
                }
                // 插入的时间在GPS列表之后
                else if (timeStamp - 500000 > _mGpsItems[_mGpsItems.Count - 1].Timestamp)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// 根据微秒时间戳读取实际时间
            /// </summary>
            /// <param name="timestamp"></param>
            /// <returns></returns>
            public static DateTime MSTimestampToDateTime(long timestamp)
            {
                // Converts microseconds since _systemBeginTime to a DateTime. Negative values
                // clamp to MinValue and values above MaxTimestamp clamp to MaxValue. For example,
                // 1,500,000 gives 1500 ms after the base.
                if (timestamp < 0)
                {
                    return DateTime.MinValue;
                }
                else if (timestamp > MaxTimestamp)
                {
                    return DateTime.MaxValue;
                }
                else
                {
                    return _systemBeginTime.AddMilliseconds((double)timestamp / 1000);
                }
            }

            /// <summary>
            /// 写入offset时间戳包
            /// </summary>
            /// <param name="logtimestamp">log起始时间戳</param>
            /// <param name="tempTimestamp">log结束时间戳</param>
            /// <returns>时戳偏移量数据包byte数组</returns>
            private byte[] Write_Offset_Packet(long logtimestamp, long tempTimestamp)
            {
                // Builds a 47-byte packet whose first byte, 0x2f, equals that length. Bytes 6-11
                // get the start time, byte 12 is FE, bytes 13-18 get the start time again and
                // bytes 21-26 get the stop time, each through SetTimestampToBytes. Every other
                // byte is zero except 0x10 at index 3 and 0x1c at index 46.
                int pos = 0;
                int i;
                byte[] mBuf = new byte[47];
                mBuf[pos++] = 0x2f;
                mBuf[pos++] = 0x00;
                mBuf[pos++] = 0x00;
                mBuf[pos++] = 0x10;
                pos += 2;
                for (i = 0; i < 6; i++) { mBuf[pos++] = 0x00; }
                SetTimestampToBytes(mBuf, 0, logtimestamp);//添加时间戳logtimestamp;
                mBuf[pos++] = 0xfe;
                for (i = 0; i < 8; i++) { mBuf[pos++] = 0x00; }
                SetTimestampToBytes(mBuf, 7, logtimestamp);//添加时间戳logtimestamp;
                for (i = 0; i < 8; i++) { mBuf[pos++] = 0x00; }
                SetTimestampToBytes(mBuf, 15, tempTimestamp);//添加时间戳tempTimestamp;

                for (i = 0; i < 16; i++) { mBuf[pos++] = 0x00; }
                mBuf[46] = 0x1c;
                return mBuf;

            }

            /// <summary>
            /// 设置时间戳，从0开始
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="offset"></param>
            /// <param name="ts">If system begin time is 1980-01-06 00:00:00, then the maximum ts is 281712872038400000(2200-12-06 00:00:00)</param>
            public static void SetTimestampToBytes(byte[] buffer, int offset, long ts)
            {
                // 逆运算
                long next = ts / 1250L;
                // Stores ts / 1250 as six little-endian bytes from offset + 6 through offset + 11,
                // dropping bits above 48. For example, ts 2,500,000 gives 2000, written as D0 07
                // 00 00 00 00.
                double sub = (double)(ts - next * 1250L);
                sub /= 0.02543131448328495;
                int nsp = (int)sub;

                for (int i = 0; i < 6; ++i)
                {
                    buffer[i + offset + 6] = (byte)(next & 0xFF);//同步的TimeStamp
                    next >>= 8;
                }
            }


    }
}
