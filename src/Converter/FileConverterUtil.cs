/*
 * Builds output file names and holds the jump limits that the DLF-to-IPF loops read when a
 * conversion starts. NamingIpf probes the disk for the first free name, while NamingIpx builds
 * split names without checking the disk. ConvertToIpf runs a default DLF conversion and drops its
 * result.
 */
namespace DorveTia.IO.Converter
{
    using System;
    using System.IO;

    /// <summary>
    /// 提供文件转换的辅助方法。
    /// </summary>
    public static class FileConverterUtil
    {
        /// <summary>
        /// 命名ipf文件
        /// </summary>
        /// <param name="fileNameWithoutSuffix">去掉后缀的文件名。</param>
        /// <returns>提供ipf文件名称</returns>
        public static string NamingIpf(string fileNameWithoutSuffix, FileConvertType fileConvertType)
        {
            // Dlf2Ipf names an ".ipf" and Ipf2Dlf a ".dlf"; other types reuse the input's own
            // extension, if any.
            string ext = fileConvertType == FileConvertType.Dlf2Ipf
                ? ".ipf"
                : fileConvertType == FileConvertType.Ipf2Dlf ? ".dlf" : Path.GetExtension(fileNameWithoutSuffix);
            string fileName = fileNameWithoutSuffix + ext;
            int i = 1;
            // For example, stem a with a.ipf and a(0001).ipf present gives a(0002).ipf; D4 pads
            // the counter to four digits.
            while (File.Exists(fileName))
            {
                string n = i.ToString("D4");
                fileName = fileNameWithoutSuffix + "(" + n + ")" + ext;
                ++i;
            }
            return fileName;
        }
        public static string NamingIpx(string fileNameWithoutSuffix, FileConvertType fileConvertType, int num)
        {
            string ext = fileConvertType == FileConvertType.Dlf2Ipx
                ? ".ipx"
                : Path.GetExtension(fileNameWithoutSuffix);
            // For example, stem D:\out\a with num 2 gives D:\out\a_splitipf_(0002).ipx.
            string fileName = fileNameWithoutSuffix + "_splitipf_(" + num.ToString("D4") + ")" + ext;
            return fileName;
        }

        /// <summary>
        /// 转换至IPF文件。
        /// </summary>
        /// <param name="datafile">文件名。</param>
        public static void ConvertToIpf(string datafile, object o) {
            // With default settings ConvertFile takes the .ipx path, and its result string is
            // dropped.
            IFileConverter ifc = new DlfToIpfFileConverter();
            ifc.ConvertFile(datafile, null);
        }
        /// <summary>
        /// Public and mutable forward jump limit in minutes, read by both DLF-to-IPF conversions
        /// when they start.
        /// </summary>
        public static int MaxTimeSpanOfPacket = 1;//分钟
        /// <summary>
        /// Backward jump limit in seconds, read the same way.
        /// </summary>
        public static int MaxTimeSpanOfBackwardSecond = 10;
    }
}
