/*
 * Runs Tesseract OCR on image files and turns the recognized text into short cleaned strings.
 * RecognizeShort handles single-line crops and RecognizeFull handles larger areas. Both read the
 * app config on each call, choose languages and an engine mode, and pass through OcrImage, which
 * checks the requested languages against the tessdata folder and builds a new engine for that one
 * image. Failures are logged through OcrLog and reported as the string "Unknown" instead of an
 * exception. The first engine-creation failure also triggers a one-time check that logs which
 * native libraries and language files are present.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tesseract;

namespace ChestMaster.Models
{
    public static class OcrHelpers
    {
        /// <summary>
        /// Set on the first engine failure, so the environment check runs at most once per process.
        /// </summary>
        private static bool _preflightDone;

        // ===== ДИАГНОСТИКА СРЕДЫ =====
        private static void Preflight()
        {
            // The check only writes to the log; it returns nothing and does not change how OCR
            // proceeds, and any error inside it is logged and swallowed.
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var is64 = Environment.Is64BitProcess;
                OcrLog.Write($"Preflight: BaseDir={baseDir} | Is64BitProcess={is64}");

                // Проверим наличие основных DLL
                string[] neededAny =
                {
                    // v5
                    "libtesseract-5.dll",
                    // возможные имена у разных сборок/версий
                    "libtesseract41.dll","libtesseract400.dll","tesseract41.dll",
                    // v5
                    "liblept-5.dll",
                    // встречающиеся имена
                    "libleptonica-1.82.0.dll","liblept1760.dll",
                    // рантайм VC
                    "vcruntime140.dll","vcruntime140_1.dll","msvcp140.dll",
                };
                // Each name is looked for only in the application folder and logged as Found or
                // Missing.
                foreach (var f in neededAny)
                    OcrLog.Write(File.Exists(Path.Combine(baseDir, f)) ? $"Found: {f}" : $"Missing: {f}");

                var td = Paths.TessdataPath;
                if (Directory.Exists(td))
                {
                    var trained = Directory.GetFiles(td, "*.traineddata");
                    OcrLog.Write($"tessdata: {td} | {trained.Length} files");
                    OcrLog.Write(File.Exists(Path.Combine(td,"rus.traineddata")) ? "Found: rus.traineddata" : "Missing: rus.traineddata");
                    OcrLog.Write(File.Exists(Path.Combine(td,"eng.traineddata")) ? "Found: eng.traineddata" : "Missing: eng.traineddata");
                }
                else
                {
                    OcrLog.Write($"tessdata directory NOT FOUND: {td}");
                }
            }
            catch (Exception ex)
            {
                OcrLog.Write($"Preflight error: {ex}");
            }
        }

        // ====== ЯЗЫКИ ======
        public static string ValidateLanguagesOrFallback(string requested)
        {
            try
            {
                var tessdata = Paths.TessdataPath;
                // A missing tessdata folder returns "eng" at once, without checking any files.
                if (!Directory.Exists(tessdata))
                {
                    OcrLog.Write($"tessdata not found: {tessdata}");
                    return "eng";
                }

                // "+", ",", ";" and space all separate languages, and a null request is treated as
                // "eng". Example: "rus, eng;deu" with only the rus and eng files present logs deu
                // as missing and returns "rus+eng".
                var parts = (requested ?? "eng")
                            .Split(new[] { '+', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .ToArray();

                var avail = parts.Where(l => File.Exists(Path.Combine(tessdata, l + ".traineddata"))).ToArray();
                foreach (var miss in parts.Except(avail))
                    OcrLog.Write($"traineddata missing: {miss}.traineddata");

                // If none of the requested languages is installed, rus is preferred, then eng;
                // "eng" is also returned when neither file exists.
                if (avail.Length == 0)
                {
                    if (File.Exists(Path.Combine(tessdata, "rus.traineddata"))) return "rus";
                    if (File.Exists(Path.Combine(tessdata, "eng.traineddata"))) return "eng";
                    return "eng";
                }

                return string.Join("+", avail);
            }
            catch (Exception ex)
            {
                OcrLog.Write($"ValidateLanguagesOrFallback error: {ex}");
                return "eng";
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and null, empty or unrecognized text selects
        /// LstmOnly.
        /// </summary>
        public static EngineMode ParseEngineMode(string? mode)
        {
            return mode switch
            {
                "LstmOnly"        => EngineMode.LstmOnly,
                "TesseractOnly"   => EngineMode.TesseractOnly,
                "TesseractAndLstm"=> EngineMode.TesseractAndLstm,
                "Default"         => EngineMode.Default,
                _                 => EngineMode.LstmOnly
            };
        }

        /// <summary>
        /// resolved is set before the attempt, so callers get the language string that was used
        /// even when creation fails and null is returned.
        /// </summary>
        private static TesseractEngine? TryCreate(string lang, EngineMode mode, PageSegMode psm, out string resolved)
        {
            resolved = ValidateLanguagesOrFallback(lang);

            try
            {
                var engine = new TesseractEngine(Paths.TessdataPath, resolved, mode);
                engine.DefaultPageSegMode = psm;
                OcrLog.Write($"Engine OK | langs={resolved} | mode={mode} | psm={psm}");
                return engine;
            }
            catch (Exception ex)
            {
                var inner = ex.InnerException != null ? $" | inner={ex.InnerException.GetType().Name}: {ex.InnerException.Message}" : "";
                OcrLog.Write($"Engine init FAILED | langs={resolved} | mode={mode} | psm={psm} | ex={ex.GetType().Name}: {ex.Message}{inner}");
                if (!_preflightDone) { _preflightDone = true; Preflight(); }
                return null;
            }
        }

        // мягкий очиститель для логов (не режем буквы!)
        private static string CleanButKeepIfEmpty(string? text)
        {
            // Blank input gives "Unknown". Punctuation and symbols become spaces and whitespace
            // runs collapse, so "Ivan, (5)!" gives "Ivan 5". Text made only of punctuation, such
            // as "!!!", comes back trimmed but otherwise unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return "Unknown";

            var original = text.Trim();

            // заменяем знаки пунктуации и символы пробелами
            var result = Regex.Replace(original, @"[\p{P}\p{S}]+", " ");
            result = Regex.Replace(result, @"\s+", " ").Trim();

            // если после очистки пусто — вернём исходный текст
            return string.IsNullOrWhiteSpace(result) ? original : result;
        }

        // ====== БАЗОВЫЙ OCR ======
        public static string OcrImage(string imagePath, string lang, EngineMode mode, PageSegMode psm)
        {
            try
            {
                // Relative paths are resolved against the application folder.
                var resolved = Paths.ResolveAppPath(imagePath);
                if (!File.Exists(resolved))
                {
                    OcrLog.Write($"OCR file not found: {imagePath} -> {resolved}");
                    return "Unknown";
                }

                // A new engine is built and disposed for each image, so changes to language or
                // mode take effect on the next call, at the cost of reloading the language data
                // every time.
                using var engine = TryCreate(lang, mode, psm, out var usedLang);
                if (engine is null) return "Unknown";

                using var pix = Pix.LoadFromFile(resolved);
                using var page = engine.Process(pix);
                var raw = page.GetText() ?? string.Empty;
                // Mean confidence is only logged and has no effect on the returned text.
                var conf = page.GetMeanConfidence();

                var cleaned = CleanButKeepIfEmpty(raw);
                OcrLog.Write($"OCR OK | file={Path.GetFileName(resolved)} | lang={usedLang} | conf={conf:F3} | text='{cleaned}'");
                return string.IsNullOrWhiteSpace(cleaned) ? "Unknown" : cleaned;
            }
            catch (Exception ex)
            {
                OcrLog.Write($"OCR FAIL | file={Path.GetFileName(imagePath)} | ex={ex}");
                return "Unknown";
            }
        }

        /// Короткий OCR для одной строки (PSM 7), дефолтный язык — rus+eng, LstmOnly
        public static string RecognizeShort(string imagePath)
        {
            var cfg  = ConfigLoader.LoadAppConfig();

            // The choice below is a case-sensitive substring test on the whole path, folders
            // included, so any path containing "type" or "source" uses rus with LstmOnly and
            // ignores the config.
            EngineMode mode;
            string lang;

            // Для типов/источников фиксированный профиль
            if (imagePath.Contains("type"))
            {
                mode = EngineMode.LstmOnly;
                lang = "rus";
            }
            else if (imagePath.Contains("source"))
            {
                mode = EngineMode.LstmOnly;
                lang = "rus";
            }
            else
            {
                // Other images use the text settings from the config, with rus+eng when no
                // languages are set; ParseEngineMode turns an unset mode into LstmOnly.
                mode = ParseEngineMode(cfg.Ocr.TextRecognitionMode);
                lang = cfg.Ocr.TextLanguages ?? "rus+eng";
            }

            return OcrImage(imagePath, lang, mode, PageSegMode.SingleLine);
        }

        /// Расширенный OCR (PSM 3), язык и режим берём из LOG-секции конфига
        public static string RecognizeFull(string imagePath)
        {
            var cfg = ConfigLoader.LoadAppConfig();
            var lang = cfg.Ocr.LogLanguages ?? "rus+eng";
            // Uses the log settings from the config and automatic page segmentation, so the image
            // may hold several lines or blocks.
            var mode = ParseEngineMode(cfg.Ocr.LogRecognitionMode);

            return OcrImage(imagePath, lang, mode, PageSegMode.Auto);
        }

        public static string ExtractGiftSource(string? input, string fallback = "Unknown")
        {
            // "Unknown", the failure result of the OCR methods, is treated like blank input and
            // yields the fallback.
            if (string.IsNullOrWhiteSpace(input) || input == "Unknown")
                return fallback;

            // Captures the leading run of non-digit characters before optional digits and the word
            // "уровня"; text after that word is ignored. Example: "Crypt 15 уровня" gives "Crypt".
            // When nothing matches, the whole input is returned trimmed.
            var match = Regex.Match(input, @"^(?<giftSource>[^\d]+)\d*\s*уровня", RegexOptions.IgnoreCase);
            if (!match.Success)
                return input.Trim();

            return match.Groups["giftSource"].Value.Trim();
        }
    }
}
