/*
 * Counts, block by block, the packets whose message IDs match a filter condition, so that the N-th
 * matching packet can be traced to its block. Initialize sets the condition and clears the
 * previous run. DoFilter or UpdateFilter then runs once per block in ascending block order and
 * stores the running total at that block's number in BlockPacketNum. GetBlockIndex and
 * GetPacketCountBeforeBlock read these nondecreasing totals.
 */
using System;

namespace DorveTia.IO.Ipf
{
    class FilterHelper
    {
        public FilterHelper()
        {
            // One slot per block number, so block numbers must fall in 0 to 65535.
            BlockPacketNum = new int[65536];
        }
        /// <summary>
        /// パケットフィルタ条件の初期化
        /// </summary>
        public void Initialize(IpfFilterCondition filterCondition)
        {
            this.filterCondition = filterCondition;
            filterCount = 0;

            if (beginBlockNo != -1)
            {
                for (int i = beginBlockNo; i < endBlockNo; i++)
                {
                    BlockPacketNum[i] = 0;
                }
            }

            filterCountLastBlock = 0;
            beginBlockNo = -1;
            endBlockNo = -1;
            lastBlockIndex = -1;
            IsCompleted = false;
        }

        /// <summary>
        /// Cumulative match count up to and including each block; for example, blocks 3, 4 and 5
        /// holding 2, 3 and 4 matches store 2, 5 and 9.
        /// </summary>
        internal int[] BlockPacketNum;
        private IpfFilterCondition filterCondition;
        
        internal int filterCount;
        internal int filterCountLastBlock;
        internal int beginBlockNo = -1;
        internal int endBlockNo = -1;
        internal int lastBlockIndex;
        internal bool IsCompleted;

        /// <summary>
        /// Finds the block that holds the zero-based index-th matching packet and returns the
        /// matches before that block through indexInPrior. With totals 2, 5 and 9 at blocks 3 to 5,
        /// index 6 is not below 2, so left becomes 5 and the result is block 5 with indexInPrior 5,
        /// making 6 - 5 = 1 the position inside block 5.
        /// </summary>
        internal int GetBlockIndex(int index, out int indexInPrior)
        {
            indexInPrior = 0;
            if (index > filterCount) return -1;   

            if (beginBlockNo == -1) return -1;

            int left = beginBlockNo;
            int right = endBlockNo;

            if (BlockPacketNum[left] > index)
            {
                indexInPrior = 0;
                return left;
            }

            // The block in lastBlockIndex is checked first, so repeated lookups within one block
            // skip the binary search.
            if (lastBlockIndex > 0 && BlockPacketNum[lastBlockIndex - 1] <= index && BlockPacketNum[lastBlockIndex] > index)
            {
                indexInPrior = BlockPacketNum[lastBlockIndex - 1];
                return lastBlockIndex;
            }
            while(left<right)
            {
                int middle = (left + right) / 2;

                if (BlockPacketNum[middle] > index && BlockPacketNum[middle - 1] <= index)
                {
                    indexInPrior = BlockPacketNum[middle - 1];
                    return middle;
                }
                if (BlockPacketNum[middle] <= index)
                    left = middle + 1;
                else
                    right = middle - 1;
            }

            if (right - 1 >= 0)
            {
                indexInPrior = BlockPacketNum[right - 1];
            }
            return right;
        }
      
        /// <summary>
        /// Stops scanning at the first zero key. Unlike UpdateFilter, it writes endBlockNo and the
        /// total for every block, so a null block or one not found in the segment repeats the
        /// previous total.
        /// </summary>
        public void DoFilter(FileInfo.BlockIndex block, int blockIndex, bool foundInSegment)
        {
            if (foundInSegment && block != null)
            {
                bool isFiltered = false;
                for (int i = 0; i < block.MessageIds.Count; i++)
                {
                    ushort key = block.MessageIds.Keys[i];
                    if (key == 0)
                        break;
                    if (filterCondition.MessageIds.Contains(key))
                    {
                        filterCount += block.MessageIds.Values[i];
                        isFiltered = true;
                    }
                }
                if (isFiltered)
                {
                    //初見のブロックを保持しておく
                    if (beginBlockNo == -1 && filterCount > 0)
                    {
                        beginBlockNo = blockIndex;
                    }
                }
            }
            endBlockNo = blockIndex;
            BlockPacketNum[blockIndex] = filterCount;
        }
        /// <summary>
        /// Counts the same way as DoFilter, but a null block changes nothing, and endBlockNo moves
        /// only to blocks that had a match.
        /// </summary>
        public void UpdateFilter(FileInfo.BlockIndex block, int blockNo)
        {
            if (block == null) return;

            bool isFiltered = false;

            for (int i = 0; i < block.MessageIds.Count; i++)
            {
                ushort key = block.MessageIds.Keys[i];
                if (key == 0)
                    break;
                if (filterCondition.MessageIds.Contains(key))
                {
                    filterCount += block.MessageIds.Values[i];
                    isFiltered = true;
                }
            }
            if (isFiltered)
            {
                //初見のブロックを保持しておく
                if (beginBlockNo == -1 && filterCount > 0)
                {
                    beginBlockNo = blockNo;
                }

                endBlockNo = blockNo;              
            }
            BlockPacketNum[blockNo] = filterCount;
            
        }

        /// <summary>
        /// Reads the total stored for the previous block, which is the number of matches before
        /// blockno; block 0 returns 0.
        /// </summary>
        public int GetPacketCountBeforeBlock(int blockno)
        {
            if (blockno > 0)
            {
                return BlockPacketNum[blockno - 1];
            }
            return 0;
        }

    }
}
