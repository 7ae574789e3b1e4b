/*
 * Appends error entries to text files in the program's base folder. Each entry has a timestamped
 * title line, the message, an optional stack trace and details, and a dashed separator.
 * LogException is a short form that passes an exception's message and stack trace. Any failure
 * while writing is swallowed.
 */
using System;
using System.IO;
using sollaVel.ZALDEZO;

namespace sollaVel.Utils
{
    /// <summary>
    /// Appends dated entries to log files beside the exe; ZaldezoSign.fileLog when no file is named.
    /// </summary>
    public static class ErrorLog
    {
        private static readonly object _lock = new object();

        public static void WriteToErrorLog(string fileName, string message, string stackTrace, string title, string details = "")
        {
            try
            {
                // A null or empty fileName falls back to ZaldezoSign.fileLog. A relative name is
                // resolved against the base directory, while Path.Combine keeps a rooted name as
                // it is.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(fileName) ? ZaldezoSign.fileLog : fileName);
                var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}{Environment.NewLine}{message}{Environment.NewLine}";
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    entry += stackTrace + Environment.NewLine;
                }
                if (!string.IsNullOrEmpty(details))
                {
                    entry += details + Environment.NewLine;
                }
                // The lock stops entries written by threads of this process from interleaving. It
                // does not cover other processes writing to the same file.
                lock (_lock)
                {
                    File.AppendAllText(path, entry + "----------" + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Logging never raises into the caller's own error handling.
            }
        }

        public static void LogException(Exception exception, string context, string fileName)
        {
            WriteToErrorLog(fileName, exception.Message, exception.StackTrace, context);
        }
    }
}
