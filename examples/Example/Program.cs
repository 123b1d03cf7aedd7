/*
 * Converts the one DLF file named on the command line to IPF, then reopens the new IPF through a
 * reader and counts packets per message ID by peeking each header. It prints the packet total, the
 * time span and the per-ID counts. It returns 1 for a wrong argument count or a conversion error,
 * otherwise 0.
 */
using System;
using System.Collections.Generic;
using DorveTia.IO.Converter;
using DorveTia.IO.Ipf;
using DorveTia.IO.Packet;

namespace Example
{
    /// <summary>
    /// Converts a DLF log to an IPF index file and prints what the index holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than exactly one exits with code 1 before anything is
            // converted.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe <file.dlf>");
                return 1;
            }

            var converter = new DlfToIpfFileConverter();
            // A null result means success; any other string is the error text that is printed.
            string error = converter.ConvertToIpf(args[0]);
            if (error != null)
            {
                Console.WriteLine("conversion failed: " + error);
                return 1;
            }

            string ipfFile = converter.GetLastIpfFileName();
            IReader reader = IpfReaderManager.CreateReader(ipfFile, "Example");
            reader.Open(ipfFile);
            // A sorted dictionary makes the IDs print in ascending order.
            var counts = new SortedDictionary<ushort, int>();
            // One header object is reused, and PeekPacketHeader refills it in place for each
            // index.
            var header = new PacketHeader();
            for (int i = 0; i < reader.Count(); i++)
            {
                reader.PeekPacketHeader(ref header, i);
                // For an ID not seen before, TryGetValue leaves count at 0, so the first packet
                // stores 1.
                counts.TryGetValue(header.MessageId, out int count);
                counts[header.MessageId] = count + 1;
            }

            Console.WriteLine("IPF file:   " + ipfFile);
            Console.WriteLine("Packets:    " + reader.Count());
            Console.WriteLine("Begin time: " + reader.BeginTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Console.WriteLine("End time:   " + reader.EndTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            foreach (var pair in counts)
            {
                // X4 prints the ID as four hex digits, so ID 31 prints as 0x001F.
                Console.WriteLine("  0x{0:X4}: {1}", pair.Key, pair.Value);
            }
            reader.Close();
            return 0;
        }
    }
}
