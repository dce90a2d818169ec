/*
 * Builds a four-tab settings dialog and moves each tab's values between its controls and files
 * under a Settings folder or a server. The clan tab picks one of the clans returned for this
 * computer's disk serial and edits that clan. The chests tab edits gift conditions in two grids.
 * The program tab edits click, recognition and browser options. The image tab edits
 * colour-replacement parameters. The constructor reads the disk serial first, because the clan tab
 * shows it and the lookup and uploads send it. The clans list, the combo items and SelectedClan
 * are kept in step by index, and all tabs report progress through one status label at the bottom.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ChestMaster.Models;
using Microsoft.Web.WebView2.WinForms;
using System.Net.Http;
using System.Text;
using ChestMaster.Services;

namespace ChestMaster.Forms
{
    public partial class SettingsForm : Form
    {
        // Вкладка "Сундуки и баллы"
        private DataGridView _levelsGrid;
        /// <summary>
        /// Both grids are read back cell by column name (Level, Points, NormName; Category, Field,
        /// Cost, Level, Value) when saving, so renaming a column in InitializeChestsPointsTab
        /// changes what SaveLocalGiftConditionsFromGrids finds.
        /// </summary>
        private DataGridView _categoriesGrid;
        /// <summary>
        /// Last gift conditions parsed from disk or the server. Saving the grids takes only its
        /// Period list from here. While it is null, which it is until a load succeeds, the save
        /// writes a single period of 1.
        /// </summary>
        private GiftConditions _currentConditions;

        private TextBox txtHddSerial;
        private Button btnCopySerial;
        private ComboBox comboClans;
        private TextBox txtAbbreviation;
        private TextBox txtName;
        private TextBox txtKeywords;
        private TextBox txtDescription;
        private TextBox txtSerial1;
        private TextBox txtSerial2;
        private TextBox txtSerial3;
        private TextBox txtSerial4;
        private Button btnSave;
        private Button btnSaveClanSettings;
        private Button btnLoadClanSettings;
        private Button btnUploadClanSettings;
        /// <summary>
        /// Read once in the constructor and reused for the request address, the copy button, the
        /// clan lookup and both uploads. It is an empty string when WMI reports no serial.
        /// </summary>
        private string hddSerial;
        private TabControl tabControl;
        /// <summary>
        /// Created last in InitializeUI, so code that runs while the tabs are being built cannot
        /// write to it. Handlers that run after construction report progress here.
        /// </summary>
        private Label lblStatus;

        private TabPage tabPageClan;
        private TabPage tabPageChestsPoints;
        private TabPage tabPageProgramSettings;
        private TabPage tabPageImageProcessing;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Set from the combo selection, or set to a placeholder with Id 0 when no clans come back.
        /// The gift-condition handlers refuse an Id of 0 or below. After the dialog closes with OK,
        /// the caller can read the edited serials here.
        /// </summary>
        public ClanData? SelectedClan { get; private set; }
        /// <summary>
        /// Holds the clans in the same order as comboClans.Items, so a combo index addresses this
        /// list directly. LoadClans replaces the whole list.
        /// </summary>
        private List<ClanData> clans = new List<ClanData>();

        public SettingsForm()
        {
            // The serial must exist before InitializeUI runs, because the clan tab copies it into
            // its read-only box while it is being built.
            hddSerial = GetHddSerial();
            Text = "Основные настройки";
            InitializeUI();
            Services.L.Apply(this);
            // Runs after InitializeUI because it writes to lblStatus, which exists only from then
            // on.
            CopyRequestUrlToClipboard();
            // LoadClans is async void, so the constructor returns with the combo still empty. The
            // clan fields are filled later, when the server answers. A failure there is shown in a
            // message box and is not thrown to whoever created the form.
            LoadClans();
        }

        private void InitializeUI()
        {
            Size = new Size(850, 750);
            StartPosition = FormStartPosition.CenterScreen;

            // Контрол вкладок
            tabControl = new TabControl { Dock = DockStyle.Fill };

            // Вкладка "Настройки клана"
            tabPageClan = new TabPage("Настройки клана");
            // Each page is created before its initializer runs, because the initializers add their
            // panels straight into the page fields.
            InitializeClanTab();
            tabControl.TabPages.Add(tabPageClan);

            // Вкладка "Сундуки и баллы"
            tabPageChestsPoints = new TabPage("Сундуки и баллы");
            InitializeChestsPointsTab();
            tabControl.TabPages.Add(tabPageChestsPoints);

            // Вкладка "Настройки программы"
            tabPageProgramSettings = new TabPage("Настройки программы");
            InitializeProgramSettingsTab();
            tabControl.TabPages.Add(tabPageProgramSettings);

            // Вкладка "Обработка изображения"
            tabPageImageProcessing = new TabPage("Обработка изображения");
            InitializeImageProcessingTab(); 
            tabControl.TabPages.Add(tabPageImageProcessing);

            // Статусная строка
            lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 25,
                BackColor = Color.LightYellow,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(5, 0, 0, 0)
            };

            // The Fill tab control is added before the Bottom status label. WinForms lays out
            // docked controls starting from the last one added, so the label takes its 25 pixels
            // at the bottom and the tabs fill the rest.
            Controls.Add(tabControl);
            Controls.Add(lblStatus);
        }

        private void InitializeChestsPointsTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            // Fixed 40-pixel strip. AutoSize is off so the eight buttons wrap inside it rather
            // than growing the strip.
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, AutoSize = false };
            var btnLoadLocal = new Button { Text = L.S("Загрузить локальный"), Width = 140 };
            btnLoadLocal.Click += (s, e) => LoadLocalGiftConditions();
            var btnDownload = new Button { Text = L.S("Загрузить с сервера"), Width = 140 };
            // Async lambdas let the click await the network call without blocking the UI thread.
            // Both methods catch and report their own errors.
            btnDownload.Click += async (s, e) => await DownloadGiftConditionsAsync();
            var btnUpload = new Button { Text = L.S("Выгрузить на сервер"), Width = 140 };
            btnUpload.Click += async (s, e) => await UploadGiftConditionsAsync();
            var btnSaveLocal = new Button { Text = L.S("Сохранить локально"), Width = 140 };
            btnSaveLocal.Click += (s, e) => SaveLocalGiftConditionsFromGrids();
            var btnAddLevel = new Button { Text = L.S("+ Уровень"), Width = 100 };
            btnAddLevel.Click += (s, e) => AddLevelRow();
            var btnDelLevel = new Button { Text = L.S("- Уровень"), Width = 100 };
            btnDelLevel.Click += (s, e) => DeleteSelectedLevelRow();
            var btnAddCategory = new Button { Text = L.S("+ Категория"), Width = 110 };
            btnAddCategory.Click += (s, e) => AddCategoryRow();
            var btnDelCategory = new Button { Text = L.S("- Категория"), Width = 110 };
            btnDelCategory.Click += (s, e) => DeleteSelectedCategoryRow();
            toolbar.Controls.AddRange(new Control[] { btnLoadLocal, btnDownload, btnUpload, btnSaveLocal,
                                                  btnAddLevel, btnDelLevel, btnAddCategory, btnDelCategory });

            // Levels go in the upper panel and categories in the lower one. The minimum sizes keep
            // each grid at least 200 and 150 pixels tall while the splitter is dragged.
            var splitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Panel1MinSize = 200,
                Panel2MinSize = 150
            };
            splitContainer.Panel1.Padding = new Padding(0, 5, 0, 0);

            // Users may type rows directly, so the grid always carries a trailing uncommitted row.
            // The save and delete code skip that row through IsNewRow.
            _levelsGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                RowTemplate = { Height = 26 }
            };
            // The first argument is the column name used to read cells back. The second is only
            // the header text.
            _levelsGrid.Columns.Add("Level", "Уровень");
            _levelsGrid.Columns.Add("Points", "Баллы");
            _levelsGrid.Columns.Add("NormName", "Название нормы");

            _categoriesGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                RowTemplate = { Height = 26 }
            };
            _categoriesGrid.Columns.Add("Category", "Категория");
            // Field is free text. The header names two expected values, but nothing in this form
            // checks the entry.
            _categoriesGrid.Columns.Add("Field", "Поле (GIFTSOURCE/GIFTTYPE)");
            _categoriesGrid.Columns.Add("Cost", "Стоимость");
            _categoriesGrid.Columns.Add("Level", "Уровень");
            _categoriesGrid.Columns.Add("Value", "Значение / список");

            splitContainer.Panel1.Controls.Add(_levelsGrid);
            splitContainer.Panel2.Controls.Add(_categoriesGrid);

            // The Fill split container is added before the Top toolbar, so docking gives the
            // toolbar its height first and the grids take the remainder.
            panel.Controls.Add(splitContainer);
            panel.Controls.Add(toolbar);
            tabPageChestsPoints.Controls.Add(panel);
        }

        private void LoadLocalGiftConditions()
        {
            try
            {
                // Settings/gift_conditions.json beside the program, whatever the current directory,
                // where GiftCondition reads it too.
                string path = Paths.GiftConditionsPath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // Malformed JSON throws here and goes to the catch, so the grids and
                    // _currentConditions keep their previous contents. A file holding the JSON
                    // literal null yields null, and DisplayGiftConditions then only clears both
                    // grids.
                    _currentConditions = JsonSerializer.Deserialize<GiftConditions>(json);
                    DisplayGiftConditions(_currentConditions);
                    lblStatus.Text = L.S("Локальный gift_conditions.json загружен");
                }
                else
                {
                    MessageBox.Show(L.S("Файл Settings/gift_conditions.json не найден."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка чтения: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task DownloadGiftConditionsAsync()
        {
            // Rejects no clan, or a clan whose Id is zero or negative, which includes the local
            // placeholder clan with Id 0 created when the server returns no clans.
            if (SelectedClan == null || SelectedClan.Id <= 0)
            {
                MessageBox.Show(L.S("Выберите клан."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                lblStatus.Text = L.S("Загрузка с сервера...");
                // The whole form is disabled while the request runs, so no second click or edit
                // can start in between. The finally block re-enables it on every exit, including
                // the early return for an empty reply.
                this.Enabled = false;
                // The server copy is keyed by clan Id, so Id 42 asks for gift_conditions_42.json.
                // The local copy is always written under the one fixed path.
                string fileName = $"gift_conditions_{SelectedClan.Id}.json";
                // A null or empty reply counts as no file on the server. Nothing is then written
                // locally.
                string json = await ApiClient.DownloadFileAsStringAsync(fileName);
                if (string.IsNullOrEmpty(json))
                {
                    MessageBox.Show(L.S("Файл не найден на сервере."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The downloaded text is parsed before it is written to disk. If deserialisation
                // throws, the local file and the grids keep their previous contents.
                _currentConditions = JsonSerializer.Deserialize<GiftConditions>(json);
                Directory.CreateDirectory(Paths.SettingsDir);
                File.WriteAllText(Paths.GiftConditionsPath, json);
                DisplayGiftConditions(_currentConditions);
                lblStatus.Text = L.S("Файл загружен с сервера");
                MessageBox.Show(L.S("Файл gift_conditions.json успешно обновлён."), L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblStatus.Text = L.S("Ошибка: ") + ex.Message;
                MessageBox.Show("Ошибка загрузки: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Enabled = true;
            }
        }

        private async Task UploadGiftConditionsAsync()
        {
            if (SelectedClan == null || SelectedClan.Id <= 0)
            {
                MessageBox.Show(L.S("Выберите клан."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The file on disk is what gets uploaded, not the grids. Grid edits therefore reach
            // the server only after Save locally has written them.
            string path = Paths.GiftConditionsPath;
            if (!File.Exists(path))
            {
                MessageBox.Show(L.S("Локальный файл Settings/gift_conditions.json не найден."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                lblStatus.Text = L.S("Выгрузка на сервер...");
                this.Enabled = false;
                string content = File.ReadAllText(path);
                string fileName = $"gift_conditions_{SelectedClan.Id}.json";
                // The file text is passed as the content string, so it travels JSON-escaped inside
                // the outer body rather than nested as an object. filename uses the same
                // clan-keyed name that the download asks for.
                var payload = new { serial = hddSerial, id = SelectedClan.Id, filename = fileName, content };
                string json = JsonSerializer.Serialize(payload);
                using var client = new HttpClient();
                var contentStr = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = await client.PostAsync("https://api.chest-tracker.example/api/upload_json.php", contentStr);
                // The response body is read and shown on both success and failure. A non-success
                // status does not throw, so only transport or read errors reach the catch.
                string responseText = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    lblStatus.Text = L.S("Файл выгружен на сервер!");
                    MessageBox.Show("Файл gift_conditions.json успешно отправлен.\nОтвет: " + responseText, "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblStatus.Text = L.S("Ошибка выгрузки на сервер.");
                    MessageBox.Show("Сервер вернул ошибку:\n" + responseText, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = L.S("Ошибка: ") + ex.Message;
                MessageBox.Show("Ошибка выгрузки: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Enabled = true;
            }
        }

        private void DisplayGiftConditions(GiftConditions conditions)
        {
            // Очищаем грид
            _levelsGrid.Rows.Clear();
            // Both grids are cleared before the null check, so passing null leaves the tab empty.
            _categoriesGrid.Rows.Clear();

            if (conditions == null) return;

            // Заполняем levels
            if (conditions.levels != null)
            {
                foreach (var lvl in conditions.levels)
                {
                    // Rows.Add fills cells in column order, so the arguments must follow the
                    // Level, Points, NormName column order.
                    _levelsGrid.Rows.Add(lvl.level, lvl.points, lvl.normName);
                }
            }

            // Заполняем giftMetadata (в одну таблицу _categoriesGrid)
            if (conditions.giftMetadata != null)
            {
                foreach (var item in conditions.giftMetadata)
                {
                    // A single Value takes priority over a Values list. A list is shown
                    // comma-joined, e.g. ["a","b"] becomes "a, b", which the save step splits back
                    // into a list because it contains a comma. A one-item list shows without a
                    // comma and is saved back as Value.
                    string valueStr = "";
                    if (!string.IsNullOrEmpty(item.Value))
                        valueStr = item.Value;
                    else if (item.Values != null && item.Values.Count > 0)
                        valueStr = string.Join(", ", item.Values);

                    _categoriesGrid.Rows.Add(item.Category, item.Field, item.Cost, item.Level, valueStr);
                }
            }

            // Сброс выделения
            if (_levelsGrid.Rows.Count > 0) _levelsGrid.ClearSelection();
            if (_categoriesGrid.Rows.Count > 0) _categoriesGrid.ClearSelection();
        }

        private void SaveLocalGiftConditionsFromGrids()
        {
            // 1. Соберём Period (скопируем существующий или используем значение по умолчанию)
            List<PeriodDto> periodList = new List<PeriodDto>();
            // Period cannot be edited on this tab, so it is carried over from the last loaded
            // conditions. Only when nothing has been loaded is a single period of 1 written.
            if (_currentConditions?.Period != null)
            {
                foreach (var p in _currentConditions.Period)
                {
                    periodList.Add(new PeriodDto { Period = p.Period });
                }
            }
            else
            {
                periodList.Add(new PeriodDto { Period = 1 });
            }

            // 2. Соберём levels из _levelsGrid
            List<LevelDto> levelsList = new List<LevelDto>();
            foreach (DataGridViewRow row in _levelsGrid.Rows)
            {
                // Skips the grid's trailing input row, which holds no committed values.
                if (row.IsNewRow) continue;
                string level = row.Cells["Level"].Value?.ToString()?.Trim();
                // A row whose level is empty or only whitespace is dropped without notice,
                // whatever its other cells hold.
                if (string.IsNullOrEmpty(level)) continue;
                int points = 0;
                // An empty or non-integer points cell saves as 0, because TryParse sets the out
                // value to 0 on failure. For example "12a" and "1.5" both give 0.
                int.TryParse(row.Cells["Points"].Value?.ToString(), out points);
                // Unlike level, normName is not trimmed, and an empty cell saves as an empty
                // string rather than null.
                string normName = row.Cells["NormName"].Value?.ToString() ?? "";
                levelsList.Add(new LevelDto { level = level, points = points, normName = normName });
            }

            // 3. Соберём giftMetadata из _categoriesGrid (value/values)
            List<GiftMetaDto> metadataList = new List<GiftMetaDto>();
            foreach (DataGridViewRow row in _categoriesGrid.Rows)
            {
                if (row.IsNewRow) continue;
                string category = row.Cells["Category"].Value?.ToString()?.Trim();
                // A category is required. A row with its other cells filled but no category is not
                // saved.
                if (string.IsNullOrEmpty(category)) continue;

                // field stays null for an empty cell and is written to the file as null.
                string field = row.Cells["Field"].Value?.ToString()?.Trim();
                int cost = 0;
                // Cost and Level fall back to 0 on empty or non-integer input, the same way as
                // points.
                int.TryParse(row.Cells["Cost"].Value?.ToString(), out cost);
                int level = 0;
                int.TryParse(row.Cells["Level"].Value?.ToString(), out level);
                string valueOrList = row.Cells["Value"].Value?.ToString()?.Trim();

                var metaItem = new GiftMetaDto
                {
                    Category = category,
                    Field = field,
                    Cost = cost,
                    Level = level
                };

                if (!string.IsNullOrEmpty(valueOrList))
                {
                    // A comma decides between a list and a single value. "a, b,,c" becomes the
                    // list a, b, c with blanks dropped, while "a" becomes Value. Only one of the
                    // two is set; the other stays null and is still written, since the default
                    // options keep null properties.
                    if (valueOrList.Contains(","))
                        metaItem.Values = valueOrList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                             .Select(s => s.Trim())
                                             .Where(s => s.Length > 0)
                                             .ToList();
                    else
                        metaItem.Value = valueOrList;
                }
                metadataList.Add(metaItem);
            }

            // 4. Сериализация и сохранение
            var output = new { Period = periodList, levels = levelsList, giftMetadata = metadataList };
            try
            {
                Directory.CreateDirectory(Paths.SettingsDir);
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                string json = JsonSerializer.Serialize(output, jsonOptions);
                // WriteAllText replaces the whole file. Keys it held beyond these three are not
                // kept.
                File.WriteAllText(Paths.GiftConditionsPath, json);
                lblStatus.Text = L.S("gift_conditions.json сохранён локально");
                MessageBox.Show(L.S("Изменения сохранены в Settings/gift_conditions.json"), L.S("Сохранено"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // DTO для сериализации
        private class PeriodDto { public int Period { get; set; } }
        /// <summary>
        /// The lower-case property names are used verbatim as JSON keys, so they match level,
        /// points and normName in the file.
        /// </summary>
        private class LevelDto { public string level { get; set; } public int points { get; set; } public string normName { get; set; } }
        /// <summary>
        /// One gift category row. Value and Values are alternatives, and the save step fills at
        /// most one of them.
        /// </summary>
        private class GiftMetaDto
        {
            public string Category { get; set; }
            public string Field { get; set; }
            public int Cost { get; set; }
            public int Level { get; set; }
            public string Value { get; set; }
            public List<string> Values { get; set; }
        }

        // Методы управления строками
        private void AddLevelRow()
        {
            // Adds a placeholder row. Its name is not empty, so if the user leaves it unchanged it
            // is saved as a real level.
            _levelsGrid.Rows.Add("Новый уровень", 0, "");
        }

        private void DeleteSelectedLevelRow()
        {
            if (_levelsGrid.SelectedRows.Count == 0)
            {
                MessageBox.Show(L.S("Выберите строку уровня для удаления."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            foreach (DataGridViewRow row in _levelsGrid.SelectedRows)
            {
                // The grid's trailing input row cannot be removed, so it is skipped even when it
                // is selected.
                if (!row.IsNewRow) _levelsGrid.Rows.Remove(row);
            }
        }

        private void AddCategoryRow()
        {
            // A new category starts with field GIFTSOURCE, cost 1, level 0 and an empty value.
            // Saved unchanged, it writes neither Value nor Values.
            _categoriesGrid.Rows.Add("Новая_категория", "GIFTSOURCE", 1, 0, "");
        }

        private void DeleteSelectedCategoryRow()
        {
            if (_categoriesGrid.SelectedRows.Count == 0)
            {
                MessageBox.Show(L.S("Выберите строку категории для удаления."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            foreach (DataGridViewRow row in _categoriesGrid.SelectedRows)
            {
                if (!row.IsNewRow) _categoriesGrid.Rows.Remove(row);
            }
        }


        private void InitializeClanTab()
        {
            Panel mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            // Two columns, 30 and 70 percent: labels on the left, inputs on the right. Each Add
            // call below places its control by explicit column and row.
            TableLayoutPanel table = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 16,
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));

            // --- Серийный номер HDD ---
            Label lblHdd = new Label
            {
                Text = L.S("Серийный номер HDD:"),
                Font = new Font(Font, FontStyle.Bold),
                AutoSize = true
            };
            table.Controls.Add(lblHdd, 0, 0);

            FlowLayoutPanel panelHdd = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            txtHddSerial = new TextBox { ReadOnly = true, BackColor = Color.White, Width = 300 };
            txtHddSerial.Text = hddSerial;
            btnCopySerial = new Button { Text = L.S("Скопировать"), Margin = new Padding(10, 0, 0, 0) };
            // Copies the serial read at start-up rather than the text box's contents.
            btnCopySerial.Click += (s, e) =>
            {
                Clipboard.SetText(hddSerial);
                lblStatus.Text = L.S("Серийный номер скопирован");
            };
            Button btnCopyUrl = new Button { Text = L.S("Копировать URL"), Margin = new Padding(10, 0, 0, 0) };
            btnCopyUrl.Click += (s, e) => CopyRequestUrlToClipboard();
            panelHdd.Controls.Add(txtHddSerial);
            panelHdd.Controls.Add(btnCopySerial);
            panelHdd.Controls.Add(btnCopyUrl);
            table.Controls.Add(panelHdd, 1, 0);

            AddSeparator(table, 1);

            // --- Выбор клана ---
            Label lblClan = new Label
            {
                Text = L.S("Клан:"),
                Font = new Font(Font, FontStyle.Bold)
            };
            table.Controls.Add(lblClan, 0, 2);

            // The combo keeps the default editable style, but only SelectedIndex is acted on.
            comboClans = new ComboBox { Dock = DockStyle.Fill };
            comboClans.SelectedIndexChanged += ComboClans_SelectedIndexChanged;
            table.Controls.Add(comboClans, 1, 2);

            // --- Кнопки для настроек клана ---
            FlowLayoutPanel panelClanSettings = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            btnSaveClanSettings = new Button { Text = L.S("Сохранить локально"), Margin = new Padding(0, 5, 10, 5) };
            btnSaveClanSettings.Click += BtnSaveClanSettings_Click;
            btnLoadClanSettings = new Button { Text = L.S("Загрузить локально"), Margin = new Padding(0, 5, 10, 5) };
            btnLoadClanSettings.Click += BtnLoadClanSettings_Click;
            btnUploadClanSettings = new Button { Text = L.S("Отправить на сервер"), Margin = new Padding(0, 5, 10, 5) };
            btnUploadClanSettings.Click += BtnUploadClanSettings_Click;
            panelClanSettings.Controls.Add(btnSaveClanSettings);
            panelClanSettings.Controls.Add(btnLoadClanSettings);
            panelClanSettings.Controls.Add(btnUploadClanSettings);
            // The button panel sits in row 3 and spans both columns.
            table.Controls.Add(panelClanSettings, 0, 3);
            table.SetColumnSpan(panelClanSettings, 2);

            AddSeparator(table, 4);

            // --- Поля редактирования ---
            AddRow(table, "Аббревиатура:", out txtAbbreviation, 5);
            AddRow(table, "Название:", out txtName, 6);
            AddRow(table, "Keywords:", out txtKeywords, 7);
            AddRow(table, "Описание:", out txtDescription, 8);

            AddSeparator(table, 9);

            // SetupSerialField makes an empty serial box read-only. The save handlers copy a box
            // back only when it is writable.
            AddRow(table, "Serial 1:", out txtSerial1, 10);
            AddRow(table, "Serial 2:", out txtSerial2, 11);
            AddRow(table, "Serial 3:", out txtSerial3, 12);
            AddRow(table, "Serial 4:", out txtSerial4, 13);

            // Docked at the bottom of mainPanel under the Fill table. Its handler is the only code
            // in this form that sets DialogResult.OK.
            btnSave = new Button
            {
                Text = L.S("Сохранить"),
                Height = 32,
                Dock = DockStyle.Bottom
            };
            btnSave.Click += BtnSave_Click;

            mainPanel.Controls.Add(table);
            mainPanel.Controls.Add(btnSave);
            tabPageClan.Controls.Add(mainPanel);
        }

        private void AddSeparator(TableLayoutPanel table, int row)
        {
            Panel separator = new Panel
            {
                Height = 1,
                Dock = DockStyle.Fill,
                BackColor = Color.LightGray,
                Margin = new Padding(0, 10, 0, 10)
            };
            // The gray one-pixel bar spans both columns of the given row.
            table.SetColumnSpan(separator, 2);
            table.Controls.Add(separator, 0, row);
        }

        private void AddRow(TableLayoutPanel table, string label, out TextBox txt, int row)
        {
            // Puts the label in column 0 and a full-width TextBox in column 1 of the given row.
            table.Controls.Add(new Label { Text = label }, 0, row);
            txt = new TextBox { Dock = DockStyle.Fill };
            table.Controls.Add(txt, 1, row);
        }

        private void ComboClans_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The guard skips the placeholder entry shown when no clans came back. That entry
            // contains the text checked here and has no partner in the empty clans list, so
            // indexing the list would fail.
            if (comboClans.SelectedIndex >= 0 && comboClans.Items.Count > 0 &&
                !comboClans.SelectedItem.ToString().Contains("не найдены"))
            {
                // Relies on comboClans.Items and clans sharing indices, as LoadClans builds them.
                SelectedClan = clans[comboClans.SelectedIndex];
                FillFields();
            }
        }

        private void FillFields()
        {
            // Returns without changes when no clan is selected, so the boxes keep whatever they
            // already show.
            if (SelectedClan == null) return;

            txtAbbreviation.Text = SelectedClan.Abbreviation;
            txtName.Text = SelectedClan.Name;
            txtKeywords.Text = SelectedClan.Keywords;
            txtDescription.Text = SelectedClan.Description;

            SetupSerialField(txtSerial1, SelectedClan.Serial1);
            SetupSerialField(txtSerial2, SelectedClan.Serial2);
            SetupSerialField(txtSerial3, SelectedClan.Serial3);
            SetupSerialField(txtSerial4, SelectedClan.Serial4);
        }

        private void SetupSerialField(TextBox textBox, string? value)
        {
            // An empty serial shows placeholder text and is locked and grayed. The save and upload
            // handlers check the ReadOnly flag, so the placeholder is never written into the clan.
            if (string.IsNullOrEmpty(value))
            {
                textBox.Text = L.S("не указан");
                textBox.ReadOnly = true;
                textBox.BackColor = Color.LightGray;
            }
            else
            {
                textBox.Text = value;
                textBox.ReadOnly = false;
                textBox.BackColor = Color.White;
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (SelectedClan == null) return;

            // Обновляем Serial поля только если они не ReadOnly
            if (!txtSerial1.ReadOnly) SelectedClan.Serial1 = txtSerial1.Text;
            if (!txtSerial2.ReadOnly) SelectedClan.Serial2 = txtSerial2.Text;
            if (!txtSerial3.ReadOnly) SelectedClan.Serial3 = txtSerial3.Text;
            if (!txtSerial4.ReadOnly) SelectedClan.Serial4 = txtSerial4.Text;
            // Setting DialogResult before Close lets the code that opened the dialog tell a save
            // from a plain close and then read SelectedClan.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnSaveClanSettings_Click(object sender, EventArgs e)
        {
            // An empty clans list means the lookup returned nothing for this serial, so the local
            // placeholder clan is never saved.
            if (clans.Count == 0)
            {
                MessageBox.Show(L.S("Серийный номер не найден в базе."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // These relative paths resolve against the process's current directory.
                Directory.CreateDirectory("Settings");
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Serialises SelectedClan as it stands. Text-box edits not yet copied into it by
                // the save or upload handler are not included.
                string json = JsonSerializer.Serialize(SelectedClan, options);
                File.WriteAllText("Settings/clan.json", json);
                lblStatus.Text = L.S("Настройки клана сохранены в Settings/clan.json");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnLoadClanSettings_Click(object sender, EventArgs e)
        {
            if (clans.Count == 0)
            {
                MessageBox.Show(L.S("Серийный номер не найден в базе."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // LoadClanSettings returns null both when the file is absent and after it has
                // shown its own read-error message.
                ClanData? savedClan = LoadClanSettings();
                if (savedClan != null)
                {
                    // Ищем клан в списке по ID и выбираем его
                    int index = clans.FindIndex(c => c.Id == savedClan.Id);
                    if (index >= 0)
                    {
                        // Changing SelectedIndex raises SelectedIndexChanged, which sets
                        // SelectedClan and refills the fields. If the saved clan is already
                        // selected, the event does not fire and the boxes keep any unsaved edits.
                        comboClans.SelectedIndex = index;
                        lblStatus.Text = L.S("Настройки загружены из Settings/clan.json");
                    }
                    else
                    {
                        MessageBox.Show(L.S("Сохраненный клан не найден."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    MessageBox.Show(L.S("Файл Settings/clan.json не найден."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private ClanData? LoadClanSettings()
        {
            try
            {
                if (File.Exists("Settings/clan.json"))
                {
                    string json = File.ReadAllText("Settings/clan.json");
                    // A file holding the JSON literal null yields null, which callers treat the
                    // same as a missing file.
                    return JsonSerializer.Deserialize<ClanData>(json);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка чтения файла: {ex.Message}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return null;
        }


        private async void BtnUploadClanSettings_Click(object sender, EventArgs e)
        {
            // Refuses an empty clans list and a clan whose Id is 0 or below, as the placeholder
            // clan's Id is.
            if (clans.Count == 0 || SelectedClan?.Id <= 0)
            {
                MessageBox.Show(L.S("Нет данных клана для отправки."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Обновляем объект SelectedClan данными из полей
            SelectedClan.Abbreviation = txtAbbreviation.Text;
            SelectedClan.Name = txtName.Text;
            SelectedClan.Keywords = txtKeywords.Text;
            SelectedClan.Description = txtDescription.Text;
            if (!txtSerial1.ReadOnly) SelectedClan.Serial1 = txtSerial1.Text;
            if (!txtSerial2.ReadOnly) SelectedClan.Serial2 = txtSerial2.Text;
            if (!txtSerial3.ReadOnly) SelectedClan.Serial3 = txtSerial3.Text;
            if (!txtSerial4.ReadOnly) SelectedClan.Serial4 = txtSerial4.Text;

            try
            {
                lblStatus.Text = L.S("Отправка на сервер...");
                this.Enabled = false;

                // Sends the whole clan together with this computer's serial. The returned bool
                // chooses the message, and exceptions from the call land in the catch.
                bool success = await ApiClient.UpdateClanAsync(SelectedClan, hddSerial);

                if (success)
                {
                    lblStatus.Text = L.S("Данные клана обновлены на сервере!");
                    MessageBox.Show(L.S("Настройки отправлены на сервер."), L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblStatus.Text = L.S("Ошибка отправки на сервер.");
                    MessageBox.Show(L.S("Не удалось обновить данные."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = L.S("Ошибка: ") + ex.Message;
                MessageBox.Show("Ошибка: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Enabled = true;
            }
        }

        /// <summary>
        /// The serial number of the computer's disk through WMI, or an empty string where WMI
        /// gives none (as under Mono). It is also written to Settings/serial.txt, where the
        /// summary report reads the serial it sends.
        /// </summary>
        private string GetHddSerial()
        {
            string serial = "";
            try
            {
                // Each returned instance is one physical medium. The loop keeps the first serial
                // that is non-blank after trimming and ignores the rest.
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_PhysicalMedia");
                foreach (System.Management.ManagementObject disk in searcher.Get())
                {
                    serial = disk["SerialNumber"]?.ToString()?.Trim() ?? "";
                    if (serial.Length > 0) break;
                }
            }
            catch
            {
            }

            try
            {
                // The file is written only for a non-empty serial, so an earlier serial.txt
                // survives a run where WMI returns nothing. Write errors are swallowed so the form
                // still opens.
                if (serial.Length > 0)
                {
                    Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Settings"));
                    File.WriteAllText(Path.Combine(Application.StartupPath, "Settings", "serial.txt"), serial);
                }
            }
            catch
            {
            }
            return serial;
        }

        private void CopyRequestUrlToClipboard()
        {
            // The serial is placed in the query string without URL encoding.
            string url = $"https://api.chest-tracker.example/api/chests.php?action=get_clans&serial={hddSerial}";
            // Runs from the constructor, so every opening of the form replaces the clipboard
            // contents with this address.
            Clipboard.SetText(url);
            lblStatus.Text = $"URL запроса скопирован: {url}";
        }

        private async void LoadClans()
        {
            try
            {
                // The await resumes on the UI thread, so the combo and the fields below can be
                // updated directly.
                clans = await ApiClient.GetClansBySerialAsync(hddSerial);

                if (clans.Count > 0)
                {
                    // Загружаем сохраненный клан (если есть)
                    ClanData? savedClan = LoadClanSettings();
                    // Defaults to the first clan. A clan saved in Settings/clan.json overrides
                    // this only when its Id appears in the returned list.
                    int selectedIndex = 0;

                    if (savedClan != null)
                    {
                        // Ищем сохраненный клан в списке
                        int index = clans.FindIndex(c => c.Id == savedClan.Id);
                        if (index >= 0)
                        {
                            selectedIndex = index;
                        }
                    }

                    // Items are added in clans order so the indexes match. Each label shows the
                    // clan's name and Id.
                    comboClans.Items.Clear();
                    foreach (var clan in clans)
                    {
                        comboClans.Items.Add($"{clan.Name} (ID: {clan.Id})");
                    }
                    // Setting SelectedIndex raises SelectedIndexChanged, which already sets
                    // SelectedClan and fills the fields. The next two lines do the same directly.
                    comboClans.SelectedIndex = selectedIndex;
                    SelectedClan = clans[selectedIndex];
                    FillFields();
                }
                else
                {
                    // The combo is disabled and its selection stays at -1, so the placeholder
                    // entry cannot be chosen.
                    comboClans.Items.Add("Кланы не найдены");
                    comboClans.Enabled = false;

                    // The placeholder's serials are empty, so all four serial boxes stay locked.
                    // Its Id 0 makes the gift-condition server actions refuse it.
                    SelectedClan = new ClanData
                    {
                        Id = 0,
                        Name = "Локальный клан"
                    };
                    FillFields();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки кланов: {ex.Message}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the component container when one exists, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Bound to the three scalar settings of the colour-replacement file: tolerance 0.01–1.00
        /// in steps of 0.01, blur radius 0–10, and sharpen strength 0.0–2.0 in steps of 0.1.
        /// </summary>
        private NumericUpDown numTolerance, numBlur, numSharpen;
        private DataGridView dgvColorGroups;
        private Button btnAddColorGroup, btnRemoveColorGroup, btnSaveImageConfig;

        private void InitializeImageProcessingTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            // --- Базовые параметры ---
            var tableBase = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 3,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 15)
            };
            tableBase.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableBase.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            tableBase.Controls.Add(new Label { Text = "Допуск замены цвета:", AutoSize = true }, 0, 0);
            numTolerance = new NumericUpDown
            {
                Minimum = 0.01M,
                Maximum = 1.00M,
                Increment = 0.01M,
                DecimalPlaces = 2,
                Width = 120
            };
            tableBase.Controls.Add(numTolerance, 1, 0);

            tableBase.Controls.Add(new Label { Text = "Радиус размытия (0–10):", AutoSize = true }, 0, 1);
            numBlur = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 10,
                Width = 120
            };
            tableBase.Controls.Add(numBlur, 1, 1);

            tableBase.Controls.Add(new Label { Text = "Сила резкости (0.0–2.0):", AutoSize = true }, 0, 2);
            numSharpen = new NumericUpDown
            {
                Minimum = 0.0M,
                Maximum = 2.0M,
                Increment = 0.1M,
                DecimalPlaces = 1,
                Width = 120
            };
            tableBase.Controls.Add(numSharpen, 1, 2);

            panel.Controls.Add(tableBase);

            // --- Таблица групп перекраски ---
            var lblGroups = new Label
            {
                Text = "Группы замены цветов:",
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 5)
            };
            panel.Controls.Add(lblGroups);

            // AllowUserToAddRows is off, so rows come only from the add button and from loaded
            // groups, and there is no trailing input row to skip when saving.
            dgvColorGroups = new DataGridView
            {
                Dock = DockStyle.Top,
                Height = 220,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            dgvColorGroups.Columns.Add("ToColor", "Заменить на");
            dgvColorGroups.Columns.Add("FromColors", "Исходные цвета (через запятую)");
            panel.Controls.Add(dgvColorGroups);

            // --- Кнопки управления ---
            var flowButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Margin = new Padding(0, 10, 0, 0)
            };
            btnAddColorGroup = new Button { Text = "Добавить группу", Margin = new Padding(5) };
            btnRemoveColorGroup = new Button { Text = "Удалить выбранную", Margin = new Padding(5) };
            btnSaveImageConfig = new Button { Text = "Сохранить настройки", Margin = new Padding(5) };

            btnAddColorGroup.Click += (s, e) =>
            {
                // A new group is seeded with one target colour and a comma-separated source list,
                // the same shape the save step parses.
                dgvColorGroups.Rows.Add("#000000", "#111111, #222222");
            };

            btnRemoveColorGroup.Click += (s, e) =>
            {
                // Only the first selected row is removed, even when several are selected.
                if (dgvColorGroups.SelectedRows.Count > 0)
                    dgvColorGroups.Rows.RemoveAt(dgvColorGroups.SelectedRows[0].Index);
                else
                    MessageBox.Show(L.S("Выберите строку для удаления."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            btnSaveImageConfig.Click += (s, e) => SaveImageProcessingConfig();

            flowButtons.Controls.Add(btnAddColorGroup);
            flowButtons.Controls.Add(btnRemoveColorGroup);
            flowButtons.Controls.Add(btnSaveImageConfig);
            panel.Controls.Add(flowButtons);

            tabPageImageProcessing.Controls.Add(panel);

            // Загружаем настройки при инициализации
            LoadImageProcessingConfig();
        }

        private void LoadImageProcessingConfig()
        {
            string configPath = Paths.ColorReplacePath;
            // With no file, the controls get built-in defaults, including a sharpen strength of
            // 0.2. The groups come from ColorReplacement.DefaultGroups.
            if (!File.Exists(configPath))
            {
                // Дефолтные параметры
                numTolerance.Value = 0.12M;
                numBlur.Value = 0;
                numSharpen.Value = 0.2M;
                dgvColorGroups.Rows.Clear();

                foreach (var group in ColorReplacement.DefaultGroups)
                    dgvColorGroups.Rows.Add(group.To, group.From);
                return;
            }

            try
            {
                string json = File.ReadAllText(configPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Считываем базовые параметры
                double tolDouble = (root.TryGetProperty("DefaultTolerance", out var tol) && tol.ValueKind == JsonValueKind.Number)
                    ? tol.GetDouble() : 0.12;
                // Values are clamped to the control's range before assignment, because
                // NumericUpDown throws when Value falls outside Minimum to Maximum. For example,
                // 1.5 shows as 1.00 and 0 as 0.01. A missing key gives 0.12.
                numTolerance.Value = (decimal)Math.Min(Math.Max(tolDouble, 0.01), 1.00);

                // GetInt32 throws for a number with a fraction, such as 2.5. That goes to the
                // catch, and the controls not yet set keep their previous values.
                int blurInt = (root.TryGetProperty("BlurRadius", out var blur) && blur.ValueKind == JsonValueKind.Number)
                    ? blur.GetInt32() : 0;
                // Clamped to 0–10, so a stored 15 shows as 10.
                numBlur.Value = Math.Min(Math.Max(blurInt, 0), 10);

                // A missing SharpenStrength key gives 0.0 here, not the 0.2 used when the whole
                // file is absent.
                double sharpenDouble = (root.TryGetProperty("SharpenStrength", out var sharpen) && sharpen.ValueKind == JsonValueKind.Number)
                    ? sharpen.GetDouble() : 0.0;
                numSharpen.Value = (decimal)Math.Min(Math.Max(sharpenDouble, 0.0), 2.0);

                // Считываем Groups в DataGridView
                dgvColorGroups.Rows.Clear();
                if (root.TryGetProperty("Groups", out var groups) && groups.ValueKind == JsonValueKind.Array)
                {
                    foreach (var grp in groups.EnumerateArray())
                    {
                        // A group without a string To falls back to #000000.
                        string toColor = (grp.TryGetProperty("To", out var toProp) && toProp.ValueKind == JsonValueKind.String)
                            ? toProp.GetString() ?? "#000000"
                            : "#000000";

                        var fromList = new List<string>();
                        // Non-string entries in From are skipped. The remaining entries are shown
                        // comma-joined in the second column.
                        if (grp.TryGetProperty("From", out var fromProp) && fromProp.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var fr in fromProp.EnumerateArray())
                            {
                                if (fr.ValueKind == JsonValueKind.String)
                                    fromList.Add(fr.GetString());
                            }
                        }
                        dgvColorGroups.Rows.Add(toColor, string.Join(", ", fromList));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure is reported as a warning. Controls set before the
                // failure keep their new values.
                MessageBox.Show($"Ошибка загрузки color_replace.json:\n{ex.Message}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void SaveImageProcessingConfig()
        {
            var groupsList = new List<Dictionary<string, object>>();
            foreach (DataGridViewRow row in dgvColorGroups.Rows)
            {
                // A row is considered only when both of its cells are non-null.
                if (row.Cells[0].Value != null && row.Cells[1].Value != null)
                {
                    string toColor = row.Cells["ToColor"].Value?.ToString()?.Trim() ?? "#000000";
                    string fromCell = row.Cells["FromColors"].Value?.ToString() ?? "";
                    // Splitting on both commas and spaces means "#111111, #222222" and "#111111
                    // #222222" give the same two entries. A row whose source list ends up empty is
                    // left out entirely.
                    var fromList = fromCell.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(s => s.Trim())
                                           .Where(s => !string.IsNullOrEmpty(s))
                                           .ToList();
                    if (fromList.Count > 0)
                    {
                        groupsList.Add(new Dictionary<string, object>
                {
                    ["To"] = toColor,
                    ["From"] = fromList
                });
                    }
                }
            }

            // The keys match what LoadImageProcessingConfig reads, so a saved file loads back into
            // the same controls. Decimal control values are cast to double and int for the JSON
            // numbers.
            var configDict = new Dictionary<string, object>
            {
                ["DefaultTolerance"] = (double)numTolerance.Value,
                ["BlurRadius"] = (int)numBlur.Value,
                ["SharpenStrength"] = (double)numSharpen.Value,
                ["Groups"] = groupsList
            };

            try
            {
                Directory.CreateDirectory(Paths.SettingsDir);
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(configDict, jsonOptions);
                string path = Paths.ColorReplacePath;
                // WriteAllText replaces the whole file with these four keys.
                File.WriteAllText(path, json);

                lblStatus.Text = "Настройки обработки изображения сохранены.";
                MessageBox.Show(L.S("Файл color_replace.json успешно сохранён!"), L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения:\n" + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Program-tab controls stored as fields. The two delay boxes and two of the checkboxes are
        /// locals instead, captured by the save lambda at the end of InitializeProgramSettingsTab.
        /// </summary>
        private ComboBox cmbTextMode;
        private ComboBox cmbTextLang;
        private ComboBox cmbLogMode;
        private ComboBox cmbLogLang;
        private CheckBox chkOcrLog;
        private CheckBox chkImageProcessing;
        private NumericUpDown numUploadDays;
        private ComboBox cmbBrowserEngine;
        private Label lblBrowserEngine;
        private ComboBox cmbChestSlots;
        private ComboBox cmbUiLang;
        private NumericUpDown numClickX;
        private NumericUpDown numClickY1;
        private NumericUpDown numClickY2;
        private NumericUpDown numClickY3;
        private TextBox txtAllowedColors;
        private CheckBox chkWaitForChests;
        private void InitializeProgramSettingsTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            var header = new Label
            {
                Text = L.S("Настройки программы"),
                Dock = DockStyle.Top,
                Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
                Height = 35,
                TextAlign = ContentAlignment.MiddleCenter
            };
            panel.Controls.Add(header);

            var tablePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 21,  // для языка
                Padding = new Padding(10),
                AutoSize = true
            };
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Интервал после клика
            tablePanel.Controls.Add(new Label { Text = L.S("Задержка между кликами (мс):"), AutoSize = true }, 0, 0);
            // The control accepts 0 to 600000 ms, but the value loaded from time.txt is clamped to
            // 50–5000.
            var numPostClick = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 600000,
                Increment = 10,
                Width = 120,
                Anchor = AnchorStyles.Left
            };
            tablePanel.Controls.Add(numPostClick, 1, 0);

            // Удержание кнопки мыши
            tablePanel.Controls.Add(new Label { Text = L.S("Задержка нажатия кнопки (мс):"), AutoSize = true }, 0, 1);
            var numClickPress = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 600000,
                Increment = 10,
                Width = 120,
                Anchor = AnchorStyles.Left
            };
            tablePanel.Controls.Add(numClickPress, 1, 1);

            // Coordinates are limited to 0–5000. A stored value outside that range throws on
            // assignment and sends loading to the catch defaults.
            tablePanel.Controls.Add(new Label { Text = L.S("Координаты клика X(925):"), AutoSize = true }, 0, 2);
            numClickX = new NumericUpDown { Minimum = 0, Maximum = 5000, Width = 120 };
            tablePanel.Controls.Add(numClickX, 1, 2);

            tablePanel.Controls.Add(new Label { Text = L.S("Координаты клика Y (слот 1(225)):"), AutoSize = true }, 0, 3);
            numClickY1 = new NumericUpDown { Minimum = 0, Maximum = 5000, Width = 120 };
            tablePanel.Controls.Add(numClickY1, 1, 3);

            tablePanel.Controls.Add(new Label { Text = L.S("Координаты клика Y (слот 2):"), AutoSize = true }, 0, 4);
            numClickY2 = new NumericUpDown { Minimum = 0, Maximum = 5000, Width = 120 };
            tablePanel.Controls.Add(numClickY2, 1, 4);

            tablePanel.Controls.Add(new Label { Text = L.S("Координаты клика Y (слот 3):"), AutoSize = true }, 0, 5);
            numClickY3 = new NumericUpDown { Minimum = 0, Maximum = 5000, Width = 120 };
            tablePanel.Controls.Add(numClickY3, 1, 5);

            tablePanel.Controls.Add(new Label { Text = L.S("Цвета кнопки \"Открыть\" (через запятую):"), AutoSize = true }, 0, 6);
            txtAllowedColors = new TextBox { Dock = DockStyle.Fill };
            tablePanel.Controls.Add(txtAllowedColors, 1, 6);
            // Методы распознавания текста
            tablePanel.Controls.Add(new Label { Text = L.S("Метод распознавания текста:"), AutoSize = true }, 0, 7);
            cmbTextMode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // The same four mode names are offered for text and log recognition. The selected
            // string is stored verbatim in config.json.
            cmbTextMode.Items.AddRange(new string[] { "LstmOnly", "TesseractOnly", "TesseractAndLstm", "Default" });
            tablePanel.Controls.Add(cmbTextMode, 1, 7);

            tablePanel.Controls.Add(new Label { Text = L.S("Языки распознавания текста:"), AutoSize = true }, 0, 8);
            cmbTextLang = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbTextLang.Items.AddRange(new string[] { "rus+eng", "rus+eng+chi_sim", "eng", "rus", "chi_sim" });
            tablePanel.Controls.Add(cmbTextLang, 1, 8);

            tablePanel.Controls.Add(new Label { Text = L.S("Метод распознавания лога:"), AutoSize = true }, 0, 9);
            cmbLogMode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbLogMode.Items.AddRange(new string[] { "LstmOnly", "TesseractOnly", "TesseractAndLstm", "Default" });
            tablePanel.Controls.Add(cmbLogMode, 1, 9);

            tablePanel.Controls.Add(new Label { Text = L.S("Языки распознавания лога:"), AutoSize = true }, 0, 10);
            cmbLogLang = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbLogLang.Items.AddRange(new string[] { "rus+eng", "rus+eng+chi_sim", "eng", "rus", "chi_sim" });
            tablePanel.Controls.Add(cmbLogLang, 1, 10);

            var chkSaveScreenshots = new CheckBox
            {
                Text = L.S("Сохранять скриншоты сундуков(пока заглушка)"),
                AutoSize = true
            };
            tablePanel.Controls.Add(chkSaveScreenshots, 0, 11);
            tablePanel.SetColumnSpan(chkSaveScreenshots, 2);

            var chkAutoUpload = new CheckBox
            {
                Text = L.S("Автоотправка сундуков на сервер"),
                AutoSize = true
            };
            tablePanel.Controls.Add(chkAutoUpload, 0, 12);
            tablePanel.SetColumnSpan(chkAutoUpload, 2);

            chkWaitForChests = new CheckBox
            {
                Text = L.S("Ожидание сундуков (непрерывный сбор)"),
                AutoSize = true
            };
            tablePanel.Controls.Add(chkWaitForChests, 0, 13);
            tablePanel.SetColumnSpan(chkWaitForChests, 2);

            // OCR-логирование (одна строка на всю ширину)
            chkOcrLog = new CheckBox
            {
                Text = L.S("Вести логирование OCR (Settings/ocr-log.txt)"),
                AutoSize = true
            };
            tablePanel.Controls.Add(chkOcrLog, 0, 14);
            tablePanel.SetColumnSpan(chkOcrLog, 2);

            // Полная обработка изображения (одна строка на всю ширину)
            chkImageProcessing = new CheckBox
            {
                Text = L.S("Полная обработка изображения (улучшение OCR)"),
                AutoSize = true
            };
            tablePanel.Controls.Add(chkImageProcessing, 0, 15);
            tablePanel.SetColumnSpan(chkImageProcessing, 2);

            // The selection is stored both as ChestCollectMode and as the numeric ChestSlots.
            tablePanel.Controls.Add(new Label { Text = L.S("Собирать сундуков (1, 3 или TOP):"), AutoSize = true }, 0, 16);
            cmbChestSlots = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                Anchor = AnchorStyles.Left
            };
            cmbChestSlots.Items.AddRange(new object[] { "1", "3", "TOP" });
            cmbChestSlots.SelectedItem = "1";
            tablePanel.Controls.Add(cmbChestSlots, 1, 16);

            tablePanel.Controls.Add(new Label { Text = L.S("Выгружать за последние дней:"), AutoSize = true }, 0, 17);
            numUploadDays = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 365,
                Width = 120
            };
            tablePanel.Controls.Add(numUploadDays, 1, 17);

            tablePanel.Controls.Add(new Label { Text = L.S("Браузер:"), AutoSize = true }, 0, 18);
            cmbBrowserEngine = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180,
                Anchor = AnchorStyles.Left
            };
            cmbBrowserEngine.Items.AddRange(new object[] { "WebView2", "CefSharp", "ExternalBrowser" });
            cmbBrowserEngine.SelectedItem = "WebView2";
            tablePanel.Controls.Add(cmbBrowserEngine, 1, 18);

            // Кнопка сохранения
            var btn = new Button
            {
                Text = L.S("Сохранить настройки"),
                Height = 35,
                Margin = new Padding(10)
            };
            // The save button sits in row 19, above the language row 20, and spans both columns.
            tablePanel.Controls.Add(btn, 0, 19);
            tablePanel.SetColumnSpan(btn, 2);

            // Языковой выбор интерфейса
            tablePanel.Controls.Add(new Label { Text = L.S("Язык интерфейса:"), AutoSize = true }, 0, 20);
            cmbUiLang = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180,
                Anchor = AnchorStyles.Left
            };
            cmbUiLang.Items.AddRange(new object[] { "ru", "en", "fr", "de", "it", "pt" });
            tablePanel.Controls.Add(cmbUiLang, 1, 20);

            panel.Controls.Add(tablePanel);
            tabPageProgramSettings.Controls.Add(panel);

            // ---------- Путь к файлам настроек ----------
            string settingsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            string timePath = Path.Combine(settingsDir, "time.txt");
            string clickPath = Path.Combine(settingsDir, "clicktime.txt");
            string configPath = Path.Combine(settingsDir, "config.json");

            // Загрузка настроек
            try
            {
                Directory.CreateDirectory(settingsDir);

                // 1. Время задержки (time.txt)
                if (File.Exists(timePath))
                {
                    string val = File.ReadAllText(timePath).Trim();
                    // A stored 20 shows as 50 and 9000 as 5000. Text that is not an integer leaves
                    // the control at 0.
                    if (int.TryParse(val, out int y))
                        numPostClick.Value = Math.Min(Math.Max(y, 50), 5000);
                }

                // 2. Время удержания клика (clicktime.txt)
                if (File.Exists(clickPath))
                {
                    string val = File.ReadAllText(clickPath).Trim();
                    // Hold time is clamped to 50–2000, so a stored 3000 shows as 2000.
                    if (int.TryParse(val, out int z))
                        numClickPress.Value = Math.Min(Math.Max(z, 50), 2000);
                }

                // 3. Остальные настройки берутся из config.json
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    // A root that is not a JSON object makes TryGetProperty throw, which falls to
                    // the catch and its defaults.
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // AutoUpload
                    bool autoUpload = root.TryGetProperty("AutoUpload", out var auProp)
                        && auProp.ValueKind == JsonValueKind.True;
                    // SaveScreenshots
                    bool saveScreens = root.TryGetProperty("SaveScreenshots", out var scProp)
                        && scProp.ValueKind == JsonValueKind.True;
                    // OcrLogEnabled
                    bool ocrLog = root.TryGetProperty("OcrLogEnabled", out var logProp)
                        && logProp.ValueKind == JsonValueKind.True;
                    // ImageProcessingEnabled
                    bool imageProc = root.TryGetProperty("ImageProcessingEnabled", out var imgProp)
                        && imgProp.ValueKind == JsonValueKind.True;

                    bool waitForChests = root.TryGetProperty("WaitForChests", out var wfProp)
                        && wfProp.ValueKind == JsonValueKind.True;
                    // ClickX
                    int cx = root.TryGetProperty("ClickX", out var cxProp) && cxProp.ValueKind == JsonValueKind.Number
                        ? cxProp.GetInt32() : 1155;
                    // ClickY1 falls back to the key ClickY and then to 270. Each later slot
                    // defaults to the one before plus 100, so ClickY1 300 with no ClickY2 or
                    // ClickY3 gives 400 and 500.
                    int cy1 = root.TryGetProperty("ClickY1", out var cy1Prop) && cy1Prop.ValueKind == JsonValueKind.Number
                        ? cy1Prop.GetInt32()
                        : (root.TryGetProperty("ClickY", out var cyPropLegacy1) && cyPropLegacy1.ValueKind == JsonValueKind.Number ? cyPropLegacy1.GetInt32() : 270);
                    int cy2 = root.TryGetProperty("ClickY2", out var cy2Prop) && cy2Prop.ValueKind == JsonValueKind.Number
                        ? cy2Prop.GetInt32()
                        : (cy1 + 100);
                    int cy3 = root.TryGetProperty("ClickY3", out var cy3Prop) && cy3Prop.ValueKind == JsonValueKind.Number
                        ? cy3Prop.GetInt32()
                        : (cy2 + 100);
                    // A missing or non-string AllowedColors gives the three built-in colours,
                    // which are stored and shown as one comma-separated string.
                    string allowedColors = root.TryGetProperty("AllowedColors", out var acProp) && acProp.ValueKind == JsonValueKind.String
                        ? acProp.GetString() ?? "#2B5A27, #951515, #C72920"
                        : "#2B5A27, #951515, #C72920";

                    // Устанавливаем значения в контролы
                    numClickX.Value = cx;
                    numClickY1.Value = cy1;
                    numClickY2.Value = cy2;
                    numClickY3.Value = cy3;
                    txtAllowedColors.Text = allowedColors;

                    chkAutoUpload.Checked = autoUpload;
                    chkSaveScreenshots.Checked = saveScreens;
                    chkWaitForChests.Checked = waitForChests;
                    chkOcrLog.Checked = ocrLog;
                    chkImageProcessing.Checked = imageProc;

                    // UploadDaysCount
                    int uploadDays = 7;
                    // Upload days default to 7 and are clamped to 1–365, so a stored 400 becomes
                    // 365.
                    if (root.TryGetProperty("UploadDaysCount", out var updProp) && updProp.ValueKind == JsonValueKind.Number)
                    {
                        uploadDays = Math.Min(Math.Max(updProp.GetInt32(), 1), 365);
                    }
                    numUploadDays.Value = uploadDays;

                    // ChestCollectMode wins when it is a string and is upper-cased, so "top"
                    // selects TOP. Otherwise the numeric ChestSlots gives "3" only for 3 and "1"
                    // for any other value.
                    string chestSlots = "1";
                    if (root.TryGetProperty("ChestCollectMode", out var modeProp) && modeProp.ValueKind == JsonValueKind.String)
                    {
                        chestSlots = (modeProp.GetString() ?? "1").Trim().ToUpperInvariant();
                    }
                    else
                    {
                        int slots = 1;
                        if (root.TryGetProperty("ChestSlots", out var slotsProp) && slotsProp.ValueKind == JsonValueKind.Number)
                        {
                            slots = slotsProp.GetInt32();
                        }
                        chestSlots = slots == 3 ? "3" : "1";
                    }
                    // Any other mode string falls back to "1", so the selection is always one of
                    // the combo items.
                    if (chestSlots != "1" && chestSlots != "3" && chestSlots != "TOP") chestSlots = "1";
                    cmbChestSlots.SelectedItem = chestSlots;

                    // BrowserEngine
                    string browserEngine = "WebView2";
                    if (root.TryGetProperty("BrowserEngine", out var beProp) && beProp.ValueKind == JsonValueKind.String)
                    {
                        browserEngine = (beProp.GetString() ?? "WebView2").Trim();
                    }
                    // Only the three listed engine names are accepted, with exact case, so a value
                    // such as "webview2" becomes WebView2.
                    if (browserEngine != "WebView2" && browserEngine != "CefSharp" && browserEngine != "ExternalBrowser") browserEngine = "WebView2";
                    cmbBrowserEngine.SelectedItem = browserEngine;

                    // UI Language
                    string uiLang = "ru";
                    if (root.TryGetProperty("Language", out var langProp) && langProp.ValueKind == JsonValueKind.String)
                    {
                        uiLang = (langProp.GetString() ?? "ru").Trim().ToLowerInvariant();
                    }
                    if (string.IsNullOrWhiteSpace(uiLang)) uiLang = "ru";
                    // The code is lower-cased before the check, so "EN" selects en. Codes not in
                    // the list fall back to ru.
                    if (!cmbUiLang.Items.Contains(uiLang)) uiLang = "ru";
                    cmbUiLang.SelectedItem = uiLang;

                    // OCR Recognition Settings
                    if (root.TryGetProperty("Ocr", out var ocrProp))
                    {
                        SetComboBoxValue(cmbTextMode, ocrProp, "TextRecognitionMode", "LstmOnly");
                        SetComboBoxValue(cmbTextLang, ocrProp, "TextLanguages", "rus+eng");
                        SetComboBoxValue(cmbLogMode, ocrProp, "LogRecognitionMode", "TesseractAndLstm");
                        SetComboBoxValue(cmbLogLang, ocrProp, "LogLanguages", "rus+eng");
                    }
                    else
                    {
                        cmbTextMode.SelectedItem = "LstmOnly";
                        cmbTextLang.SelectedItem = "rus+eng";
                        cmbLogMode.SelectedItem = "TesseractAndLstm";
                        cmbLogLang.SelectedItem = "rus+eng";
                    }
                }
                else
                {
                    // Если config.json вообще нет, ставим дефолт
                    numClickX.Value = 1155;
                    numClickY1.Value = 270;
                    numClickY2.Value = 370;
                    numClickY3.Value = 470;
                    txtAllowedColors.Text = "#2B5A27, #951515, #C72920";
                    cmbTextMode.SelectedItem = "LstmOnly";
                    cmbTextLang.SelectedItem = "rus+eng";
                    cmbLogMode.SelectedItem = "TesseractAndLstm";
                    cmbLogLang.SelectedItem = "rus+eng";
                    chkOcrLog.Checked = false;
                    chkImageProcessing.Checked = true;
                    numUploadDays.Value = 7;
                    cmbUiLang.SelectedItem = "ru";
                    cmbChestSlots.SelectedItem = "1";
                    cmbBrowserEngine.SelectedItem = "WebView2";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки настроек: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Задаём дефолт на случай исключения
                numClickX.Value = 1155;
                numClickY1.Value = 270;
                numClickY2.Value = 370;
                numClickY3.Value = 470;
                txtAllowedColors.Text = "#2B5A27, #951515, #C72920";
                cmbTextMode.SelectedItem = "LstmOnly";
                cmbTextLang.SelectedItem = "rus+eng";
                cmbLogMode.SelectedItem = "TesseractAndLstm";
                cmbLogLang.SelectedItem = "rus+eng";
                chkOcrLog.Checked = false;
                chkImageProcessing.Checked = true;
                numUploadDays.Value = 7;
                cmbChestSlots.SelectedItem = "1";
                cmbBrowserEngine.SelectedItem = "WebView2";
            }

            // Сохранение всех настроек
            btn.Click += (s, e) =>
            {
                try
                {
                    Directory.CreateDirectory(settingsDir);

                    // 1. time.txt и clicktime.txt
                    File.WriteAllText(timePath, numPostClick.Value.ToString());
                    File.WriteAllText(clickPath, numClickPress.Value.ToString());

                    // 2. Собираем объект для config.json
                    var ocrSettings = new
                    {
                        TextRecognitionMode = cmbTextMode.SelectedItem?.ToString() ?? "LstmOnly",
                        TextLanguages = cmbTextLang.SelectedItem?.ToString() ?? "rus+eng",
                        LogRecognitionMode = cmbLogMode.SelectedItem?.ToString() ?? "TesseractAndLstm",
                        LogLanguages = cmbLogLang.SelectedItem?.ToString() ?? "rus+eng"
                    };

                    // ClickY is written with the same value as ClickY1, so a reader using the
                    // ClickY fallback above sees slot 1. ChestSlots is 3 only for mode "3", so TOP
                    // is stored as 1 next to ChestCollectMode TOP.
                    var configObj = new
                    {
                        Language = (cmbUiLang.SelectedItem?.ToString() ?? "ru").Trim().ToLowerInvariant(),
                        AutoUpload = chkAutoUpload.Checked,
                        SaveScreenshots = chkSaveScreenshots.Checked,
                        WaitForChests = chkWaitForChests.Checked,
                        OcrLogEnabled = chkOcrLog.Checked,
                        ImageProcessingEnabled = chkImageProcessing.Checked,
                        UploadDaysCount = (int)numUploadDays.Value,
                        ClickX = (int)numClickX.Value,
                        ClickY1 = (int)numClickY1.Value,
                        ClickY = (int)numClickY1.Value,
                        ClickY2 = (int)numClickY2.Value,
                        ClickY3 = (int)numClickY3.Value,
                        ChestSlots = cmbChestSlots.SelectedItem?.ToString() == "3" ? 3 : 1,
                        ChestCollectMode = (cmbChestSlots.SelectedItem?.ToString() ?? "1").Trim().ToUpperInvariant(),
                        BrowserEngine = (cmbBrowserEngine.SelectedItem?.ToString() ?? "WebView2").Trim(),
                        AllowedColors = txtAllowedColors.Text.Trim(),
                        Ocr = ocrSettings
                    };

                    // Сериализация с форматированием
                    string newJson = JsonSerializer.Serialize(configObj, new JsonSerializerOptions { WriteIndented = true });
                    // The file is rebuilt from the controls alone, so keys in the old config.json
                    // that are not listed here are dropped.
                    File.WriteAllText(configPath, newJson);

                    lblStatus.Text = L.S("Настройки программы сохранены.");
                    MessageBox.Show(L.S("Настройки сохранены успешно!\n\nЯзык и браузер будут применены после перезапуска программы."), L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка сохранения: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }

        /// <summary>
        /// Selects the string found under propertyName when it is one of the combo's items, and the
        /// default otherwise. For example, TextLanguages "deu" is not listed, so rus+eng is
        /// selected. parent must be a JSON object, or TryGetProperty throws.
        /// </summary>
        private void SetComboBoxValue(ComboBox cb, JsonElement parent, string propertyName, string defaultValue)
        {
            if (parent.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String)
            {
                string val = prop.GetString() ?? defaultValue;
                if (cb.Items.Contains(val)) cb.SelectedItem = val;
                else cb.SelectedItem = defaultValue;
            }
            else
            {
                cb.SelectedItem = defaultValue;
            }
        }
    }
}
