/*
 * Appends timestamped, level-tagged lines to the add-in log file in the data folder and keeps one
 * older copy. Info, Warn and Error all pass to Write, which builds the line outside the lock, then
 * rotates and appends under one lock, swallowing any failure.
 */
using System;
using System.IO;

namespace Renvalia.SolidWorksAddin
{
    /// <summary>
    /// The add-in's own log. Best-effort by design: logging must never be able to take the
    /// taskpane down with it.
    /// </summary>
    static class Log
    {
        static readonly object Gate = new object();
        /// <summary>
        /// Rotation limit is 1 MiB, but it is checked before appending, so the file can grow one
        /// line past it.
        /// </summary>
        const long MaxBytes = 1024 * 1024;

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message, Exception ex = null)
        {
            Write("WARN", message, ex);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        static void Write(string level, string message, Exception ex)
        {
            try
            {
                var line = new System.Text.StringBuilder()
                    .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                    .Append(' ').Append(level)
                    .Append(" [").Append(System.Threading.Thread.CurrentThread.ManagedThreadId).Append("] ")
                    .Append(message);
                if (ex != null)
                    line.Append(": ").Append(ex);
                line.Append(Environment.NewLine);

                // Serializes rotation and append between threads of this process only.
                lock (Gate)
                {
                    var file = Paths.LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    var info = new FileInfo(file);
                    // Example: a file of 1,048,600 bytes becomes .1, replacing any older .1, and
                    // this line starts a new file.
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        // One step of history.
                        var old = file + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                    // No byte-order mark, so appending never puts one in mid-file.
                    File.AppendAllText(file, line.ToString(), new System.Text.UTF8Encoding(false));
                }
            }
            catch
            {
                // The log must never be what breaks the add-in.
            }
        }
    }
}
