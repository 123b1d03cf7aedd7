/*
 * Builds a binary GPS file in memory. WriteFileHead puts the point count at offset 0, WriteByte
 * appends raw point bytes, and WriteToFile dumps the whole buffer to disk. EditFile is an
 * unrelated helper for text files.
 */
using System;
using System.IO;

namespace DorveTia.IO.Gps
{
    /// <summary>
    /// 二进制Gps文件：4字节点数的文件头，之后每点依次为8字节的时戳、经度、纬度
    /// </summary>
    public class GpsFile
    {
        private const int FileHeadLength = 4;

        private MemoryStream stream = new MemoryStream();

        /// <summary>
        /// 写入（或改写）文件头中的点数，之后的数据追加在末尾
        /// </summary>
        public void WriteFileHead(int pointCount)
        {
            stream.Position = 0;
            // BitConverter uses the machine's byte order. If this is never called, the point data
            // starts at offset 0 and no header exists.
            stream.Write(BitConverter.GetBytes(pointCount), 0, FileHeadLength);
            // Seeking back to the end means a header rewritten after the points does not overwrite
            // them; for example, a head of 0 followed by 3 points (72 bytes) and then a head of 3
            // gives 76 bytes.
            stream.Seek(0, SeekOrigin.End);
        }

        public void WriteByte(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 把文件头和数据写入文件
        /// </summary>
        public void WriteToFile(string fileName)
        {
            File.WriteAllBytes(fileName, stream.ToArray());
        }

        public void Close()
        {
            stream.Close();
        }

        /// <summary>
        /// 把文本文件的第lineNumber行（从1开始）替换为newLine
        /// </summary>
        public static void EditFile(int lineNumber, string newLine, string textFile)
        {
            string[] lines = File.ReadAllLines(textFile);
            // lineNumber is 1-based; a value of 0 or one past the last line throws
            // IndexOutOfRangeException. WriteAllLines ends every line, including the last, with a
            // newline.
            lines[lineNumber - 1] = newLine;
            File.WriteAllLines(textFile, lines);
        }
    }
}
