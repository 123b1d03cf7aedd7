using System;
using System.Collections.Generic;
using System.Linq;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf.v4
{
    /// <summary>
    /// Forward reading of a v4 index: a cursor over the packet numbers of an IpfReaderV4. A v4
    /// index holds no packets of its own, so every record stepped over is a data packet.
    /// </summary>
    public class IpfSequenceStepReaderV4 : ISequenceStepReader
    {
        private readonly IpfReaderV4 reader = new IpfReaderV4();
        private PacketHeader header = new PacketHeader();
        private int currentIndex;

        /// <summary>
        /// The index is written whole when its writer closes, so share mode changes nothing.
        /// </summary>
        public void Open(string ipfFileName, bool shareMode = false)
        {
            reader.Open(ipfFileName);
            currentIndex = 0;
        }

        public bool IsOpened() => reader.Opened;

        public bool IsFirstPacket() => currentIndex == 0;

        /// <summary>
        /// Timestamp of the packet at that offset of the data file; -1 when none is there.
        /// </summary>
        public long GetTimestampByOffset(long offset) => reader.GetTimestampByOffset(offset);

        public bool VerifySignuare() => reader.VerifySignuare();

        public bool HasNext() => currentIndex < reader.Count();

        public int Next()
        {
            if (!reader.PeekPacketHeader(ref header, currentIndex))
            {
                return -1;
            }
            currentIndex++;
            return header.Length;
        }

        public int Read(ref byte[] data, int beginIndex) => reader.Read(currentIndex, ref data, beginIndex);

        public bool PeekPacketHeader(ref PacketHeader packetHeader) => reader.PeekPacketHeader(ref packetHeader, currentIndex);

        public int GotoTimestamp(long timeStamp)
        {
            int index = reader.GotoTimestamp(timeStamp);
            if (index >= 0)
            {
                currentIndex = index;
            }
            return index;
        }

        /// <summary>
        /// Moves to the packet and on to the first one with a valid time, as the v3 reader does;
        /// returns its timestamp, -1 for an index outside the file.
        /// </summary>
        public long GetTimestampByIndex(int index)
        {
            if (index < 0 || index >= reader.Count())
            {
                return -1;
            }
            for (currentIndex = index; reader.PeekPacketHeader(ref header, currentIndex); currentIndex++)
            {
                if (PacketHeader.IsTimeValidMessageId(header.MessageId) || currentIndex == reader.Count() - 1)
                {
                    return header.TimeStamp;
                }
            }
            return -2;
        }

        /// <summary>
        /// Offset of the current packet in the data file; the end of the last packet after it.
        /// </summary>
        public long GetFilePosition() => reader.PeekPacketHeader(ref header, currentIndex) ? header.Offset : reader.GetLastPacketOffset();

        public void Reset() => currentIndex = 0;

        public int CurrentIndex => currentIndex;

        public bool Closed => reader.Closed;

        public bool IsFiltered => false;

        public int TotalPackets => reader.TotalPackets;

        public int Count() => reader.Count();

        public int GetCountOfMessageId(ushort messageid) => LogCodes != null && LogCodes.TryGetValue(messageid, out int count) ? count : 0;

        public ushort[] GetAllMessageIds() => LogCodes?.Keys.ToArray();

        public Dictionary<ushort, int> LogCodes => reader.LogCodes;

        public DateTime GetRecordTime() => reader.GetRecordTime();

        public long BeginTimestamp() => reader.BeginTimestamp();

        public long EndTimestamp() => reader.EndTimestamp();

        public DateTime BeginTime => reader.BeginTime;

        public DateTime EndTime => reader.EndTime;

        public string FileName => reader.FileName;

        public byte[] GetId() => reader.GetId();

        public byte[] GetImsi() => reader.GetImsi();

        public long GetComputerTime() => reader.GetComputerTime();

        public long GetTimeOffset() => reader.GetTimeOffset();

        public byte GetVersion() => reader.GetVersion();

        public void Close() => reader.Close();

        public void Dispose() => reader.Dispose();
    }
}
