using System;
using System.IO;

namespace DorveTia.Core.Services
{
    /// <summary>
    /// 文件流管理：打开文件流，"fs://" 前缀表示本地文件
    /// </summary>
    public static class FileStreamManager
    {
        private const string FileScheme = "fs://";

        public static Stream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            if (path.StartsWith(FileScheme, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(FileScheme.Length);
            }
            return new FileStream(path, mode, access, share);
        }
    }
}
