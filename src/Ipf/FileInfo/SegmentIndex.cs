/*
 * Holds a segment index record: a fixed part with 4-byte message-id records (2-byte id, 2-byte
 * count) and 256 4-byte block index offsets, mirrored into a sorted list and an int array.
 * FromBytes converts bytes into FixedPart and decodes both tables, reusing the caller's instance
 * when one is given. FillMessageId and FillBlockIndexOffsets write the collections back into
 * FixedPart. Verfiy checks the decoded fixed part for a block count in range, a non-negative start
 * offset and nonzero offsets. ReInitialize resets the message counts and block number so the
 * instance can be reused.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DorveTia.IO.Ipf.FileInfo
{
    internal class SegmentIndex
    {
        public SegmentIndexFixedPart FixedPart;
        /// <summary>
        /// Sorted by id, so records are written in ascending id order; counts are 16-bit.
        /// </summary>
        public SortedList<ushort, ushort> MessageIds;
        public int[] BlockIndexOffsets;
        /// <summary>
        /// Reset only by ReInitialize; nothing else in this class reads or advances it.
        /// </summary>
        public int CurrentBlockNo;

        public SegmentIndex()
        {
            MessageIds = new SortedList<ushort, ushort>();
            BlockIndexOffsets = new int[Constants.BlockNumInSegment];
            FixedPart.PacketMessageId = (ushort)Constants.MessageId_SegmentIndex;
            FixedPart.PacketLength = (ushort)Constants.SegmentIndexSize;
            FixedPart.BeginLatitude = Int32.MinValue;
            FixedPart.BeginLongitude = Int32.MinValue;
            FixedPart.EndLatitude = Int32.MinValue;
            FixedPart.EndLongitude = Int32.MinValue;
        }


        public unsafe bool Verfiy()
        {
            // Count may range from 0 to BlockNumInSegment (256) inclusive.
            if (FixedPart.Count < 0 ||
                FixedPart.Count > Constants.BlockNumInSegment)
            {
                return false;
            }

            if (FixedPart.StartOffset < 0)
            {
                return false;
            }
            int offset = 0;
            // Checks the first Count block offsets, 4 bytes each: for example, Count 3 checks
            // bytes 0 to 11, and any zero offset among them fails. Count 0 skips the loop and
            // passes.
            while (offset < FixedPart.Count*4)
            {
                fixed (byte* blockOffsets = this.FixedPart.BlockOffsets)
                {
                    int value = (blockOffsets[offset++] +
                        (blockOffsets[offset++] << 8) +
                        (blockOffsets[offset++] << 16) +
                        (blockOffsets[offset++] << 24));
                    if (value == 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static SegmentIndex FromBytes(byte[] data, int offset, ref SegmentIndex segment)
        {
            // A null segment is replaced by a new instance, which reaches the caller through the
            // ref parameter as well as through the return value.
            if (segment == null)
            {
                segment = new SegmentIndex();
            }
            segment.FixedPart = (SegmentIndexFixedPart)
                DorveTia.IO.Marshal.StructConverter.BytesToStruct(data, offset, typeof(SegmentIndexFixedPart));
            // MessageIdsFromBytes clears the list itself, so a reused instance does not carry old
            // counts. BlockIndexOffsets is not cleared, so entries past the first zero keep
            // earlier values.
            segment.MessageIdsFromBytes();
            segment.BlockIndexOffsetsFromBytes();
            return segment;
        }

        public unsafe void FillMessageId()
        {
            int offset = 0;
            int msgId = 0;
            int index = 0;
            // Each entry becomes 4 bytes: id 0x1234 with count 7 is written as 34 12 07 00.
            foreach (var item in MessageIds)
            {
                msgId = item.Key;
                fixed (byte* messageIds = this.FixedPart.MessageIds)
                {
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                    msgId >>= 8;
                    messageIds[offset++] = (byte)(msgId & 0xFF);

                    msgId = item.Value;
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                    msgId >>= 8;
                    messageIds[offset++] = (byte)(msgId & 0xFF);
                }

                index++;
                if (index >= Constants.MessageIdCount)
                    break;
            }
            // Pads the rest of the table with zero records up to MessageIdCount, 16384 bytes in
            // all, so the reader stops at the first unused slot.
            while (index < Constants.MessageIdCount)
            {
                fixed (byte* messageIds = this.FixedPart.MessageIds)
                {
                    messageIds[offset++] = 0x00;
                    messageIds[offset++] = 0x00;
                    messageIds[offset++] = 0x00;
                    messageIds[offset++] = 0x00;
                }
                index++;
            }
        }

        public unsafe void MessageIdsFromBytes()
        {
            MessageIds.Clear();
            int msgId, count;
            int offset = 0;
            int i = 0;
            // Reads until MessageIdCount records have been read or a zero id appears.
            while (i < Constants.MessageIdCount)
            {
                fixed (byte *messageIds = this.FixedPart.MessageIds)
                {
                    msgId = messageIds[offset++] + (messageIds[offset++] << 8);
                    count = messageIds[offset++] + (messageIds[offset++] << 8);
                }
                if (msgId == 0)
                    break;

                // A repeated id adds to the existing count instead of being ignored, e.g. 3 and
                // then 4 give 7. The ushort sum wraps past 65535 in the default unchecked context.
                if (MessageIds.ContainsKey((ushort)msgId))
                    MessageIds[(ushort)msgId] += (ushort)count;
                else
                {
                    MessageIds.Add((ushort)msgId, (ushort)count);
                }

                i++;
            }
        }

        public unsafe void FillBlockIndexOffsets()
        {
            int offset = 0;
            int tmp = 0;
            // All 256 slots are written, zeros included.
            foreach (var item in BlockIndexOffsets)
            {
                fixed (byte *blockOffsets = this.FixedPart.BlockOffsets)
                {
                    tmp = item;
                    blockOffsets[offset++] = (byte)(tmp & 0xFF);
                    tmp >>= 8;
                    blockOffsets[offset++] = (byte)(tmp & 0xFF);
                    tmp >>= 8;
                    blockOffsets[offset++] = (byte)(tmp & 0xFF);
                    tmp >>= 8;
                    blockOffsets[offset++] = (byte)(tmp & 0xFF);
                }
            }
        }

        public unsafe void BlockIndexOffsetsFromBytes()
        {
            int offset = 0;
            int tmp = 0;
            int i = 0;
            while (i < Constants.BlockNumInSegment)
            {
                fixed (byte *blockOffsets = this.FixedPart.BlockOffsets)
                {
                    tmp = (blockOffsets[offset++] + (blockOffsets[offset++] << 8) + 
                        (blockOffsets[offset++] << 16) + (blockOffsets[offset++] << 24));
                }
                // The first zero offset ends the used slots.
                if (tmp == 0)
                    break;
                BlockIndexOffsets[i] = tmp;
                i++;
            }
        }

        public void ReInitialize()
        {
            // FixedPart and BlockIndexOffsets keep their values; only the message counts and the
            // block number are reset.
            MessageIds.Clear();
            CurrentBlockNo = 0;
        }
    }
}
