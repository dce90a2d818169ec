using System.Diagnostics;
using System.Runtime.InteropServices;
using ChestMaster.Forms;
using ChestMaster.Models;
using ChestMaster.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.WinForms;

namespace ChestMaster
{
    /// <summary>
    /// The main window: the game view (a WebView2 control, or an external game window at the
    /// screen's top-left) and the buttons that collect chests and open the other windows.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>How many chests the next run collects.</summary>
        public static int skullsCount = 1;
        /// <summary>The clan the logs and the summary are kept for; the settings window sets it.</summary>
        public static ClanData CurrentClan = new ClanData();

        private const string GameUrl = "https://totalbattle.com/ru/";

        private readonly Models.AppConfig config;
        private readonly CollectButton collectButton = new CollectButton();
        private readonly Button btnCollect;
        private readonly Label lblProgress, lblAuthor, lblType, lblSource, lblLvl;
        private WebView2? webView;
        private Process? gameProcess;

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

        public Form1()
        {
            config = ConfigLoader.LoadAppConfig();
            EnsureDatabase();

            Text = "Сбор сундуков";
            var panel = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 320, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10), WrapContents = false };
            var lblCount = new Label { Text = "Сундуков за запуск:", AutoSize = true };
            var numCount = new NumericUpDown { Minimum = 1, Maximum = 10000, Value = skullsCount, Width = 120 };
            numCount.ValueChanged += (s, e) => skullsCount = (int)numCount.Value;
            btnCollect = new Button { Text = "Собрать сундуки", Width = 290, Height = 40 };
            btnCollect.Click += async (s, e) => await CollectAsync();
            var btnSettings = new Button { Text = "Настройки", Width = 290, Height = 32 };
            btnSettings.Click += (s, e) => OpenSettings();
            var btnDatabase = new Button { Text = "Управление базой данных", Width = 290, Height = 32 };
            btnDatabase.Click += (s, e) => new DatabaseManagerForm().Show();
            var btnSummary = new Button { Text = "Сводная таблица", Width = 290, Height = 32 };
            btnSummary.Click += (s, e) => new SummaryForm().Show();
            lblProgress = new Label { AutoSize = true };
            lblAuthor = new Label { AutoSize = true };
            lblType = new Label { AutoSize = true };
            lblSource = new Label { AutoSize = true };
            lblLvl = new Label { AutoSize = true };
            panel.Controls.AddRange(new Control[] { lblCount, numCount, btnCollect, btnSettings, btnDatabase, btnSummary, lblProgress, lblAuthor, lblType, lblSource, lblLvl });

            collectButton.CaptureIterationCompleted += (n, total) => lblProgress.Text = $"{L.S("Собрано:")} {n} / {total}";
            collectButton.CaptureIterationCompletedAuthor += (raw, value) => lblAuthor.Text = $"{L.S("Автор:")} {value}";
            collectButton.CaptureIterationCompletedType += (raw, value) => lblType.Text = $"{L.S("Тип:")} {value}";
            collectButton.CaptureIterationCompletedSource += (raw, value) => lblSource.Text = $"{L.S("Источник:")} {value}";
            collectButton.CaptureIterationCompletedLVL += (raw, value) => lblLvl.Text = $"{L.S("Уровень:")} {value}";

            if (config.BrowserEngine == "ExternalBrowser")
            {
                // The game runs in its own window at the screen's top-left; this one opens beside it.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(config.ExternalBrowserWidth, 0);
                ClientSize = new Size(panel.Width, 480);
                Controls.Add(panel);
                Load += async (s, e) => await StartExternalBrowserAsync();
            }
            else
            {
                // CefSharp is not served by any package registry, so it shows the same WebView2 view.
                webView = new WebView2 { Dock = DockStyle.Fill, Source = new Uri(GameUrl) };
                ClientSize = new Size(panel.Width + 1280, 800);
                StartPosition = FormStartPosition.CenterScreen;
                Controls.Add(webView);
                Controls.Add(panel);
            }

            L.Apply(this);
        }

        /// <summary>
        /// Creates the Settings folder and the log tables that DbWriter, DatabaseManagerForm and
        /// SummaryForm read.
        /// </summary>
        internal static void EnsureDatabase()
        {
            Directory.CreateDirectory(Paths.SettingsDir);
            using var connection = new SqliteConnection($"Data Source={Paths.DbPath};");
            connection.Open();
            using (var ddl = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS gift_log_local (
                    id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    FullRecognition TEXT,
                    GIFTTYPE        TEXT,
                    GIFTAUTHOR      TEXT,
                    GIFTSOURCE      TEXT,
                    GIFTLVL         INTEGER,
                    MonthNumber     INTEGER,
                    week            INTEGER,
                    FirstDay        INTEGER,
                    synced          INTEGER DEFAULT 0,
                    insert_date     TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                );", connection))
            {
                ddl.ExecuteNonQuery();
            }

            using (var ddl = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS synonyms_local (
                    avtor_false TEXT,
                    avtor       TEXT,
                    clan_id     INTEGER,
                    gos         INTEGER
                );", connection))
            {
                ddl.ExecuteNonQuery();
            }
        }

        private async Task StartExternalBrowserAsync()
        {
            try
            {
                gameProcess = Process.Start(config.ExternalBrowserPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L.S("Не удалось запустить браузер: ") + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Where the system gives the game's window handle, it is moved to the top-left.
            for (int i = 0; i < 50 && gameProcess != null && !gameProcess.HasExited; i++)
            {
                gameProcess.Refresh();
                if (gameProcess.MainWindowHandle != IntPtr.Zero)
                {
                    MoveWindow(gameProcess.MainWindowHandle, 0, 0, config.ExternalBrowserWidth, config.ExternalBrowserHeight, true);
                    return;
                }
                await Task.Delay(100);
            }
        }

        private void OpenSettings()
        {
            using var settings = new SettingsForm();
            if (settings.ShowDialog(this) == DialogResult.OK && settings.SelectedClan != null)
                CurrentClan = settings.SelectedClan;
        }

        private async Task CollectAsync()
        {
            Rectangle workRect;
            IntPtr workHwnd;
            if (webView != null)
            {
                workRect = webView.RectangleToScreen(webView.ClientRectangle);
                workHwnd = webView.Handle;
            }
            else
            {
                workRect = new Rectangle(0, 0, config.ExternalBrowserWidth, config.ExternalBrowserHeight);
                workHwnd = gameProcess?.MainWindowHandle ?? IntPtr.Zero;
            }

            btnCollect.Enabled = false;
            try
            {
                await collectButton.CaptureScreenAndSaveAsync(workRect, workHwnd);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L.S("Ошибка сбора: ") + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnCollect.Enabled = true;
            }
        }
    }
}
