/*
 * Manages a local SQLite database through one form: gift logs, author synonyms, a per-day chest
 * summary (player_chests) and its archive, each shown in a grid on its own tab. The constructor
 * makes a per-session batch id, builds the controls, creates the summary and archive schema, then
 * loads every grid. LoadTable replaces a grid's DataSource with a fresh DataTable.
 * SaveGridToDatabase writes that table back according to each row's RowState. ApplySynonyms
 * rewrites log authors in place and swaps the summary grid onto an aggregated copy, so saves and
 * uploads act on what the grid shows. The helpers normalise author names, parse loose values and
 * read the upload window from config.json.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Data;
using ChestMaster.Services;
using ChestMaster.Models;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace ChestMaster
{
    public partial class DatabaseManagerForm : Form
    {
        /// <summary>
        /// Host for the four tab pages. InitializeUI assigns it before any Initialize*Tab call,
        /// because each of those adds its page here.
        /// </summary>
        private TabControl tabControl;
        private DataGridView gridLogs;
        private DataGridView gridSynonyms;
        private DataGridView gridSummary;
        private DataGridView gridArchive;
        /// <summary>
        /// Shared by the long-running operations; SyncLogsToSummary sets Maximum to its row count
        /// before stepping Value up to it.
        /// </summary>
        private ProgressBar progressBar;
        /// <summary>
        /// Settings/chests.db beside the program, like config.json, whatever the working directory.
        /// </summary>
        private string dbPath = Paths.DbPath;
        /// <summary>
        /// Status line that SyncLogsToSummary rewrites with progress, completion or error text.
        /// </summary>
        private Label labelProgress;

        private DateTimePicker dtArchiveTo;
        private CheckBox chkArchiveOnlyCurrentClan;
        private Button btnArchiveMove;
        /// <summary>
        /// Per-instance session tag, formatted to the second as yyyyMMdd-HHmmss. Two forms opened
        /// in the same second share a tag. Saves and uploads put it into rows whose batch_id is
        /// blank, and uploaded_batches records it.
        /// </summary>
        public string currentBatchId;

        public DatabaseManagerForm()
        {
            // Must be set before InitializeUI, since the tab handlers and the later save paths
            // read it.
            currentBatchId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Builds the grids first; LoadTable and ApplySynonyms need those fields to exist.
            InitializeUI();

            // Гарантируем готовность схемы и уникальный индекс для UPSERT в сводной таблице
            using (var c = new SqliteConnection($"Data Source={dbPath};"))
            {
                c.Open();
                // Runs before LoadData, so the SELECTs on player_chests and player_chests_archive
                // find their tables. It also creates the unique indexes that every ON CONFLICT
                // clause in this form relies on.
                EnsureUpsertSchemaForChests(c);
                EnsureArchiveSchema(c);
            }

            LoadData();
            // Runs once, right after loading. Log rows that ApplySynonyms has just renamed are
            // Modified and get tinted. Summary rows were accepted, so they keep the default
            // colour. Later edits are not recoloured by these calls.
            HighlightModifiedRows(gridLogs);
            HighlightModifiedRows(gridSynonyms);
            HighlightModifiedRows(gridSummary);
            // Looks up the batch id made a moment ago in the constructor. It also creates the
            // uploaded_batches table that MarkSessionAsUploaded writes to.
            CheckIfSessionAlreadyUploaded();
        }

        private void InitializeUI()
        {
            this.Text = L.S("Управление базой данных");
            this.Size = new Size(1400, 900);
            this.StartPosition = FormStartPosition.CenterScreen;

            // The left panel keeps a fixed width of 200 pixels while the window resizes; only the
            // right panel grows.
            SplitContainer splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Panel1MinSize = 200,
                SplitterDistance = 200,
                FixedPanel = FixedPanel.Panel1
            };

            // --- Левая панель (кнопки) ---
            Panel panelLeft = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            Label leftTitle = new Label
            {
                Text = L.S("Основное меню"),
                Font = new Font(this.Font, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 30
            };
            panelLeft.Controls.Add(leftTitle);

            Button btnClanSettings = new Button
            {
                Text = "",
                Dock = DockStyle.Top,
                Margin = new Padding(0, 5, 0, 0),
                Height = 45,
                Enabled = false
            };
            Button btnClanSettings2 = new Button
            {
                Text = "",
                Dock = DockStyle.Top,
                Margin = new Padding(0, 5, 0, 0),
                Height = 45,
                Enabled = false
            };

            // Кнопка "Закрыть" внизу
            Button btnClose = new Button
            {
                Text = L.S("Закрыть"),
                Dock = DockStyle.Bottom,
                Margin = new Padding(0, 10, 0, 0),
                Height = 35,
                BackColor = Color.FromArgb(244, 67, 54),
                ForeColor = Color.White,
            };
            btnClose.Click += (s, e) => this.Close();

            panelLeft.Controls.AddRange(new Control[] { btnClanSettings, btnClanSettings2, btnClose });
            splitMain.Panel1.Controls.Add(panelLeft);

            // --- Правая панель (TabControl + Progress) ---

            tabControl = new TabControl { Dock = DockStyle.Fill };

            // The tabs appear in call order: logs, synonyms, summary, archive. Each call also
            // assigns its grid field.
            InitializeLogsTab();
            InitializeSynonymsTab();
            InitializeSummaryTab();
            InitializeArchiveTab();

            Panel panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Padding = new Padding(10)
            };

            // Maximum is left at its default here; SyncLogsToSummary sets it to the number of
            // unsynced rows before each run.
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Continuous,
                Minimum = 0
            };

            labelProgress = new Label
            {
                Dock = DockStyle.Bottom,
                Text = L.S("Готово"),
                TextAlign = ContentAlignment.MiddleLeft,
                Height = 20
            };

            panelBottom.Controls.Add(progressBar);
            panelBottom.Controls.Add(labelProgress);

            // The fill control is added before the bottom panel. WinForms lays out docked controls
            // starting from the last one added, so the progress panel claims its strip first and
            // the tab control takes the rest.
            splitMain.Panel2.Controls.Add(tabControl);
            splitMain.Panel2.Controls.Add(panelBottom);

            this.Controls.Add(splitMain);

            L.Apply(this);
        }

        /// <summary>
        /// Reloads all four grids from disk and discards any unsaved grid edits. A missing file or
        /// any query error is shown to the user rather than thrown.
        /// </summary>
        private void LoadData()
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База данных не найдена."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // The log and archive views hold only the 1000 newest rows. The summary and
                // synonyms views load every row.
                LoadTable("SELECT * FROM gift_log_local ORDER BY insert_date DESC LIMIT 1000", gridLogs);
                LoadTable("SELECT * FROM synonyms_local", gridSynonyms);
                LoadTable("SELECT * FROM player_chests ORDER BY date DESC, avtor", gridSummary);
                LoadTable("SELECT * FROM player_chests_archive ORDER BY archived_at DESC LIMIT 1000", gridArchive);

                // Must follow the loads, because it reads the grids' freshly set DataSources.
                ApplySynonyms();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки: {ex.Message}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens its own connection per call and fills a new DataTable from the reader, so the
        /// table's columns follow the query. Columns the grid did not declare through
        /// AddTextBoxColumn stay in the table but are not shown. This relies on the grids being
        /// built with AutoGenerateColumns off.
        /// </summary>
        internal void LoadTable(string query, DataGridView grid)
        {
            DataTable dt = new DataTable();
            using (var conn = new SqliteConnection($"Data Source={dbPath};"))
            using (var cmd = new SqliteCommand(query, conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }

            // Relaxes any not-null flag the reader's schema placed on the synonym columns.
            // Half-filled new grid rows can then exist until SaveGridToDatabase skips them.
            if (grid == gridSynonyms)
            {
                if (dt.Columns.Contains("avtor_false"))
                {
                    dt.Columns["avtor_false"].AllowDBNull = true;
                }
                if (dt.Columns.Contains("avtor"))
                {
                    dt.Columns["avtor"].AllowDBNull = true;
                }
            }

            grid.DataSource = dt;
        }

        /// <summary>
        /// Добавляет колонку в DataGridView
        /// </summary>
        internal void AddTextBoxColumn(DataGridView grid, string name, string header, int width)
        {
            // Name and DataPropertyName are the same, so the column binds to the DataTable column
            // of that name. Only the "id" column is read-only.
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                DataPropertyName = name,
                Width = width,
                ReadOnly = (name == "id")
            };

            grid.Columns.Add(col);
        }


        /// <summary>
        /// Визуальное выделение строк (для понимания что сохранено или нет)
        /// </summary>
        private void HighlightModifiedRows(DataGridView grid)
        {
            // Tints Modified rows light blue and resets every other row to the grid's default
            // colour. Added rows therefore stay untinted.
            foreach (DataGridViewRow row in grid.Rows)
            {
                var dataRow = (row.DataBoundItem as DataRowView)?.Row;
                if (dataRow != null && dataRow.RowState == DataRowState.Modified)
                {
                    row.DefaultCellStyle.BackColor = Color.LightBlue;
                }
                else
                {
                    row.DefaultCellStyle.BackColor = grid.DefaultCellStyle.BackColor;
                }
            }
        }


        /// <summary>
        /// Failures of any kind, including a missing clan or a locked database, are swallowed, so
        /// the form still opens.
        /// </summary>
        private void CheckIfSessionAlreadyUploaded()
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath};");
                conn.Open();
                // Called again here so the check also works when this method is reached with a
                // fresh database.
                EnsureUpsertSchemaForChests(conn);

                // Проверяем таблица uploaded_batches (создадим если нет)
                new SqliteCommand(@"
                        CREATE TABLE IF NOT EXISTS uploaded_batches (
                            batch_id TEXT PRIMARY KEY,
                            clan_id INTEGER NOT NULL,
                            uploaded_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                        )", conn).ExecuteNonQuery();

                var cmd = new SqliteCommand("SELECT 1 FROM uploaded_batches WHERE batch_id = @batch AND clan_id = @clan", conn);
                cmd.Parameters.AddWithValue("@batch", currentBatchId);
                cmd.Parameters.AddWithValue("@clan", Form1.CurrentClan.Id);

                // ExecuteScalar returns null when no row matches, so a non-null result means the
                // batch and clan pair is already recorded.
                var exists = cmd.ExecuteScalar();

                if (exists != null)
                {
                    MessageBox.Show($"Сессия '{currentBatchId}' уже была выгружена.\nДля повторной выгрузки измените данные.",
                        L.S("Внимание"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Records the current batch for the current clan after a successful upload. INSERT OR
        /// REPLACE keys on batch_id, so a repeat upload replaces the row, and uploaded_at takes its
        /// default time again. Errors are ignored.
        /// </summary>
        internal void MarkSessionAsUploaded()
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath};");
                conn.Open();

                var cmd = new SqliteCommand(
                    "INSERT OR REPLACE INTO uploaded_batches (batch_id, clan_id) VALUES (@batch, @clan)", conn);
                cmd.Parameters.AddWithValue("@batch", currentBatchId);
                cmd.Parameters.AddWithValue("@clan", Form1.CurrentClan.Id);

                cmd.ExecuteNonQuery();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Idempotent schema step for the summary. The unique index over (avtor, date, chest_type,
        /// clan_id) is the conflict target named by the ON CONFLICT upserts in SyncLogsToSummary
        /// and SaveGridToDatabase. SQLite rejects those upserts when no matching unique index
        /// exists. If existing rows already repeat a key, creating the index fails and the
        /// exception reaches the caller.
        /// </summary>
        internal static void EnsureUpsertSchemaForChests(SqliteConnection connection)
        {
            using (var ddl = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS player_chests (
                    avtor      TEXT NOT NULL,
                    date       TEXT NOT NULL,
                    chest_type TEXT NOT NULL,
                    value      INTEGER NOT NULL DEFAULT 0,
                    clan_id    INTEGER NOT NULL,
                    gos        INTEGER NOT NULL,
                    batch_id   TEXT NULL
                );", connection))
            {
                ddl.ExecuteNonQuery();
            }

            using (var idx = new SqliteCommand(@"
                CREATE UNIQUE INDEX IF NOT EXISTS ux_player_chests
                ON player_chests(avtor, date, chest_type, clan_id);", connection))
            {
                idx.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same pattern for the archive. archived_at defaults to strftime 'now', which SQLite
        /// evaluates in UTC. The unique index serves the ON CONFLICT clauses of
        /// ArchiveSummaryUpToDate and the archive save. The date index is a plain lookup index.
        /// </summary>
        internal static void EnsureArchiveSchema(SqliteConnection connection)
        {
            using (var ddl = new SqliteCommand(@"
                CREATE TABLE IF NOT EXISTS player_chests_archive (
                    avtor       TEXT NOT NULL,
                    date        TEXT NOT NULL,
                    chest_type  TEXT NOT NULL,
                    value       INTEGER NOT NULL,
                    clan_id     INTEGER NOT NULL,
                    gos         INTEGER NOT NULL,
                    batch_id    TEXT NULL,
                    archived_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now'))
                );", connection))
            {
                ddl.ExecuteNonQuery();
            }

            using (var idx1 = new SqliteCommand(@"CREATE INDEX IF NOT EXISTS ix_pca_by_date ON player_chests_archive(date);", connection))
                idx1.ExecuteNonQuery();

            using (var idx2 = new SqliteCommand(@"
                CREATE UNIQUE INDEX IF NOT EXISTS ux_player_chests_archive
                ON player_chests_archive(avtor, date, chest_type, clan_id);", connection))
                idx2.ExecuteNonQuery();
        }


        // Нормализация ключа авторства (trim + схлопывание пробелов + UPPER)
        internal static string CanonKey(string s)
        {
            // Null, empty or whitespace-only input gives an empty key. For example, "  Foo   bar "
            // is trimmed, its inner whitespace collapsed and the result upper-cased to "FOO BAR".
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            s = System.Text.RegularExpressions.Regex.Replace(s.Trim(), @"\s+", " ");
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Находит отображаемое имя в таблице для того же (avtor + date + chest_type + clan),
        /// если такое имя уже есть (сравнение по нормализованному ключу).
        /// Если не нашли — возвращает входное.
        /// </summary>
        internal static string ResolveAvtorRepresentative(SqliteConnection connection, string avtorRaw, string date, string chestType, int clanId, SqliteTransaction? transaction = null)
        {
            try
            {
                // Scans every author already stored for the same date, chest type and clan. It
                // returns the first stored spelling whose canonical key equals the input's. With
                // no ORDER BY, the first match is whichever row SQLite yields first. Example:
                // input "foo  BAR" with stored "Foo Bar" returns "Foo Bar", so the following
                // upsert hits that row's unique key instead of adding a near-duplicate.
                string key = CanonKey(avtorRaw);
                // The transaction argument matters. Microsoft.Data.Sqlite refuses to run a command
                // without the transaction while one is pending on its connection. Such a failure
                // would land in the catch below and silently return the raw name.
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(@"
                    SELECT avtor
                    FROM player_chests
                    WHERE date = @d AND chest_type = @t AND clan_id = @c;", connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@d", date);
                    cmd.Parameters.AddWithValue("@t", chestType);
                    cmd.Parameters.AddWithValue("@c", clanId);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var current = r["avtor"]?.ToString() ?? "";
                            if (CanonKey(current) == key)
                                return current; // возвращаем то написание, что уже в БД
                        }
                    }
                }
            }
            catch { }

            // Also reached when the query throws, so callers always get a non-null name back when
            // they pass one in.
            return avtorRaw; // нет совпадений или ошибка — остаётся как есть
        }




        /// <summary>
        /// Dispatches on tableName. player_chests and player_chests_archive get a
        /// delete-then-upsert pass. gift_log_local and synonyms_local get per-row SQL driven by
        /// RowState. Each path commits, then calls AcceptChanges, so the same edits are not
        /// replayed on the next save. If anything throws, the transaction is disposed uncommitted
        /// and rolls back, and the row states stay pending for a retry.
        /// </summary>
        private void SaveGridToDatabase(DataGridView grid, string tableName)
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База данных не найдена."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // For the summary, this is the aggregated copy that ApplySynonyms installed,
                // including the rows it marked as deleted.
                var dt = (DataTable)grid.DataSource;
                using var conn = new SqliteConnection($"Data Source={dbPath};");
                conn.Open();

                // ---------------- СВОДНАЯ: UPSERT + только Deleted удаляем ----------------
                if (tableName == "player_chests")
                {
                    // Ensures the unique index before the upsert below names it as the conflict
                    // target.
                    EnsureUpsertSchemaForChests(conn);

                    using var tx = conn.BeginTransaction();

                    // 1) Удаляем строки с состоянием Deleted по оригинальному ключу
                    foreach (DataRow row in dt.Rows)
                    {
                        // Deleted rows cannot expose current values, so the key comes from the
                        // Original version.
                        if (row.RowState == DataRowState.Deleted)
                        {
                            string origAvtor = (row["avtor", DataRowVersion.Original]?.ToString() ?? "").Trim();
                            string origDate = (row["date", DataRowVersion.Original]?.ToString() ?? "").Trim();
                            string origType = (row["chest_type", DataRowVersion.Original]?.ToString() ?? "").Trim();
                            // A clan id that does not parse as an integer falls back to the
                            // current clan, so the delete then targets that clan.
                            int origClan = int.TryParse(row["clan_id", DataRowVersion.Original]?.ToString(), out var oc) ? oc : Form1.CurrentClan.Id;

                            using var del = new SqliteCommand(@"
                            DELETE FROM player_chests 
                            WHERE avtor = @a AND date = @d AND chest_type = @t AND clan_id = @c;", conn, tx);

                            del.Parameters.AddWithValue("@a", origAvtor);
                            del.Parameters.AddWithValue("@d", origDate);
                            del.Parameters.AddWithValue("@t", origType);
                            del.Parameters.AddWithValue("@c", origClan);
                            del.ExecuteNonQuery();
                        }
                    }

                    // 2) UPSERT (INSERT + ON CONFLICT DO UPDATE) для всех неудалённых строк
                    using var upsert = new SqliteCommand(@"
                        INSERT INTO player_chests (avtor, date, chest_type, value, clan_id, gos, batch_id)
                        VALUES (@avtor, @date, @chest_type, @value, @clan_id, @gos, @batch_id)
                        ON CONFLICT(avtor, date, chest_type, clan_id) DO UPDATE SET
                            value    = excluded.value,
                            gos      = excluded.gos,
                            batch_id = excluded.batch_id;", conn, tx);

                    var pAvtor = upsert.Parameters.Add("@avtor", SqliteType.Text);
                    var pDate = upsert.Parameters.Add("@date", SqliteType.Text);
                    var pType = upsert.Parameters.Add("@chest_type", SqliteType.Text);
                    var pValue = upsert.Parameters.Add("@value", SqliteType.Integer);
                    var pClan = upsert.Parameters.Add("@clan_id", SqliteType.Integer);
                    var pGos = upsert.Parameters.Add("@gos", SqliteType.Integer);
                    var pBatch = upsert.Parameters.Add("@batch_id", SqliteType.Text);

                    int applied = 0, skipped = 0;

                    foreach (DataRow row in dt.Rows)
                    {
                        // The delete pass above runs first. Example: synonyms merge "Alias" (2)
                        // into "Real" (3). The delete removes the stored Alias row, then the
                        // upsert writes Real with 5.
                        if (row.RowState == DataRowState.Deleted) continue;

                        string avtor = (row["avtor"]?.ToString() ?? "").Trim();
                        string datev = (row["date"]?.ToString() ?? "").Trim();
                        string type = (row["chest_type"]?.ToString() ?? "").Trim();

                        // A row missing its author, date or type is counted as skipped and never
                        // written.
                        if (string.IsNullOrWhiteSpace(avtor) || string.IsNullOrWhiteSpace(datev) || string.IsNullOrWhiteSpace(type))
                        {
                            skipped++;
                            continue;
                        }

                        // Anything that does not parse as an integer is stored as 0.
                        int value = GetIntValue(row["value"]);
                        int clanId = int.TryParse(row["clan_id"]?.ToString(), out var c) ? c : Form1.CurrentClan.Id;
                        int gos = int.TryParse(row["gos"]?.ToString(), out var g) ? g : Form1.CurrentClan.GOS;
                        string batch = (row["batch_id"]?.ToString() ?? "").Trim();
                        // A blank batch is stamped with this form's session id.
                        if (string.IsNullOrEmpty(batch)) batch = currentBatchId;

                        // 🔹 ПОДМЕНА: если аналогичный автор уже есть в таблице — используем его написание
                        string avtorToWrite = ResolveAvtorRepresentative(conn, avtor, datev, type, clanId, tx);

                        pAvtor.Value = avtorToWrite;
                        pDate.Value = datev;
                        pType.Value = type;
                        pValue.Value = value;
                        pClan.Value = clanId;
                        pGos.Value = gos;
                        pBatch.Value = batch;

                        // On a key conflict, value is overwritten rather than added to. The grid's
                        // number becomes the stored total, unlike SyncLogsToSummary, which
                        // increments.
                        upsert.ExecuteNonQuery();
                        applied++;
                    }

                    tx.Commit();
                    // AcceptChanges also drops the Deleted rows from the table, so the deletes
                    // above are not issued again.
                    dt?.AcceptChanges();
                    MessageBox.Show($"Сводная сохранена. Upsert: {applied}, пропущено: {skipped}.",
                        L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // ------------- /СВОДНАЯ: UPSERT ------------------------------------------

                // убедимся, что схема есть (до транзакции: команды схемы идут без неё)
                if (tableName == "player_chests_archive") EnsureArchiveSchema(conn);

                // The archive schema was ensured just before this, outside the transaction. From
                // here on, all archive and plain-table writes share this transaction.
                using (var transaction = conn.BeginTransaction())
                {
                    if (tableName == "player_chests_archive")
                    {
                        // 1) Удаляем по Deleted-ключу
                        foreach (DataRow row in dt.Rows)
                        {
                            if (row.RowState == DataRowState.Deleted)
                            {
                                string origAvtor = (row["avtor", DataRowVersion.Original]?.ToString() ?? "").Trim();
                                string origDate = (row["date", DataRowVersion.Original]?.ToString() ?? "").Trim();
                                string origType = (row["chest_type", DataRowVersion.Original]?.ToString() ?? "").Trim();
                                // Same Original-version key lookup as the summary branch, with the
                                // same fallback to the current clan.
                                int origClan = int.TryParse(row["clan_id", DataRowVersion.Original]?.ToString(), out var oc) ? oc : Form1.CurrentClan.Id;

                                using var del = new SqliteCommand(@"
                            DELETE FROM player_chests_archive
                            WHERE avtor=@a AND date=@d AND chest_type=@t AND clan_id=@c;", conn, transaction);
                                del.Parameters.AddWithValue("@a", origAvtor);
                                del.Parameters.AddWithValue("@d", origDate);
                                del.Parameters.AddWithValue("@t", origType);
                                del.Parameters.AddWithValue("@c", origClan);
                                del.ExecuteNonQuery();
                            }
                        }

                        // 2) UPSERT в архив
                        using var upsert = new SqliteCommand(@"
                        INSERT INTO player_chests_archive (avtor, date, chest_type, value, clan_id, gos, batch_id, archived_at)
                        VALUES (@avtor, @date, @chest_type, @value, @clan_id, @gos, @batch_id, COALESCE(@archived_at, strftime('%Y-%m-%d %H:%M:%S','now')))
                        ON CONFLICT(avtor, date, chest_type, clan_id) DO UPDATE SET
                            value       = excluded.value,
                            gos         = excluded.gos,
                            batch_id    = excluded.batch_id,
                            archived_at = COALESCE(excluded.archived_at, player_chests_archive.archived_at);", conn, transaction);

                        var pAvtor = upsert.Parameters.Add("@avtor", SqliteType.Text);
                        var pDate = upsert.Parameters.Add("@date", SqliteType.Text);
                        var pType = upsert.Parameters.Add("@chest_type", SqliteType.Text);
                        var pValue = upsert.Parameters.Add("@value", SqliteType.Integer);
                        var pClan = upsert.Parameters.Add("@clan_id", SqliteType.Integer);
                        var pGos = upsert.Parameters.Add("@gos", SqliteType.Integer);
                        var pBatch = upsert.Parameters.Add("@batch_id", SqliteType.Text);
                        var pArch = upsert.Parameters.Add("@archived_at", SqliteType.Text);

                        int applied = 0, skipped = 0;

                        foreach (DataRow row in dt.Rows)
                        {
                            if (row.RowState == DataRowState.Deleted) continue;

                            string avtor = (row["avtor"]?.ToString() ?? "").Trim();
                            string datev = (row["date"]?.ToString() ?? "").Trim();
                            string type = (row["chest_type"]?.ToString() ?? "").Trim();

                            if (string.IsNullOrWhiteSpace(avtor) || string.IsNullOrWhiteSpace(datev) || string.IsNullOrWhiteSpace(type))
                            { skipped++; continue; }

                            int value = GetIntValue(row["value"]);
                            int clanId = int.TryParse(row["clan_id"]?.ToString(), out var c) ? c : Form1.CurrentClan.Id;
                            int gos = int.TryParse(row["gos"]?.ToString(), out var g) ? g : Form1.CurrentClan.GOS;
                            string batch = (row["batch_id"]?.ToString() ?? "").Trim();
                            // A table without an archived_at column passes an empty string, which
                            // becomes DBNull below.
                            string arch = row.Table.Columns.Contains("archived_at") ? (row["archived_at"]?.ToString() ?? "") : "";

                            // 🔹 ПОДМЕНА по авторству (как в сводной)
                            string avtorToWrite = ResolveAvtorRepresentative(conn, avtor, datev, type, clanId, transaction);

                            pAvtor.Value = avtorToWrite;
                            pDate.Value = datev;
                            pType.Value = type;
                            pValue.Value = value;
                            pClan.Value = clanId;
                            pGos.Value = gos;
                            pBatch.Value = string.IsNullOrEmpty(batch) ? (object)currentBatchId : batch;
                            // DBNull makes the insert's COALESCE use the current UTC time. On a
                            // key conflict, it makes the update keep the archived_at already
                            // stored.
                            pArch.Value = string.IsNullOrWhiteSpace(arch) ? (object)DBNull.Value : arch;

                            upsert.ExecuteNonQuery();
                            applied++;
                        }

                        transaction.Commit();
                        dt?.AcceptChanges();
                        MessageBox.Show($"Архив сохранён. Upsert: {applied}, пропущено: {skipped}.",
                            L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }



                    // Plain path for the log and synonym tables. Each row is handled by its
                    // RowState, and Unchanged rows are skipped. Any other tableName reaches only
                    // the commit and AcceptChanges.
                    foreach (DataRow row in dt.Rows)
                    {
                        switch (row.RowState)
                        {
                            case DataRowState.Added:
                                if (tableName == "gift_log_local")
                                {
                                    using var cmdInsert = new SqliteCommand(@"
                                    INSERT INTO gift_log_local
                                        (GIFTAUTHOR, GIFTSOURCE, GIFTTYPE, GIFTLVL, FullRecognition, MonthNumber, week, FirstDay, synced, insert_date)
                                    VALUES
                                        (@author, @source, @type, @level, @full, @month, @week, @first, @synced, COALESCE(@insert_date, CURRENT_TIMESTAMP))", conn, transaction);

                                    // Columns absent from the loaded table are sent as NULL, or as
                                    // 0 for the numeric fields.
                                    cmdInsert.Parameters.AddWithValue("@author", row.Table.Columns.Contains("GIFTAUTHOR") ? (row["GIFTAUTHOR"] ?? DBNull.Value) : DBNull.Value);
                                    cmdInsert.Parameters.AddWithValue("@source", row.Table.Columns.Contains("GIFTSOURCE") ? (row["GIFTSOURCE"] ?? DBNull.Value) : DBNull.Value);
                                    cmdInsert.Parameters.AddWithValue("@type", row.Table.Columns.Contains("GIFTTYPE") ? (row["GIFTTYPE"] ?? DBNull.Value) : DBNull.Value);

                                    cmdInsert.Parameters.AddWithValue("@level", GetIntValue(row.Table.Columns.Contains("GIFTLVL") ? row["GIFTLVL"] : 0));
                                    cmdInsert.Parameters.AddWithValue("@full", row.Table.Columns.Contains("FullRecognition") ? (row["FullRecognition"] ?? DBNull.Value) : DBNull.Value);
                                    cmdInsert.Parameters.AddWithValue("@month", GetIntValue(row.Table.Columns.Contains("MonthNumber") ? row["MonthNumber"] : 0));
                                    cmdInsert.Parameters.AddWithValue("@week", GetIntValue(row.Table.Columns.Contains("week") ? row["week"] : 0));
                                    cmdInsert.Parameters.AddWithValue("@first", GetIntValue(row.Table.Columns.Contains("FirstDay") ? row["FirstDay"] : 0));
                                    // An empty synced cell becomes 0, so a log row added by hand
                                    // counts as pending for the next SyncLogsToSummary run.
                                    cmdInsert.Parameters.AddWithValue("@synced", GetIntValue(row.Table.Columns.Contains("synced") ? row["synced"] : 0));
                                    // A NULL insert_date makes the COALESCE use SQLite's
                                    // CURRENT_TIMESTAMP.
                                    cmdInsert.Parameters.AddWithValue("@insert_date", row.Table.Columns.Contains("insert_date") ? (row["insert_date"] ?? DBNull.Value) : DBNull.Value);

                                    cmdInsert.ExecuteNonQuery();
                                }
                                else if (tableName == "synonyms_local")
                                {
                                    string avtorFalse = (row["avtor_false"]?.ToString() ?? "").Trim();
                                    string avtor = (row["avtor"]?.ToString() ?? "").Trim();
                                    // Synonym rows with either side blank are left out; the grid's
                                    // empty default values end up here.
                                    if (!string.IsNullOrEmpty(avtorFalse) && !string.IsNullOrEmpty(avtor))
                                    {
                                        var cmdInsert = new SqliteCommand(@"
                                    INSERT INTO synonyms_local (avtor_false, avtor, clan_id, gos) 
                                    VALUES (@false, @true, @clan_id, @gos)", conn, transaction);
                                        cmdInsert.Parameters.AddWithValue("@false", avtorFalse);
                                        cmdInsert.Parameters.AddWithValue("@true", avtor);
                                        // Every inserted synonym is tagged with the clan and GOS
                                        // that are current at save time.
                                        cmdInsert.Parameters.AddWithValue("@clan_id", Form1.CurrentClan.Id);
                                        cmdInsert.Parameters.AddWithValue("@gos", Form1.CurrentClan.GOS);
                                        cmdInsert.ExecuteNonQuery();
                                    }
                                }
                                break;

                            case DataRowState.Modified:
                                if (tableName == "gift_log_local")
                                {
                                    // Only the author, source, type and level are written back,
                                    // matched by id. Authors that ApplySynonyms replaced are
                                    // Modified too, so saving the log persists those replacements.
                                    if (dt.Columns.Contains("id") && row["id"] != DBNull.Value)
                                    {
                                        var cmdUpdate = new SqliteCommand(@"
                                    UPDATE gift_log_local 
                                    SET GIFTAUTHOR = @author, 
                                        GIFTSOURCE = @source, 
                                        GIFTTYPE   = @type, 
                                        GIFTLVL    = @level
                                    WHERE id = @id", conn, transaction);

                                        cmdUpdate.Parameters.AddWithValue("@author", row["GIFTAUTHOR"]);
                                        cmdUpdate.Parameters.AddWithValue("@source", row["GIFTSOURCE"]);
                                        cmdUpdate.Parameters.AddWithValue("@type", row["GIFTTYPE"]);
                                        cmdUpdate.Parameters.AddWithValue("@level", GetIntValue(row["GIFTLVL"]));
                                        cmdUpdate.Parameters.AddWithValue("@id", row["id"]);
                                        cmdUpdate.ExecuteNonQuery();
                                    }
                                }
                                else if (tableName == "synonyms_local")
                                {
                                    string avtorFalse = (row["avtor_false"]?.ToString() ?? "").Trim();
                                    string avtor = (row["avtor"]?.ToString() ?? "").Trim();
                                    if (!string.IsNullOrEmpty(avtorFalse) && !string.IsNullOrEmpty(avtor))
                                    {
                                        // The Original pair identifies the stored row. The edit is
                                        // applied as a delete of the old pair plus an insert of
                                        // the new one.
                                        string oldFalse = row.HasVersion(DataRowVersion.Original)
                                            ? row["avtor_false", DataRowVersion.Original]?.ToString()
                                            : row["avtor_false"]?.ToString();

                                        string oldTrue = row.HasVersion(DataRowVersion.Original)
                                            ? row["avtor", DataRowVersion.Original]?.ToString()
                                            : row["avtor"]?.ToString();

                                        var cmdDelete = new SqliteCommand(@"
                                    DELETE FROM synonyms_local 
                                    WHERE avtor_false = @old_false AND avtor = @old_true", conn, transaction);
                                        cmdDelete.Parameters.AddWithValue("@old_false", oldFalse);
                                        cmdDelete.Parameters.AddWithValue("@old_true", oldTrue);
                                        cmdDelete.ExecuteNonQuery();

                                        var cmdInsert = new SqliteCommand(@"
                                    INSERT INTO synonyms_local (avtor_false, avtor, clan_id, gos) 
                                    VALUES (@false, @true, @clan_id, @gos)", conn, transaction);
                                        cmdInsert.Parameters.AddWithValue("@false", avtorFalse);
                                        cmdInsert.Parameters.AddWithValue("@true", avtor);
                                        cmdInsert.Parameters.AddWithValue("@clan_id", Form1.CurrentClan.Id);
                                        cmdInsert.Parameters.AddWithValue("@gos", Form1.CurrentClan.GOS);
                                        cmdInsert.ExecuteNonQuery();
                                    }
                                }
                                break;

                            case DataRowState.Deleted:
                                if (tableName == "gift_log_local")
                                {
                                    if (dt.Columns.Contains("id"))
                                    {
                                        // The Original id is needed because a Deleted row has no
                                        // current version.
                                        var idVal = row["id", DataRowVersion.Original];
                                        var cmdDelete = new SqliteCommand(@"DELETE FROM gift_log_local WHERE id = @id", conn, transaction);
                                        cmdDelete.Parameters.AddWithValue("@id", idVal);
                                        cmdDelete.ExecuteNonQuery();
                                    }
                                }
                                else if (tableName == "synonyms_local")
                                {
                                    string oldFalse = row["avtor_false", DataRowVersion.Original]?.ToString() ?? "";
                                    string oldTrue = row["avtor", DataRowVersion.Original]?.ToString() ?? "";

                                    // Deletes every stored row with the old pair, whatever its
                                    // clan.
                                    var cmdDelete = new SqliteCommand(@"
                                    DELETE FROM synonyms_local 
                                    WHERE avtor_false = @old_false AND avtor = @old_true", conn, transaction);
                                    cmdDelete.Parameters.AddWithValue("@old_false", oldFalse);
                                    cmdDelete.Parameters.AddWithValue("@old_true", oldTrue);
                                    cmdDelete.ExecuteNonQuery();
                                }
                                break;
                        }
                    }

                    // One commit covers every row's command, so a failure part-way stores none of
                    // them.
                    transaction.Commit();
                    dt?.AcceptChanges();

                    MessageBox.Show(L.S("Изменения сохранены."), L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The stack trace is appended to the message so failures can be traced.
                MessageBox.Show($"Ошибка сохранения: {ex.Message}\n\n{ex.StackTrace}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Goes through the value's text form. "12" gives 12, a boxed long 7 gives 7, and "3.5",
        /// null, DBNull or "" all give 0.
        /// </summary>
        internal static int GetIntValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            if (!int.TryParse(value.ToString(), out int result))
                return 0;
            return result;
        }

        /// <summary>
        /// Reads UploadDaysCount from Settings/config.json under the application base directory.
        /// The value is clamped to 1..365: 0 becomes 1 and 400 becomes 365.
        /// </summary>
        internal static int ReadUploadDaysCountOrDefault(int def = 7)
        {
            try
            {
                var settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "config.json");
                if (!File.Exists(settingsPath)) return def;

                // A missing file, a non-number, or a number that GetInt32 rejects (such as 2.5 or
                // one beyond the int range) all end at the default. Parse and read failures are
                // caught.
                using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (doc.RootElement.TryGetProperty("UploadDaysCount", out var n) && n.ValueKind == JsonValueKind.Number)
                    return Math.Min(Math.Max(n.GetInt32(), 1), 365);
            }
            catch { }
            return def;
        }


        // Доп. правило для каждой строки на клиенте (как на сервере)
        internal static bool RowDateWithinWindow(object dateObj, int days)
        {
            // Null, blank or unparseable values are outside the window.
            if (dateObj == null) return false;
            var s = dateObj.ToString()?.Trim();
            if (string.IsNullOrEmpty(s)) return false;

            // Tries the exact yyyy-MM-dd form first, then falls back to a culture-dependent parse.
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
            {
                if (!DateTime.TryParse(s, out d)) return false;
            }

            // The window holds days dates ending today, both ends inclusive. With days = 7 and
            // today the 10th, the 4th through the 10th pass. Future dates never pass, and days = 1
            // accepts only today.
            var today = DateTime.Today;
            var start = today.AddDays(-(days - 1));
            return d.Date >= start && d.Date <= today;
        }

        /// <summary>
        /// Применяет синонимы к таблицам gift_log (лог) и player_chests (сводная таблица).
        /// Синонимы разворачиваются: avtor_false -> avtor.
        /// 1) Лог: делает прямую замену GIFTAUTHOR в таблице и гриде.
        /// 2) Сводная: агрегирует строки по реальным именам.
        /// </summary>
        internal void ApplySynonyms()
        {
            try
            {
                // -------- 1) Загружаем синонимы из БД --------
                var synDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Fresh read of synonyms_local, so unsaved edits in the synonyms grid have no
                // effect until saved.
                using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();
                    using var cmd = new SqliteCommand(@"SELECT avtor_false, avtor FROM synonyms_local", conn);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string falseName = r["avtor_false"]?.ToString() ?? "";
                        string trueName = r["avtor"]?.ToString() ?? "";
                        // Keys compare case-insensitively, and the first pair read for an alias
                        // wins. An empty real name is still stored. Mapping is one step only: an
                        // alias whose real name is itself an alias is not followed further.
                        if (!string.IsNullOrWhiteSpace(falseName) && !synDict.ContainsKey(falseName))
                            synDict[falseName] = trueName;
                    }
                }

                // -------- 2) ЛОГ: заменяем автора в gridLogs и в исходной табличке --------
                if (gridLogs?.DataSource is DataTable logsDt)
                {
                    foreach (DataRow row in logsDt.Rows)
                    {
                        var author = row["GIFTAUTHOR"]?.ToString() ?? "";
                        // The lookup ignores case, but the equality check does not. An alias "bob"
                        // mapped to "Bob" still rewrites the cell, and each rewritten row becomes
                        // Modified.
                        if (synDict.TryGetValue(author, out var realName) && !string.Equals(author, realName))
                        {
                            // ВАЖНО: если исходная таблица и есть DataSource, DataGridView обновится автоматически
                            row["GIFTAUTHOR"] = realName;
                        }
                    }
                    gridLogs.Refresh();
                }

                // -------- 3) СВОДНАЯ: создаём агрегированную таблицу для отображения --------
                if (gridSummary?.DataSource is DataTable summary)
                {
                    // клонируем только структуру; ограничения убираем на агрегированной копии
                    var aggregated = summary.Clone();
                    // Removes any key or unique constraint copied from the loaded schema. Merged
                    // rows and the re-imported deleted rows can then coexist in the copy.
                    aggregated.Constraints.Clear();
                    foreach (DataColumn c in aggregated.Columns) c.Unique = false;

                    // ключ: автор_реальный + дата + тип + клан
                    var map = new Dictionary<(string avtor, string date, string type, int clan), (int sum, int gos, string lastBatch)>();
                    // Rows merged under another name, and rows already deleted, stay in the copy as
                    // deleted rows, so that saving removes them from the database.
                    var gone = new List<DataRow>();

                    foreach (DataRow row in summary.Rows)
                    {
                        // Rows already deleted in the grid are not counted into any total. They
                        // are carried over as deletions.
                        if (row.RowState == DataRowState.Deleted) { gone.Add(row); continue; }
                        string avtorOrig = row["avtor"]?.ToString() ?? "";
                        // An author with no synonym keeps its name, so rows are grouped by their
                        // resolved real name.
                        string avtor = synDict.TryGetValue(avtorOrig, out var mapped) ? mapped : avtorOrig;
                        if (avtor != avtorOrig) gone.Add(row);

                        string date = row["date"]?.ToString() ?? "";
                        string type = row["chest_type"]?.ToString() ?? "";
                        // The grouping key uses the date and type text as stored and an integer
                        // clan. An unparseable clan falls back to the current clan.
                        int clan = int.TryParse(row["clan_id"]?.ToString(), out var cl) ? cl : Form1.CurrentClan.Id;
                        int gos = int.TryParse(row["gos"]?.ToString(), out var go) ? go : Form1.CurrentClan.GOS;
                        string batch = row["batch_id"]?.ToString() ?? "";
                        int val = int.TryParse(row["value"]?.ToString(), out var v) ? v : 0;

                        var key = (avtor, date, type, clan);
                        // Sums values per key. GOS comes from the last row seen, and the batch
                        // from the last non-empty one. Example: Real (3, batch "B") followed by
                        // Alias to Real (2, no batch) gives Real 5 with batch "B".
                        if (map.TryGetValue(key, out var cur))
                            map[key] = (cur.sum + val, gos, string.IsNullOrEmpty(batch) ? cur.lastBatch : batch);
                        else
                            map[key] = (val, gos, batch);
                    }

                    foreach (var kv in map)
                    {
                        var ((avtor, date, type, clan), (sum, gos, batch)) = (kv.Key, kv.Value);
                        var newRow = aggregated.NewRow();
                        newRow["avtor"] = avtor;
                        newRow["date"] = date;
                        newRow["chest_type"] = type;
                        newRow["value"] = sum;
                        newRow["clan_id"] = clan;
                        newRow["gos"] = gos;
                        newRow["batch_id"] = batch;
                        aggregated.Rows.Add(newRow);
                    }

                    // Must run before the import loop: AcceptChanges would otherwise remove the
                    // deleted rows that the save depends on. It also leaves the aggregated rows
                    // Unchanged, so they are not tinted.
                    aggregated.AcceptChanges(); // отображение «как есть» без пометок модификаций
                    foreach (var row in gone)
                    {
                        // ImportRow keeps the row's state and Original values. Calling Delete then
                        // marks Unchanged or Modified copies as Deleted, with the pre-edit key as
                        // Original. An Added copy is removed outright, because it has nothing
                        // stored to delete.
                        aggregated.ImportRow(row);
                        var copy = aggregated.Rows[aggregated.Rows.Count - 1];
                        if (copy.RowState != DataRowState.Deleted) copy.Delete();
                    }
                    // The previous summary table is replaced. Its pending edits survive only as
                    // the aggregated values and deleted copies in the new table.
                    gridSummary.DataSource = aggregated;
                    gridSummary.Refresh();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка применения синонимов: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Helper: safely read string from JSON Element
        internal static string GetString(JsonElement element, string propertyName)
        {
            // Returns null when the property is missing or not a JSON string; otherwise the
            // trimmed text.
            if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.String)
                return null;
            return prop.GetString()?.Trim();
        }

        // Helper: safely read int from JSON Element
        internal static int GetInt(JsonElement element, string propertyName, int defaultValue = 0)
        {
            // Returns the default when the property is missing or not a JSON number. GetInt32
            // throws on a fractional or out-of-range number, so callers need their own catch.
            if (!element.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.Number)
                return defaultValue;
            return prop.GetInt32();
        }
    }
}
