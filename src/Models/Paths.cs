using System;
using System.IO;

namespace ChestMaster.Models
{
    /// <summary>Единый источник путей, чтобы не было разъездов со структурой</summary>
    public static class Paths
    {
        // корень приложения
        public static string BaseDir =>
            AppDomain.CurrentDomain.BaseDirectory; // .../bin/Debug/net8.0/

        // Settings
        public static string SettingsDir => Path.Combine(BaseDir, "Settings");
        /// <summary>
        /// Every path is recomputed on each access, and none of these creates a folder. Callers
        /// create Settings themselves where they need it.
        /// </summary>
        public static string ConfigPath    => Path.Combine(SettingsDir, "config.json");
        public static string OcrLogPath    => Path.Combine(SettingsDir, "ocr-log.txt");

        public static string ColorTempFile => Path.Combine(SettingsDir, "colorTemp.txt");
        public static string ClickTimeFile => Path.Combine(SettingsDir, "clicktime.txt");

        public static string PostClickTimeFile => Path.Combine(SettingsDir, "time.txt");

        public static string ColorReplacePath => Path.Combine(SettingsDir, "color_replace.json");

        public static string GiftConditionsPath => Path.Combine(SettingsDir, "gift_conditions.json");

        // tessdata
        public static string TessdataPath => Path.Combine(BaseDir, "tessdata");

        // База данных в папке Settings
        public static string DbPath => Path.Combine(SettingsDir, "chests.db");

        /// Удобный помощник: склеить путь приложения (если дали только имя файла)
        public static string ResolveAppPath(string path)
        {
            // Relative paths, including bare names like "shot.png", are joined to the executable
            // folder, not the working directory. Rooted paths are returned unchanged.
            if (!Path.IsPathRooted(path))
                return Path.Combine(BaseDir, path);
            return path;
        }
    }
}
