using DorveTia.IO.Src.Trp;
using System;
using System.IO;

namespace DorveTia.IO.Src.Trp
{
    /// <summary>
    /// 采集时间
    /// </summary>
    public class ContentTime
    {
        /// <summary>
        /// 采集开始时间
        /// </summary>
        public GatherTime StartTime { get; set; }

        /// <summary>
        /// 采集结束时间
        /// </summary>
        public GatherTime StopTime { get; set; }

        /// <summary>
        /// 获取采集开始结束时间
        /// </summary>
        /// <param name="fileToGps">读取文件位置</param>
        /// <returns>返回实体类集合</returns>
        public static ContentTime GetContent(string fileToGps)
        {
            if (!File.Exists(fileToGps))
                return new ContentTime();
            var ds = new System.Data.DataSet();
            ds.ReadXml(fileToGps);
            var contentTime = new ContentTime();
            // Throws if the StartTime or StopTime table is absent or empty, since FillModeList
            // then returns null.
            contentTime.StartTime = ModelHandler.FillModeList<GatherTime>(ds.Tables["StartTime"])[0];
            contentTime.StopTime = ModelHandler.FillModeList<GatherTime>(ds.Tables["StopTime"])[0];
            return contentTime;
        }
    }

    /// <summary>
    /// 采集时间实体类
    /// </summary>
    public class GatherTime
    {
        /// <summary>
        /// 采集的时间
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        ///  设备系统配置的时区标识符。
        /// </summary>
        public string TimeZoneIdentifier { get; set; }

        /// <summary>
        /// 设备所在的时区的相对于世界协调时间 (UTC) 的协调世界时
        /// </summary>
        public int UtcOffset { get; set; }
    }
}
