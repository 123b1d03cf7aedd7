/*
 * Passes nearly every call to an inner ISequenceStepReader and adds GPS correction for offline
 * playback. The constructor leaves real-play mode when the IPF file's directory holds any .xml
 * file. Open then loads correction records from the IPF name plus .xml. Each Read that lands on a
 * GPS message parses it into the reused gpsPacket and applies the record whose FileOffset equals
 * the header's offset. Dispose also deletes the extensionless file beside the IPF once a .skz of
 * that name exists and ZipUtil reports it done.
 */
using System.Collections.Generic;
using DorveTia.IO.Ipf.Dp;
using DorveTia.IO.Packet;
using System.IO;

namespace DorveTia.IO.Ipf
{
    public class GpsSequenceStepReader : ISequenceStepReader
    {
        private string _filePath;
        private ISequenceStepReader _iSequenceStepReader;

        /// <summary>
        /// True by default; only the constructor clears it, so the mode is fixed for the life of
        /// the instance.
        /// </summary>
        public bool IsRealPlayModel => _isRealPlayModel;
        private bool _isRealPlayModel = true;
        /// <summary>
        /// One instance is reused for every GPS packet, and each Read overwrites it.
        /// </summary>
        private readonly GPSPacket gpsPacket = new GPSPacket();

        DirectoryInfo directoryInfo = null;
        PacketHeader packetHeader = new PacketHeader();
        System.IO.FileInfo[] fileInfos = null;
        IList<GpsInfo> poInfos = null;
        public GpsSequenceStepReader(ISequenceStepReader iSequenceStepReader, string filePath)
        {
            _iSequenceStepReader = iSequenceStepReader;
            _filePath = filePath;
            // An empty path keeps real-play mode. Otherwise GetDirectoryName must not return null,
            // or InvalidOperationException is thrown. Any file in the folder whose extension is
            // exactly ".xml", compared case-sensitively, counts, whether or not it belongs to this
            // IPF.
            if(_filePath!="")
            {
                directoryInfo = new DirectoryInfo(Path.GetDirectoryName(filePath) ?? throw new System.InvalidOperationException());
                fileInfos = directoryInfo.GetFiles();
                foreach (System.IO.FileInfo f in fileInfos)
                {
                    if (Path.GetExtension(f.ToString()) == ".xml")
                    {
                        _isRealPlayModel = false;
                        break;
                    }
                }
            }
        }

        public void Dispose()
        {
            // For dir\a.ipf the candidates are dir\a and dir\a.skz. The inner reader is disposed
            // first, and a failed delete is ignored.
            string currentFilePath = Path.GetDirectoryName(_filePath)+"\\"+Path.GetFileNameWithoutExtension(_filePath);
            string currentFilePathskz = currentFilePath+".skz";
            _iSequenceStepReader.Dispose();
            if (File.Exists(currentFilePathskz) && DorveTia.IO.Converter.GPS.ZipUtil.IsZipFileDone(currentFilePathskz))
            {
                if (File.Exists(currentFilePath))
                {
                    try
                    {
                        File.Delete(currentFilePath);
                    }
                    catch(System.Exception)
                    {

                    }
					
                }
            }
        }

        /// <summary>
        /// Must run before Read for corrections to apply. poInfos stays null in real-play mode or
        /// when the .xml file is missing, and Read then skips correction.
        /// </summary>
        public void Open(string ipfFileName, bool shareMode = false)
        {
            _iSequenceStepReader.Open(ipfFileName, shareMode);
            poInfos = ReturnGpsInfoList(ipfFileName);
        }

        public bool IsOpened()
            => _iSequenceStepReader.IsOpened();

        public bool IsFirstPacket()
            => _iSequenceStepReader.IsFirstPacket();

		public long GetTimestampByOffset(long offset)
            => _iSequenceStepReader.GetTimestampByOffset(offset);

        public bool VerifySignuare()
            => _iSequenceStepReader.VerifySignuare();

        public bool HasNext()
            => _iSequenceStepReader.HasNext();

        public int Next()
            => _iSequenceStepReader.Next();

        public int Read(ref byte[] data, int beginIndex)
        {
            // The header is peeked right after the read, and it decides whether data is treated as
            // a GPS message.
            int readLen = _iSequenceStepReader.Read(ref data, beginIndex);
            _iSequenceStepReader.PeekPacketHeader(ref packetHeader);
            if (PacketHeader.IsGPSValidMessageId(packetHeader.MessageId))
            {
                GPSPacket.Parse(gpsPacket, data, 12, packetHeader);
                if(!IsRealPlayModel)
                {
                    if (poInfos != null)
                    {
                        // Every record with a matching offset is applied in list order, so the
                        // last one wins; the scan is linear in the number of records for each GPS
                        // packet.
                        foreach (GpsInfo item in poInfos)
                        {
                            if (packetHeader.Offset == item.FileOffset)
                            {
                                GPSPacket.SetGpsPacket(gpsPacket, item);
                            }
                        }
                    }
                }
            }
            return readLen;
        }
        /// <summary>
        /// 根据离席回放还是实时真实回放，覆盖gpspacket包信息来取得gps信息
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        IList<GpsInfo> ReturnGpsInfoList(string fileName)
        {
            // The records come from the IPF name with .xml appended, not from whichever .xml file
            // the constructor found.
            if(!IsRealPlayModel)
            {
                string gpsFile = fileName + ".xml";
                return ReadFillGPSPoints(gpsFile);
            }
            return null;
        }

        /// <summary>
        /// Reads comma-separated text, not XML. Each line with exactly ten fields becomes one
        /// record, taken in the order LogCode, Long, Lat, Source, Speed, Altitude, Time, FileName,
        /// FileOffset, CurrentPacketIndex; other lines are skipped. A missing file gives null and
        /// an empty file gives an empty list. A malformed number throws from Parse, which uses the
        /// current culture.
        /// </summary>
        internal static IList<GpsInfo> ReadFillGPSPoints(string fillGPSInfoFile)
        {
            List<GpsInfo> infos = new List<GpsInfo>();
            if (!File.Exists(fillGPSInfoFile))
                return null;
            // Disposing the StreamReader also closes this stream.
            FileStream fs = new FileStream(fillGPSInfoFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (StreamReader rdTemp = new StreamReader(fs))
            {
                while (rdTemp.Peek() > 0)
                {
                    string sLineGPS = rdTemp.ReadLine();
                    string[] sValue = sLineGPS.Split(',');
                    if (sValue.Length == 10)
                    {
                        GpsInfo n = new GpsInfo();
                        n.LogCode = ushort.Parse(sValue[0]);
                        n.Long = double.Parse(sValue[1]);
                        n.Lat = double.Parse(sValue[2]);
                        n.Source = int.Parse(sValue[3]);
                        n.Speed = int.Parse(sValue[4]);
                        n.Altitude = double.Parse(sValue[5]);
                        n.Time = long.Parse(sValue[6]);
                        n.FileName = sValue[7];
                        n.FileOffset = uint.Parse(sValue[8]);
                        n.CurrentPacketIndex = int.Parse(sValue[9]);
                        infos.Add(n);
                    }

                }

            }
            return infos;
        }

        public bool PeekPacketHeader(ref PacketHeader header)
            => _iSequenceStepReader.PeekPacketHeader(ref header);

        public int GotoTimestamp(long timeStamp)
            => _iSequenceStepReader.GotoTimestamp(timeStamp);

        public int CurrentIndex
        {
            get
            {
                return _iSequenceStepReader.CurrentIndex;
            }
        }
        public bool Closed
        {
            get
            {
                return _iSequenceStepReader.Closed;
            }
        }

        public bool IsFiltered
        {
            get
            {
                return _iSequenceStepReader.IsFiltered;
            }
        }

        public int TotalPackets
        {
            get
            {
                return _iSequenceStepReader.TotalPackets;
            }
        }

        public int Count()
            => _iSequenceStepReader.Count();

        public System.DateTime GetRecordTime()
            => _iSequenceStepReader.GetRecordTime();

        public long BeginTimestamp()
            => _iSequenceStepReader.BeginTimestamp();

        public long EndTimestamp()
            => _iSequenceStepReader.EndTimestamp();

        public long GetTimestampByIndex(int index)
            => _iSequenceStepReader.GetTimestampByIndex(index);

        public int GetCountOfMessageId(ushort messageid)
            => _iSequenceStepReader.GetCountOfMessageId(messageid);

        public ushort[] GetAllMessageIds()
            => _iSequenceStepReader.GetAllMessageIds();

        public byte[] GetId()
            => _iSequenceStepReader.GetId();

        public System.DateTime BeginTime { get => _iSequenceStepReader.BeginTime; }
        public System.DateTime EndTime { get => _iSequenceStepReader.EndTime; }
        public string FileName { get => _iSequenceStepReader.FileName; }
        public byte[] GetImsi()
            => _iSequenceStepReader.GetImsi();

        public Dictionary<ushort, int> LogCodes { get => _iSequenceStepReader.LogCodes; } 

        public void Close()
            => _iSequenceStepReader.Close();

        public void Reset()
            => _iSequenceStepReader.Reset();

        public long GetFilePosition()
            => _iSequenceStepReader.GetFilePosition();

        public long GetComputerTime()
            => _iSequenceStepReader.GetComputerTime();

        public long GetTimeOffset()
            => _iSequenceStepReader.GetTimeOffset();

        public byte GetVersion()
            => _iSequenceStepReader.GetVersion();
    }
}
