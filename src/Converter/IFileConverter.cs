/*
 * Contract for converters that turn one file into another format under a base directory, with a
 * save path, a stop flag, a per-packet event and a logmask filter, plus the three conversion
 * directions.
 */
using System;

namespace DorveTia.IO.Converter
{
    /// <summary>
    /// 文件转换接口
    /// </summary>
    public interface IFileConverter
    {
        string ConvertFile(string fileName, string baseDir);
        string SavePath { get; set; }
        bool IsStop { get; set; }
        event EventHandler<ConvertingEventArgs> OnAfterConvertPacket;
        void SetFilterLogmask(string logmask);
    }

    /// <summary>
    /// 文件转换类型
    /// </summary>
    public enum FileConvertType
    {
        Dlf2Ipf,
        Ipf2Dlf,
        Dlf2Ipx
    }
}
