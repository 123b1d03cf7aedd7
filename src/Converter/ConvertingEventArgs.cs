/*
 * Carries conversion event data. ConvertingEventArgs reports progress: packet count, elapsed time,
 * and total and processed byte sizes. ConvertCompleteArgs names the finished file. The constructor
 * sets only the count and elapsed time, so both byte sizes start at zero.
 */
using System;

namespace DorveTia.IO.Converter
{
    public class ConvertingEventArgs : EventArgs
    {
        public ConvertingEventArgs(long count, double elapsedTime)
        {
            ProcessedCount = count;
            this.ElapsedTime = elapsedTime;
        }

        public double ElapsedTime { get; set; }

        public long ProcessedCount { get; set; }

        /// <summary>
        /// 总字节数
        /// </summary>
        public long TotalFileSize { get; set; }

        /// <summary>
        /// 目前转换的字节数
        /// </summary>
        public long CurrentFileSize { get; set; }
    }

    public class ConvertCompleteArgs : EventArgs
    {
        public string FileName { get; set; }
    }
}
