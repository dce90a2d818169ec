/*
 * Starts the main window against a fresh settings folder and an empty database, and checks what it
 * sets up: the game process launched through the configured external browser path, the window's
 * position, the two log tables it creates, and the settings, database manager and summary windows
 * opened from its buttons. A second test writes English as the language, loads it as a restart
 * would, and reads the captions of two freshly built forms. Both tests run on the shared UI thread
 * through Ui.Run, so message boxes are answered and recorded in ui.Boxes.
 */
using System.Diagnostics;
using ChestMaster.Forms;
using ChestMaster.Models;
using ChestMaster.Services;
using Xunit;

namespace ChestMaster.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheMainWindowStartsTheGameBesideItMakesTheLogTablesAndOpensEachWindow()
        {
            Ui.Run(ui =>
            {
                CollectorTests.GiftDir();
                // The external browser engine is selected and its path points at the GiftScreen
                // executable, so starting the main window launches that program.
                Ui.FreshSettings($"{{\"BrowserEngine\": \"ExternalBrowser\", \"ExternalBrowserPath\": \"{Ui.GiftScreen}\"}}");
                // Pooled connections are cleared first because one may still hold the database
                // file, which would keep the delete from taking effect; with the file gone, Form1
                // must create its tables itself.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                File.Delete(Paths.DbPath);
                var main = new Form1();
                main.Show();
                // The finally block kills the process the window started, read from its
                // gameProcess field, so it is not left running after the test.
                try
                {
                    CollectorTests.WaitForGiftScreen(ui);
                    Assert.Equal(new System.Drawing.Point(1020, 0), main.Location);
                    // Only the two local tables may exist; the query skips SQLite's internal
                    // tables and sorts by name so the order is fixed.
                    Assert.Equal(new[] { "gift_log_local", "synonyms_local" }, Db.Rows("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name"));

                    // The settings dialog is closed with its clan tab's Save button once the clan list has loaded.
                    var closer = new System.Windows.Forms.Timer { Interval = 100 };
                    // Each tick returns early until the settings dialog exists and its clan list
                    // has items, so Save is pressed only after the clans have loaded.
                    closer.Tick += (s, e) =>
                    {
                        var settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                        if (settings == null || ((ComboBox)Ui.Field(settings, "comboClans")).Items.Count == 0) return;
                        closer.Stop();
                        Ui.Click((Control)Ui.Field(settings, "tabPageClan"), "Сохранить");
                    };
                    // The timer is started before the click so it is already ticking while the
                    // settings dialog is open.
                    closer.Start();
                    Ui.Click(main, "Настройки");
                    // The clan saved through the dialog must now be the current clan.
                    Assert.Equal("Локальный клан", Form1.CurrentClan.Name);

                    Ui.Click(main, "Управление базой данных");
                    Assert.Single(Application.OpenForms.OfType<DatabaseManagerForm>());

                    // No serial.txt exists beside the program here, so the summary table's licence
                    // check reports the missing serial file.
                    Ui.Click(main, "Сводная таблица");
                    ui.Box("Файл с серийником не найден");
                }
                finally
                {
                    ((Process)Ui.Field(main, "gameProcess")).Kill();
                }
            });
        }

        [Fact]
        public void EnglishChosenInTheSettingsShowsAfterARestart()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings("{\"Language\": \"en\"}");
                // The language is read back through ConfigLoader, as at startup, before any form
                // is built, so the forms take their texts from it.
                L.Load(ConfigLoader.LoadAppConfig().Language);
                try
                {
                    var manager = new DatabaseManagerForm();
                    var settings = new SettingsForm();
                    // The expected text joins the window title, every tab caption in order, and
                    // the text of the first button starting with "Move".
                    Assert.Equal("Database manager|Logs|Synonyms|Summary table|Archive|Move to summary →",
                        manager.Text + "|" + string.Join("|", Ui.All(manager).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text))
                        + "|" + Ui.All(manager).OfType<Button>().First(b => b.Text.StartsWith("Move")).Text);
                    Assert.Equal("Settings|Clan settings|Chests and points|Program settings|Image processing",
                        settings.Text + "|" + string.Join("|", Ui.All(settings).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text)));
                }
                finally
                {
                    // Russian is loaded again so later tests, which expect Russian texts, still
                    // find them.
                    L.Load("ru");
                }
            });
        }
    }
}
