/*
 * Chooses a reader implementation for a capture file from its extension and the version byte in
 * its header, then returns a GpsReader built from that reader and the file name. The .ipf and .ipx
 * files share one dispatch to the V3, V4 or V5 reader. The .pcap files get the V3 reader without
 * being opened. CreateSequenceStepReader does a similar dispatch for step readers, and IsWriting
 * passes its question on to IpfWriter.
 */
using System;
using System.IO;

namespace DorveTia.IO.Ipf
{
    /// <summary>
    /// IpfFileReader ファクトリー
    /// </summary>
    public sealed class IpfReaderManager
    {
        /// <summary>
        /// IpfFileReader ファクトリー
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fuctionName">gps情報を読むモード(ColNames.Xxxxx)</param>
        /// <returns></returns>
        public static IReader CreateReader(String fileName,String fuctionName)
        {
            // The extension test ignores case, so a name ending in .IPF takes this branch.
            if (fileName.EndsWith(".ipf", StringComparison.OrdinalIgnoreCase))
            {
                // The file is opened with FileShare.ReadWrite, so the header can be read while
                // another process still has the file open for writing.
                int version = 0;
                // A missing file throws FileNotFoundException. A file shorter than six bytes reads
                // -1, which is at or below VERSION_3 and picks the V3 reader.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The version is the single byte at offset 5, which is the sixth byte of the
                    // header.
                    fs.Seek(5, SeekOrigin.Begin);
                    version = fs.ReadByte();
                }
                // Every value at or below VERSION_3, including 0, selects the V3 reader; higher
                // values must equal VERSION_4 or VERSION_5 exactly.
                if (version <= FileInfo.FileHeader.VERSION_3)
                {
                    IReader reader = new IpfReaderV3();
                    reader = new GpsReader(reader, fileName);
                    return reader;
                }
                if (version == FileInfo.FileHeader.VERSION_4)
                {
                    IReader reader = new v4.IpfReaderV4();
                    reader = new GpsReader(reader, fileName);
                    return reader;
                }
                if (version == FileInfo.FileHeader.VERSION_5)
                {
                    IReader reader = new v5.IpxReaderV5();
                    reader = new GpsReader(reader, fileName);
                    return reader;
                }
                // A version above VERSION_3 that equals neither VERSION_4 nor VERSION_5 ends here,
                // and the message names the file.
                throw new IpfFileException("Unknown ipf version File:" + fileName);
            }
            else if (fileName.EndsWith(".ipx", StringComparison.OrdinalIgnoreCase))
            {
                // This branch uses the same header read and version dispatch as the .ipf branch;
                // only the exception text differs.
                int version = 0;
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(5, SeekOrigin.Begin);
                    version = fs.ReadByte();
                }
                if (version <= FileInfo.FileHeader.VERSION_3)
                {
                    IReader reader = new IpfReaderV3();
                    reader = new GpsReader(reader, fileName);
                    return reader;
                }
                if (version == FileInfo.FileHeader.VERSION_4)
                {
                    IReader reader = new v4.IpfReaderV4();
                    reader = new GpsReader(reader, fileName);
                    return reader;
                }
                if (version == FileInfo.FileHeader.VERSION_5)
                {
                    IReader reader = new v5.IpxReaderV5();
                    reader = new GpsReader(reader, fileName);
                    return reader;
                }

                throw new IpfFileException("Unknown ipf version. File:" + fileName);
            }
            else if (fileName.EndsWith(".pcap", StringComparison.OrdinalIgnoreCase))
            {
                //pcapファイル
                IReader reader = new IpfReaderV3();
                // The header is not read here, so a .pcap name never fails at this point, even if
                // the file does not exist.
                reader = new GpsReader(reader,fileName);
                return reader;
            }
            else
            {
                // Any other extension is rejected before the file is opened.
                throw new IpfFileException("Unknown file version.");
            }
        }



        /// <summary>
        /// ファイルタイプ毎のSequenceStepReaderを生成
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static ISequenceStepReader CreateSequenceStepReader(String fileName)
        {
            int version = 0;
            // Like CreateReader, this opens read-only and fails if the file is missing. There is
            // no extension check and no version 5 branch.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Because of FileShare.Read, this open fails with IOException while another
                // process has the file open for writing, unlike CreateReader.
                fs.Seek(5, SeekOrigin.Begin);
                version = fs.ReadByte();
            }
            if (version <= FileInfo.FileHeader.VERSION_3)
            {
                ISequenceStepReader reader = new IpfSequenceStepReaderV3();
                reader = new GpsSequenceStepReader(reader, fileName);
                return reader;
            }
            else if (version == FileInfo.FileHeader.VERSION_4)
            {
                ISequenceStepReader reader = new v4.IpfSequenceStepReaderV4();
                reader = new GpsSequenceStepReader(reader, fileName);
                return reader;
            }

            // Version 5 files end here, along with every other value above VERSION_3 except
            // VERSION_4.
            throw new IpfFileException("Unknown ipf version.");
        }       

        /// <summary>
        /// 他プロセスがファイルに対して書き込みを行っているかどうかを判断する
        /// </summary>
        /// <param name="fileName">書き込みが行われている可能性があるファイル名</param>
        /// <returns>書き込みが行われていると判断できる場合はTrue、できない場合はFalse</returns>
        public static bool IsWriting( String fileName )
        {
            return IpfWriter.IsWriting(fileName);
        }


    }
}
