/*
 * Writes DLF packets by appending the caller's bytes unchanged to a newly created file. Open must
 * come before Write, and Close may be called more than once.
 */
using System;
using System.IO;

namespace DorveTia.IO.Dlf
{
    /// <summary>
    /// 写入DLF格式文件：数据包按原样首尾相接写入
    /// </summary>
    public class DlfWriter
    {
        private FileStream dataFile;

        public void Open(string fileName, bool shareMode)
        {
            // Any stream from an earlier Open is closed first, so the writer holds at most one
            // handle.
            Close();
            // FileMode.Create truncates an existing file; shareMode decides whether other handles
            // may also write.
            this.dataFile = new FileStream(fileName, FileMode.Create, FileAccess.Write, shareMode ? FileShare.ReadWrite : FileShare.Read);
        }

        /// <summary>
        /// Returns 1 on success.
        /// </summary>
        public int Write(byte[] buffer, int startPosition, int length)
        {
            this.dataFile.Write(buffer, startPosition, length);
            return 1;
        }

        public void Close()
        {
            if (this.dataFile != null)
            {
                this.dataFile.Close();
                this.dataFile = null;
            }
        }
    }
}
