/*
 * Holds one GPS track point and loads every point from an XML file. GetGPSFile reads the file into
 * a DataSet and maps its trkpt table by column name through ModelHandler. A missing file, or an
 * absent or empty table, gives an empty list, never null. The timestamp property is left for
 * callers to fill.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace DorveTia.IO.Src.Trp
{
    public class Trkpt
    {
        public double lat { get; set; }

        public double lon { get; set; }

        public string time { get; set; }

        public double geoidheight { get; set; }

        public string name { get; set; }

        public long timestamp { get; set; }

        /// <summary>
        /// 获取GPS轨迹点列表
        /// </summary>
        /// <param name="fileToGps">读取文件位置</param>
        /// <returns>返回实体类集合</returns>
        public static IList<Trkpt> GetGPSFile(string fileToGps)
        {
            if (!File.Exists(fileToGps))
                return new List<Trkpt>();
            var ds = new DataSet();
            ds.ReadXml(fileToGps);
            if (!(ds.Tables.Count > 0 && ds.Tables["trkpt"] != null && ds.Tables["trkpt"].Rows.Count > 0))
                return new List<Trkpt>();
            var dt = ds.Tables["trkpt"].Copy();
            var modelTrkpt = ModelHandler.FillModeList<Trkpt>(dt);
            return modelTrkpt;
        }
    }
}
