/*
 * Each call writes one Trace line made of the local time to milliseconds, the level in brackets
 * and then the message. The show parameter does not change the output.
 */
using System;
using System.Diagnostics;

namespace DorveTia.Core.Services.LoggingService
{
    /// <summary>
    /// 日志服务：每条消息写一行到 System.Diagnostics.Trace
    /// </summary>
    public static class LoggingService
    {
        public static void Error(object message, bool show = false)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception exception)
        {
            // The exception is appended through string concatenation after a space, so its
            // ToString text, including the stack trace, goes on the same line.
            Write("ERROR", message + " " + exception);
        }

        public static void Debug(object message, bool show = false)
        {
            Write("DEBUG", message);
        }

        public static void Info(object message, bool show = false)
        {
            Write("INFO", message);
        }

        internal static void Write(string level, object message)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message);
        }
    }
}
