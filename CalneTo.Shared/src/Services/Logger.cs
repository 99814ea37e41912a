/*
 * Appends timestamped lines to one log file per day in a LauncherLogs folder next to the running
 * assembly. A lock serialises writers within the process. Every failure is swallowed, including a
 * missing or read-only folder, so logging never throws to its caller.
 */
using System;
using System.IO;
using System.Text;

namespace CalneTo.Launcher.Services
{
    internal static class Logger
    {
        private static readonly object SyncRoot = new object();

        private static string LogDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherLogs"); }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception exception = null)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // The file name takes the local date at the moment of writing in the yyyyMMdd
                    // pattern, so entries written after midnight go to a new file.
                    string fileName = "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log";
                    string path = Path.Combine(LogDirectory, fileName);

                    StringBuilder builder = new StringBuilder();
                    builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    builder.Append(" [").Append(level).Append("] ").Append(message);

                    if (exception != null)
                    {
                        builder.AppendLine();
                        // Appending the exception uses its ToString, which includes the type,
                        // message, stack trace and any inner exceptions.
                        builder.Append(exception);
                    }

                    builder.AppendLine();
                    // The file is opened and closed on each call, so no handle is held between
                    // writes.
                    File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never compromise launcher startup or updates.
            }
        }
    }
}
