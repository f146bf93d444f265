/*
 * Holds process-wide state: lazily loaded AppSettings, a full-logging switch that can only be
 * turned on, macOS virtual key codes, and a first-run check.
 */
using LorbeLia.Entities;

namespace LorbeLia.Utils
{
    public static class Globals
    {
        private static bool isSettingsInitialized;
        private static AppSettings Settings;
        private static bool doFullLog = false;
        public static bool DoFullLog => doFullLog;
        public static void InitSettings()
        {
            Settings = new AppSettings();
            Settings.Load();
            isSettingsInitialized = true;
        }
        public static AppSettings GetSettings()
        {
            // Settings load on the first request if InitSettings hasn't run. Calling InitSettings
            // again reloads them.
            if (!isSettingsInitialized)
            {
                InitSettings();
            }
            return Settings;
        }
        public static ushort CVirtualKeyCode => 8;
        public static ushort AVirtualKeyCode => 0;
        public static ushort VVirtualKeyCode => 9;
        public static ushort XVirtualKeyCode => 7;
        public static ushort ZVirtualKeyCode => 6;
        public static void SetFullLog()
        {
            doFullLog = true;
        }
        public static bool IsFirstRun()
        {
            // Reads Settings directly, so it expects InitSettings or GetSettings to have run
            // first.
            return !Settings.IsCfgExisted;
        }
    }
}
