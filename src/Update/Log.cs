/*
 * The launcher's log: launcher.log in the game folder, one timestamped line per Write. Writes come
 * from the UI thread, pool threads and VerifyAll's Parallel.ForEach, so they are serialised by one
 * lock. A failed write is dropped: the log never stops the launcher.
 */
using System;
using System.Globalization;
using System.IO;

namespace BrataRen.Update
{
    public static class Log
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until Init; lines written before it are dropped.
        /// </summary>
        private static string _path;

        public static void Init(string root)
        {
            lock (Sync)
            {
                _path = Path.Combine(root, "launcher.log");
            }
            Write("log aberto");
        }

        public static void Write(string line)
        {
            lock (Sync)
            {
                if (_path == null)
                {
                    return;
                }
                try
                {
                    File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + " " + line + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Log que falha nao derruba o launcher.
                }
            }
        }
    }
}
