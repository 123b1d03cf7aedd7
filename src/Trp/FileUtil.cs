/*
 * Unpacks archives and compressed files, and removes directory trees. CompressFile opens an
 * archive with the SevenZip extractor, checks that every entry would land inside the target
 * folder, and only then extracts. DecompressFile skips a 10-byte prefix and inflates the rest as
 * raw Deflate into a new file. DeleteDirectory deletes every file in the tree, then removes the
 * emptied folders from the deepest up.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace DorveTia.IO.Src.Trp
{
    public class FileUtil
    {
        /// <summary>
        /// 解压压缩包到指定目录
        /// </summary>
        /// <param name="fileToZip">要解压的压缩包文件名（全名：包括路径）</param>
        /// <param name="zipedFile">解压的目标目录</param>
        public static void CompressFile(string fileToZip, string zipedFile)
        {
            //如果文件没有找到，则报错
            if (!File.Exists(fileToZip))
            {
                throw new FileNotFoundException("The specified file " + fileToZip + " could not be found. Zipping aborderd");
            }

            // Every entry is checked before ExtractArchive runs, so a single escaping entry aborts
            // the extraction before anything is written.
            using (SevenZip.SevenZipExtractor extractor = new SevenZip.SevenZipExtractor(fileToZip))
            {    
                // A null or empty target is checked against the current directory.
                string baseDir = Path.GetFullPath(string.IsNullOrEmpty(zipedFile) ? "." : zipedFile);
                foreach (var entry in extractor.ArchiveFileData)
                {
                    if (!IsInsideDirectory(baseDir, entry.FileName))
                    {
                        throw new IOException("Archive entry " + entry.FileName + " is outside the target directory " + baseDir + ".");
                    }
                }
                extractor.ExtractArchive(zipedFile);
            }
        }

        private static bool IsInsideDirectory(string baseDir, string entryName)
        {
            // An empty entry name is treated as inside.
            if (string.IsNullOrEmpty(entryName))
            {
                return true;
            }
            // The trailing separator stops a sibling such as C:\data2 from passing as inside
            // C:\data.
            string basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            // Combine followed by GetFullPath resolves ".." and rooted names. With base C:\out,
            // the entry ..\x.txt resolves to C:\x.txt, which fails the prefix test.
            string target = Path.GetFullPath(Path.Combine(baseDir, entryName));
            // The comparison ignores case, and an entry that resolves to the base folder itself
            // counts as inside.
            return target.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="fileToZip">要解压的文件名（全名：包括路径，例如：c:\my document\originalFileName.camera-files）</param>
        /// <param name="zipedFile">解压后的文件名（解压后的文件名（解压后文件实际存放路径和文件名），例如： c:\my document\newFilename.txt）</param>
        public static void DecompressFile(string fileToZip, string zipedFile)
        {
            //如果文件没有找到，则报错
            if (!File.Exists(fileToZip))
            {
                throw new FileNotFoundException("The specified file " + fileToZip + " could not be found. Zipping aborderd");
            }

            int totalByte;
            int preBuffLenth = 10;
            string originalFileName = fileToZip; //压缩文件全名（含路径和文件名）
            string newFileName = zipedFile; //解压后文件名
            using (FileStream inFile = File.OpenRead(originalFileName))
            {
                byte[] rawData = new byte[inFile.Length];
                // totalByte starts as the count one Read returned and then drops by the 10-byte
                // prefix. A file shorter than 10 bytes gives a negative count, which the
                // MemoryStream constructor rejects.
                totalByte = inFile.Read(rawData, 0, rawData.Length);//把压缩文件读入字节数组
                totalByte -= preBuffLenth;

                using (MemoryStream outMemoryStream = new MemoryStream(rawData, preBuffLenth, totalByte))
                {
                    // DeflateStream expects raw Deflate data with no zlib or gzip header, and it
                    // leaves outMemoryStream for its own using block to dispose.
                    using (DeflateStream outZStream = new DeflateStream(outMemoryStream, CompressionMode.Decompress, true))
                    {
                        //解压后另存为新的文件
                        using (FileStream fileStream = new FileStream(newFileName, FileMode.CreateNew))
                        {
                            // The CreateNew open above fails if the output file already exists.
                            // The loop copies one byte at a time until ReadByte returns -1.
                            int singleByte = outZStream.ReadByte();
                            while (singleByte != -1)//一个字节一个字节的写入新文件，知道结束为止
                            {
                                fileStream.WriteByte((byte)singleByte);
                                singleByte = outZStream.ReadByte();
                            }
                            fileStream.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 删除文件夹及所有文件夹中文件
        /// </summary>
        /// <param name="dataPath">文件夹路径</param>
        public static void DeleteDirectory(string dataPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(dataPath);
            // Any failure is passed on to the caller, though the directory may be left partly
            // deleted.
            try
            {
                // Files in every subfolder are deleted first because Deleteirectorie calls the
                // non-recursive DirectoryInfo.Delete, which needs empty folders.
                FileInfo[] fil = dirInfo.GetFiles("*.*", SearchOption.AllDirectories);
                foreach (FileInfo f in fil)
                { f.Delete(); };
                Deleteirectorie(dirInfo);
            }
            catch
            { throw; }
        }

        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="dirInfo">文件夹</param>
        private static void Deleteirectorie(DirectoryInfo dirInfo)
        {
            // Children are removed before their parent, so each folder is already empty when its
            // own Delete runs.
            DirectoryInfo[] dirInfos = dirInfo.GetDirectories();
            foreach (DirectoryInfo info in dirInfos)
            {
                Deleteirectorie(info);
            }
            dirInfo.Delete();
        }
    }
}
