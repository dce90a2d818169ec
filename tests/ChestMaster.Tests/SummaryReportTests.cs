/*
 * Tests the summary report window against a settings folder beside the running program.
 * WithReportSettings builds that folder before each body, copying gift_conditions.json and
 * optionally writing serial.txt, and deletes it afterwards even when the body fails. The first
 * test checks the licence messages for a missing serial and for a refused one. The second fills
 * gift_log_local, then calls the form's private methods by reflection to load categories, build
 * the grid, fill it for a date range and export it to the clipboard, CSV and Excel.
 */
using ChestMaster.Models;
using ClosedXML.Excel;
using Xunit;

namespace ChestMaster.Tests
{
    public class SummaryReportTests
    {
        /// <summary>The report reads serial.txt and gift_conditions.json beside the running program.</summary>
        private static readonly string ReportSettings = Path.Combine(Application.StartupPath, "Settings");

        private static void WithReportSettings(string? serial, Action test)
        {
            // The folder is deleted recursively in the finally block, so any file a test writes
            // into it goes with it.
            Directory.CreateDirectory(ReportSettings);
            File.Copy(Paths.GiftConditionsPath, Path.Combine(ReportSettings, "gift_conditions.json"), true);
            // A null serial leaves serial.txt out, which is how the missing-serial case is
            // produced.
            if (serial != null) File.WriteAllText(Path.Combine(ReportSettings, "serial.txt"), serial);
            try { test(); }
            finally { Directory.Delete(ReportSettings, true); }
        }

        [Fact]
        public void TheLicenceCheckRefusesWithoutASerialAndForASerialTheServerRefuses()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                WithReportSettings(null, () =>
                {
                    var form = new SummaryForm();
                    form.Show();
                    // With no serial file the form closes or hides itself, and WaitFor pumps
                    // messages until that happens.
                    ui.WaitFor(() => form.IsDisposed || !form.Visible);
                    Assert.Equal("Файл с серийником не найден: Settings/serial.txt", ui.Boxes.Single());
                });
                WithReportSettings("TEST-SERIAL-1\n", () =>
                {
                    new SummaryForm();
                    // Boxes.Last is used because the first body's message is still in the list.
                    Assert.Equal("Серийник не привязан ни к одному клану.", ui.Boxes.Last());
                });
            });
        }

        [Fact]
        public void BehindTheCheckItCountsAuthorsPerCategoryOverTheDatesAndCopiesAndSaves()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                // The rows give a worked case: for 5 to 6 January, ALEX has two crypt gifts, "alex
                // " one more and one rare chest, while BORIS at 00:00 on 7 January falls outside.
                Db.Log("Сундук Склепа", "ALEX", "Склеп", 15, "2026-01-05 09:00:00");
                Db.Log("Сундук Склепа", "ALEX", "Склеп", 15, "2026-01-06 23:59:00");
                Db.Log("Сундук Склепа", "alex ", "Склеп", 15, "2026-01-05 10:00:00");
                Db.Log("Редкий сундук", "ALEX", "Лес", 1, "2026-01-06 10:00:00");
                Db.Log("Сундук Склепа", "BORIS", "Склеп", 15, "2026-01-07 00:00:00");
                // Unlike the refusal test, the report here is driven through its private methods
                // called by reflection.
                WithReportSettings("TEST-SERIAL-1", () =>
                {
                    // The working directory is moved to an empty temporary folder, so the report
                    // has to find its Settings beside the program.
                    Ui.StartElsewhere();
                    var form = new SummaryForm();
                    Ui.Call(form, "LoadCategories");
                    // The array is passed as the params array itself, so InitializeUI receives a
                    // single null argument.
                    Ui.Call(form, "InitializeUI", new object[] { null });
                    var grid = (DataGridView)Ui.Field(form, "grid");
                    // The expected row shows how the counts come out: "alex " is counted with
                    // ALEX, giving 3 crypt gifts, and 23:59 on the end date is counted while BORIS
                    // at midnight on 7 January is not.
                    Ui.Call(form, "LoadSummary", new DateTime(2026, 1, 5), new DateTime(2026, 1, 6), grid);

                    var expected = "Автор\tРедкие сундуки\tСклеп 15\tСклепы и кузницы" + Environment.NewLine + "ALEX\t1\t3\t3" + Environment.NewLine;
                    // Earlier boxes are cleared so Single sees only the copy confirmation.
                    ui.Boxes.Clear();
                    Ui.Call(form, "CopyGridToClipboard", grid);
                    Assert.Equal("Данные скопированы в буфер обмена.", ui.Boxes.Single());
                    Assert.Equal(expected, Clipboard.GetText());

                    // Setting SaveAs makes AnswerDialogs type this path into the save dialog and
                    // press Save.
                    ui.SaveAs = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
                    Ui.Call(form, "SaveGridToCsv", grid);
                    // The CSV must hold the same rows as the clipboard text, with commas in place
                    // of tabs.
                    Assert.Equal(expected.Replace('\t', ','), File.ReadAllText(ui.SaveAs));

                    ui.SaveAs = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
                    Ui.Call(form, "SaveGridToExcel", grid);
                    using var book = new XLWorkbook(ui.SaveAs);
                    var sheet = book.Worksheet(1);
                    // Cell (1,3) is the third header and row 2 holds ALEX's counts, matching the
                    // clipboard text.
                    Assert.Equal("Склеп 15|ALEX|3", $"{sheet.Cell(1, 3).GetString()}|{sheet.Cell(2, 1).GetString()}|{sheet.Cell(2, 3).GetString()}");
                });
            });
        }
    }
}
