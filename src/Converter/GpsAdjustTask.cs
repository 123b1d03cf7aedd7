/*
 * Groups GPS text files by the first 35 characters of their file names into combined text files.
 * For every ordered pair of combined files, it loads both into entry lists, scores how far they
 * agree, and patches missing or jumping points in the first list from the second, also rewriting
 * the patched lines in the first file. After each combined file's pairs are done, it writes the
 * replacement points to a .ger file and the whole first list to a .gps file through GpsFile. The
 * pair passes share GpsEntriesLeft/Right, _leftlines/_rightlines, the begin/end fields and
 * currentIndex, so CompareGpsByImsi must run before AdjustGpsByImsi for each pair. GpsEntries
 * starts as its own list, but FindNeareastGpsEntry repoints it to whichever list it searches,
 * which changes where LoadGpsLine(string) adds entries afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.IO;


using DorveTia.IO.Gps;
using DorveTia.IO.Ipf;
using DorveTia.IO.Dlf;
using DorveTia.IO.Ipf.v4;
using DorveTia.Core.Util;
using DorveTia.Core.Services;
using DorveTia.IO.Packet;

namespace DorveTia.IO.Converter
{
    /// <summary>
    /// 静态Gps Adjust
    /// </summary>
    public class GpsAdjustTask
    {
        // GpsEntry
        private List<GpsEntry> GpsEntries = new List<GpsEntry>();
        /// <summary>
        /// Entries of the file being adjusted, sorted with GpsEntry's ordering and searched by
        /// ascending Timestamp; AdjustGpsByImsi and GpsInsertRailWay edit them in place, and
        /// WriteGpsEntryToFile(string) writes them out.
        /// </summary>
        private List<GpsEntry> GpsEntriesLeft = new List<GpsEntry>();
        /// <summary>
        /// Entries of the partner file, the only source of replacement points in AdjustGpsByImsi.
        /// </summary>
        private List<GpsEntry> GpsEntriesRight = new List<GpsEntry>();
        // 调整过后的Gps数据文件
        int MaxGpsImsiNum = 100;
        /// <summary>
        /// Both output names are rebuilt for each combined file before its results are written.
        /// </summary>
        String _gpsAdjustFileName;
        String _gpsAdjustErrorFileName;
        /// <summary>
        /// Extension given to the combined text files built by GetGpsNameByImsi.
        /// </summary>
        String _txtExt = ".atxt";
        String _gpsExt = ".gps";
        
        // 调整之前的Gps数据文件
        String[] _leftlines;
        /// <summary>
        /// Raw lines as read by CompareGpsByImsi; each entry's LineIndex points into these arrays,
        /// so a replacement copies a right line over a left line verbatim.
        /// </summary>
        String[] _rightlines;

        // 调整之前的比较筛选范围
        long _beginTimestamp;
        /// <summary>
        /// Begin and end points are assigned only by the LoadGpsLine overloads and are never
        /// cleared. The begin point is replaced only while it is zero. The end point follows every
        /// line with nonzero values, so after CompareGpsByImsi loads both files it holds the last
        /// such line of the right file.
        /// </summary>
        long _endTimestamp;
        double _beginLongitude;
        double _endLongitude;
        double _beginLatitude;
        double _endLatitude;

        // 当前匹配位置
        int currentIndex = -1;

        DorveTia.IO.Packet.GPSPacket gpsPacket = new DorveTia.IO.Packet.GPSPacket();

        /// <summary>
        /// Runs the whole pass: combine inputs by name prefix, adjust every combined file against
        /// every other one, then write the .ger and .gps outputs for each combined file in table
        /// order.
        /// </summary>
        public void AdjustGpsDo(String[] gpsList)
        {
            // Collects the right-side points used as replacements for the current combined file;
            // it is cleared after that file's outputs are written.
            List<GpsEntry> gpsErrList = new List<GpsEntry>();
            String[] gpsCombinedLists = new String[MaxGpsImsiNum];
            bool isAdjustAllImsi = false;
            // A null or empty list only shows a message box; no files are touched.
            if (gpsList == null || gpsList.Length == 0)
            {
                MessageBox.Show("没有GPS文件，无需处理!");
                return;
            }

            // Combine GpsFiles
            {
                foreach (String gpsName in gpsList)
                {
                    // 1 获取合并Gps文件名
                    String gpsOutFile = GetGpsNameByImsi(gpsName);
                    // A name shorter than 35 characters makes GetGpsNameByImsi return null, and
                    // that input is skipped.
                    if (gpsOutFile == null)
                    {
                        continue;
                    }

                    // 2 清空合并Gps文件 重新创建
                    if (!gpsCombinedLists.Contains(gpsOutFile))
                    {
                        // Only the first input with a given prefix in this run deletes the old
                        // combined file, so that input and any later inputs with the same prefix
                        // append to a fresh file.
                        if (File.Exists(gpsOutFile))
                        {
                            File.Delete(gpsOutFile);
                        }

                        // Names go into the first free slot, so the table fills from index 0
                        // without gaps; with all 100 slots in use, a new name is not recorded.
                        for (int k = 0; k < MaxGpsImsiNum; k++)
                        {
                            if (gpsCombinedLists[k] == null)
                            {
                                gpsCombinedLists[k] = gpsOutFile;
                                break;
                            }
                        }
                    }
                    // 3 合并gpsfile
                    CombineGpsByImsi(gpsName, gpsOutFile);

                }
            }


            // Counts the replacements for the current combined file across all partners. It must
            // equal gpsErrList.Count, or the error file is not written.
            int gpsErrCount = 0;
            // Adjust and Merge
            for (int k = 0; k < MaxGpsImsiNum; k++)
            {
                // Because slots fill without gaps, the first null ends the whole method; the
                // return at the end is reached only when all 100 slots are used.
                if (gpsCombinedLists[k] == null)
                {
                    return;
                }

                for (int z = 0; z < MaxGpsImsiNum; z++)
                {
                    if (gpsCombinedLists[z] == null)
                    {
                        break;
                    }
                    
                    // A combined file is never compared with itself.
                    if (k == z)
                    {
                        continue;
                    }

                    int gpsImsiErrCount = 0;
                    // isAdjustAllImsi is false, so the else branch runs: the agreement score is
                    // ignored and every pair is adjusted.
                    if (isAdjustAllImsi)
                    {
                        if (CompareGpsByImsi(gpsCombinedLists[k], gpsCombinedLists[z]))
                        {
                            AdjustGpsByImsi(gpsCombinedLists[k], gpsCombinedLists[z], gpsErrList, out gpsImsiErrCount);
                            gpsErrCount += gpsImsiErrCount;
                        }
                    }
                    else
                    {
                        // The call is still needed because it reloads both entry lists and both
                        // line arrays that AdjustGpsByImsi reads and edits.
                        CompareGpsByImsi(gpsCombinedLists[k], gpsCombinedLists[z]);
                        AdjustGpsByImsi(gpsCombinedLists[k], gpsCombinedLists[z], gpsErrList, out gpsImsiErrCount);
                        gpsErrCount += gpsImsiErrCount;
                    }

                }

                gpsErrList.Sort();
                // Outputs sit beside the combined file, so "dir\P_adjust_gps.atxt" gives
                // "dir\P_adjust_gps.ger" and "dir\P_adjust_gps.gps".
                _gpsAdjustErrorFileName = Path.GetDirectoryName(gpsCombinedLists[k]) + "\\" + Path.GetFileNameWithoutExtension(gpsCombinedLists[k])+".ger";
                _gpsAdjustFileName = Path.GetDirectoryName(gpsCombinedLists[k]) + "\\" + Path.GetFileNameWithoutExtension(gpsCombinedLists[k]) + ".gps";

                // With a single combined file, the inner loop breaks at z = 1 after skipping z =
                // 0, so no comparison loads the left list; it is loaded here so that the .gps
                // output has entries.
                if (gpsCombinedLists[0] != null && gpsCombinedLists[1] == null)
                {
                    _leftlines = File.ReadAllLines(gpsCombinedLists[0]);

                    int i = 0;
                    GpsEntriesLeft.Clear();
                    for (i = 0; i < _leftlines.Length; i++)
                    {
                        LoadGpsLine(_leftlines[i], GpsEntriesLeft, i);
                    }
                    GpsEntriesLeft.Sort();
                }

                // The error file is written only when the count matches the list; the .gps file is
                // written from GpsEntriesLeft, which still holds this combined file's entries.
                WriteGpsEntryToFile(gpsErrList, _gpsAdjustErrorFileName, gpsErrCount);
                WriteGpsEntryToFile(_gpsAdjustFileName);
                
                // Reset so the next combined file starts with no replacements.
                gpsErrList.Clear();
                gpsErrCount = 0;
            }

            return;

        }

        #region 按IMSI分解Gps文件
        
        /// <summary>
        /// Builds the combined file name from the first 35 characters of the file name. For
        /// example, "dir\&lt;35 chars&gt;rest.txt" becomes "dir\&lt;35 chars&gt;_adjust_gps.atxt".
        /// A shorter name makes Substring throw, which is swallowed, and the method returns null.
        /// </summary>
        private string GetGpsNameByImsi(String gpsFileName)
        {
            String imsi = null;
            try
            {
                String fileName = Path.GetFileName(gpsFileName);
                if (fileName != null)
                {
                    imsi = fileName.Substring(0, 35);
                }
            }
            catch (System.Exception)
            {
                // Ignore
            }

            if (imsi == null)
            {
                return null;
            }

            return Path.GetDirectoryName(gpsFileName) + "\\" + imsi + "_adjust_gps" + _txtExt;
        }

        /// <summary>
        /// Appends the whole source file to the combined file; a missing source adds nothing.
        /// </summary>
        private void CombineGpsByImsi(String gpsFileName, String gpsCombinedFileName)
        {
            if (!File.Exists(gpsFileName))
            {
                return;
            }

            MemoryStream memoryStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(memoryStream);

            // Lines are re-emitted through the writer, so every appended line ends with the
            // writer's newline whatever the source used.
            using (StreamReader fr = new StreamReader(gpsFileName))
            {
                String line = fr.ReadLine();
                while (line != null)
                {
                    writer.WriteLine(line);
                    writer.Flush();

                    line = fr.ReadLine();
                }
            }

            // OpenOrCreate plus a seek to the end appends; the combined file is opened only after
            // the whole source has been buffered in memory.
            FileStream fd = new FileStream(gpsCombinedFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read); 
            fd.Seek(0, SeekOrigin.End);
            memoryStream.WriteTo(fd);
            fd.Close();
            writer.Close();
            memoryStream.Close();
        }
        #endregion


        #region 加载Gps文件

        // 处理历史或者实时Gps 数据
        // Gps 数据没有IMSI 对应关系
        /// <summary>
        /// 加载Gps文件
        /// </summary>
        /// <param name="gpsFileNames"></param>
        public void LoadGpsFiles(String[] gpsFileNames)
        {
            // A null or empty list loads nothing and leaves GpsEntries unsorted.
            if (gpsFileNames == null || gpsFileNames.Length == 0)
            {
                return;
            }

            foreach (String gpsFileName in gpsFileNames)
            {
                LoadGpsFile(gpsFileName);
            }

            // Sorting once after all files lets entries from several files interleave in order.
            GpsEntries.Sort();
            return;
        }

        /// <summary>
        /// 加载每分钟捕获的Gps文件
        /// </summary>
        /// <param name="fileName"></param>
        private void LoadGpsFile(String fileName)
        {
            if (!File.Exists(fileName))
            {
                return;
            }

            // Clearing the last accepted time makes IsValidGps accept the first usable point of
            // each file without a continuity check.
            mLastTime = 0;
            String[] gpslines = null;
            try
            {
                // An unreadable file is skipped silently.
                gpslines = File.ReadAllLines(fileName);
            }
            catch (Exception)
            {
                return;
            }
            foreach (String line in gpslines)
            {
                LoadGpsLine(line);
            }
        }

        /// <summary>
        /// A coordinate whose absolute value is below this threshold counts as missing.
        /// </summary>
        private const double MIN_LAT_LONG = 0.00001;
        
        /// <summary>
        /// 加载每行Gps数据 格式<"20100823 09:44:08.020",N,31.0643085407126,L,121.525090978306>
        /// 检查每行的数据是否规范 空白区域补0
        /// </summary>
        /// <param name="line">形如"20100823 09:44:08.020",N,31.0643085407126,L,121.525090978306"的数据</param>
        private void LoadGpsLine(String line)
        {
            // Expected line layout: quoted timestamp, a marker, latitude, a marker, longitude; lines
            // with fewer than five fields are dropped.
            String[] str = line.Split(',');
            if (str.Length < 5)
            {
                return;
            }

            // Timestamp
            String timeString = str[0].Substring(1, str[0].Length - 2);
            // Stripping the first and last characters removes the quotes around the timestamp; a
            // timestamp not in "yyyyMMdd HH:mm:ss.fff" makes ParseExact throw, and this method
            // does not catch it.
            DateTime currentTime = DateTime.ParseExact(timeString, "yyyyMMdd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            // This loader moves every time back eight hours before conversion; the three-argument
            // overload does not, so timestamps from the two loaders are not on the same basis.
            currentTime = currentTime.AddHours(-8);
            long timestamp = MathTool.DateTimeToCount(currentTime);

            // Longitude
            double currentLongitude;
            // Longitude comes from field 4 and latitude from field 2; if either fails to parse,
            // the line is dropped.
            if (!double.TryParse(str[4], NumberStyles.Float, CultureInfo.InvariantCulture, out currentLongitude))
            {
                return;
            }

            // Latitude
            double currentLatitude;
            if (!double.TryParse(str[2], NumberStyles.Float, CultureInfo.InvariantCulture, out currentLatitude))
            {
                return;
            }

            // A line with either coordinate near zero is treated as having no fix and is dropped.
            if (Math.Abs(currentLongitude) < MIN_LAT_LONG || Math.Abs(currentLatitude) < MIN_LAT_LONG)
            {
                return;
            }

            // Points that jump too far from the last accepted point are dropped here.
            if (!IsValidGps(timestamp, currentLongitude, currentLatitude))
            {
                return;
            }

            // 记录第一个Gps
            if (_beginTimestamp == 0 || 
                Math.Abs(_beginLongitude) < 0.000001 || Math.Abs(_beginLatitude) < 0.000001)
            {
                _beginTimestamp = timestamp;
                _beginLongitude = currentLongitude;
                _beginLatitude = currentLatitude;
            }

            // 记录最后一个Gps
            if (timestamp != 0 &&
                Math.Abs(currentLongitude) > 0.000001 && Math.Abs(currentLatitude) > 0.000001)
            {
                _endTimestamp = timestamp;
                _endLongitude = currentLongitude;
                _endLatitude = currentLatitude;
            }

            // Adds to whatever list GpsEntries currently points to, which after
            // FindNeareastGpsEntry is the last list it searched.
            GpsEntries.Add(new GpsEntry(timestamp, currentLongitude, currentLatitude));
        }

        /// <summary>
        /// Last point accepted by IsValidGps; it is the anchor for the next continuity check.
        /// </summary>
        double mLastGpsLat = 0;
        double mLastGpsLong = 0;
        long mLastTime = 0;
        /// <summary>
        /// Anchor for GpsInsertRailWay: the latest point accepted as continuous.
        /// </summary>
        GpsEntry validGps;

        /// <summary>
        /// 检查两点的Gps数据的有效性
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="longtitude"></param>
        /// <param name="latitude"></param>
        /// <returns></returns>
        private bool IsValidGps(long timestamp, double longtitude, double latitude)
        {
            // A zero last time means no anchor yet, so the point is accepted and becomes the
            // anchor. After that, a point is accepted only if it is continuous with the anchor.
            // Rejected points leave the anchor unchanged, so the next point is still measured
            // against the last accepted one.
            if (mLastTime == 0)
            {
                mLastGpsLat = latitude;
                mLastGpsLong = longtitude;
                mLastTime = timestamp;
                return true;
            }

            if (IsContinousGpsPoint(timestamp, longtitude, latitude,
                                    mLastTime, mLastGpsLong, mLastGpsLat))
            {
                mLastGpsLat = latitude;
                mLastGpsLong = longtitude;
                mLastTime = timestamp;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 根据时间 经纬度进行方向跳变检查
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="longtitude"></param>
        /// <param name="latitude"></param>
        /// <param name="priorTimestamp"></param>
        /// <param name="priorLongtitude"></param>
        /// <param name="priorLatitude"></param>
        /// <returns></returns>
        private bool IsContinousGpsPoint(long timestamp, double longtitude, double latitude,
                                         long priorTimestamp, double priorLongtitude, double priorLatitude)
        {
            // 跳变指标 GPS点间距离
            // 按经纬度计算球面距离 换算成米
            double distanceNumber = GisDistance.GetDistance(latitude, longtitude, priorLatitude, priorLongtitude);
            // The distance from GisDistance.GetDistance is scaled by 1000 before it is compared
            // with 100.
            distanceNumber *= 1000;
            long timeSpanNumber = timestamp - priorTimestamp;
            // For example, a scaled distance of 50 over a time span of 500000 gives 50 * 1000 /
            // 500000 = 0.1, which passes. With a span of zero, the double division gives Infinity
            // when the points differ, which fails, or NaN when they are the same, which passes
            // because NaN > 350 is false.
            double distanceSpeed = distanceNumber * 1000 / timeSpanNumber;
            // A point is a jump if either the scaled distance exceeds 100 or the derived speed
            // exceeds 350.
            if (distanceNumber > 100 || distanceSpeed > 350)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region 按照某IMSI的GPS匹配另一个IMSI GPS
        /// <summary>
        /// 比较Gps差异的总数占总数的比例 是否基本吻合
        /// </summary>
        /// <param name="leftFile"></param>
        /// <param name="rightFile"></param>
        /// <returns></returns>
        public bool CompareGpsByImsi(String leftFile, String rightFile)
        {
            // If either file is missing or unreadable, the result is false, and the entry lists
            // and line arrays keep their previous contents.
            if (!File.Exists(leftFile) || !File.Exists(rightFile))
            {
                return false;
            }
            try
            {
                _leftlines = File.ReadAllLines(leftFile);
                _rightlines = File.ReadAllLines(rightFile);
            }
            catch (Exception)
            {
                return false;
            }

            int i = 0;
            GpsEntriesLeft.Clear();
            GpsEntriesRight.Clear();
            // Entries keep their source line index so that AdjustGpsByImsi can rewrite that exact
            // line later.
            for (i = 0; i < _leftlines.Length; i++)
            {
                LoadGpsLine(_leftlines[i], GpsEntriesLeft, i);
            }
            GpsEntriesLeft.Sort();

            for (i = 0; i < _rightlines.Length; i++)
            {
                LoadGpsLine(_rightlines[i], GpsEntriesRight, i);
            }
            GpsEntriesRight.Sort();

            // 进行左边的key匹配
            int sameTimeAndGpsCount = 0;
            int totalGpsCount = 0;
            double sameGpsPercentage = 0;
            int indexWithGps = 0;
            int beginIndex = 0;
            bool isBeginFirstWithGps = true;
            bool isBeginLastWithGps = true;
            // Counts how many left entries have a right entry that is continuous with them, at or
            // after the same time, and returns true once the matches pass 50%.
            for (indexWithGps = 0; indexWithGps < GpsEntriesLeft.Count; indexWithGps++)
            {
                totalGpsCount++;
                GpsEntry gpsEntryLeft = GpsEntriesLeft[indexWithGps];
                // 检查起始的Gps是否基本连续
                if (isBeginFirstWithGps && gpsEntryLeft != null && gpsEntryLeft.Timestamp != 0 && gpsEntryLeft.Longtitude > 0 && gpsEntryLeft.Latitude > 0)
                {
                    // Only the first entry with a positive timestamp and coordinates is checked,
                    // against the begin point recorded by the loaders; a jump rejects the whole
                    // pair at once.
                    isBeginFirstWithGps = false;
                    bool isSerial = IsContinousGpsPoint(gpsEntryLeft.Timestamp, gpsEntryLeft.Longtitude, gpsEntryLeft.Latitude,
                                                        _beginTimestamp, _beginLongitude, _beginLatitude);
                    if (!isSerial)
                    {
                        return false;
                    }
                }
                
                // 检查最后的Gps是否基本连续
                if (isBeginLastWithGps)
                {
                    // This runs once. It scans back from the end over at most _leftlines.Length /
                    // 30 entries, for example 10 entries for 300 lines and none for fewer than 30
                    // lines. The first entry with positive values must be continuous with the
                    // recorded end point, or the pair is rejected.
                    bool isLastHaveGps = false;
                    isBeginLastWithGps = false;
                    int count = 0;
                    while (!isLastHaveGps && count < _leftlines.Length/30)
                    {
                        GpsEntry gpsEntry1 = GpsEntriesLeft[GpsEntriesLeft.Count - count - 1];
                        count++;
                        if (gpsEntry1 != null && gpsEntry1.Timestamp != 0 && gpsEntry1.Longtitude > 0 && gpsEntry1.Latitude > 0)
                        {
                            isLastHaveGps = true;
                            bool isSerial = IsContinousGpsPoint(gpsEntry1.Timestamp, gpsEntry1.Longtitude, gpsEntry1.Latitude,
                                                                _endTimestamp, _endLongitude, _endLatitude);
                            if (!isSerial)
                            {
                                return false;
                            }
                        }
                    }
                    
                }

                if (gpsEntryLeft == null)
                {
                    continue;
                }

                // 比较两个数据是否足够相同
                currentIndex = -1;

                // 找到比较对象最近的一个点
                GpsEntry gpsComapre = FindNeareastGpsEntry(gpsEntryLeft.Timestamp, GpsEntriesRight);
                // A null result means no right entry at or after this time within range; the entry
                // still counts in the total.
                if (gpsComapre == null)
                {
                    continue;
                }

                // A match requires IsNearGps to find the two points continuous.
                if (IsNearGps(gpsComapre,gpsEntryLeft))
                {
                    sameTimeAndGpsCount++;
                }
                // For example, 1200 matches out of 2000 entries gives 0.6; once there are more
                // than 1000 matches and the ratio is above 0.5, the method returns early.
                sameGpsPercentage = (double)sameTimeAndGpsCount / totalGpsCount;
                if (sameTimeAndGpsCount>1000 && sameGpsPercentage > 0.5)
                {
                    return true;
                }
            }
            // After the loop, only the ratio matters; an empty left list leaves it at 0 and gives
            // false.
            if (sameGpsPercentage > 0.5)
            {
                return true;
            }
            return false;
        }
        
        private bool IsNearGps(GpsEntry gpsPacket, GpsEntry gpsEntry)
        {
            // A point with both coordinates near zero has no fix, so it cannot match; with only
            // one coordinate near zero, the point still goes to the continuity test.
            if (Math.Abs(gpsPacket.Latitude) < MIN_LAT_LONG && Math.Abs(gpsPacket.Longtitude) < MIN_LAT_LONG
               || Math.Abs(gpsEntry.Latitude) < MIN_LAT_LONG && Math.Abs(gpsEntry.Longtitude) < MIN_LAT_LONG)
            {
                return false;
            }

            bool isContinous = IsContinousGpsPoint(gpsPacket.Timestamp, gpsPacket.Longtitude, gpsPacket.Latitude,
                                                   gpsEntry.Timestamp, gpsEntry.Longtitude, gpsEntry.Latitude);

            return isContinous;
        }

        /// <summary>
        /// Unlike the single-list loader, a field that does not parse becomes 0 and the line is
        /// still kept; each entry keeps the index of its file line for in-place edits.
        /// </summary>
        private void LoadGpsLine(String line, List<GpsEntry> gpsEn, int lineIndex)
        {
            // Lines with fewer than five comma-separated fields are skipped; there is no
            // continuity filter here.
            String[] str = line.Split(',');
            if (str.Length < 5)
            {
                return;
            }

            // Timestamp
            String timeString = str[0].Substring(1, str[0].Length - 2);

            // The timestamp is not shifted here, unlike the single-list loader.
            DateTime currentTime = DateTime.ParseExact(timeString, "yyyyMMdd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            long timestamp = MathTool.DateTimeToCount(currentTime);

            // Longitude
            double currentLongitude;
            // Unparsable coordinates become 0, so the entry is kept as a gap for AdjustGpsByImsi
            // to fill.
            if (!double.TryParse(str[4], NumberStyles.Float, CultureInfo.InvariantCulture, out currentLongitude))
            {
                currentLongitude = 0;
            }

            // Latitude
            double currentLatitude;
            if (!double.TryParse(str[2], NumberStyles.Float, CultureInfo.InvariantCulture, out currentLatitude))
            {
                currentLatitude = 0;
            }


            // 记录第一个Gps
            if (_beginTimestamp == 0 ||
                Math.Abs(_beginLongitude) < 0.000001 || Math.Abs(_beginLatitude) < 0.000001)
            {
                _beginTimestamp = timestamp;
                _beginLongitude = currentLongitude;
                _beginLatitude = currentLatitude;
            }

            // 记录最后一个Gps
            if (timestamp != 0 &&
                Math.Abs(currentLongitude) > 0.000001 && Math.Abs(currentLatitude) > 0.000001)
            {
                _endTimestamp = timestamp;
                _endLongitude = currentLongitude;
                _endLatitude = currentLatitude;
            }

            // LineIndex is the zero-based position in the source file, matching the index into
            // _leftlines or _rightlines.
            gpsEn.Add(new GpsEntry(timestamp, currentLongitude, currentLatitude) { LineIndex = lineIndex });
        }


        /// <summary>
        /// 寻找左边对象GPS的对应于右边对象GPS
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <param name="gpsCompareL"></param>
        /// <returns></returns>
        private GpsEntry FindNeareastGpsEntry(long timeStamp, List<GpsEntry> gpsCompareL)
        {
            // Repointing GpsEntries lets LocateToTime and IsTimeOutOfGpsEntries work on the
            // searched list; the field stays pointed at it after the call.
            GpsEntries = gpsCompareL; 
            long tmStamp = timeStamp;

            // 锚点数据
            // 二分法定位
            if (currentIndex == -1)
            {
                // CompareGpsByImsi resets currentIndex to -1 before every call, so each lookup
                // starts with a binary location.
                currentIndex = LocateToTime(tmStamp);
                if (currentIndex == -1)
                {
                    return null;
                }
            }

            // LocateToTime can return Count when the target is past every entry but within range,
            // so the index is checked before use.
            if (currentIndex > GpsEntries.Count - 1)
            {
                return null;
            }

            if (IsTimeOutOfGpsEntries(timeStamp))
            {
                return null;
            }
            // The loop walks forward to the first entry whose Timestamp is at or after the target
            // and never steps back.
            while (GpsEntries[currentIndex].Timestamp < timeStamp)
            {
                currentIndex++;
                if (currentIndex > GpsEntries.Count - 1)
                {
                    return null;
                }
            }
            return GpsEntries[currentIndex];
        }

        // 按时间定位  当相反的list数据进行定位时出错 
        private int LocateToTime(long timeStamp)
        {
            // Out-of-range targets return -1, which FindNeareastGpsEntry turns into null.
            if (IsTimeOutOfGpsEntries(timeStamp))
            {
                return -1;
            }

            int leftIndex = 0;
            int rightIndex = GpsEntries.Count - 1;
            while (leftIndex < rightIndex)
            {
                // The two-sided test is an equality check; an exact match at either bound or at
                // the midpoint returns immediately.
                if (timeStamp>=GpsEntries[leftIndex].Timestamp && timeStamp <= GpsEntries[leftIndex].Timestamp)
                {
                    return leftIndex;
                }

                if (timeStamp >= GpsEntries[rightIndex].Timestamp && timeStamp <= GpsEntries[rightIndex].Timestamp)
                {
                    return rightIndex;
                }

                int midIndex = (leftIndex + rightIndex) / 2;
                if (timeStamp >= GpsEntries[midIndex].Timestamp && timeStamp <= GpsEntries[midIndex].Timestamp)
                {
                    return midIndex;
                }

                if (timeStamp < GpsEntries[midIndex].Timestamp)  //在左半边
                {
                    rightIndex = midIndex - 1;
                }
                else if (timeStamp > GpsEntries[midIndex].Timestamp) //在右半边
                {
                    leftIndex = midIndex + 1;
                }
            }
            // Without an exact match, the index where the range closed is returned. For timestamps
            // 10, 20, 30, 40 and a target of 25: mid 1 (20) gives left = 2; then mid 2 (30) gives
            // right = 1; the result is 2, the entry at 30.
            return leftIndex;
            
        }


        private bool IsTimeOutOfGpsEntries(long timeStamp)
        {
            // An empty list counts as out of range, which keeps the index lookups from reading an
            // empty list.
            if (GpsEntries.Count == 0)
            {
                return true;
            }

            // A target counts as inside if it lies between 500000 before the first timestamp and
            // 500000 after the last one.
            if (timeStamp + 500000 < GpsEntries[0].Timestamp)
            {
                return true;
            }

            if (timeStamp - 500000 > GpsEntries[GpsEntries.Count - 1].Timestamp)
            {
                return true;
            }

            return false;
        }
        #endregion

        #region 根据IMSI的GPS列表进行另一个GPS列表调整
        /// <summary>
        /// Walks the left list in order. A gap or jump is replaced by the first right entry
        /// starting at the same time and less than 500000 later, if that entry has a fix and is
        /// continuous with the previous left entry. Each replacement updates the entry, the line
        /// array and the left file, and is added to gpsErrList.
        /// </summary>
        public bool AdjustGpsByImsi(string leftFile, String rightFile,List<GpsEntry> gpsErrList, out int totalErr)
        {
            GpsFile gpsFile = new GpsFile();
            int k = 0;
            totalErr = 0;
            bool isOutTime = false;
            for (int i = 0; i < GpsEntriesLeft.Count; i++)
            {
                GpsEntry entryLeft = GpsEntriesLeft[i];
                GpsEntry entryPrior = null;

                if (entryLeft == null)
                {
                    break;
                }

                // A first entry with a fix is kept as it is. A first entry without a fix is looked
                // up, but the i != 0 test below stops it from being replaced.
                if (i == 0)
                {
                    if (entryLeft.Timestamp == 0
                        || Math.Abs(entryLeft.Longtitude) < 0.000001
                        || Math.Abs(entryLeft.Latitude) < 0.000001)
                    {
                        isOutTime = true;
                    }
                    else
                    {
                        k++;
                        continue;
                    }
                }
                else
                {
                    entryPrior = GpsEntriesLeft[i - 1];
                    // Later entries are judged against the previous entry, which may already hold
                    // replaced coordinates.
                    isOutTime = IsNeddAdjustGps(entryLeft, entryPrior);
                }
                if (isOutTime)
                {
                    // The linear scan stops at the first right entry inside the window, whether or
                    // not that entry is used.
                    for (int j = 0; j < GpsEntriesRight.Count; j++)
                    {
                        GpsEntry entryTmp = GpsEntriesRight[j];

                        if (entryTmp == null)
                        {
                            break;
                        }

                        if (entryLeft.Timestamp <= entryTmp.Timestamp &&
                                         entryLeft.Timestamp + 500000 > entryTmp.Timestamp)
                        {
                            // 调整无效GpsList 插入文件
                            // 基站没有给的空GPS扔掉
                            if (Math.Abs(entryTmp.Latitude) > MIN_LAT_LONG ||
                                Math.Abs(entryTmp.Longtitude) > MIN_LAT_LONG)
                            {
                                // The replacement must be continuous with the previous left entry,
                                // so one bad right point cannot start a new jump.
                                if (i != 0 && IsContinousGpsPoint(entryTmp.Timestamp, entryTmp.Longtitude, entryTmp.Latitude,
                                                                      entryPrior.Timestamp, entryPrior.Longtitude, entryPrior.Latitude))
                                {
                                    // The entry's coordinates change but its Timestamp does not,
                                    // while the copied line text carries the right file's
                                    // timestamp.
                                    gpsErrList.Add(entryTmp);
                                    GpsEntriesLeft[i].Longtitude = entryTmp.Longtitude;
                                    GpsEntriesLeft[i].Latitude = entryTmp.Latitude;
                                    // adjust line
                                    _leftlines[entryLeft.LineIndex] = _rightlines[entryTmp.LineIndex];
                                    // EditFile receives a one-based line number, hence LineIndex +
                                    // 1.
                                    GpsFile.EditFile(entryLeft.LineIndex + 1, _leftlines[entryLeft.LineIndex], leftFile);
                                    totalErr++;
                                }
                            }
                            k++;
                            break;
                        }
                    }
                }
                k++;
            }

            gpsFile.Close();
            return false;
        }

        /// <summary>
        /// 检查左边Gps数据和右边Gps数据是否相同 相同不须处理 不相同且左边为空缺数据进行调整
        /// </summary>
        /// <param name="baseEntry"></param>
        /// <param name="compareEntry"></param>
        /// <returns></returns>
        private bool IsNeddAdjustGps(GpsEntry baseEntry, GpsEntry compareEntry)
        {
            // A missing coordinate always needs adjusting.
            if (Math.Abs(baseEntry.Latitude) < MIN_LAT_LONG || Math.Abs(baseEntry.Longtitude) < MIN_LAT_LONG)
            {
                return true;
            }

            bool isContinous = true;

            // Points with a near-zero coordinate have already returned, so this test always holds
            // here.
            if (Math.Abs(baseEntry.Latitude) > MIN_LAT_LONG && Math.Abs(baseEntry.Longtitude) > MIN_LAT_LONG)
            {
                isContinous = IsContinousGpsPoint(baseEntry.Timestamp, baseEntry.Longtitude, baseEntry.Latitude,
                                                     compareEntry.Timestamp, compareEntry.Longtitude, compareEntry.Latitude);
            }


            // An entry needs adjusting when it is not continuous with the previous entry.
            return !isContinous;
        }
        #endregion

        #region 将Gps文件写入一个总的Gps文件中

        public void WriteGpsEntryToFile(String fileName)
        {
            GpsFile gpsFile = new GpsFile();
            // An empty left list writes nothing and leaves any existing file in place.
            if (GpsEntriesLeft.Count == 0)
            {
                return;
            }
            // The header is written once with 0 before the records and again with the final count
            // after them.
            gpsFile.WriteFileHead(0);
            int gpsNum = 0;
            for (int i = 0; i < GpsEntriesLeft.Count; i++)
            {
                GpsEntry entryLeft = GpsEntriesLeft[i];

                if (entryLeft == null)
                {
                    continue;
                }
                else
                {
                    // Each record is timestamp, then longitude, then latitude, converted with
                    // BitConverter in the machine's byte order.
                    byte[] timestamp = BitConverter.GetBytes(entryLeft.Timestamp);
                    byte[] latitude = BitConverter.GetBytes(entryLeft.Latitude);
                    byte[] longtitude = BitConverter.GetBytes(entryLeft.Longtitude);
                    gpsFile.WriteByte(timestamp);
                    gpsFile.WriteByte(longtitude);
                    gpsFile.WriteByte(latitude);
                    gpsNum++;
                }
            }

            gpsFile.WriteFileHead(gpsNum);

            // Any old file is deleted before GpsFile writes the new one.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            gpsFile.WriteToFile(fileName);
            gpsFile.Close();
        }

        public void WriteGpsEntryToFile(List<GpsEntry> gpsList, String fileName, int listLen)
        {
            GpsFile gpsFile = new GpsFile();
            // Nothing is written when the count is zero or differs from the list size. For
            // example, listLen 3 with 4 entries writes no file.
            if (listLen == 0 || gpsList.Count == 0 || gpsList.Count != listLen)
            {
                return;
            }
            gpsFile.WriteFileHead(listLen);

            GpsEntry[] gpsEntryList = gpsList.ToArray();
            for (int i = 0; i < gpsList.Count; i++)
            {
                byte[] timestamp = BitConverter.GetBytes(gpsEntryList[i].Timestamp);
                byte[] latitude = BitConverter.GetBytes(gpsEntryList[i].Latitude);
                byte[] longtitude = BitConverter.GetBytes(gpsEntryList[i].Longtitude);
                gpsFile.WriteByte(timestamp);
                gpsFile.WriteByte(longtitude);
                gpsFile.WriteByte(latitude);
            }
            if (listLen == gpsList.Count)
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                gpsFile.WriteToFile(fileName);
            }
            gpsFile.Close();
        }
        #endregion

        #region 插值
        /// <summary>
        /// 根据上一个有效Gps数据进行插值
        /// </summary>
        public void GpsInsertRailWay()
        {
            // Resetting the anchor makes the pass start by looking for the first point that has a
            // fix.
            validGps = null;
            bool isBegin = false;
            int count = 0;
            int countAll = 0;
            for (int i = 0; i < GpsEntriesLeft.Count; i++)
            {
                // 寻找第一个有效GPS数据
                if (validGps == null)
                {
                    // Leading entries with latitude or longitude below 0.0001 are skipped; the
                    // first entry with both values at or above it becomes the anchor.
                    if ((GpsEntriesLeft[i].Latitude < 0.0001 || GpsEntriesLeft[i].Longtitude < 0.0001) && !isBegin)
                    {
                        continue;
                    }
                    isBegin = true;
                    validGps = GpsEntriesLeft[i];
                    continue;
                }
                // 对时间小于1秒的后续Gps进行插值处理
                if (GpsEntriesLeft[i].Timestamp - validGps.Timestamp < 1000000)
                {
                    if (IsContinousGpsPoint(GpsEntriesLeft[i].Timestamp, GpsEntriesLeft[i].Longtitude, GpsEntriesLeft[i].Latitude,
                                                                      validGps.Timestamp, validGps.Longtitude, validGps.Latitude))
                    {
                        validGps = GpsEntriesLeft[i];
                    }
                    else
                    {
                        GpsEntriesLeft[i].Latitude = 0;
                        GpsEntriesLeft[i].Longtitude = 0;
                        countAll++;
                    }
                    continue;
                }

                //补齐两秒间隔之间的Gps列表
                int num = (int)((GpsEntriesLeft[i].Timestamp - GpsEntriesLeft[i - 1].Timestamp - 1) / 500000);
                for (int k = 0; k < num; k++)
                {
                    GpsEntry gpsInsert = new GpsEntry(GpsEntriesLeft[i - 1].Timestamp + (k + 1) * 500000, 0, 0);
                    GpsEntriesLeft.Add(gpsInsert);
                }
                GpsEntriesLeft.Sort();
                countAll += num;
            }
        }
        #endregion
    }
}
