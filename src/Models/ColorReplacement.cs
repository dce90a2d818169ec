using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ChestMaster.Models
{
    /// <summary>
    /// Prepares a capture for OCR with what the settings tab "Обработка изображения" keeps in
    /// Settings/color_replace.json: colour groups, then blur, then sharpening. It runs only while
    /// "Полная обработка изображения" (config.json ImageProcessingEnabled) is on.
    /// </summary>
    public static class ColorReplacement
    {
        private class Group
        {
            public Color To;
            public List<Color> From = new();
        }

        /// <summary>
        /// The colour groups (To, then the From colours) the settings tab shows while
        /// color_replace.json is missing, and so the ones used then.
        /// </summary>
        internal static readonly (string To, string From)[] DefaultGroups =
        {
            ("#000000", "#2a1b0a, #3b2712, #4a341d, #5c4228, #6b5033, #7a5d3e, #8b6a49, #20150a, #302010"),
            ("#FFFFFF", "#f5ebd6, #eee1c5, #e2cfaa, #d8bf95, #cdb281, #c2a46e")
        };

        public static void Apply(Bitmap bitmap)
        {
            // The settings window shows full processing switched on while there is no config.json.
            if (!ConfigLoader.Flag("ImageProcessingEnabled", true))
                return;

            // Defaults the settings tab shows while the file is missing.
            double tolerance = 0.12, sharpen = 0.2;
            int blur = 0;
            var groups = DefaultGroups
                .Select(g => NewGroup(g.To, g.From.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                .ToList();

            try
            {
                if (File.Exists(Paths.ColorReplacePath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(Paths.ColorReplacePath));
                    var root = doc.RootElement;
                    tolerance = root.TryGetProperty("DefaultTolerance", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : 0.12;
                    blur = root.TryGetProperty("BlurRadius", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt32() : 0;
                    sharpen = root.TryGetProperty("SharpenStrength", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : 0.0;
                    groups.Clear();
                    if (root.TryGetProperty("Groups", out var list) && list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var g in list.EnumerateArray())
                        {
                            var to = g.TryGetProperty("To", out var toProp) && toProp.ValueKind == JsonValueKind.String ? toProp.GetString() : "#000000";
                            var from = g.TryGetProperty("From", out var fromProp) && fromProp.ValueKind == JsonValueKind.Array
                                ? fromProp.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToArray()
                                : new string[0];
                            groups.Add(NewGroup(to, from));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OcrLog.Write("color_replace.json error: " + ex.Message);
            }

            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new int[bitmap.Width * bitmap.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                ReplaceColors(pixels, groups, (int)Math.Round(tolerance * 255));
                if (blur > 0)
                    pixels = BoxBlur(pixels, bitmap.Width, bitmap.Height, blur);
                if (sharpen > 0)
                    pixels = Sharpen(pixels, bitmap.Width, bitmap.Height, sharpen);

                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        private static Group NewGroup(string to, params string[] from)
        {
            var group = new Group { To = ParseColor(to) ?? Color.Black };
            foreach (var f in from)
            {
                var c = ParseColor(f);
                if (c.HasValue) group.From.Add(c.Value);
            }
            return group;
        }

        /// <summary>An HTML colour such as #2B5A27, or null where the text is none.</summary>
        internal static Color? ParseColor(string text)
        {
            try { return ColorTranslator.FromHtml((text ?? "").Trim()); }
            catch { return null; }
        }

        /// <summary>
        /// A pixel whose every channel lies within tolerance (0–255) of a From colour takes the
        /// group's To colour; the first matching group wins.
        /// </summary>
        private static void ReplaceColors(int[] pixels, List<Group> groups, int tolerance)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = Color.FromArgb(pixels[i]);
                foreach (var g in groups)
                {
                    if (g.From.Any(f => Near(f, c, tolerance)))
                    {
                        pixels[i] = Color.FromArgb(c.A, g.To).ToArgb();
                        break;
                    }
                }
            }
        }

        /// <summary>Every channel of a lies within tolerance (0–255) of b's; alpha is not compared.</summary>
        internal static bool Near(Color a, Color b, int tolerance) =>
            Math.Abs(a.R - b.R) <= tolerance && Math.Abs(a.G - b.G) <= tolerance && Math.Abs(a.B - b.B) <= tolerance;

        private static int[] BoxBlur(int[] src, int w, int h, int radius)
        {
            var dst = new int[src.Length];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int r = 0, g = 0, b = 0, n = 0;
                for (int yy = Math.Max(0, y - radius); yy <= Math.Min(h - 1, y + radius); yy++)
                for (int xx = Math.Max(0, x - radius); xx <= Math.Min(w - 1, x + radius); xx++)
                {
                    var c = Color.FromArgb(src[yy * w + xx]);
                    r += c.R; g += c.G; b += c.B; n++;
                }
                dst[y * w + x] = Color.FromArgb(Color.FromArgb(src[y * w + x]).A, r / n, g / n, b / n).ToArgb();
            }
            return dst;
        }

        /// <summary>Unsharp mask: each pixel moves away from its 3×3 mean by strength.</summary>
        private static int[] Sharpen(int[] src, int w, int h, double strength)
        {
            var mean = BoxBlur(src, w, h, 1);
            var dst = new int[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var c = Color.FromArgb(src[i]);
                var m = Color.FromArgb(mean[i]);
                dst[i] = Color.FromArgb(c.A,
                    Clamp(c.R + strength * (c.R - m.R)),
                    Clamp(c.G + strength * (c.G - m.G)),
                    Clamp(c.B + strength * (c.B - m.B))).ToArgb();
            }
            return dst;
        }

        private static int Clamp(double v) => v < 0 ? 0 : v > 255 ? 255 : (int)Math.Round(v);
    }
}
