/*
 * Plain data holder for a file's packet total, begin and end timestamps, time offset and
 * per-logcode counts.
 */
using System.Collections.Generic;

namespace DorveTia.IO.Ipf
{
    public class IpfHeaderKeyInfo
    {
        public int TotalPackets;
        public long BeginTimestamp;
        public long EndTimestamp;
        public long TimeOffset;
        public Dictionary<ushort, int> LogcodeNumsDictionary;
    }
}
