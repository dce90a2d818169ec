/*
 * Builds a window that summarises gift log records per author. Before any UI is built, the
 * constructor checks a serial from Settings/serial.txt against a remote service and closes the
 * form if no clan comes back. Category definitions are read from Settings/gift_conditions.json,
 * turned into condition strings by BuildCondition, and kept in the categories dictionary, which
 * defines both the grid columns and the DataTable columns. LoadSummary reads rows from the local
 * SQLite table gift_log_local for the picked dates, groups them by trimmed, lower-cased author,
 * and adds one to every category whose condition IsMatch accepts. The resulting grid can be copied
 * as tab-separated text or saved as CSV or xlsx.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ChestMaster.Services;
namespace ChestMaster
{
    public class SummaryForm : Form
    {
        /// <summary>
        /// Created in InitializeUI, so it stays null when the serial check fails and the UI is
        /// never built.
        /// </summary>
        private DataGridView grid;
        /// <summary>
        /// InitializeUI sets these to the last 30 days through today, and LoadSummary treats the
        /// end date as inclusive.
        /// </summary>
        private DateTimePicker dtFrom, dtTo;
        /// <summary>
        /// Settings/chests.db beside the program, as the JSON and serial files, whatever the
        /// working directory.
        /// </summary>
        private readonly string dbPath = Models.Paths.DbPath;
        /// <summary>
        /// Maps category name to the condition text from BuildCondition. If a category appears
        /// twice in the JSON, only the first definition is kept. Grid columns and DataTable columns
        /// both come from these keys and bind by name through DataPropertyName.
        /// </summary>
        private readonly Dictionary<string, string> categories = new();
        /// <summary>
        /// First shows the clans returned by the serial check, then is overwritten with the period
        /// and row count after each successful load.
        /// </summary>
        private ToolStripStatusLabel statusInfo;

        public SummaryForm()
        {
            // Runs synchronously in the constructor, so the window does not appear until the
            // request finishes or times out.
            var serialCheck = CheckSerialOnServer();
            if (!serialCheck.ok)
            {
                MessageBox.Show(serialCheck.error ?? "Нет доступа. Серийник не найден на сервере.", "Доступ запрещён", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Close is deferred to the Load event so the form closes as soon as it is shown;
                // nothing else is initialised on this path.
                Load += (_, _) => Close();
                return;
            }

            // The order matters: InitializeUI builds columns from categories, and LoadSummary
            // reads dtFrom and dtTo, which InitializeUI creates.
            LoadCategories();
            InitializeUI(serialCheck.clans);
            LoadSummary(dtFrom.Value, dtTo.Value, grid);
        }

        /// <summary>
        /// Never throws; any exception becomes ok = false with its message. ok is true only when at
        /// least one clan was parsed, and error is null only in that case.
        /// </summary>
        private (bool ok, string? error, List<string>? clans) CheckSerialOnServer()
        {
            try
            {
                // Resolved against the program folder rather than the working directory.
                var serialPath = Path.Combine(Application.StartupPath, "Settings", "serial.txt");

                if (!File.Exists(serialPath))
                {
                    return (false, "Файл с серийником не найден: Settings/serial.txt", new List<string>());
                }

                // Trimmed so a trailing newline in the file does not become part of the query
                // value.
                var serial = File.ReadAllText(serialPath).Trim();
                
                if (string.IsNullOrWhiteSpace(serial))
                {
                    return (false, "Серийник пустой в Settings/serial.txt", new List<string>());
                }

                using var client = new HttpClient();
                // A timeout raises an exception, which the catch below turns into an error result.
                client.Timeout = TimeSpan.FromSeconds(7);
                
                // The serial is URL-escaped because it goes straight into the query string.
                var url = "https://new.guildportal.example/api/chests.php?action=get_clans&serial=" + Uri.EscapeDataString(serial);
                // Waits synchronously; a failure arrives wrapped in an AggregateException, and
                // that exception's Message goes into the error text.
                var responseText = client.GetStringAsync(url).Result;

                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                // The response must carry a data array; any other shape is reported as an invalid
                // server answer.
                if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Array)
                {
                    return (false, "Неверный ответ сервера (нет поля data).", new List<string>());
                }

                var clans = new List<string>();
                foreach (var item in dataElement.EnumerateArray())
                {
                    // A missing or JSON-null field becomes an empty string. A non-string value
                    // makes GetString throw, and the outer catch handles it.
                    var abbreviation = item.TryGetProperty("Abbreviation", out var abbrevEl) ? (abbrevEl.GetString() ?? "") : "";
                    var name = item.TryGetProperty("Name", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                    
                    // An entry counts if either part is present, so abbreviation "AB" with no name
                    // still yields "AB — ".
                    if (!string.IsNullOrWhiteSpace(abbreviation) || !string.IsNullOrWhiteSpace(name))
                    {
                        clans.Add($"{abbreviation} — {name}");
                    }
                }

                // Access depends only on whether any clan entry survived the filter above.
                var hasAccess = clans.Count > 0;
                return (hasAccess, hasAccess ? null : "Серийник не привязан ни к одному клану.", clans);
            }
            catch (Exception ex)
            {
                return (false, "Ошибка запроса проверки серийника: " + ex.Message, new List<string>());
            }
        }
        /// <summary>
        /// On a missing file it shows an error and leaves categories empty, so the grid only gets
        /// the author column.
        /// </summary>
        private void LoadCategories()
        {
            var path = Path.Combine(Application.StartupPath, "Settings", "gift_conditions.json");

            if (!File.Exists(path))
            {
                MessageBox.Show($"Файл gift_conditions.json не найден:\n{path}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // If the giftMetadata array is absent, no categories are loaded and no message is
                // shown.
                if (!root.TryGetProperty("giftMetadata", out var metaArray) || metaArray.ValueKind != JsonValueKind.Array)
                    return;

                foreach (var item in metaArray.EnumerateArray())
                {
                    var category = item.TryGetProperty("Category", out var catEl) ? (catEl.GetString() ?? "") : "";
                    var field = item.TryGetProperty("Field", out var fieldEl) ? (fieldEl.GetString() ?? "") : "";
                    var value = item.TryGetProperty("Value", out var valEl) ? (valEl.GetString() ?? "") : "";
                    // GetInt32 throws on a non-integer Level. That aborts the whole loop through
                    // the catch below, and categories added before that entry are kept.
                    var level = item.TryGetProperty("Level", out var lvlEl) ? lvlEl.GetInt32() : 0;

                    List<string>? values = null;
                    // Empty strings in Values are dropped; if nothing is left, BuildCondition
                    // falls back to Value.
                    if (item.TryGetProperty("Values", out var valsEl) && valsEl.ValueKind == JsonValueKind.Array)
                    {
                        values = valsEl.EnumerateArray()
                                       .Select(x => x.GetString() ?? "")
                                       .Where(x => x.Length > 0)
                                       .ToList();
                    }

                    var condition = BuildCondition(field, value, values, level);

                    // An entry needs both a name and a non-empty condition. The condition is empty
                    // when Field is unrecognised and Level is 0.
                    if (!string.IsNullOrWhiteSpace(category) && !string.IsNullOrWhiteSpace(condition))
                    {
                        // Add would throw on a duplicate key; this check keeps the first
                        // definition instead.
                        if (!categories.ContainsKey(category))
                            categories.Add(category, condition);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки категорий: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Produces SQL-like text that IsMatch later parses back with regexes. Example: field
        /// GIFTSOURCE, values ["a","b"], level 3 gives "giftSource IN ('a', 'b') AND giftLVL = 3".
        /// Single quotes inside values are doubled.
        /// </summary>
        private string BuildCondition(string field, string value, List<string>? values, int level)
        {
            var parts = new List<string>();

            // For GIFTSOURCE, a non-empty Values list takes precedence over the single Value.
            if (field.Equals("GIFTSOURCE", StringComparison.OrdinalIgnoreCase))
            {
                if (values != null && values.Count > 0)
                {
                    var inPart = string.Join(", ", values.Select(v => $"'{v.Replace("'", "''")}'"));
                    parts.Add($"giftSource IN ({inPart})");
                }
                else if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add($"giftSource = '{value.Replace("'", "''")}'");
                }
            }
            else if (field.Equals("GIFTTYPE", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(value))
                    parts.Add($"giftType = '{value.Replace("'", "''")}'");
            }

            // A level of 0 or less adds no level condition, so any level matches.
            if (level > 0)
                parts.Add($"giftLVL = {level}");

            return string.Join(" AND ", parts);
        }

        private void InitializeUI(List<string>? foundClans)
        {
            Text = L.S("Сводная таблица");
            Size = new Size(1300, 800);
            StartPosition = FormStartPosition.CenterScreen;

            var topPanel = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(10) };
            var btnRefresh = new Button { Text = L.S("Обновить"), Location = new Point(10, 15), Size = new Size(100, 35) };
            topPanel.Controls.Add(btnRefresh);
            var btnCopy = new Button { Text = L.S("Копировать"), Location = new Point(120, 15), Size = new Size(100, 35) };
            var btnSaveCsv = new Button { Text = L.S("Сохранить в CSV"), Location = new Point(230, 15), Size = new Size(120, 35) };
            topPanel.Controls.AddRange(new Control[] { btnCopy, btnSaveCsv });
            var btnSaveExcel = new Button { Text = L.S("Сохранить в Excel"), Location = new Point(360, 15), Size = new Size(120, 35) };
            topPanel.Controls.Add(btnSaveExcel);
            // The lambdas read the grid field at click time, when it has already been assigned
            // below.
            btnCopy.Click += (s, e) => CopyGridToClipboard(grid);
            btnSaveCsv.Click += (s, e) => SaveGridToCsv(grid);
            btnSaveExcel.Click += (s, e) => SaveGridToExcel(grid);

            var filterPanel = new Panel { Dock = DockStyle.Top, Height = 80, Padding = new Padding(10) };
            var lbFrom = new Label { Text = L.S("От:"), Location = new Point(10, 10), AutoSize = true };
            dtFrom = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(10, 30), Width = 120 };
            var lbTo = new Label { Text = L.S("До:"), Location = new Point(150, 10), AutoSize = true };
            dtTo = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(150, 30), Width = 120 };
            dtFrom.Value = DateTime.Today.AddDays(-30);
            dtTo.Value = DateTime.Today;
            filterPanel.Controls.AddRange(new Control[] { lbFrom, dtFrom, lbTo, dtTo });

            // With AutoGenerateColumns off, only the columns declared here appear; DataTable
            // columns without a matching DataPropertyName are not shown.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                AllowUserToAddRows = false,
                ReadOnly = true
            };

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "GIFTAUTHOR",
                HeaderText = L.S("Автор"),
                DataPropertyName = "GIFTAUTHOR",
                Width = 180
            });

            foreach (var category in categories.Keys)
            {
                // Name and DataPropertyName keep the exact category key for binding; only the
                // header swaps underscores for spaces.
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = category,
                    HeaderText = category.Replace("_", " "),
                    DataPropertyName = category,
                    Width = 90
                });
            }

            var statusStrip = new StatusStrip();
            statusInfo = new ToolStripStatusLabel();
            statusStrip.Items.Add(statusInfo);

            if (foundClans != null && foundClans.Count > 0)
            {
                statusInfo.Text = L.S("Доступные кланы: ") + string.Join(" | ", foundClans);
            }

            // Docking is laid out starting from the last control added: the status strip takes the
            // bottom, topPanel the top, filterPanel sits under it, and the grid, added first,
            // fills what remains.
            Controls.Add(grid);
            Controls.Add(filterPanel);
            Controls.Add(topPanel);
            Controls.Add(statusStrip);

            // Refresh rereads the database using the current picker values.
            btnRefresh.Click += (s, e) => LoadSummary(dtFrom.Value, dtTo.Value, grid);
        }

        /// <summary>
        /// Rebuilds the table from scratch on every call. If the load fails, the grid keeps
        /// whatever it showed before.
        /// </summary>
        private void LoadSummary(DateTime from, DateTime to, DataGridView view)
        {
            if (view == null) return;

            if (!File.Exists(dbPath))
            {
                MessageBox.Show("База данных не найдена: " + dbPath, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var dt = new DataTable();
            dt.Columns.Add("GIFTAUTHOR", typeof(string));

            foreach (var category in categories.Keys)
            {
                // DefaultValue 0 makes each new author row start with zero in every category, so
                // the cast in the counting loop below always finds an int.
                dt.Columns.Add(category, typeof(int)).DefaultValue = 0;
            }

            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath};");
                conn.Open();

                using var cmd = new SqliteCommand(@"
                    SELECT GIFTAUTHOR, GIFTTYPE, GIFTSOURCE, GIFTLVL, insert_date
                    FROM gift_log_local
                    WHERE insert_date >= @from AND insert_date < @to", conn);

                // Both bounds are yyyy-MM-dd text, so SQLite compares them with insert_date as
                // strings. The upper bound is the day after the end date and is exclusive, so
                // picking the same day in both pickers covers that whole day.
                cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@to", to.AddDays(1).ToString("yyyy-MM-dd"));

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var rawAuthor = reader["GIFTAUTHOR"]?.ToString() ?? "unknown";
                    // Grouping key: "Bob " and "bob" fall into one row, which shows the trimmed
                    // spelling seen first.
                    var authorKey = rawAuthor.Trim().ToLowerInvariant();
                    var type = (reader["GIFTTYPE"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    var source = (reader["GIFTSOURCE"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    // A NULL level counts as 0, which only matches categories that have no level
                    // condition.
                    var level = reader["GIFTLVL"] == DBNull.Value ? 0 : Convert.ToInt32(reader["GIFTLVL"]);

                    // A linear search over the rows built so far, repeated for every record read.
                    var row = dt.AsEnumerable()
                        .FirstOrDefault(r => string.Equals((r.Field<string>("GIFTAUTHOR") ?? "").Trim().ToLowerInvariant(), authorKey, StringComparison.Ordinal));

                    if (row == null)
                    {
                        row = dt.NewRow();
                        row["GIFTAUTHOR"] = rawAuthor.Trim();
                        dt.Rows.Add(row);
                    }

                    // A single record can add one to several categories if their conditions
                    // overlap.
                    foreach (var category in categories)
                    {
                        if (IsMatch(category.Value, type, source, level))
                        {
                            row[category.Key] = (int)row[category.Key] + 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки данных: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            view.DataSource = dt;
            // dt.Rows.Count is the number of author rows, not the number of log records read.
            statusInfo.Text = $"Период: {from:yyyy-MM-dd} — {to:yyyy-MM-dd}. Записей: {dt.Rows.Count}.";
        }

        /// <summary>
        /// Each condition part that is present must hold, and absent parts impose nothing. type and
        /// source arrive lower-cased and expected values are lower-cased here. Example: for
        /// "giftSource IN ('a', 'b') AND giftLVL = 3", source "b" with level 3 matches, and level 2
        /// does not.
        /// </summary>
        private bool IsMatch(string condition, string type, string source, int level)
        {
            // The equality form is tested first; the IN form is only considered when no equality
            // form is found.
            if (Regex.IsMatch(condition, @"giftSource\s*=\s*'([^']+)'", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(condition, @"giftSource\s*=\s*'([^']+)'", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var expected = match.Groups[1].Value.Trim().ToLowerInvariant();
                    if (!string.Equals(source, expected, StringComparison.Ordinal))
                        return false;
                }
            }
            else if (Regex.IsMatch(condition, @"giftSource\s+IN\s*\((.+)\)", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(condition, @"giftSource\s+IN\s*\((.+)\)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // Splits on commas and strips every quote, turning "'a', 'b'" into ["a","b"].
                    var items = match.Groups[1].Value.Split(',')
                        .Select(x => x.Replace("'", "").Trim().ToLowerInvariant())
                        .Where(x => x.Length > 0)
                        .ToArray();

                    if (!items.Contains(source))
                        return false;
                }
            }

            if (Regex.IsMatch(condition, @"giftType\s*=\s*'([^']+)'", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(condition, @"giftType\s*=\s*'([^']+)'", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var expected = match.Groups[1].Value.Trim().ToLowerInvariant();
                    if (!string.Equals(type, expected, StringComparison.Ordinal))
                        return false;
                }
            }

            if (Regex.IsMatch(condition, @"giftLVL\s*=\s*(\d+)", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(condition, @"giftLVL\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // The regex only captures digits, so int.Parse receives a non-negative number.
                    var expected = int.Parse(match.Groups[1].Value);
                    if (level != expected) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes headers, then one line per row, tab-separated; tabs and newlines inside values
        /// become spaces so the row layout survives a paste.
        /// </summary>
        private void CopyGridToClipboard(DataGridView grid)
        {
            if (grid.Rows.Count == 0)
            {
                MessageBox.Show(L.S("Нет данных для копирования."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var sb = new StringBuilder();

            for (int i = 0; i < grid.Columns.Count; i++)
            {
                sb.Append(grid.Columns[i].HeaderText);
                if (i < grid.Columns.Count - 1) sb.Append('\t');
            }
            sb.AppendLine();

            foreach (DataGridViewRow row in grid.Rows)
            {
                // Skipped for safety, although AllowUserToAddRows is off and no new row should
                // exist.
                if (row.IsNewRow) continue;
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    var value = row.Cells[i].Value?.ToString()?.Replace("\t", " ").Replace("\n", " ") ?? "";
                    sb.Append(value);
                    if (i < grid.Columns.Count - 1) sb.Append('\t');
                }
                sb.AppendLine();
            }

            try
            {
                // Clipboard access can fail, for example when another process holds it; the catch
                // reports that.
                Clipboard.SetText(sb.ToString());
                MessageBox.Show(L.S("Данные скопированы в буфер обмена."), L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка копирования: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes headers and rows as comma-separated text through CsvEscape. Encoding.UTF8 writes
        /// a byte-order mark, and an existing file is overwritten.
        /// </summary>
        private void SaveGridToCsv(DataGridView grid)
        {
            if (grid.Rows.Count == 0)
            {
                MessageBox.Show(L.S("Нет данных для сохранения."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new SaveFileDialog();
            dialog.Filter = "CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*";
            dialog.FileName = $"Сводная_{DateTime.Now:yyyyMMdd_HHmm}.csv";
            dialog.Title = "Сохранить как CSV";

            if (dialog.ShowDialog() != DialogResult.OK) return;

            try
            {
                using (var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                {
                    for (int i = 0; i < grid.Columns.Count; i++)
                    {
                        writer.Write(CsvEscape(grid.Columns[i].HeaderText));
                        if (i < grid.Columns.Count - 1) writer.Write(",");
                    }
                    writer.WriteLine();

                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row.IsNewRow) continue;
                        for (int i = 0; i < grid.Columns.Count; i++)
                        {
                            var value = row.Cells[i].Value?.ToString() ?? "";
                            writer.Write(CsvEscape(value));
                            if (i < grid.Columns.Count - 1) writer.Write(",");
                        }
                        writer.WriteLine();
                    }
                }

                MessageBox.Show("Файл сохранён:\n" + dialog.FileName, L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Row 1 holds bold headers and data starts at row 2. Every value is written as a string,
        /// so counts are stored as text cells.
        /// </summary>
        private void SaveGridToExcel(DataGridView grid)
        {
            if (grid.Rows.Count == 0)
            {
                MessageBox.Show(L.S("Нет данных для сохранения."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new SaveFileDialog();
            dialog.Filter = "Файлы Excel (*.xlsx)|*.xlsx|Все файлы (*.*)|*.*";
            dialog.FileName = $"Сводная_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";
            dialog.Title = "Сохранить как Excel";

            if (dialog.ShowDialog() != DialogResult.OK) return;

            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Сводная");

                    for (int i = 0; i < grid.Columns.Count; i++)
                    {
                        worksheet.Cell(1, i + 1).Value = grid.Columns[i].HeaderText;
                        worksheet.Cell(1, i + 1).Style.Font.Bold = true;
                    }

                    int rowIndex = 2;
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row.IsNewRow) continue;
                        for (int i = 0; i < grid.Columns.Count; i++)
                        {
                            var value = row.Cells[i].Value?.ToString() ?? "";
                            worksheet.Cell(rowIndex, i + 1).Value = value;
                        }
                        rowIndex++;
                    }

                    // Runs after all cells are filled so column widths fit the final content.
                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(dialog.FileName);
                }

                MessageBox.Show("Файл сохранён:\n" + dialog.FileName, L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения Excel: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wraps a value in quotes when it contains a comma, quote or line break, and doubles inner
        /// quotes. Example: a"b,c becomes "a""b,c".
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }
    }
}
