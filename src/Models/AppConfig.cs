/*
 * Plain settings containers whose properties all carry inline defaults. AppConfig holds click
 * coordinates, chest-collection options, browser and capture-area settings, and allowed colors,
 * and it nests an OcrSettings instance with the recognition modes and language sets for text and
 * logs.
 */
namespace ChestMaster.Models
{
    public class OcrSettings
    {
        public string TextRecognitionMode { get; set; } = "LstmOnly";
        /// <summary>
        /// The default language set joins two codes with a plus sign in a single string.
        /// </summary>
        public string TextLanguages { get; set; } = "rus+eng";
        public string LogRecognitionMode { get; set; } = "TesseractAndLstm";
        public string LogLanguages { get; set; } = "rus+eng";
    }
    public class AppConfig
    {
        public bool AutoUpload { get; set; }
        public int ClickX { get; set; } = 1155;
        public int ClickY { get; set; } = 270;
        public int ClickY1 { get; set; } = 270;
        public int ClickY2 { get; set; } = 370;
        public int ClickY3 { get; set; } = 470;
        public int ChestSlots { get; set; } = 1;
        public string ChestCollectMode { get; set; } = "1";
        public bool SaveScreenshots { get; set; }
        public bool WaitForChests { get; set; }
        public string BrowserEngine { get; set; } = "WebView2";
        public string Language { get; set; } = "ru";
        public string ExternalBrowserPath { get; set; } = @"C:\Users\player\AppData\Roaming\Scorewarrior\TotalBattle\Launcher.exe";
        public int ExternalBrowserWidth { get; set; } = 1020;
        public int ExternalBrowserHeight { get; set; } = 739;
        /// <summary>
        /// The shot offsets and the top offsets are separate pairs with identical defaults, so
        /// either pair can be changed without moving the other.
        /// </summary>
        public int ExternalBrowserShotOffsetX { get; set; } = -225;
        public int ExternalBrowserShotOffsetY { get; set; } = -52;
        public int ExternalBrowserTopOffsetX { get; set; } = -225;
        public int ExternalBrowserTopOffsetY { get; set; } = -52;
        /// <summary>
        /// Allowed colors are kept as one comma-separated string of hex codes, not as a list; the
        /// default has three entries.
        /// </summary>
        public string AllowedColors { get; set; } = "#2B5A27, #951515, #C72920";
        /// <summary>
        /// Initialized inline so a freshly constructed AppConfig has a non-null Ocr that already
        /// holds its own defaults.
        /// </summary>
        public OcrSettings Ocr { get; set; } = new OcrSettings();

        public int TopCaptureX { get; set; } = 555;
        public int TopCaptureY { get; set; } = 200;
        public int TopCaptureWidth { get; set; } = 620;
        public int TopCardHeight { get; set; } = 100;
        public bool TopSaveDebugCrops { get; set; }
    }
}
