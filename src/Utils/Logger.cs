/*
 * Appends a timestamped message to the application log, creating the log folder and file when they
 * are missing.
 */
using System;
using System.IO;
using LorbeLia.Entities;

namespace LorbeLia.Utils
{
    public static class Logger
    {
        public static void Log(string aMsg)
        {
            string logFolder = AppConstants.GetLogFolder();
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            var path = AppConstants.GetLogPath();
            if (!File.Exists(path))
            {
                File.Create(path).Dispose();
            }
            // Each entry is the short local time, the message, then two CRLF pairs, which leaves a
            // blank line between entries.
            var msg = DateTime.Now.ToShortTimeString() + ": " + aMsg + "\r\n\r\n";
            File.AppendAllText(path, msg);
        }
    }
}
