/*
 * Reassembles SIBs from packets passed in one at a time. Each packet is copied to data and
 * converted from the 0x84 layout. Packets with a complete SIB go straight to ExtractSib, while
 * first, subsequent and last segment packets are appended to buffer. When a last segment arrives,
 * the stored packets are replayed through ReadSib on a MemoryStream over buffer. endPosition is
 * the shared state, where 0 means no sequence is open. The result is the number of SIBs found, 0
 * while collecting or for ignored packets, or -1 on rejection.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// Sequnce方式读取 SIB
    /// </summary>
    public class SibFetcher
    {
        public SibFetcher()
        {
            // SibMessage results point into sibBuffer, so their bits are overwritten by the next
            // extraction.
            buffer = new byte[MAX_SIB_BUFFER_SIZE];
            data = new byte[MAX_SIB_BUFFER_SIZE];
            sibBuffer = new byte[10240];
            // A MemoryStream over buffer lets ReadSib and NextPacket read the stored packets as a
            // stream.
            stream = new MemoryStream(buffer);
            ipfLogFetcherSib = new IpfLogFetcherSIB();
        }

        /// <summary>
        /// A bad range returns -1 and closes any open sequence. A change of message id reconfigures
        /// the parser before any field is read.
        /// </summary>
        public int Extract(byte[] srcBytes, int srcOffset, int packetLength, int messageid,
            ref List<SibMessage> sibMessages)
        {
            const int beginIndex = 0;
            if (packetLength < 0 || packetLength > data.Length || srcOffset < 0 ||
                srcOffset > srcBytes.Length - packetLength)
            {
                endPosition = 0;
                return -1;
            }
            Buffer.BlockCopy(srcBytes, srcOffset, data, 0, packetLength);
            IpfLogFetcherSIB.ProcessWcamdSib84(data, beginIndex, packetLength);
            if (lastMessageid != messageid)
            {
                ipfLogFetcherSib.SetMessageId((ushort) messageid);
                lastMessageid = messageid;
            }

            // Choices 5, 6, 7, 8 and 9 contain a complete SIB and end here; for 6 and 8,
            // ExtractSib returns -1, so only choice 1 opens a sequence below.
            if (ipfLogFetcherSib.IsCompletePacket(data, beginIndex))
            {
                endPosition = 0;
                return ipfLogFetcherSib.ExtractSib(data, beginIndex, packetLength, sibBuffer, ref sibMessages);
            }

            // After the check above, only choice 2 reaches here. It is stored only while a
            // sequence is open, and an overflow closes the sequence.
            if (ipfLogFetcherSib.IsSequencePacket(data, beginIndex) && !ipfLogFetcherSib.IsLastPacket(data, beginIndex))
            {
                if (endPosition == 0)
                {
                    return -1;
                }

                if (packetLength > buffer.Length - endPosition)
                {
                    endPosition = 0;
                    return -1;
                }

                Buffer.BlockCopy(data, beginIndex, buffer, endPosition, packetLength);
                endPosition += packetLength;
                return 0;
            }

            // A first segment starts a new sequence at the buffer start, so segments of an
            // unfinished earlier sequence are dropped.
            if (ipfLogFetcherSib.isFirstPacket(data, beginIndex))
            {
                endPosition = 0;
                if (packetLength > buffer.Length - endPosition)
                {
                    endPosition = 0;
                    return -1;
                }

                Buffer.BlockCopy(data, beginIndex, buffer, endPosition, packetLength);
                endPosition += packetLength;
                return 0;
            }

            // Choices 3, 4 and 10 close the sequence.
            if (ipfLogFetcherSib.IsLastPacket(data, beginIndex))
            {
                if (endPosition == 0)
                {
                    return -1;
                }

                if (packetLength > buffer.Length - endPosition)
                {
                    endPosition = 0;
                    return -1;
                }

                Buffer.BlockCopy(data, beginIndex, buffer, endPosition, packetLength);
                endPosition += packetLength;
                // The first stored packet's 2-byte length prefix, assembled low byte first, tells
                // ReadSib how many bytes to read.
                int completeSibLength = buffer[0] + (buffer[1] << 8);
                int count = ipfLogFetcherSib.ReadSib(stream, completeSibLength, sibBuffer, ref sibMessages);
                // The sequence is closed whatever ReadSib found.
                endPosition = 0;
                return count;
            }

            return 0;
        }

        /// <summary>
        /// Only bufferPosition is reset; endPosition, which marks an open sequence, keeps its
        /// value.
        /// </summary>
        public void Clear()
        {
            bufferPosition = 0;
        }


        private const int MAX_SIB_BUFFER_SIZE = 65536;
        private byte[] buffer;
        private int bufferPosition;
        private readonly IpfLogFetcherSIB ipfLogFetcherSib;
        private MemoryStream stream;
        private byte[] sibBuffer;


        /// <summary>
        /// Starts at 0, so the first call with a non-zero id configures the parser.
        /// </summary>
        private int lastMessageid;
        /// <summary>
        /// The number of bytes of the open sequence held in buffer; 0 means no sequence is open.
        /// </summary>
        private int endPosition;
        private byte[] data;
    }
}
