/*
 * Plain settings holders with defaults: AppConfig keeps two flags that start off and nests an
 * OcrSettings holding recognition modes and language strings.
 */
using System.Text.Json;

namespace ChestMaster
{
    public class OcrSettings
    {
        public string TextRecognitionMode { get; set; } = "LstmOnly";
        public string TextLanguages { get; set; } = "rus+eng";
        public string LogRecognitionMode { get; set; } = "TesseractAndLstm";
        public string LogLanguages { get; set; } = "rus+eng";
    }

    public class AppConfig
    {
        public bool AutoUpload { get; set; } = false;
        public bool SaveScreenshots { get; set; } = false;
        /// <summary>
        /// Created at construction, so Ocr is non-null on a new AppConfig.
        /// </summary>
        public OcrSettings Ocr { get; set; } = new OcrSettings();
    }
}
