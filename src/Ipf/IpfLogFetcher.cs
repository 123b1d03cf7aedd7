/*
 * Provides static bit-level helpers for log packets whose fields start after a 12-byte header; the
 * Log-prefixed variants add 12*8 bits to every offset. GetBitValue reads 1 to 8 bits
 * most-significant-bit first, possibly spanning two bytes. BitCopy copies a run of bits between
 * arrays and clears the unused bits of the last target byte. IsBcchSib tests one payload byte, and
 * the payload-choice constants give the values of the 4-bit field that the SIB classes read.
 */
using System;

namespace DorveTia.IO.Ipf
{
    public class IpfLogFetcher
    {
        /// <summary>
        /// The size, in bytes, of the packet and segment buffers in the SIB classes.
        /// </summary>
        public const int SibCacheSize = 4096;

        /// <summary>
        /// These are values of the 4-bit payload-choice field read at bit 43 after the header.
        /// </summary>
        public const int PayloadChoiceNoSegment = 0;
        public const int PayloadChoiceFirstSegment = 1;
        public const int PayloadChoiceSubsequentSegment = 2;
        public const int PayloadChoiceLastSegmentShort = 3;
        public const int PayloadChoiceLastAndFirst = 4;
        public const int PayloadChoiceLastAndComplete = 5;
        public const int PayloadChoiceLastAndCompleteAndFirst = 6;
        public const int PayloadChoiceCompleteSIBList = 7;
        public const int PayloadChoiceCompleteAndFirst = 8;
        public const int PayloadChoiceCompleteSIB = 9;
        public const int PayloadChoiceLastSegment = 10;

        /// <summary>
        /// BitConst1[k] keeps the top k+1 bits; BitCopy uses it to clear the bits after a copy's
        /// end.
        /// </summary>
        private static readonly byte[] BitConst1 = {0x80, 0xC0, 0xE0, 0xF0, 0xF8, 0xFC, 0xFE, 0xFF};

        /// <summary>
        /// BitConst2[k] keeps the low 8-k bits. BitMask1[k] keeps the low k bits, and BitMask2[k]
        /// keeps the top k+1 bits.
        /// </summary>
        private static readonly byte[] BitConst2 = {0xFF, 0x7F, 0x3F, 0x1F, 0x0F, 0x07, 0x03, 0x01};
        private static readonly byte[] BitMask1 = {0x0, 0x1, 0x3, 0x7, 0xf, 0x1F, 0x3F, 0x7F};
        private static readonly byte[] BitMask2 = {0x80, 0xC0, 0xE0, 0xF0, 0xF8, 0xFC, 0xFE, 0xFF};

        /// <summary>
        /// Both the packet and the buffer need at least 13 bytes from positionInBlock. Id 16687
        /// reads byte 12 and id 53475 reads byte 13. Any other id leaves the choice at 0 and
        /// returns false, and only 0x04 or 0x84 is accepted.
        /// </summary>
        public static bool IsBcchSib(byte[] blockCache, int positionInBlock, short packetLength,
                                     ushort messageId)
        {
            if (packetLength < 12 + 1 || blockCache.Length < positionInBlock + 12 + 1)
                return false;
            byte payloadChoice = 0;
            if (messageId == 16687)
            {
                payloadChoice = blockCache[positionInBlock + 12];
            }
            else if (messageId == 53475)
            {
                payloadChoice = blockCache[positionInBlock + 12 + 1];
            }
            return payloadChoice == 0x04 || payloadChoice == 0x84;
        }

        public static int GetLogBitValue(byte[] blockCache, int offset, int size)
        {
            return GetBitValue(blockCache, 12*8 + offset, size);
        }

        /// <summary>
        /// beginBytes moves the packet start, so a packet lying at that byte position inside a
        /// larger array can be read.
        /// </summary>
        public static int GetLogBitValue(byte[] blockCache, int beginBytes, int offset, int size)
        {
            return GetBitValue(blockCache, (beginBytes + 12)*8 + offset, size);
        }


        /// <summary>
        /// Reads bitNum bits starting offsetBit bits after the most significant bit of data[0]. The
        /// array must be longer than (offsetBit+bitNum)/8 bytes. In the one-byte case, 0xAB with
        /// offset 2 and 3 bits shifts right by 3 to 0x15 and masks with 0x07, giving 5. In the
        /// spanning case, data {0xAB,0xCD} with offset 4 and 8 bits takes high = 0x0B and low =
        /// 0xCD&gt;&gt;4 = 0x0C, giving 0xBC.
        /// </summary>
        public static int GetBitValue(byte[] data, int offsetBit, int bitNum)
        {
            if (bitNum <= 0 || bitNum > 8)
                throw new ArgumentException("Argument size invalid.");
            int endBit = (offsetBit + bitNum)/8 + 1;
            if (data.Length < endBit)
                throw new ArgumentOutOfRangeException("bitNum");
            int mask = data[offsetBit/8];
            int freeBitFlag = offsetBit%8;
            int freeBit = 8 - bitNum - freeBitFlag;
            if (freeBit >= 0)
            {
                mask = mask >> freeBit;
                mask = mask & BitConst2[8 - bitNum];
            }
            else
            {
                int high = mask & BitConst2[freeBitFlag];
                int bitNumNeed = bitNum + freeBitFlag - 8;
                mask = data[offsetBit/8 + 1];
                int low = mask >> (8 - bitNumNeed);
                mask = (high << bitNumNeed) + low;
            }
            return mask;
        }

        public static void LogBitCopy(byte[] source, int offsetBit, byte[] target, int beginBit,
                                      int bitNum)
        {
            BitCopy(source, 12*8 + offsetBit, target, beginBit, bitNum);
        }

        /// <summary>
        /// Copies bitNum bits from source bit offsetBit to target bit beginBit, counting from the
        /// most significant bit. The target must be longer than (beginBit+bitNum)/8 bytes; for the
        /// source, only the starting byte is bounds-checked. Target bits before beginBit in the
        /// first byte are kept, and bits after the end in the last byte are cleared.
        /// </summary>
        public static void BitCopy(byte[] source, int offsetBit, byte[] target, int beginBit,
                                   int bitNum)
        {
            if (source == null || target == null)
                throw new ArgumentNullException("source");
            if (bitNum <= 0)
                throw new ArgumentOutOfRangeException("bitNum");
            int end = beginBit + bitNum;
            int endBytePosition = end/8 + 1;
            if (target.Length < endBytePosition)
                throw new ArgumentOutOfRangeException("beginBit");
            endBytePosition = offsetBit/8 + 1;
            if (source.Length < endBytePosition)
                throw new ArgumentOutOfRangeException("offsetBit");
            int sourceBytePosition, targetBytePosition;
            // When both positions are byte-aligned, ceil(bitNum/8) whole bytes are block-copied,
            // which can copy more bits than asked; the masking at the end clears the extra bits.
            if (beginBit%8 == 0 && offsetBit%8 == 0)
            {
                int byteNum = bitNum/8;
                if (bitNum%8 != 0)
                    byteNum++;
                int beginByte = beginBit/8;
                sourceBytePosition = offsetBit/8;
                Buffer.BlockCopy(source, sourceBytePosition, target, beginByte, byteNum);
                targetBytePosition = beginByte + byteNum - 1;
            }
            else
            {
                int byteNum = bitNum/8;
                if (bitNum%8 != 0)
                    byteNum++;

                // freeBit is the number of bits left in the current target byte, and it is 8 when
                // aligned. The loop handles one byte's worth of source bits per iteration.
                int freeBit = (8 - beginBit%8);
                int target_currentBytePosition = beginBit/8;
                targetBytePosition = (end - 1)/8;

                sourceBytePosition = offsetBit/8;
                for (int i = 0; i < byteNum; i++)
                {
                    // This is the same every iteration, because sourceBytePosition advances by
                    // exactly one byte each time.
                    int freeSourceBit = (8 - offsetBit%8);
                    int bit1;
                    if (freeSourceBit == 0 || freeSourceBit == 8)
                    {
                        bit1 = source[sourceBytePosition++];
                    }
                    else
                    {
                        bit1 = (source[sourceBytePosition++] & BitMask1[freeSourceBit]);
                        bit1 = bit1 << (8 - freeSourceBit);
                        int bit2 = 0;
                        // The following source byte is read only while more of the requested bits
                        // remain, so the copy never reads past the bits needed.
                        if (freeSourceBit < bitNum - i*8)
                        {
                            bit2 = source[sourceBytePosition] & BitMask2[8 - freeSourceBit];
                            bit2 = bit2 >> (freeSourceBit);
                        }
                        bit1 = (byte) (bit1 | bit2);
                    }

                    if (freeBit == 0 || freeBit == 8)
                    {
                        target[target_currentBytePosition++] = (byte) (bit1);
                        continue;
                    }
                    // The high part of the assembled byte is ORed into the partly filled target
                    // byte.
                    int targetTemp = bit1 & BitMask2[freeBit];
                    targetTemp >>= 8 - freeBit;
                    targetTemp = target[target_currentBytePosition] | targetTemp;
                    target[target_currentBytePosition++] = (byte) targetTemp;
                    if (freeBit < bitNum - i*8)
                    {
                        targetTemp = bit1 & BitMask1[8 - freeBit];
                        targetTemp <<= freeBit;
                        // The next target byte is assigned rather than ORed, so its earlier
                        // content is replaced by the low part.
                        target[target_currentBytePosition] = (byte) (targetTemp);
                    }
                }
            }

            // For example, beginBit 0 and bitNum 10 give end 10 and surplusBit 2, so the last byte
            // is masked with 0xC0.
            int surplusBit = end%8;
            if (surplusBit != 0)
                target[targetBytePosition] = (byte) (target[targetBytePosition] & BitConst1[surplusBit - 1]);
        }
    }
}
