/*
 * Shared singletons that open source files as streams. CacheFileManager passes plain files to
 * MemoryMapFileHelper. ZipFileManger copies the first entry of a zip archive into a new
 * MemoryStream wrapped in a ZipStream, and RemoveZipFileStream disposes that stream.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DorveTia.IO.Src.Ipf.CacheManagement
{
    /// <summary>
    /// 源文件缓存：整个文件读入内存流
    /// </summary>
    public static class CacheManagerFactory
    {
        private static readonly CacheFileManager cacheFileManager = new CacheFileManager();

        public static CacheFileManager CacheFileManager
        {
            get { return cacheFileManager; }
        }
    }

    public class CacheFileManager
    {
        public Stream CreateFromFile(string fileName)
        {
            return MemoryMapFileHelper.CreateStreamFromFile(fileName);
        }
    }

    /// <summary>
    /// 压缩源文件（.skz：含一个文件的 zip）：每次请求解压为独立的可定位内存流
    /// </summary>
    public class ZipFileManger
    {
        private static readonly ZipFileManger instance = new ZipFileManger();

        public static ZipFileManger Instance
        {
            get { return instance; }
        }

        public ZipStream CreateZipFileStream(string zippedFileName)
        {
            // The archive and the entry stream are closed once copying ends, so the returned
            // stream no longer depends on the file; an archive with no entries makes First() throw
            // InvalidOperationException.
            using (ZipArchive archive = ZipFile.OpenRead(zippedFileName))
            using (Stream entryStream = archive.Entries.First().Open())
            {
                MemoryStream stream = new MemoryStream();
                entryStream.CopyTo(stream);
                // Rewinds so that readers start at the entry's first byte.
                stream.Position = 0;
                return new ZipStream(stream);
            }
        }

        public void RemoveZipFileStream(ZipStream zipStream)
        {
            // Disposing releases the copied data, so the ZipStream must not be read afterwards.
            zipStream.Stream.Dispose();
        }
    }

    public class ZipStream
    {
        public ZipStream(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }
}
