// Stand-in for the log-query HTTP service of the larger system, the server that
// DatReader.AsyncQueryDataSource fetches signalling records from; it is not part of this library
// and cannot be had here.
// Usage: LogQueryService.exe <port> <folder>. Bound to http://127.0.0.1:<port>/, it answers
// GET /logquery/fetch_log_v{n}?... from the .dat/.rct files of <folder>, read anew on each request:
// {"data":{"rawData":base64([u32 big-endian packet index][record]...),"fileList":["fileId,fileName,endPos",...]}}
// Files are numbered from 1 in name order, packets from 0 in each file, and endPos is where the
// file's records end in rawData. Query parameters are ignored. With no such file, or on an error,
// the reply has no "data".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LogQueryService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath;
                object reply;
                try
                {
                    if (path.StartsWith("/logquery/fetch_log_v"))
                    {
                        reply = Fetch(args[1]);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        reply = new { error = "unknown path " + path };
                    }
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    reply = new { error = ex.Message };
                }

                var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(reply));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static object Fetch(string folder)
        {
            var files = Directory.GetFiles(folder)
                .Where(f => f.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".rct", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            if (files.Count == 0)
            {
                return new { error = "no .dat or .rct file in " + folder };
            }

            var buffer = new MemoryStream();
            var fileList = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                var name = Path.GetFileName(files[i]);
                // Record lengths are little-endian in ZTE exports, big-endian in Huawei ones (.rct are Huawei).
                bool littleEndian = name.ToUpper().Contains("ZTE") && !name.EndsWith(".rct", StringComparison.OrdinalIgnoreCase);
                var data = File.ReadAllBytes(files[i]);
                uint index = 0;
                // Bytes 0-66 are skipped, byte 67 is N, N blocks of 49 bytes follow, then the records.
                for (int pos = 68 + 49 * data[67]; pos + 2 <= data.Length; index++)
                {
                    int length = (littleEndian ? data[pos] + (data[pos + 1] << 8) : (data[pos] << 8) + data[pos + 1]) + 2;
                    if (pos + length > data.Length)
                    {
                        break;
                    }

                    buffer.Write(new[] { (byte)(index >> 24), (byte)(index >> 16), (byte)(index >> 8), (byte)index }, 0, 4);
                    buffer.Write(data, pos, length);
                    pos += length;
                }

                fileList.Add((i + 1) + "," + name + "," + buffer.Length);
            }

            return new { data = new { rawData = Convert.ToBase64String(buffer.ToArray()), fileList } };
        }
    }
}
