/*
 * Appends time-stamped lines to the OCR log file, but only while the config has logging enabled;
 * that setting is re-read at most every three seconds. Before each append, a file larger than
 * 1,000,000 bytes is overwritten with a single notice line. Every error is swallowed, so logging
 * never throws to its callers.
 */
using System;
using System.IO;

namespace ChestMaster.Models
{
    public static class OcrLog
    {
        private static DateTime _readAt = DateTime.MinValue;
        private static bool _enabledCache = false;

        private static bool Enabled()
        {
            // кэшируем, чтобы не дёргать диск на каждом логе
            if ((DateTime.Now - _readAt).TotalSeconds < 3)
                return _enabledCache;

            _readAt = DateTime.Now;
            _enabledCache = ConfigLoader.OcrLogEnabled();
            return _enabledCache;
        }

        private static void CleanupIfTooBig()
        {
            try
            {
                if (!File.Exists(Paths.OcrLogPath))
                    return;

                var fi = new FileInfo(Paths.OcrLogPath);
                // 1 MB лимит
                if (fi.Length > 1_000_000)
                {
                    // Truncation replaces the whole file instead of trimming old lines.
                    File.WriteAllText(Paths.OcrLogPath,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Лог OCR очищен автоматически (лимит 1 МБ){Environment.NewLine}");
                }
            }
            catch { /* игнор */ }
        }

        public static void Write(string msg)
        {
            try
            {
                if (!Enabled()) return;

                CleanupIfTooBig();

                // Creates the Settings folder if it is missing, so the first append can succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.OcrLogPath)!);
                File.AppendAllText(Paths.OcrLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
            }
            catch { /* игнор */ }
        }
    }
}
