/*
 * Reads and writes one block index record: a fixed part converted from bytes by StructConverter,
 * followed by 3-byte message-id entries. Each entry is a 2-byte little-endian id and a 1-byte
 * count. FromBytes fills FixedPart first and then MessageIds, and it can reuse an existing
 * instance. FillMessageId writes MessageIds back into a caller's buffer in ascending id order.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DorveTia.IO.Ipf.FileInfo
{
    internal class BlockIndex
    {
        public BlockIndexFixedPart FixedPart;
        /// <summary>
        /// Sorted by id, so FillMessageId writes entries in ascending id order; the byte value
        /// limits each count to 255.
        /// </summary>
        public SortedList<ushort, byte> MessageIds;

        public BlockIndex()
        {
            MessageIds = new SortedList<ushort, byte>();
            FixedPart.PacketMessageId = (ushort)Constants.MessageId_BlockIndex;
            FixedPart.PacketLength = (short)Constants.BlockIndexSize;
            // Coordinates start at Int32.MinValue rather than zero, so they differ from a real
            // zero coordinate.
            FixedPart.BeginLatitude = Int32.MinValue;
            FixedPart.BeginLongitude = Int32.MinValue;
            FixedPart.EndLatitude = Int32.MinValue;
            FixedPart.EndLongitude = Int32.MinValue;
        }

        public static BlockIndex FromBytes(byte[] data, int offset, int length, BlockIndex block)
        {
            if (block == null)
            {
                block = new BlockIndex();
            }
            else
            {
                block.MessageIds.Clear();
            }
            block.FixedPart = (BlockIndexFixedPart)
                DorveTia.IO.Marshal.StructConverter.BytesToStruct(data, offset, typeof(BlockIndexFixedPart));
            block.MessageIdsFromBytes(data, offset, length);
            return block;
        }

        private void MessageIdsFromBytes(byte[] data, int offset, int length)
        {
            MessageIds.Clear();
            // Entries start right after the 48-byte fixed part. length is compared against this
            // absolute position in data, so it acts as the end index of the record rather than a
            // count measured from offset.
            int i = Constants.MessageIdOffsetInBlock + offset;

            int msgId = 0;
            uint count;
            while (i < length)
            {
                // Operands evaluate left to right, so the first byte is the low byte: bytes 34 12
                // 05 give id 0x1234 with count 5. A zero id ends the list early.
                msgId = (int)(data[i++] + (data[i++] << 8));
                count = data[i++];
                if (msgId == 0)
                    break;

                // A repeated id keeps the first count read.
                if (!MessageIds.ContainsKey((ushort)msgId))
                    MessageIds.Add((ushort)msgId, (byte)count);
            }
        }

        // offset 参数是指 此buffer 要写的 offset数值。 也就是应该从哪个偏移开始写入．
        // 返回值是指 所写入的byte数量．
        public int FillMessageId(ref byte[] buffer, int offset)
        {
            // The buffer needs 3 * MessageIds.Count bytes free from offset: 255 entries need 765
            // bytes, which with the 48-byte fixed part gives MaxBlockIndexSize of 813.
            int index = offset;
            int tmp = 0;
            int count = 0;
            foreach (var item in MessageIds)
            {
                tmp = item.Key;
                buffer[index++] = (byte)(tmp & 0xFF);
                tmp >>= 8;
                buffer[index++] = (byte)(tmp & 0xFF);
                tmp = item.Value;
                buffer[index++] = (byte)(tmp & 0xFF);
                count++;
            }

            return count * 3;
        }

        public void ReInitialize()
        {
            // Only the id list is cleared; FixedPart keeps its values.
            MessageIds.Clear();
        }
    }
}
