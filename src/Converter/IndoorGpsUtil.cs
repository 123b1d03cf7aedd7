/*
 * Converts an ipf recording to dlf and then to ipx beside the source file, collecting a GPS item
 * from each GPS packet it passes through. AdjustGpsFiles unzips each skz archive and hands the
 * extracted file, together with the collected items, to GPSChecker to adjust and update the ipx.
 * ConvertDlfToIpx clears the items before it starts, so AdjustGpsFiles uses only the items from
 * the most recent conversion, and must run after it.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using DorveTia.IO.Converter.GPS;
using DorveTia.IO.Dlf;
using DorveTia.IO.Ipf.v4;
using DorveTia.Core.Services;
using DorveTia.IO.Packet;
using DorveTia.IO.Converter;
using DorveTia.IO.Ipf;

namespace DorveTia.IO.Converter
{
    public class IndoorGpsUtil
    {
        /// <summary>
        /// GPS items from the last ConvertDlfToIpx run; AdjustGps passes them to GPSChecker for
        /// each file.
        /// </summary>
        List<GpsItem> mGpsItems;

        public IndoorGpsUtil()
        {
            this.mGpsItems = new List<GpsItem>();
        }

        #region ipf --> dlf --> ipx
        /// <summary>
        /// Converts ipf to dlf alongside the source file, then dlf to ipx, and collects GPS items
        /// along the way. Returns false when either step fails; a failed ipf to dlf step is logged
        /// and stops before the dlf is indexed.
        /// </summary>
        public bool ConvertIpfToIpx(string ipfFileName)
        {
            // Ipf 2 Dlf
            string dlfFileName = ChangeFileNameExt(ipfFileName, "dlf");
            // The dlf path is derived with the same extension rule rather than returned by the
            // converter, so the converter is expected to write it beside the ipf.
            IpfToDlfFileConverter converter = new IpfToDlfFileConverter();
            string error = converter.ConvertFile(ipfFileName, null);
            if (!string.IsNullOrEmpty(error))
            {
                ServiceManager.LoggingService.Error(error, false);
                return false;
            }

            // Dlf 2 Ipx
            string ipxFileName = ChangeFileNameExt(ipfFileName, "ipx");
            return ConvertDlfToIpx(dlfFileName, ipxFileName);
        }

        /// <summary>
        /// Replaces the text after the last dot. "a.ipf" with "dlf" gives "a.dlf", and "a" gives
        /// "a.dlf". A dot that appears only in a directory name is still used, so "d.v\a" gives
        /// "d.dlf".
        /// </summary>
        public static string ChangeFileNameExt(string fileName, string extName)
        {
            int dotPos = fileName.LastIndexOf('.');
            if (dotPos < 0)
            {
                fileName += ".";
                dotPos = fileName.Length;
            }
            else
            {
                dotPos++;
            }

            return fileName.Substring(0, dotPos) + extName;
        }

        /// <summary>
        /// Dlf 2 Ipx
        /// </summary>
        /// <param name="dlfFileName"></param>
        /// <param name="ipxFileName"></param>
        /// <returns></returns>
        internal bool ConvertDlfToIpx(string dlfFileName, string ipxFileName, byte[] fileId = null)
        {
            // Allocate buffer
            byte[] buffer = new byte[10520];

            // Create Dlf Reader
            bool isBufferOutOfDate = false;
            // Passed unchanged to every ipxWriter.Write call.
            int screenId = 2;

            // Create PacketHeader
            PacketHeader packetHeader = new PacketHeader();
            GPSPacket gpsPacket = new GPSPacket();

            // Clearing here drops the items of any earlier conversion.
            mGpsItems.Clear();
            // 1. Open Dlf Reader, and Ipx Writer
            DlfBufferReader dlfReader = new DlfBufferReader();
            dlfReader.Open(dlfFileName, isBufferOutOfDate);

            IpfWriterV4 ipxWriter = new IpfWriterV4(dlfFileName, fileId);
            ipxWriter.Open(ipxFileName, null);

            try
            {
                while (true) // for each packet
                {

                    // Dlf Reader
                    int len = dlfReader.Next(ref buffer, 0);
                    // Position minus length gives the offset where this packet started in the dlf.
                    uint pos = (uint)(dlfReader.GetPosition() - len);
                    // The reader result -4 skips to the next packet; any other result of zero or
                    // less ends the loop.
                    if (len <= 0)
                    {
                        if (len == -4)
                        {
                            continue;
                        }
                        break;
                    }

                    // A length of int.MaxValue is skipped without writing.
                    if (int.MaxValue == len)
                    {
                        continue;
                    }

                    // A packet whose header does not parse is skipped and not written.
                    bool retParse = PacketHeader.Parse(packetHeader, buffer, 0);
                    if (!retParse)
                    {
                        continue;
                    }

                    #region Gps Item
                    if (GPSPacket.IsGpsMessageId(packetHeader.MessageId))
                    {
                        // The GPS body is parsed from offset 12 of the buffer; a failed parse adds
                        // no item but the packet is still written.
                        bool retGps = GPSPacket.Parse(gpsPacket, buffer, 12, packetHeader);
                        if (retGps)
                        {
                            mGpsItems.Add(GpsItem.FromPacket(gpsPacket));
                        } 
                    }
                    #endregion
                    // 写包
                    int ret = ipxWriter.Write(buffer, 0, len, pos, null, screenId, 0);
                    // A -4 from the writer is only logged; any other result of zero or less logs
                    // the error and returns false, and the finally block still closes both files.
                    if (ret == -4)
                    {
                        ServiceManager.LoggingService.Error("Bad Gps packet.", false);
                    }
                    else if (ret <= 0)
                    {
                        ServiceManager.LoggingService.Error("Write ipf file error, " + IpfWriterV4.ErrorCodeToString(ret), false);
                        return false;
                    }

                } // end for each packet
            }
            finally
            {
                dlfReader.Close();
                ipxWriter.Close();
            }
            return true;
        }

        #endregion

        #region uncompress file
        /// <summary>
        /// Accepts archives with at most one entry; more entries throw. The entry is extracted
        /// beside the archive, replacing a file of the same name, and its path is returned. An
        /// empty archive returns null.
        /// </summary>
        public static string UncompressFile(string skzFileName)
        {
            FileInfo fileInfo = new FileInfo(skzFileName);

            using (var archive = ZipFile.OpenRead(skzFileName))
            {
                
                if (archive.Entries.Count > 1)
                {
                    throw new Exception("more file exists.");
                }

                foreach (var zipEntry in archive.Entries)
                {

                    string outFileName = fileInfo.DirectoryName + "\\" + zipEntry.Name;
                    if (File.Exists(outFileName))
                    {
                        File.Delete(outFileName);
                    }
                    zipEntry.ExtractToFile(outFileName);
                    return outFileName;
                }
            }

            return null;
        }
        #endregion

        #region Adjust GPS
        public void AdjustGpsFiles(List<string> fileNames)
        {
            foreach (string fileName in fileNames)
            {
                AdjustGps(fileName);
            }
        }

        /// <summary>
        /// The extracted path, which is null for an empty archive, goes straight to GPSChecker
        /// together with the items from the last conversion.
        /// </summary>
        void AdjustGps(string skzFileName)
        {
            // 1. Uncompress skz file and get ipx file name.
            string ipxFileName = IndoorGpsUtil.UncompressFile(skzFileName);

            // 2. Prepare GPS read and GPS write
            GPSChecker gpsChecker = new GPSChecker(null);
            gpsChecker.AdjustDlfFile(ipxFileName, this.mGpsItems);
            gpsChecker.UpdateIpx(ipxFileName);
        }


        #endregion

    }
}
