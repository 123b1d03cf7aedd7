/*
 * Decorator over another IReader that passes every member through unchanged except Read. Read also
 * parses GPS packets and, in offline mode, applies overrides from a .xml sidecar to them. The mode
 * is fixed in the constructor: a folder containing any .xml file means the reader is not in
 * real-play mode. Open loads the sidecar, so overrides apply only to reads after Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorveTia.IO.Ipf.Dp;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// Forwards to a random-access reader. When replaying offline (an .xml file in the log's
    /// folder), it overwrites fields of parsed GPS packets with entries from the log's .xml sidecar,
    /// as GpsSequenceStepReader does for step readers.
    /// </summary>
    public class GpsReader : IReader
    {
        /// <summary>
        /// Close and Dispose go straight to this reader, so disposing the wrapper disposes the
        /// inner reader too.
        /// </summary>
        private readonly IReader _reader;
        /// <summary>
        /// Defaults to true, so an empty file name keeps real-play mode and no sidecar is loaded.
        /// </summary>
        private readonly bool _isRealPlayModel = true;
        /// <summary>
        /// One packet object is reused; every GPS read parses over it.
        /// </summary>
        private readonly GPSPacket gpsPacket = new GPSPacket();
        /// <summary>
        /// Scratch header that PeekPacketHeader refills by ref on each GPS check.
        /// </summary>
        private PacketHeader packetHeader = new PacketHeader();
        /// <summary>
        /// Null means there are no overrides; Open sets this.
        /// </summary>
        private IList<GpsInfo> poInfos = null;

        public GpsReader(IReader reader, string fileName)
        {
            _reader = reader;
            // Only the empty string skips the check; a null name or a root path has no directory
            // and throws InvalidOperationException.
            if (fileName != "")
            {
                string directory = Path.GetDirectoryName(fileName) ?? throw new InvalidOperationException();
                // Any file in the folder whose extension is exactly ".xml" (a case-sensitive
                // comparison) counts, not only this log's sidecar.
                _isRealPlayModel = !new DirectoryInfo(directory).GetFiles().Any(f => Path.GetExtension(f.ToString()) == ".xml");
            }
        }

        public bool IsRealPlayModel => _isRealPlayModel;

        public event EventHandler<NewPacketReceivedEventArgs> NewPacketReceivedHandler
        {
            // Subscriptions are stored on the inner reader, so handlers are raised by that reader.
            add { _reader.NewPacketReceivedHandler += value; }
            remove { _reader.NewPacketReceivedHandler -= value; }
        }

        public bool Open(string fileName, bool useCache = false)
        {
            // The inner reader opens first and its result is returned; the sidecar is loaded even
            // if that open failed.
            bool opened = _reader.Open(fileName, useCache);
            // The sidecar name is the opened name plus ".xml", e.g. a.ipf becomes a.ipf.xml, while
            // the mode was decided from the constructor's file name.
            poInfos = IsRealPlayModel ? null : GpsSequenceStepReader.ReadFillGPSPoints(fileName + ".xml");
            return opened;
        }

        public int Read(int index, ref byte[] data, int beginIndex)
        {
            // Lengths of zero or below are returned at once with no GPS handling.
            int readLen = _reader.Read(index, ref data, beginIndex);
            // The header is peeked at the same index, and only valid GPS message IDs go on to be
            // parsed.
            if (readLen > 0 && _reader.PeekPacketHeader(ref packetHeader, index)
                && PacketHeader.IsGPSValidMessageId(packetHeader.MessageId))
            {
                // The GPS body starts 12 bytes past beginIndex, after the DLF packet header.
                GPSPacket.Parse(gpsPacket, data, beginIndex + 12, packetHeader);
                if (poInfos != null)
                {
                    // Every matching entry is applied in list order, so for duplicate offsets the
                    // last entry wins.
                    foreach (GpsInfo item in poInfos)
                    {
                        // Entries are matched by the packet's file offset, not by its index or
                        // timestamp.
                        if (packetHeader.Offset == item.FileOffset)
                        {
                            GPSPacket.SetGpsPacket(gpsPacket, item);
                        }
                    }
                }
            }
            // The length from the inner reader is returned whether or not an override was applied.
            return readLen;
        }

        /// <summary>
        /// The members below forward directly to the wrapped reader.
        /// </summary>
        public void Dispose() => _reader.Dispose();
        public void Close() => _reader.Close();
        public bool Opened => _reader.Opened;
        public bool Closed => _reader.Closed;
        public string FileName => _reader.FileName;
        public string SourceFile => _reader.SourceFile;
        public int TotalPackets => _reader.TotalPackets;
        public int Count() => _reader.Count();
        public bool PeekPacketHeader(ref PacketHeader header, int index) => _reader.PeekPacketHeader(ref header, index);
        public int GotoTimestamp(long timeStamp) => _reader.GotoTimestamp(timeStamp);
        public int SetFilter(IpfFilterCondition filterCondition) => _reader.SetFilter(filterCondition);
        public void SetFilterOff() => _reader.SetFilterOff();
        public void ProcessFilterComplete() => _reader.ProcessFilterComplete();
        public bool IsFiltered => _reader.IsFiltered;
        public int GetIndexOfFilterPacket() => _reader.GetIndexOfFilterPacket();
        public long BeginTimestamp(bool reload = false) => _reader.BeginTimestamp(reload);
        public long EndTimestamp() => _reader.EndTimestamp();
        public long OriginalBeginTimestamp() => _reader.OriginalBeginTimestamp();
        public long OriginalEndTimestamp() => _reader.OriginalEndTimestamp();
        public long FirstBlockEndTime() => _reader.FirstBlockEndTime();
        public DateTime BeginTime => _reader.BeginTime;
        public DateTime EndTime => _reader.EndTime;
        public DateTime GetRecordTime() => _reader.GetRecordTime();
        public long GetComputerTime() => _reader.GetComputerTime();
        public long GetTimeOffset() => _reader.GetTimeOffset();
        public byte GetVersion() => _reader.GetVersion();
        public byte GetSourceFileTypes() => _reader.GetSourceFileTypes();
        public byte[] GetId() => _reader.GetId();
        public byte[] GetImsi() => _reader.GetImsi();
        public long GetGpsDistance() => _reader.GetGpsDistance();
        public Dictionary<ushort, int> LogCodes => _reader.LogCodes;
        public long GetSourceFileSize() => _reader.GetSourceFileSize();
        public uint GetLastPacketOffset() => _reader.GetLastPacketOffset();
        public bool IsSourceFileExist() => _reader.IsSourceFileExist();
        public string GetFilterIpxName(string fileName) => _reader.GetFilterIpxName(fileName);
        public int BeginLongitude => _reader.BeginLongitude;
        public int BeginLatitude => _reader.BeginLatitude;
        public int EndLongitude => _reader.EndLongitude;
        public int EndLatitude => _reader.EndLatitude;
        public bool IsOtaSibMessage(byte[] data, int offset, short length) => _reader.IsOtaSibMessage(data, offset, length);
        public int ReadSib(int index, byte[] data, ref List<SibMessage> sibMessages, out ushort messageId)
            => _reader.ReadSib(index, data, ref sibMessages, out messageId);
    }
}
