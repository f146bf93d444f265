/*
 * Builds every path the app uses from the current user's application-data folder, which the system
 * is asked to create when it is missing. Settings, login and log paths sit in the app's own
 * subfolder there, while the print file goes to the system temp folder.
 */
using System;
using System.IO;

namespace LorbeLia.Entities
{
    /// <summary>
    /// Paths of the app's own files, all under its folder in the user's application-data folder.
    /// </summary>
    public static class AppConstants
    {
        /// <summary>
        /// Recomputed on every read, so each path below follows whatever the system reports at that
        /// moment.
        /// </summary>
        public static string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LorbeLia");
        public static string SettingsPath => Path.Combine(AppFolder, "settings.json");
        public static string LoginPath => Path.Combine(AppFolder, "login.json");

        public static string GetLogFolder()
        {
            return Path.Combine(AppFolder, "Logs");
        }

        public static string GetLogPath()
        {
            return Path.Combine(GetLogFolder(), "log.txt");
        }

        public static string GetTempFileForPrint()
        {
            // The same fixed name on every call, so each print job reuses one temp file.
            return Path.Combine(Path.GetTempPath(), "LorbeLiaPrint.txt");
        }
    }
}
