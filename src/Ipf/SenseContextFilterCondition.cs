/*
 * Runs a caller's filter callback over packet headers and records the accepted packets' positions
 * in indexMap, so filtered position n maps to the nth accepted packet. It also keeps
 * per-message-ID counts of those packets. Filtering is incremental: NextFilterIndex persists
 * between calls until Reset.
 */
using DorveTia.IO.Packet;

namespace DorveTia.IO.Ipf
{
    public class SenseContextFilterCondition : IpfFilterCondition
    {
        private readonly IReader _innerReader;

        public IpfFilterCondition OriginalCondition;
        private System.Threading.Thread _filterThread;

        private System.Collections.Generic.IList<int> indexMap = new System.Collections.Generic.List<int>();
        private int NextFilterIndex = 0;

        public System.Collections.Generic.Dictionary<ushort,int> FilterLogCodes = new System.Collections.Generic.Dictionary<ushort, int>();

        public SenseContextFilterCondition(IpfFilterCondition condition, IReader reader)
        {
            _innerReader = reader;
            OriginalCondition = condition;
        }

        public void Reset()
        {
            indexMap.Clear();
            NextFilterIndex = 0;
            FilterLogCodes.Clear();
        }

        public void UpdateFilterInfo(int totalPackets)
        {
            // Marks this thread as the filtering one, so MapFiteredIndex passes indices through
            // unchanged. A FilterableReader peeking through this same condition would otherwise be
            // mapped against the partial indexMap. The mark is cleared in finally, even on
            // exceptions.
            _filterThread = System.Threading.Thread.CurrentThread;

            try
            {
                var context = new PacketFilterContext();
                for (; NextFilterIndex < totalPackets; NextFilterIndex++)
                {
                    var packetHeader = new PacketHeader();
                    if (!_innerReader.PeekPacketHeader(ref packetHeader, NextFilterIndex))
                        continue;

                    context.Index = NextFilterIndex;
                    context.Header = packetHeader;

                    // A null callback accepts nothing. Cancel stops the loop before the current
                    // packet is added, and breaking skips the increment, so the next call
                    // re-examines that packet.
                    if (OriginalCondition.Callback?.Invoke(context) == true)
                    {
                        if (context.Cancel)
                            break;

                        lock (indexMap)
                        {
                            indexMap.Add(NextFilterIndex);

                            if (!FilterLogCodes.TryGetValue(packetHeader.MessageId, out int count))
                            {
                                count = 1;
                            }
                            else count++;
                            FilterLogCodes[packetHeader.MessageId] = count;
                        }
                    }

                    if (context.Cancel)
                        break;
                }
            }
            finally
            {
                _filterThread = null;
            }
        }

        bool IsFilterUpdating => _filterThread == System.Threading.Thread.CurrentThread;

        /// <summary>
        /// Example: with indexMap [4, 9, 12], index 1 gives 9, and index 3 or -1 gives -1.
        /// </summary>
        public int MapFiteredIndex(int index)
        {
            if (IsFilterUpdating)
                return index;

            if (index > indexMap.Count - 1 || index < 0)
                return -1;

            return indexMap[index];
        }

        public int FilteredTotalPackets => indexMap.Count;
    }
}
