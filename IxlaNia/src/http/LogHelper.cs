/*
 * Appends one timestamped line to log.txt in the data folder. A static lock keeps concurrent
 * writers in this process from interleaving.
 */
using System;
using System.IO;

namespace IxlaNia.http
{
    public class LogHelper
    {
        private static readonly object fileLock = new object();

        public static void WriteLog(string msg)
        {
            lock (fileLock)
            {
                File.AppendAllText(DataFolder.PathOf("log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
            }
        }
    }
}
