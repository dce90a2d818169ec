/*
 * Checks how settings are read and applied. ConfigLoader must keep defaults for keys a file leaves
 * out and for a broken or deleted file. The OCR log must start and stop writing as its setting
 * changes. A screen capture must apply colour replacement only while image processing is enabled.
 * Each test writes its settings files first, so none depends on what another left behind.
 */
using System.Drawing;
using ChestMaster.Models;
using Xunit;

namespace ChestMaster.Tests
{
    public class ConfigAndCaptureTests
    {
        [Fact]
        public void ConfigKeepsDefaultsForAbsentKeysAndForAMissingOrUnreadableFile()
        {
            Ui.FreshSettings("{\"ClickX\": 5, \"ChestCollectMode\": \"3\"}");
            var partial = ConfigLoader.LoadAppConfig();
            // Only ClickX and ChestCollectMode are in the written JSON; the other three values
            // come from elsewhere, with ClickY1 at 270.
            Assert.Equal("5|3|270|LstmOnly|rus+eng", $"{partial.ClickX}|{partial.ChestCollectMode}|{partial.ClickY1}|{partial.Ocr.TextRecognitionMode}|{partial.Ocr.LogLanguages}");

            // Unparseable JSON does not throw: ClickX falls back to 1155 and the OCR log reads as
            // disabled.
            File.WriteAllText(Paths.ConfigPath, "{ not json");
            Assert.Equal(1155, ConfigLoader.LoadAppConfig().ClickX);
            Assert.False(ConfigLoader.OcrLogEnabled());

            File.Delete(Paths.ConfigPath);
            // With the file gone, the collect mode is "1" and the engine is WebView2.
            Assert.Equal("1|WebView2", ConfigLoader.LoadAppConfig().ChestCollectMode + "|" + ConfigLoader.LoadAppConfig().BrowserEngine);
        }

        [Fact]
        public void TheOcrLogFollowsItsSetting()
        {
            Ui.FreshSettings("{\"OcrLogEnabled\": true}");
            // The test waits 3.1 seconds after each settings change before writing, and expects
            // the log to follow the new value by then.
            Thread.Sleep(3100);
            OcrLog.Write("probe on");
            File.WriteAllText(Paths.ConfigPath, "{\"OcrLogEnabled\": false}");
            Thread.Sleep(3100);
            OcrLog.Write("probe off");

            var log = File.ReadAllText(Paths.OcrLogPath);
            Assert.Contains("probe on", log);
            Assert.DoesNotContain("probe off", log);
        }

        [Fact]
        public void ACaptureTakesTheReplacementColourOnlyWhileFullProcessingIsOn()
        {
            Ui.Run(ui =>
            {
                // A borderless, topmost 60×60 window painted #2a1b0a puts a known colour at a
                // fixed screen spot, and Capture samples the middle of it.
                var patch = new Form
                {
                    FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true,
                    Bounds = new Rectangle(1500, 800, 60, 60), BackColor = ColorTranslator.FromHtml("#2a1b0a")
                };
                patch.Show();
                Color Capture()
                {
                    // The pause and message pump let the patch repaint, and let the settings just
                    // written take effect, before the region is grabbed.
                    Thread.Sleep(300);
                    Application.DoEvents();
                    Assert.True(ScreenshotService.CaptureRegion(1510, 810, 20, 20, "Screens/probe.png"));
                    using var shot = new Bitmap(Paths.ResolveAppPath("Screens/probe.png"));
                    var c = shot.GetPixel(10, 10);
                    // Rebuilt from RGB alone, so the comparison ignores alpha and named-colour
                    // state.
                    return Color.FromArgb(c.R, c.G, c.B);
                }

                Ui.FreshSettings();
                // With fresh settings, the processed capture of the patch comes out black.
                Assert.Equal(Color.FromArgb(0, 0, 0), Capture());

                // One replacement group maps #2b1c0b to red with tolerance 0.02, and the patch's
                // #2a1b0a is close enough to be replaced.
                File.WriteAllText(Paths.ColorReplacePath, "{\"DefaultTolerance\": 0.02, \"BlurRadius\": 1, \"SharpenStrength\": 0, \"Groups\": [{\"To\": \"#FF0000\", \"From\": [\"#2b1c0b\"]}]}");
                Assert.Equal(Color.FromArgb(255, 0, 0), Capture());

                // Turning image processing off returns the patch's exact colour even though the
                // replacement file is still present.
                File.WriteAllText(Paths.ConfigPath, "{\"ImageProcessingEnabled\": false}");
                Assert.Equal(ColorTranslator.FromHtml("#2a1b0a"), Capture());
            });
        }
    }
}
