/*
 * Carries one packet's index and header to a packet-filter callback, and lets that callback set
 * Cancel to end the packet search.
 */
using System;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    ///  IoXReader.FilterPacketコールバックデリゲートで使われている。
    /// </summary>
    public class PacketFilterContext
    {
        public Int32 Index
        {
            get;
            set;
        }
        public DorveTia.IO.Packet.PacketHeader Header
        {
            get;
            set;
        }
        /// <summary>
        /// パケット検索をキャンセルするか
        /// </summary>
        public bool Cancel
        {
            get;
            set;
        }
    }
}
