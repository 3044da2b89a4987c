using System;
using System.IO;

namespace Upgrade_Utility
{
    /// <summary>
    /// The program's log: one time-stamped line per entry, appended from any thread. Writing it
    /// never throws. E-mailing the log sends this file.
    /// </summary>
    internal static class LogFile
    {
        private static readonly object _lock = new object();

        internal static readonly string LOG_FILE_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoRo", "Upgrade Utility", "UpgradeUtility.log");

        internal static void AppendLogFile(string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LOG_FILE_PATH));
                    File.AppendAllText(LOG_FILE_PATH, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The whole log, or an empty text when there is none.
        /// </summary>
        internal static string ReadLogFile()
        {
            try
            {
                lock (_lock)
                {
                    return File.Exists(LOG_FILE_PATH) ? File.ReadAllText(LOG_FILE_PATH) : string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
