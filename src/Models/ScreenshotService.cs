/*
 * Captures screen areas for OCR. CaptureRegion copies a screen rectangle into a 32-bit bitmap,
 * runs ColorReplacement.Apply on it, saves it as PNG, logs through OcrLog and reports success as a
 * bool. GetScreenPixel reads the color of a single screen point with the same copy method.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using ChestMaster.Models;

namespace ChestMaster.Models
{
    public static class ScreenshotService
    {
        /// <summary>
        /// The screen rectangle is copied to the bitmap's top-left corner. A non-positive width or
        /// height makes the Bitmap constructor throw, which is caught, logged and returned as
        /// false. The result is true only when the file exists afterwards with non-zero length.
        /// </summary>
        public static bool CaptureRegion(int x, int y, int width, int height, string savePath)
        {
            // приводим путь поступающего пользователя
            var resolved = Paths.ResolveAppPath(savePath);

            try
            {
                // Создаём папку
                var dir = Path.GetDirectoryName(resolved);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // ВАЖНО: удаляем старый файл, чтобы гарантированно перезаписать
                TryDeleteQuiet(resolved);

                // Because any earlier file was removed just before this, the checks after saving
                // describe this capture and not a leftover file.
                using (Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics gfx = Graphics.FromImage(bitmap))
                    {
                        gfx.CopyFromScreen(x, y, 0, 0, new Size(width, height));
                    }

                    // Применяем замену цвета перед сохранением
                    ColorReplacement.Apply(bitmap);

                    // Сохраняем строго в PNG
                    bitmap.Save(resolved, System.Drawing.Imaging.ImageFormat.Png);
                }

                // финальная проверка
                if (!File.Exists(resolved))
                {
                    OcrLog.Write("Capture FAIL (file not created): " + resolved);
                    return false;
                }

                var fi = new FileInfo(resolved);
                if (fi.Length == 0)
                {
                    OcrLog.Write("Capture FAIL (zero length): " + resolved);
                    return false;
                }

                OcrLog.Write($"Capture OK: {resolved} ({fi.Length} bytes)");
                return true;
            }
            catch (Exception ex)
            {
                OcrLog.Write($"CaptureRegion error -> {resolved}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies a 1×1 screen area and returns its color; unlike CaptureRegion, it does not catch
        /// errors.
        /// </summary>
        public static Color GetScreenPixel(int screenX, int screenY)
        {
            using var bmp = new Bitmap(1, 1);
            using var gfx = Graphics.FromImage(bmp);
            gfx.CopyFromScreen(screenX, screenY, 0, 0, new Size(1, 1));
            return bmp.GetPixel(0, 0);
        }

        /// <summary>
        /// A failed delete is only logged as a warning, and the capture goes on.
        /// </summary>
        private static void TryDeleteQuiet(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                OcrLog.Write("Warn: can't delete old file '" + path + "': " + ex.Message);
            }
        }
    }
}
