/*
 * Reads whole files into byte arrays or streams, and writes a stream or a byte range to a file
 * through a memory-mapped view. Each reader allocates one array the size of the file, so memory
 * use grows with the file. The writers first size the file with SetLength, because a view can only
 * cover bytes within the mapping's capacity. They then copy the data into a view stream. The
 * FileStream stays open until its using block, or the caller, closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace DorveTia.IO.Src.Ipf
{
    /// <summary>
    /// 快速读写文件，
    /// 建议文件不要过大
    /// </summary>
    public static class MemoryMapFileHelper
    {
        /// <summary>
        /// 快速读取，
        /// 
        /// MemoryStream的方式
        ///     using (MemoryStream ms = MemoryMapFileHelper.CreateStreamFromFile(filePath))
        ///     { 代码 }
        /// </summary>
        /// <param name="fileName">要读取文件的全路径名</param>
        /// <returns>读取的内存流</returns>
        public static Stream CreateStreamFromFile(string fileName)
        {
            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);

                // The MemoryStream wraps the array at its full length and, made this way, cannot
                // grow past it.
                var ms = new MemoryStream(buffer, 0, buffer.Length);
                ms.Seek(0, SeekOrigin.Begin);
                return ms;
            }
        }

        public static byte[] ReadBytesFromFile(string fileName)
        {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);

                return buffer;
            }
        }


        /// <summary>
        /// 快速导入文件，
        /// using (MemoryStream ms = new MemoryStream())
        /// { ................; 代码 ;
        ///   MemoryMapFileHelper.FastWriteStreamToFile(filePath, ms);}
        /// </summary>
        /// <param name="fileName">导运文件的全路径名</param>
        /// <param name="writeStream">要写入的内存流</param>
        public static void FastWriteStreamToFile(string fileName, Stream writeStream)
        {
            // Rewinding makes CopyTo send the whole stream, whatever its position was, so
            // writeStream must be seekable.
            writeStream.Seek(0, SeekOrigin.Begin);
            // OpenOrCreate keeps an existing file, so it is cut or grown to the stream's length.
            using (var fs = new FileStream(fileName, FileMode.OpenOrCreate))
            {
                fs.SetLength(writeStream.Length);
                // Mapping a zero-length region throws, so an empty stream writes nothing and
                // leaves the file empty.
                if (writeStream.Length > 0)
                {
                    // The capacity is the file's length; the final true keeps fs open so the using
                    // block closes it.
                    using (var mapFile = MemoryMappedFile.CreateFromFile(fs, Guid.NewGuid().ToString(), writeStream.Length,
                                                                         MemoryMappedFileAccess.ReadWrite,
                                                                         null,
                                                                         HandleInheritability.Inheritable,
                                                                         true))
                    {
                        // The view starts at offset 0 and spans exactly writeStream.Length bytes,
                        // the length set above, so CopyTo fills the file from start to end.
                        var viewStream = mapFile.CreateViewStream(0, writeStream.Length);
                        writeStream.CopyTo(viewStream);
                        viewStream.Flush();
                        viewStream.Dispose();
                    }
                }
            }
        }

        public static byte[] FastReadFileStreamBytes(string fileName)
        {
            // Unlike the two plain readers, this uses FileShare.Read, so the open fails if another
            // handle already has the file open for writing.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = fs.Length;
                // The if has no braces and governs only the using block. A zero-length file skips
                // the mapping, which would throw for zero capacity.
                if (length>0)
                using (var mapFile = MemoryMappedFile.CreateFromFile(fs, Guid.NewGuid().ToString(), length,
                                                                     MemoryMappedFileAccess.Read,
                                                                     null,
                                                                     HandleInheritability.Inheritable,
                                                                     true))
                {
                    var viewStream = mapFile.CreateViewStream(0, length, MemoryMappedFileAccess.Read);
                    byte[] buffer = new byte[length];
                    viewStream.Read(buffer, 0, buffer.Length);
                    viewStream.Flush();
                    viewStream.Dispose();
                    return buffer;
                }
                // Reached only for a zero-length file.
                return new byte[0];
            }
        }


 

        public static void FastWriteBufferToFile(string fileName, int fileStart, byte[] buffer, int start, int count)
        {
            // FileMode.Create truncates, so the file is sized to fileStart + count bytes, the
            // mapping capacity.
            using (var fs = new FileStream(fileName, FileMode.Create))
            {
                // The long casts keep fileStart + count from overflowing int. For example,
                // fileStart 100 and count 50 give a 150-byte file with the data in bytes 100-149.
                fs.SetLength((long)fileStart + count);
                // A new GUID as the map name keeps each call's mapping apart from any other named
                // mapping.
                using (var mapFile = MemoryMappedFile.CreateFromFile(fs, Guid.NewGuid().ToString(), (long)fileStart + count,
                                                                     MemoryMappedFileAccess.ReadWrite,
                                                                     null,
                                                                     HandleInheritability.Inheritable,
                                                                     true))
                {
                    var viewStream = mapFile.CreateViewStream(fileStart, count);
                    viewStream.Write(buffer, start, count);
                    viewStream.Flush();
                    viewStream.Dispose();
                }
            }
        }


        /// <summary>
        /// Unlike the by-name overload, this one never truncates. It grows the caller's stream when
        /// needed, maps the whole file and leaves fileStream open for the caller.
        /// </summary>
        public static void FastWriteBufferToFile(FileStream fileStream, int fileStart, byte[] buffer, int start, int count)
        {
            // With a 200-byte file, fileStart 150 and count 100 make the length 250, while count
            // 20 leaves it at 200.
            fileStream.SetLength(Math.Max(fileStream.Length, (long)fileStart + count));
            using (var mapFile = MemoryMappedFile.CreateFromFile(fileStream, Guid.NewGuid().ToString(), fileStream.Length,
                                                                 MemoryMappedFileAccess.ReadWrite,
                                                                 null,
                                                                 HandleInheritability.Inheritable,
                                                                 true))
            {
                var viewStream = mapFile.CreateViewStream(fileStart, count);
                viewStream.Write(buffer, start, count);
                viewStream.Flush();
                viewStream.Dispose();
            }
        }
    }
}
