/*
 * Exercises the chest collector in two ways: end to end against a separate gift-screen process,
 * and through its static helpers for slot geometry, button colours, card text and week numbers.
 * The end-to-end runs share a temporary folder in which gifts.txt lists the gifts the screen shows
 * and opened.txt is where the tests read back the gifts that were opened. GiftDir creates that
 * folder and exports its path in GIFT_SCREEN_DIR, so it must run before the gift screen is
 * launched. WaitForGiftScreen then blocks until the screen's grey background appears at pixel
 * (10,10).
 */
using System.Diagnostics;
using System.Drawing;
using ChestMaster.Models;
using Xunit;

namespace ChestMaster.Tests
{
    public class CollectorTests
    {
        /// <summary>
        /// A JSON fragment without braces that sets both text and log recognition to LstmOnly. It
        /// can only be spliced into an object literal after another key and a comma, as the
        /// settings strings below do.
        /// </summary>
        internal const string LstmOcr = "\"Ocr\": {\"TextRecognitionMode\": \"LstmOnly\", \"LogRecognitionMode\": \"LstmOnly\"}";

        /// <summary>A folder for the gift screen stand-in's gifts.txt and opened.txt.</summary>
        internal static string GiftDir(params string[] gifts)
        {
            // A fresh GUID-named folder under the temp path keeps repeated or parallel runs from
            // reading each other's gift lists.
            var dir = Path.Combine(Path.GetTempPath(), "gifts-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // Each argument becomes one line. With no arguments the file still exists but is
            // empty, which is how the second test shows a screen with no gift.
            File.WriteAllLines(Path.Combine(dir, "gifts.txt"), gifts);
            // Processes started afterwards inherit this process's environment, so the variable has
            // to be set before Process.Start or Form1 launches the gift screen.
            Environment.SetEnvironmentVariable("GIFT_SCREEN_DIR", dir);
            return dir;
        }

        /// <summary>
        /// Compares ToArgb values rather than Color objects, because Color equality also compares
        /// named-colour state and would fail for an identical RGB value.
        /// </summary>
        internal static void WaitForGiftScreen(Ui ui) =>
            ui.WaitFor(() => ScreenshotService.GetScreenPixel(10, 10).ToArgb() == Color.FromArgb(64, 64, 64).ToArgb());

        [Fact]
        public void CollectingFromTheMainWindowLogsOpensAndSumsTheGiftsShown()
        {
            Ui.Run(ui =>
            {
                // Three gifts are listed but the counter is set to 2 below, so only the first two
                // may be logged and opened and the Золотой сундук must stay untouched.
                var dir = GiftDir("Сундук Склепа;Romashka;Склеп;15", "Редкий сундук;Oduvanchik;Лес;20", "Золотой сундук;Vasilek;Кузница;10");
                Ui.FreshSettings($"{{\"BrowserEngine\": \"ExternalBrowser\", \"ExternalBrowserPath\": \"{Ui.GiftScreen}\", \"ChestCollectMode\": \"3\", {LstmOcr}}}");
                File.WriteAllText(Paths.PostClickTimeFile, "400");
                var main = new Form1();
                main.Show();
                // The finally block kills the process Form1 started, read from its private
                // gameProcess field, so a failed assertion does not leave the gift screen running.
                try
                {
                    WaitForGiftScreen(ui);
                    // The main window has exactly one NumericUpDown, the gift count. Single()
                    // fails the test if a second one is ever added.
                    Ui.All(main).OfType<NumericUpDown>().Single().Value = 2;
                    Ui.Click(main, "Собрать сундуки");
                    // The run ends by opening the database manager, so its appearance within 120
                    // seconds marks collection as finished.
                    ui.WaitFor(() => Application.OpenForms.OfType<DatabaseManagerForm>().Any(), 120);

                    // Authors are stored upper-cased, while type, source and level are kept as
                    // read from the card.
                    Assert.Equal(new[] { "Сундук Склепа|ROMASHKA|Склеп|15", "Редкий сундук|ODUVANCHIK|Лес|20" },
                        Db.Rows("SELECT GIFTTYPE, GIFTAUTHOR, GIFTSOURCE, GIFTLVL FROM gift_log_local ORDER BY id"));
                    // opened.txt holds the order in which the screen recorded the opens, which
                    // here is the reverse of the order in the log table.
                    Assert.Equal(new[] { "Редкий сундук;Oduvanchik;Лес;20", "Сундук Склепа;Romashka;Склеп;15" }, File.ReadAllLines(Path.Combine(dir, "opened.txt")));
                    // Each gift adds 1 to a per-author category: the level-15 crypt chest counts
                    // under Склеп_15 and the rare chest under Редкие_сундуки.
                    Assert.Equal(new[] { "ODUVANCHIK|Редкие_сундуки|1", "ROMASHKA|Склеп_15|1" },
                        Db.Rows("SELECT avtor, chest_type, value FROM player_chests ORDER BY avtor, chest_type"));
                    Assert.Contains(Ui.All(main).OfType<Label>(), l => l.Text == "Собрано: 2 / 2");
                }
                finally
                {
                    ((Process)Ui.Field(main, "gameProcess")).Kill();
                }
            });
        }

        [Fact]
        public void WithNoGiftShowingARunEndsAtOnceOrWaitsForOne()
        {
            Ui.Run(ui =>
            {
                var dir = GiftDir();
                Ui.FreshSettings($"{{\"BrowserEngine\": \"ExternalBrowser\", {LstmOcr}}}");
                // The screen is started directly rather than through Form1, so the collector is
                // given a hand-built capture area and a zero window handle.
                var screen = Process.Start(Ui.GiftScreen);
                try
                {
                    WaitForGiftScreen(ui);
                    var area = new Rectangle(0, 0, 1020, 739);
                    // A count of 5 with an empty screen. The factory throws if it is ever called,
                    // so the run has to finish on its own within five seconds.
                    var run = new ChestCollector().RunAsync(5, () => throw new InvalidOperationException("no chest was logged"), area, IntPtr.Zero);
                    ui.WaitFor(() => run.IsCompleted, 5);
                    // Wait rethrows any exception the run faulted with, so an error inside the
                    // collector fails the test here.
                    run.Wait();

                    // With WaitForChests on, an empty screen no longer ends the run; the collector
                    // keeps polling instead.
                    File.WriteAllText(Paths.ConfigPath, $"{{\"BrowserEngine\": \"ExternalBrowser\", \"WaitForChests\": true, {LstmOcr}}}");
                    run = new ChestCollector().RunAsync(1, () => new DatabaseManagerForm(), area, IntPtr.Zero);
                    var clock = Stopwatch.StartNew();
                    ui.WaitFor(() => clock.Elapsed.TotalSeconds > 3);
                    // After more than three seconds with no gift shown, the waiting run must still
                    // be pending.
                    Assert.False(run.IsCompleted);
                    // Writing one gift into gifts.txt makes it appear on the screen; the run with
                    // count 1 then logs it and completes.
                    File.WriteAllLines(Path.Combine(dir, "gifts.txt"), new[] { "Сундук Склепа;Romashka;Склеп;15" });
                    ui.WaitFor(() => run.IsCompleted, 60);
                    run.Wait();
                    Assert.Equal(new[] { "ROMASHKA|15" }, Db.Rows("SELECT GIFTAUTHOR, GIFTLVL FROM gift_log_local"));
                }
                finally
                {
                    screen.Kill();
                }
            });
        }

        [Fact]
        public void SlotsFollowTheModeTheSettingsAndTheWorkArea()
        {
            var config = new Models.AppConfig();
            var origin = new Point(100, 10);
            // Formats each slot as "cardX,cardY,WxH@buttonX,buttonY" so a whole layout can be
            // compared as one string.
            string Describe(List<ChestCollector.Slot> slots) => string.Join(" ", slots.Select(s => $"{s.Card.X},{s.Card.Y},{s.Card.Width}x{s.Card.Height}@{s.Button.X},{s.Button.Y}"));

            // Mode "1" gives one slot, offset by the origin (100,10). The button lands at origin
            // plus 1155,270, the default ClickX and ClickY1 asserted in the config tests, and the
            // card starts 600 to the left and 70 above it.
            Assert.Equal("655,210,620x100@1255,280", Describe(ChestCollector.Slots(config, "1", origin)));
            // Mode "3" repeats the same slot three times, each 100 pixels lower.
            Assert.Equal("655,210,620x100@1255,280 655,310,620x100@1255,380 655,410,620x100@1255,480", Describe(ChestCollector.Slots(config, "3", origin)));

            config.BrowserEngine = "ExternalBrowser";
            // The ExternalBrowser engine gives a different base position: with an empty origin,
            // the first card is at 330,148 and its button at 930,218.
            Assert.Equal("330,148,620x100@930,218 330,248,620x100@930,318 330,348,620x100@930,418", Describe(ChestCollector.Slots(config, "3", Point.Empty)));
            config.ExternalBrowserTopOffsetX = -200;
            config.TopCaptureY = 150;
            // "TOP" gives a single slot. After the offset and capture-y changes, the card moves to
            // 355,98 while the button stays at 930,218.
            Assert.Equal("355,98,620x100@930,218", Describe(ChestCollector.Slots(config, "TOP", Point.Empty)));
        }

        [Fact]
        public void AChestIsThereOnlyWhenTheButtonColourIsAnAllowedOne()
        {
            // Entries are split on commas, surrounding spaces are tolerated, and the unparseable
            // "bad" is dropped, which leaves two colours.
            var allowed = ChestCollector.ParseColors("#2B5A27, #951515,bad");
            Assert.Equal(2, allowed.Count);
            // A shift of +10 on red and −10 on green from #2B5A27 still matches, so each channel
            // has some tolerance; a +30 shift on red alone (below) does not match.
            Assert.True(ChestCollector.IsChestColor(Color.FromArgb(0x2B + 10, 0x5A - 10, 0x27), allowed));
            Assert.True(ChestCollector.IsChestColor(Color.FromArgb(0x95, 0x15, 0x15), allowed));
            Assert.False(ChestCollector.IsChestColor(Color.FromArgb(0x2B + 30, 0x5A, 0x27), allowed));
            // The gift screen's grey background is not a chest colour.
            Assert.False(ChestCollector.IsChestColor(Color.FromArgb(64, 64, 64), allowed));
        }

        [Fact]
        public void CardTextsLoseTheirLabelsAndGiveAuthorSourceAndLevel()
        {
            // Trimming, stripping the "От" and "Источник:" labels, upper-casing and turning Ё into
            // Е give the author ЕЖИК_99. The trailing "25 уровня" becomes Level 25 and is cut from
            // the source.
            var gift = new ChestCollector.Gift { RawType = " Сундук Склепа ", RawAuthor = "От Ёжик_99", RawSource = "Источник: Склеп героев 25 уровня" };
            ChestCollector.Parse(gift);
            Assert.Equal("Сундук Склепа|ЕЖИК_99|Склеп героев|25", $"{gift.Type}|{gift.Author}|{gift.Source}|{gift.Level}");

            // The colon after either label is optional. With no level in the text, Level is 0 and
            // the source is kept whole.
            gift = new ChestCollector.Gift { RawType = "Unknown", RawAuthor = "От: Отто", RawSource = "Источник Событие" };
            ChestCollector.Parse(gift);
            Assert.Equal("ОТТО|Событие|0", $"{gift.Author}|{gift.Source}|{gift.Level}");

            // The pairs match ISO weeks. 13 December 2026 falls in week 50, whose Monday is the
            // 7th, and 1 January 2026 falls in week 1, whose Monday is 29 December 2025.
            Assert.Equal((50, 7), ChestCollector.WeekOf(new DateTime(2026, 12, 13)));
            Assert.Equal((1, 29), ChestCollector.WeekOf(new DateTime(2026, 1, 1)));
        }
    }
}
