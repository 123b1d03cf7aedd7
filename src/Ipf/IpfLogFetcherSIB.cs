/*
 * Extracts SIB messages from log packets with id 16687 or 53475. A 4-bit payload choice at bit 43
 * after the 12-byte header says whether a packet carries a list of complete SIBs, one complete
 * SIB, segments, or a mix; SetMessageId moves every field 8 bits later for 53475. Complete SIBs
 * are bit-copied into the caller's data array, each described by a SibMessage. Segmented SIBs are
 * joined in sibBytes either by reading further packets from a stream (ReadSib) or are reported as
 * -1 by ExtractSib. Each call overwrites the per-instance buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorveTia.Core.Services.LoggingService;

namespace DorveTia.IO.Ipf
{
    public class IpfLogFetcherSIB
    {
        private const int D0E3_Version_BitNum = 8;
        /// <summary>
        /// Holds the 2-byte length prefix that NextPacket reads ahead of each packet.
        /// </summary>
        private readonly byte[] tempBuffer = new byte[2];
        /// <summary>
        /// The current packet; ReadSib, NextPacket and ExtractSib each overwrite it.
        /// </summary>
        private byte[] blockCache = new byte[IpfLogFetcher.SibCacheSize];
        /// <summary>
        /// Segment bits are joined here from bit 0 before being copied to the caller's array.
        /// </summary>
        private readonly byte[] sibBytes = new byte[IpfLogFetcher.SibCacheSize];
        /// <summary>
        /// This 0- or 8-bit shift is added to every field position; SetMessageId sets it.
        /// </summary>
        private int versionBitNum = 0;
        public IpfLogFetcherSIB()
        {
        }

        /// <summary>
        /// Reads packetLength bytes from the current stream position, converts the 0x84 layout, and
        /// dispatches on the payload choice. The list is cleared first, and the result is the
        /// number of SIBs found, with 0 for an out-of-range length or a packet with neither a
        /// complete SIB nor a first segment. Once the packet has been read, the finally block seeks
        /// back to the starting position even after CombineSegment has read further packets, so the
        /// caller advances the stream itself.
        /// </summary>
        public int ReadSib(Stream fileStream, int packetLength, byte[] data,
            ref List<SibMessage> sibMessages)
        {
            long packetPosition = fileStream.Position;
            
            sibMessages.Clear();
            if (packetLength < 0 || packetLength > blockCache.Length)
                return 0;
            int length = fileStream.Read(blockCache, 0, packetLength);
            ProcessWcamdSib84(blockCache, 0, length);
            try
            {
                int choicePayload = IpfLogFetcher.GetLogBitValue(blockCache, 43 + versionBitNum, 4);

                if (!IncludeFirstSegment(choicePayload) && !IncludeCompleteSib(choicePayload))
                {
                    LoggingService.Debug("不需要分拆，和组合的包", false);
                    return 0;
                }

                // A SIB list returns at once. Other mixed choices can run both branches below, and
                // complete SIBs go first so that the joined SIB lands after them in data.
                if (choicePayload == IpfLogFetcher.PayloadChoiceCompleteSIBList)
                {
                    SpliteComplteSibList(data, ref sibMessages);
                    return sibMessages.Count;
                }

                if (IncludeCompleteSibExcludeSibList(choicePayload))
                {
                    ExtractCompleteSib(data, ref sibMessages, choicePayload);
                }

                if (IncludeFirstSegment(choicePayload))
                {
                    CombineSegment(fileStream, data, ref sibMessages, choicePayload);
                }
            }
            finally
            {
                fileStream.Seek(packetPosition, SeekOrigin.Begin);
            }
            return sibMessages.Count;
        }

        private void SpliteComplteSibList(byte[] data, ref List<SibMessage> sibMessages)
        {
            SpliteComplteSibListSub(47 + versionBitNum, data, ref sibMessages);
        }

        /// <summary>
        /// The layout is a 4-bit count minus one, then per SIB a 5-bit type, an 8-bit bit-length
        /// minus one, and that many bits, so there are 1 to 16 SIBs of up to 256 bits each. Each
        /// SIB starts at a byte-aligned bit offset in data. For example, lengths of 10 and 20 bits
        /// put the first SIB at bit 0 and the second at bit 16, since 10 rounds up to 16.
        /// </summary>
        private void SpliteComplteSibListSub(int bitOffset, byte[] data,
                                             ref List<SibMessage> sibMessages)
        {
            int numSibs = IpfLogFetcher.GetLogBitValue(blockCache, bitOffset, 4) + 1;
            bitOffset += 4;
            int offset = 0;
            for (int i = 0; i < numSibs; i++)
            {
                int sibType = IpfLogFetcher.GetLogBitValue(blockCache, bitOffset, 5); //SIB的类型
                bitOffset += 5;
                int length = IpfLogFetcher.GetLogBitValue(blockCache, bitOffset, 8) + 1; //SIB的字节长度
                bitOffset += 8;
                IpfLogFetcher.LogBitCopy(blockCache, bitOffset, data, offset, length);
                sibMessages.Add(new SibMessage(data, offset, length, sibType));

                bitOffset += length;
                offset += length;
                if (offset%8 != 0)
                    offset += 8 - offset % 8;
            }
        }

        /// <summary>
        /// Choice 9 holds one SIB: a 5-bit type at bit 47 followed by a fixed bit count. The other
        /// choices locate a SIB list: choice 8 finds it at bit 51, and choices 5 and 6 first skip a
        /// leading last segment whose bit length is at 56 and whose data starts at 64. For example,
        /// a length field of 99 gives 100 bits, and the list then begins at 56+100+8 = 164, plus
        /// the version shift.
        /// </summary>
        private void ExtractCompleteSib(byte[] data, ref List<SibMessage> sibMessages,
                                        int choicePayload)
        {
            LoggingService.Debug("提取completeSIB", false);
            int bitOffset = 0;
            if (choicePayload == IpfLogFetcher.PayloadChoiceCompleteSIB)
            {
                bitOffset = 47 + versionBitNum;
                int sibType = IpfLogFetcher.GetLogBitValue(blockCache, bitOffset, 5);
                // A single complete SIB is taken as a fixed 226 bits after its type, copied to
                // data at offset 0.
                const int sibLength = 226;
                IpfLogFetcher.LogBitCopy(blockCache, bitOffset + 5, data, 0, sibLength);
                sibMessages.Add(new SibMessage(data, 0, sibLength, sibType));
            }
            else
            {
                if (choicePayload == IpfLogFetcher.PayloadChoiceCompleteAndFirst)
                {
                    bitOffset = 51 + versionBitNum;
                }

                if (choicePayload == IpfLogFetcher.PayloadChoiceLastAndComplete ||
                    choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst)
                {
                    int len = IpfLogFetcher.GetLogBitValue(blockCache, 56 + versionBitNum, 8) + 1;
                    bitOffset = 56 + versionBitNum + len + 8;
                }

                SpliteComplteSibListSub(bitOffset, data, ref sibMessages);
            }
        }

        /// <summary>
        /// Reads the type of the first segment, copies its 222 data bits into sibBytes, then scans
        /// the following SIB packets through NextPacket. A subsequent segment must carry the same
        /// type and a 4-bit index equal to firstSegNum, which starts at 0; a last segment is
        /// checked the same way and adds its own bit length. A new first segment, a mismatch, or
        /// running out of packets ends the scan without a result. Packets of any other choice
        /// except lists still advance firstSegNum.
        /// </summary>
        private void CombineSegment(Stream fileStream, byte[] data,
                                    ref List<SibMessage> sibMessages, int choicePayload)
        {
            LoggingService.Debug("组合SIB", false);

            int offset = 0;
            bool validSegment = false;
            int segIndex = 0;

            int aSibType = 0;

            //跳过前面的包头
            if (choicePayload == IpfLogFetcher.PayloadChoiceCompleteAndFirst)
            {
                aSibType = IpfLogFetcher.GetLogBitValue(blockCache, 59 + versionBitNum, 5);
                int len = IpfLogFetcher.GetLogBitValue(blockCache, 64 + versionBitNum, 8) + 1;
                // For choice 8, the first segment's type sits at 59 and an 8-bit length at 64.
                // segIndex then skips that length to the 4-bit field before the segment data.
                segIndex = 64 + versionBitNum + len + 8;
            }
            else if (choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst)
            {
                int len = IpfLogFetcher.GetLogBitValue(blockCache, 56 + versionBitNum, 8) + 1;
                // Choice 6 begins with a last segment whose data length is at 56, and then a
                // complete SIB whose type and length are skipped, so the type read is that of the
                // first segment.
                segIndex = 56 + versionBitNum + len + 8;
                aSibType = IpfLogFetcher.GetLogBitValue(blockCache, segIndex, 5);
                segIndex += 5;
                len = IpfLogFetcher.GetLogBitValue(blockCache, segIndex, 8) + 1;
                segIndex += len + 8;
            }
            else if (choicePayload == IpfLogFetcher.PayloadChoiceFirstSegment)
            {
                aSibType = IpfLogFetcher.GetLogBitValue(blockCache, 47 + versionBitNum, 5);
                // For a plain first segment, the type is at 47, the 4-bit field at 52, and the
                // data at 56.
                segIndex = 52 + versionBitNum;
            }

            // The first segment's type; every later segment must match it.
            int totalNum = aSibType; //计算类型

            //计算同类型连续的Sib
            int segCount = IpfLogFetcher.GetLogBitValue(blockCache, segIndex, 4);
            segIndex += 4;
            // Every non-final segment contributes exactly 222 bits.
            const int cacheSize = 222;
            IpfLogFetcher.LogBitCopy(blockCache, segIndex, sibBytes, offset, cacheSize);
            offset += cacheSize;

            int firstSegNum = 0;
            while (true)
            {
                long position = NextPacket(fileStream);
                if (position < 0)
                    break;

                int nextChoicePayload = IpfLogFetcher.GetLogBitValue(
                    blockCache, 43 + versionBitNum, 4);

                if (IncludeFirstSegment(nextChoicePayload))
                {
                    LoggingService.Debug("碰到下一个FirstSegment,非正常结束", false);
                    break;
                }

                // continue skips the index increment, so SIB lists do not count as segments.
                if (nextChoicePayload == IpfLogFetcher.PayloadChoiceCompleteSIBList)
                    continue;

                if (nextChoicePayload == IpfLogFetcher.PayloadChoiceSubsequentSegment)
                {
                    LoggingService.Debug("碰到SubsequentSegment", false);
                    aSibType = IpfLogFetcher.GetLogBitValue(blockCache, 47 + versionBitNum, 5);
                    //计算类型
                    int secNum = IpfLogFetcher.GetLogBitValue(blockCache, 52 + versionBitNum, 4);
                    // The first subsequent segment must carry index 0, the next index 1, and so
                    // on.
                    if (secNum == firstSegNum && totalNum == aSibType)
                    {
                        segIndex = 56 + versionBitNum;
                        IpfLogFetcher.LogBitCopy(blockCache, segIndex, sibBytes, offset, cacheSize);
                        offset += cacheSize;
                    }
                    else
                    {
                        LoggingService.Debug("segNum is out of.", false);
                        break;
                    }
                }
                else
                {
                    if (IncludeLastSegment(nextChoicePayload))
                    {
                        LoggingService.Debug("碰到lastSegment", false);
                        validSegment = CombineSegmentLast(nextChoicePayload, firstSegNum,
                                                          totalNum, ref offset);
                        break;
                    }
                }


                firstSegNum++;
            }
            if (validSegment)
            {
                // The joined bits follow any complete SIBs of this packet in data, from the next
                // byte boundary; the length is the total bits joined.
                int dataOffset = 0;
                if (sibMessages.Count > 0)
                {
                    SibMessage lastSib = sibMessages[sibMessages.Count - 1];
                    // For example, a last complete SIB at bit 16 with 20 bits ends at 36, which
                    // rounds up to 40.
                    dataOffset = (lastSib.Offset + lastSib.Length + 7)/8*8;
                }
                // offset is the total number of bits joined; two subsequent segments and a last
                // segment of 100 bits give 222*3+100 = 766.
                IpfLogFetcher.BitCopy(sibBytes, 0, data, dataOffset, offset);
                sibMessages.Add(new SibMessage(data, dataOffset, offset, aSibType));
            }
        }

        /// <summary>
        /// Choice 10 copies 222 bits from bit 56. Choices 3, 4, 5 and 6 read an 8-bit length minus
        /// one at 56 and copy that many bits from bit 64. The type at 47 and the index at 52 must
        /// match the expected values, or false is returned with nothing copied. On success,
        /// copyOffset advances by the number of bits copied.
        /// </summary>
        private bool CombineSegmentLast(int choicePayload, int aSegIndex, int aSibType,
                                        ref int copyOffset)
        {
            int origin = 56 + versionBitNum;
            int origin2 = 222;
            int bitoff = 47 + versionBitNum;
            int segoff = 52 + versionBitNum;
            if (choicePayload == IpfLogFetcher.PayloadChoiceLastSegment)
            {
                origin = 56 + versionBitNum;
                origin2 = 222;
            }
            else if (choicePayload == IpfLogFetcher.PayloadChoiceLastSegmentShort ||
                     choicePayload == IpfLogFetcher.PayloadChoiceLastAndComplete ||
                     choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst ||
                     choicePayload == IpfLogFetcher.PayloadChoiceLastAndFirst)
            {
                int cacheBit = IpfLogFetcher.GetLogBitValue(
                    blockCache, 56 + versionBitNum, 8) + 1;
                origin = 56 + versionBitNum + 8;
                origin2 = cacheBit;
            }

            int type = IpfLogFetcher.GetLogBitValue(blockCache, bitoff, 5);
            int segIndex = IpfLogFetcher.GetLogBitValue(blockCache, segoff, 4);
            if (type != aSibType || segIndex != aSegIndex)
                return false;

            IpfLogFetcher.LogBitCopy(blockCache, origin, sibBytes, copyOffset, origin2);
            copyOffset += origin2;
            return true;
        }

        /// <summary>
        /// Reads a 2-byte length in BitConverter's byte order that includes itself, rewinds, and
        /// loads the whole packet into blockCache, skipping packets that are not BCCH SIBs. It
        /// returns the position after the packet, or -1 for a length under 2, a length over the
        /// cache size, or a packet that would run past the stream end.
        /// </summary>
        private long NextPacket(Stream fileStream)
        {
            while (true)
            {
                fileStream.Read(tempBuffer, 0, 2);
                short packetLength = BitConverter.ToInt16(tempBuffer, 0);

                if (packetLength < 2 || packetLength > blockCache.Length)
                    return -1;

                // The position is just after the 2-byte prefix here, so packetLength-2 bytes must
                // remain in the stream.
                if (fileStream.Position + packetLength - 2 > fileStream.Length)
                    return -1;

                fileStream.Seek(-2, SeekOrigin.Current);
                int length = fileStream.Read(blockCache, 0, packetLength);
                // After this conversion, byte 12 of a 16687 packet in the 0x84 layout reads 0x04,
                // which IsBcchSib accepts.
                ProcessWcamdSib84(blockCache, 0, length);
                ushort logCode = BitConverter.ToUInt16(blockCache, 2);
                if (logCode == 16687 || logCode == 53475)
                {
                    bool isIpfSib = IpfLogFetcher.IsBcchSib(blockCache, 0, packetLength, logCode);
                    if (isIpfSib)
                        break;
                }
            }
            return fileStream.Position;
        }

        private bool IncludeCompleteSibExcludeSibList(int choicePayload)
        {
            return choicePayload == IpfLogFetcher.PayloadChoiceCompleteAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceCompleteSIB ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndComplete ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst;
        }

        private bool IncludeCompleteSib(int choicePayload)
        {
            return choicePayload == IpfLogFetcher.PayloadChoiceCompleteAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceCompleteSIB ||
                   choicePayload == IpfLogFetcher.PayloadChoiceCompleteSIBList ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndComplete ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst;
        }

        private bool IncludeFirstSegment(int choicePayload)
        {
            return choicePayload == IpfLogFetcher.PayloadChoiceFirstSegment ||
                   choicePayload == IpfLogFetcher.PayloadChoiceCompleteAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst;
        }

        /// <summary>
        /// True for a subsequent segment or any choice that carries a last segment.
        /// </summary>
        public bool IsSequenceSegment(int choicePayload)
        {
            return choicePayload == IpfLogFetcher.PayloadChoiceSubsequentSegment ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndComplete ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastSegment ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastSegmentShort;
        }

        private bool IncludeLastSegment(int choicePayload)
        {
            return choicePayload == IpfLogFetcher.PayloadChoiceLastAndComplete ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndCompleteAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastAndFirst ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastSegment ||
                   choicePayload == IpfLogFetcher.PayloadChoiceLastSegmentShort;
        }


        /// <summary>
        /// Must be called before parsing, and it stays in effect across calls: id 53475 shifts
        /// every field by 8 bits, and any other id uses no shift.
        /// </summary>
        public void SetMessageId(ushort messageId)
        {
            if (messageId == 53475)
            {
                versionBitNum = 8;
            }
            else
            {
                versionBitNum = 0;
            }
        }

        /// <summary>
        /// These predicates read the choice from src starting at byte srcOffset, with the 12-byte
        /// header after it.
        /// </summary>
        internal bool IsSequencePacket(byte[] src, int srcOffset)
        {
            int choicePayload = IpfLogFetcher.GetLogBitValue(src, srcOffset,
                                                             43 + versionBitNum, 4);
            return IsSequenceSegment(choicePayload);
        }

        internal bool IsLastPacket(byte[] src, int srcOffset)
        {
            int choicePayload = IpfLogFetcher.GetLogBitValue(src, srcOffset,
                                                             43 + versionBitNum, 4);
            return IncludeLastSegment(choicePayload);
        }

        internal bool isFirstPacket(byte[] src, int srcOffset)
        {
            int choicePayload = IpfLogFetcher.GetLogBitValue(src, srcOffset,
                                                                 43 + versionBitNum, 4);
            return IncludeFirstSegment(choicePayload);
        }

        internal bool IsCompletePacket(byte[] src, int srcOffset)
        {
            int choicePayload = IpfLogFetcher.GetLogBitValue(src, srcOffset,
                                                             43 + versionBitNum, 4);
            return IncludeCompleteSib(choicePayload);
        }

        /// <summary>
        /// Copies the packet into blockCache without converting the 0x84 layout; the caller must do
        /// that first. packetLength must fit the cache size. When the choice also starts a
        /// segmented SIB, the result is -1 even though complete SIBs of the same packet are already
        /// in the list, so the caller must gather the following packets.
        /// </summary>
        internal int ExtractSib(byte[] src, int srcOffset, int packetLength, byte[] data,
            ref List<SibMessage> sibMessages)
        {
            sibMessages.Clear();
            Buffer.BlockCopy(src, srcOffset, blockCache, 0, packetLength);

            int choicePayload = IpfLogFetcher.GetLogBitValue(blockCache, 43 + versionBitNum, 4);

            if (!IncludeFirstSegment(choicePayload) && !IncludeCompleteSib(choicePayload))
            {
                LoggingService.Debug("不需要分拆，和组合的包", false);
                return 0;
            }

            if (choicePayload == IpfLogFetcher.PayloadChoiceCompleteSIBList)
            {
                SpliteComplteSibList(data, ref sibMessages);
                return sibMessages.Count;
            }

            if (IncludeCompleteSibExcludeSibList(choicePayload))
            {
                ExtractCompleteSib(data, ref sibMessages, choicePayload);
            }

            if (IncludeFirstSegment(choicePayload))
            {
                return -1;
            }


            return sibMessages.Count;
        }

        private static int GetLogCode(byte[] data, int offset)
        {
            // The log code is the 16-bit value at bytes 2 and 3 of the packet.
            return BitConverter.ToUInt16(data, offset + 2);
        }

        /// <summary>
        /// 84版的IPFSIB码流转化为83版本
        /// </summary>
        public static int ProcessWcamdSib84(byte[] data, int beginIndex, int size)
        {
            // Only 16687 packets whose byte 12 is 0x84 change: that byte becomes 0x04, and the
            // four bytes at 16 to 19 are removed by shifting the rest left. The result is size-4,
            // and the last four bytes keep their old values. A size under 20, an out-of-range
            // beginIndex, or any other log code returns size unchanged.
            var newSize = size;
            if (size < 12 + 8 || beginIndex < 0 || beginIndex > data.Length - size)
                return newSize;
            if (GetLogCode(data, beginIndex) == 16687)
            {
                if ((data[12 + beginIndex] == 0x84))
                {
                    data[12 + beginIndex] = 0x04;
                    //去掉标志位88，1001000
                    Buffer.BlockCopy(data, beginIndex + 12 + 8, data, beginIndex + 12 + 4, newSize - 12 - 8);
                    newSize -= 4;
                }
            }
            return newSize;
        }
    }
}
