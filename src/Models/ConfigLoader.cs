using System;
using System.IO;
using System.Text.Json;

namespace ChestMaster.Models
{
    /// <summary>
    /// Reads Settings/config.json, the file the settings window's program tab writes.
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// Keys absent from the file keep AppConfig's defaults; a missing or unreadable file gives
        /// a new AppConfig.
        /// </summary>
        public static AppConfig LoadAppConfig()
        {
            try
            {
                if (File.Exists(Paths.ConfigPath))
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Paths.ConfigPath), options);
                    if (config != null)
                    {
                        config.Ocr ??= new OcrSettings();
                        return config;
                    }
                }
            }
            catch
            {
            }
            return new AppConfig();
        }

        public static bool OcrLogEnabled() => Flag("OcrLogEnabled", false);

        /// <summary>
        /// A true/false key of config.json; whenNoFile is what the settings window shows while
        /// there is no file.
        /// </summary>
        internal static bool Flag(string key, bool whenNoFile)
        {
            try
            {
                if (!File.Exists(Paths.ConfigPath))
                    return whenNoFile;
                using var doc = JsonDocument.Parse(File.ReadAllText(Paths.ConfigPath));
                return doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }
    }
}
