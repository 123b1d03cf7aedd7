/*
 * Treats an .skz file as finished only if it opens as a zip archive and has at least one entry.
 */
using System.IO;
using System.IO.Compression;

namespace DorveTia.IO.Converter.GPS
{
    public static class ZipUtil
    {
        /// <summary>
        /// 压缩文件是否已完整写入：能作为 zip 打开且含有文件
        /// </summary>
        public static bool IsZipFileDone(string skzFileName)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(skzFileName))
                {
                    return archive.Entries.Count > 0;
                }
            }
            catch (InvalidDataException)
            {
                // Corrupt or partly written archives land here, as do missing or locked files
                // (IOException); other exceptions propagate.
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
