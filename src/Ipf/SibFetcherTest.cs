/*
 * Provides a console harness that reads each packet of a file through DlfReader and parses its
 * header. It feeds message-16687 BCCH SIB packets to one SibFetcher, which keeps sequences open
 * across packets. Each result is printed with a running packet index, and found SIBs are handed to
 * PacketDecoder.
 */
using System;
using System.Collections.Generic;
using DorveTia.IO.Dlf;
using DorveTia.IO.Packet;
using DorveTia.Decoder;
using System.Text;

namespace DorveTia.IO.Ipf
{
    public class SibFetcherTest
    {
        private const int NumPerLine = 16;

        public SibFetcherTest()
        {
        }

        public void Execute(string fileName)
        {
            DlfReader dlfReader = new DlfReader();
            dlfReader.Open(fileName);

            int length;
            while (true)
            {
                // The index is incremented before the read, so the first packet is 1.
                packetIndex++;
                length = dlfReader.Next(ref buffer, 0);
                if (length <= 0)
                    break;

                bool isOk = PacketHeader.Parse(packetHeader, buffer, 0);
                if (!isOk)
                    continue;

                if (packetHeader.MessageId == 16687)
                {
                    ProcessPacket(length);
                }
            }

            dlfReader.Close();
        }

        private void ProcessPacket(int length)
        {
            // The test runs before the 0x84 conversion, and IsBcchSib accepts both 0x04 and 0x84.
            if (IpfLogFetcher.IsBcchSib(buffer, 0, (short) length, (ushort) packetHeader.MessageId))
            {
                ushort logCode = BitConverter.ToUInt16(buffer, 2);
                int count = sibFetcher.Extract(
                    buffer, 0, length, packetHeader.MessageId,
                    ref sibMessageList);
                if (count > 0)
                {
                    Console.WriteLine("ok: " + count + ", packetIndex:" + packetIndex);
                    PrintSibMessages(sibMessageList, logCode);
                }
                else
                {
                    // Both 0 and -1 print as errors, including segments that were merely stored
                    // for later.
                    Console.WriteLine("***Error: " + count + ", packetIndex:" + packetIndex);
                }
            }
        }

        /// <summary>
        /// Builds a key for each SIB as (type+1) shifted left 19 bits for 16687, or 20 bits
        /// otherwise, plus 4 shifted to bit 16, plus the log code. For example, type 2 with code
        /// 16687 gives 1572864+262144+16687 = 1851695. A SIB whose item fails to load is skipped.
        /// The others are passed as a byte offset and a bit length rounded up to whole bytes, so 20
        /// bits become 24.
        /// </summary>
        public static void PrintSibMessages(List<SibMessage> sibMessageList, ushort logCode)
        {
            foreach (SibMessage message in sibMessageList)
            {
                uint logInfo = 0;
                uint logItemMeta2;
                const uint majorType = 4;
                if (logCode == 16687)
                {
                    logItemMeta2 = (uint) ((message.Type + 1) << 19) + (majorType << 16) + logCode;
                }
                else
                {
                    logItemMeta2 = (uint) ((message.Type + 1)<< 20) + (majorType << 16) + logCode;
                }
                uint error = PacketDecoder.LoadMessageLogItem(ref logInfo, logItemMeta2, null);
                if (error != 0)
                {
                    continue;
                }
                int byteLength = (message.Length + 7) /8;
                PacketDecoder.ResetLogItemByIndex(1, logInfo, message.buffer,
                                                  (uint) message.Offset/8,
                                                  (uint) (byteLength*8),
                                                  logItemMeta2);
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits and a space per byte, with an extra space after every
        /// fourth byte and CRLF after every sixteenth. A length of 0 means everything from offset
        /// to the end. Null data or an offset past the end gives null, and an offset equal to the
        /// length gives an empty string.
        /// </summary>
        public static string HexEncoding(byte[] data, int offset, int length = 0)
        {
            int size = length;
            if (data == null)
                return null;
            if (size == 0)
                size = data.Length;

            if (offset > data.Length)
                return null;

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < size; i++)
            {
                if (i + offset >= data.Length)
                    break;

                builder.Append(data[i + offset].ToString("X2"));
                builder.Append(" ");
                if ((i + 1) % NumPerLine == 0)
                {
                    builder.Append("\r\n");
                }
                else
                {
                    if ((i + 1)%4 == 0)
                        builder.Append(" ");
                }
            }

            return builder.ToString();
        }

        private SibFetcher sibFetcher = new SibFetcher();
        private byte[] buffer = new byte[10240];
        private PacketHeader packetHeader = new PacketHeader();
        private List<SibMessage> sibMessageList = new List<SibMessage>();
        private int packetIndex = 0;
    }
}
