/*
 * Pairs a packet position with its timestamp so that a list of these sorts ascending by timestamp;
 * compared with anything else, including null, an item reports itself greater.
 */
using System;

namespace DorveTia.IO.Ipf
{
    internal class ValidPacketItem : IComparable
    {
        /// <summary>
        /// data中最原始的index
        /// </summary>
        public int packetIndex;
        /// <summary>
        /// data中的timespan，按timespan升序排列
        /// </summary>
        public long packetTimestamp;

        public int CompareTo(object obj)
        {
            if(obj is ValidPacketItem item)
            {
                //升序
                return this.packetTimestamp.CompareTo(item.packetTimestamp);
            }
            return 1;
        }
    }
}
