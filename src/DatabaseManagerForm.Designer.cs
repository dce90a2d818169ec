using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using ChestMaster.Models;
using ChestMaster.Services;

namespace ChestMaster
{
    partial class DatabaseManagerForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "DatabaseManagerForm";
        }

        #endregion

        private void InitializeLogsTab()
        {
            var tabLogs = new TabPage("Логи");

            gridLogs = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false
            };

            AddTextBoxColumn(gridLogs, "id", "ID", 50);
            AddTextBoxColumn(gridLogs, "GIFTAUTHOR", "Автор", 120);
            AddTextBoxColumn(gridLogs, "GIFTSOURCE", "Источник", 150);
            AddTextBoxColumn(gridLogs, "GIFTTYPE", "Тип", 150);
            AddTextBoxColumn(gridLogs, "GIFTLVL", "Уровень", 70);
            AddTextBoxColumn(gridLogs, "insert_date", "Дата", 140);
            AddTextBoxColumn(gridLogs, "synced", "Synced", 70);
            AddTextBoxColumn(gridLogs, "FullRecognition", "Полный лог", 270);

            tabLogs.Controls.Add(gridLogs);

            var panelButtons = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Padding = new Padding(10)
            };

            var btnMove = new Button
            {
                Text = "Переместить в сводную →",
                Location = new Point(10, 10),
                Size = new Size(200, 35)
            };

            var btnSave = new Button
            {
                Text = "Сохранить изменения",
                Location = new Point(220, 10),
                Size = new Size(150, 35)
            };

            var btnClearLogs = new Button
            {
                Text = "Очистить лог",
                Location = new Point(380, 10),
                Size = new Size(140, 35)
            };

            btnMove.BackColor = Color.FromArgb(76, 175, 80);
            btnMove.ForeColor = Color.White;
            btnSave.BackColor = Color.FromArgb(33, 150, 243);
            btnSave.ForeColor = Color.White;
            btnClearLogs.BackColor = Color.FromArgb(244, 67, 54);
            btnClearLogs.ForeColor = Color.White;

            btnMove.FlatStyle = FlatStyle.Flat;
            btnMove.FlatAppearance.BorderSize = 0;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnClearLogs.FlatStyle = FlatStyle.Flat;
            btnClearLogs.FlatAppearance.BorderSize = 0;

            btnMove.Cursor = Cursors.Hand;
            btnSave.Cursor = Cursors.Hand;
            btnClearLogs.Cursor = Cursors.Hand;

            panelButtons.Controls.AddRange(new Control[] { btnMove, btnSave, btnClearLogs });
            tabLogs.Controls.Add(panelButtons);

            tabControl.TabPages.Add(tabLogs);

            // События
            btnMove.Click += (s, e) => { btnMove.Enabled = false; try { SyncLogsToSummary(); ApplySynonyms(); } finally { btnMove.Enabled = true; } };
            btnSave.Click += (s, e) => SaveGridToDatabase(gridLogs, "gift_log_local");
            btnClearLogs.Click += (s, e) => ClearLogsTable();
        }



        /// <summary>
        /// Очищает только таблицу текущего лога gift_log_local.
        /// </summary>
        private void ClearLogsTable()
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База не найдена."), L.S("Ошибка"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var dr = MessageBox.Show(
                "Полностью очистить таблицу логов gift_log_local?\n\n" +
                "Это удалит все записи лога без возможности отмены.",
                L.S("Подтверждение"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (dr != DialogResult.Yes)
                return;

            try
            {
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();
                    ApplySqlitePragma(conn);

                    using (var delCmd = new Microsoft.Data.Sqlite.SqliteCommand(
                               @"DELETE FROM gift_log_local;", conn))
                    {
                        delCmd.ExecuteNonQuery();
                    }

                    // Сброс AUTOINCREMENT (не критично, но аккуратно)
                    using (var resetSeq = new Microsoft.Data.Sqlite.SqliteCommand(
                               @"DELETE FROM sqlite_sequence WHERE name = 'gift_log_local';", conn))
                    {
                        try { resetSeq.ExecuteNonQuery(); }
                        catch { /* если таблицы sqlite_sequence нет — молча пропускаем */ }
                    }

                    // Компактизация
                    using (var vacuum = new Microsoft.Data.Sqlite.SqliteCommand("VACUUM;", conn))
                    {
                        try { vacuum.ExecuteNonQuery(); } catch { /* ignore */ }
                    }
                }

                // Перезагрузить отображение
                LoadTable("SELECT * FROM gift_log_local ORDER BY insert_date DESC LIMIT 1000", gridLogs);

                MessageBox.Show("Лог полностью очищен.",
                    L.S("Готово"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка очистки лога: " + ex.Message,
                    L.S("Ошибка"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }



        public void SyncLogsToSummary()
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База не найдена."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                int total = 0;
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();
                    ApplySqlitePragma(conn);

                    using (var countCmd = new Microsoft.Data.Sqlite.SqliteCommand(
                               "SELECT COUNT(*) FROM gift_log_local WHERE synced = 0", conn))
                    {
                        total = Convert.ToInt32(countCmd.ExecuteScalar());
                    }
                }

                if (total == 0)
                {
                    MessageBox.Show(L.S("Нет логов для перемещения."), L.S("Информация"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                labelProgress.Text = $"Обработка: 0 из {total}";
                progressBar.Value = 0;
                progressBar.Maximum = total;

                int processed = 0;

                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();
                    ApplySqlitePragma(conn);

                    using (var tx = conn.BeginTransaction())
                    {
                        using var cmdSelect = new Microsoft.Data.Sqlite.SqliteCommand(@"
                        SELECT GIFTAUTHOR, GIFTTYPE, GIFTSOURCE, GIFTLVL, insert_date
                        FROM gift_log_local
                        WHERE synced = 0
                    ", conn, tx);

                        // UPSERT: временное имя; ключ без batch_id + обновляем batch_id актуальным
                        using (var cmdUpsert = new Microsoft.Data.Sqlite.SqliteCommand(@"
                        INSERT INTO player_chests (avtor, date, chest_type, value, clan_id, gos, batch_id)
                        VALUES (@avtor, @date, @chest_type, 1, @clan_id, @gos, @batch_id)
                        ON CONFLICT(avtor, date, chest_type, clan_id) DO UPDATE SET
                            value    = player_chests.value + 1,
                            gos      = excluded.gos,
                            batch_id = excluded.batch_id;
                    ", conn, tx))
                        {
                            var pAvtor = cmdUpsert.Parameters.Add("@avtor", Microsoft.Data.Sqlite.SqliteType.Text);
                            var pDate = cmdUpsert.Parameters.Add("@date", Microsoft.Data.Sqlite.SqliteType.Text);
                            var pType = cmdUpsert.Parameters.Add("@chest_type", Microsoft.Data.Sqlite.SqliteType.Text);
                            var pCl = cmdUpsert.Parameters.Add("@clan_id", Microsoft.Data.Sqlite.SqliteType.Integer);
                            var pGos = cmdUpsert.Parameters.Add("@gos", Microsoft.Data.Sqlite.SqliteType.Integer);
                            var pBatch = cmdUpsert.Parameters.Add("@batch_id", Microsoft.Data.Sqlite.SqliteType.Text);
                            cmdUpsert.Prepare();

                            using (var reader = cmdSelect.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string user = reader["GIFTAUTHOR"] as string ?? "Unknown";
                                    string type = reader["GIFTTYPE"]?.ToString() ?? "";
                                    string source = reader["GIFTSOURCE"]?.ToString() ?? "";
                                    int level = GetIntValue(reader["GIFTLVL"]);
                                    string date = Convert.ToDateTime(reader["insert_date"]).ToString("yyyy-MM-dd");

                                    string chestType = GiftCondition.GetChestCategory(type, source, level);
                                    if (chestType != null)
                                    {
                                        // 🔹 ПОДМЕНА при вставке в сводную
                                        string avtorToWrite = ResolveAvtorRepresentative(conn, user, date, chestType, Form1.CurrentClan.Id, tx);

                                        pAvtor.Value = avtorToWrite;
                                        pDate.Value = date;
                                        pType.Value = chestType;
                                        pCl.Value = Form1.CurrentClan.Id;
                                        pGos.Value = Form1.CurrentClan.GOS;
                                        pBatch.Value = currentBatchId;

                                        cmdUpsert.ExecuteNonQuery();

                                        processed++;
                                        if (processed % 5 == 0 || processed == total)
                                        {
                                            int percent = (int)((double)processed / total * 100);
                                            progressBar.Value = processed;
                                            labelProgress.Text = $"Обработка: {processed} из {total} ({percent}%)";
                                            System.Windows.Forms.Application.DoEvents();
                                        }
                                    }
                                }
                            }

                            using (var cmdUpdate = new Microsoft.Data.Sqlite.SqliteCommand(
                                       "UPDATE gift_log_local SET synced = 1 WHERE synced = 0", conn, tx))
                            {
                                cmdUpdate.ExecuteNonQuery();
                            }

                            tx.Commit();
                        }
                    }
                }

                labelProgress.Text = "Перемещение завершено.";
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка перемещения: {ex.Message}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                labelProgress.Text = "Ошибка";
            }
        }

        private static void ApplySqlitePragma(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            connection.DefaultTimeout = 30;
            using (var pragma = connection.CreateCommand())
            {
                pragma.CommandText = @"
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;
                PRAGMA temp_store=MEMORY;
                PRAGMA cache_size=10000;
            ";
                pragma.ExecuteNonQuery();
            }
        }

        private void InitializeSummaryTab()
        {
            var tabSummary = new TabPage("Сводная таблица");

            gridSummary = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false
            };

            AddTextBoxColumn(gridSummary, "avtor", "Автор", 120);
            AddTextBoxColumn(gridSummary, "date", "Дата", 100);
            AddTextBoxColumn(gridSummary, "chest_type", "Тип сундука", 150);
            AddTextBoxColumn(gridSummary, "value", "Количество", 80);
            AddTextBoxColumn(gridSummary, "clan_id", "Clan ID", 70);
            AddTextBoxColumn(gridSummary, "gos", "GOS", 60);
            AddTextBoxColumn(gridSummary, "batch_id", "Сессия", 100);

            tabSummary.Controls.Add(gridSummary);

            var panelButtons = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Padding = new Padding(10)
            };

            // Панель архивации до даты
            dtArchiveTo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Location = new Point(120, 12),
                Size = new Size(120, 30)
            };

            var lbl = new Label
            {
                Text = "В архив до (вкл.):",
                Location = new Point(10, 16),
                AutoSize = true
            };

            chkArchiveOnlyCurrentClan = new CheckBox
            {
                Text = "Только текущий клан",
                Location = new Point(250, 14),
                AutoSize = true,
                Checked = true
            };

            btnArchiveMove = new Button
            {
                Text = "Перенести в архив →",
                Location = new Point(410, 10),
                Size = new Size(180, 35),
                BackColor = Color.FromArgb(121, 85, 72),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnArchiveMove.FlatAppearance.BorderSize = 0;
            btnArchiveMove.Cursor = Cursors.Hand;


            var btnSave = new Button
            {
                Text = "Сохранить изменения",
                Location = new Point(610, 10),
                Size = new Size(150, 35),
                BackColor = Color.FromArgb(33, 150, 243),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Cursor = Cursors.Hand;


            Button btnLoadFromCloud = new Button
            {
                Text = "<-- Загрузить сводную с сервера",
                Location = new Point(770, 10),
                Size = new Size(220, 35),
                BackColor = Color.FromArgb(150, 80, 45),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnLoadFromCloud.FlatAppearance.BorderSize = 0;
            btnLoadFromCloud.Cursor = Cursors.Hand;

            var btnUpload = new Button
            {
                Text = "Выгрузить на сервер -->",
                Location = new Point(1000, 10),
                Size = new Size(220, 35),
                BackColor = Color.FromArgb(242, 133, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnUpload.FlatAppearance.BorderSize = 0;
            btnUpload.Cursor = Cursors.Hand;

            panelButtons.Controls.Add(lbl);
            panelButtons.Controls.Add(dtArchiveTo);
            panelButtons.Controls.Add(chkArchiveOnlyCurrentClan);
            panelButtons.Controls.Add(btnArchiveMove);
            panelButtons.Controls.Add(btnSave);
            panelButtons.Controls.Add(btnLoadFromCloud);
            panelButtons.Controls.Add(btnUpload);

            tabSummary.Controls.Add(panelButtons);
            tabControl.TabPages.Add(tabSummary);

            btnSave.Click += (s, e) => SaveGridToDatabase(gridSummary, "player_chests");
            btnArchiveMove.Click += (s, e) =>
            {
                var cutoff = dtArchiveTo.Value.Date;
                bool onlyClan = chkArchiveOnlyCurrentClan.Checked;
                ArchiveSummaryUpToDate(cutoff, onlyClan);
            };
            btnLoadFromCloud.Click += async (s, e) =>
            {
                if (!ClanService.IsInternetAvailable())
                {
                    MessageBox.Show(L.S("Нет интернета."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                try
                {
                    int days = ReadUploadDaysCountOrDefault();
                    using var client = new HttpClient();
                    var url = $"https://api.chests.example/api/chests.php?action=get_chests&clanId={Form1.CurrentClan.Id}&days={days}";
                    using var response = await client.GetAsync(url);
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show($"Ошибка HTTP: {response.StatusCode}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    using var jsonDoc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
                    if (jsonDoc.RootElement.TryGetProperty("data", out var data))
                    {
                        var table = (DataTable)gridSummary.DataSource;
                        table.Rows.Clear(); // 🔹 Чистим локальную таблицу

                        foreach (var item in data.EnumerateArray())
                        {
                            table.Rows.Add(
                                GetString(item, "avtor"),
                                GetString(item, "date"),
                                GetString(item, "chest_type"),
                                GetInt(item, "value", 0),
                                GetInt(item, "clan_id", 0),
                                GetInt(item, "gos", 0),
                                GetString(item, "batch_id")
                            );
                        }

                        MessageBox.Show($"Загружено {data.GetArrayLength()} записей.", L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        ApplySynonyms();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка загрузки: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            btnUpload.Click += async (s, e) =>
            {
                if (!ClanService.IsInternetAvailable())
                {
                    MessageBox.Show(L.S("Нет интернета."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Берём настройку (дефолт 7) и считаем границы
                int days = ReadUploadDaysCountOrDefault();
                var today = DateTime.Today;
                var from = today.AddDays(-(days - 1)).ToString("yyyy-MM-dd");
                var to = today.ToString("yyyy-MM-dd");

                // Текущее отображение на экране (то, что ты реально видишь/подмененное синонимами)
                var summaryTable = (DataTable)gridSummary.DataSource;

                // Собираем ТОЛЬКО НЕ УДАЛЁННЫЕ строки за окно days
                var chests = new List<object>();
                foreach (DataRow row in summaryTable.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;                   // ВАЖНО: никакого доступа к Original для удалённых
                    if (!RowDateWithinWindow(row["date"], days)) continue;                // дополнительная защита на клиенте

                    string avtor = row["avtor"]?.ToString()?.Trim();
                    string datev = row["date"]?.ToString()?.Trim();
                    string type = row["chest_type"]?.ToString()?.Trim();
                    if (string.IsNullOrEmpty(avtor) || string.IsNullOrEmpty(datev) || string.IsNullOrEmpty(type)) continue;

                    chests.Add(new
                    {
                        avtor,
                        date = datev,
                        chest_type = type,
                        value = GetIntValue(row["value"]),
                        clanId = Form1.CurrentClan.Id,
                        gos = Form1.CurrentClan.GOS,
                        batch_id = string.IsNullOrWhiteSpace(row["batch_id"]?.ToString()) ? currentBatchId : row["batch_id"].ToString().Trim()
                    });
                }

                if (chests.Count == 0)
                {
                    MessageBox.Show($"Нечего выгружать за период {from} — {to}.", L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                try
                {
                    using var client = new HttpClient();
                    var payload = new StringContent(System.Text.Json.JsonSerializer.Serialize(chests, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8, "application/json");
                    using var response = await client.PostAsync("https://api.chests.example/api/chests.php", payload);

                    if (response.IsSuccessStatusCode)
                    {
                        MarkSessionAsUploaded();
                        MessageBox.Show($"Сводная за {from} — {to} успешно выгружена. Записей: {chests.Count}.", L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        var responseText = await response.Content.ReadAsStringAsync();
                        MessageBox.Show($"Ошибка: {responseText}", L.S("Ошибка выгрузки"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка сети: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }

        private void InitializeArchiveTab()
        {
            var tabArchive = new TabPage("Архив");

            // 1) Таблица архива
            gridArchive = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false
            };

            AddTextBoxColumn(gridArchive, "avtor", "Автор", 120);
            AddTextBoxColumn(gridArchive, "date", "Дата", 100);
            AddTextBoxColumn(gridArchive, "chest_type", "Тип", 150);
            AddTextBoxColumn(gridArchive, "value", "Кол-во", 80);
            AddTextBoxColumn(gridArchive, "clan_id", "Clan ID", 70);
            AddTextBoxColumn(gridArchive, "gos", "GOS", 60);
            AddTextBoxColumn(gridArchive, "batch_id", "Сессия", 100);
            AddTextBoxColumn(gridArchive, "archived_at", "Архивирован", 130);

            tabArchive.Controls.Add(gridArchive);

            // 2) Нижняя панель кнопок
            var panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Padding = new Padding(10)
            };

            var btnLoad = new Button
            {
                Text = "Загрузить архив",
                Location = new Point(10, 10),
                Size = new Size(150, 35)
            };

            var btnSave = new Button
            {
                Text = "Сохранить архив",
                Location = new Point(170, 10),
                Size = new Size(150, 35),
                BackColor = Color.FromArgb(33, 150, 243),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;

            var btnRestore = new Button
            {
                Text = "Восстановить архив",
                Location = new Point(330, 10),
                Size = new Size(180, 35),
                BackColor = Color.FromArgb(76, 175, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnRestore.FlatAppearance.BorderSize = 0;

            var btnClearArchive = new Button
            {
                Text = "Очистить архив",
                Location = new Point(520, 10),
                Size = new Size(150, 35),
                BackColor = Color.FromArgb(244, 67, 54),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnClearArchive.FlatAppearance.BorderSize = 0;

            panelBottom.Controls.Add(btnLoad);
            panelBottom.Controls.Add(btnSave);
            panelBottom.Controls.Add(btnRestore);
            panelBottom.Controls.Add(btnClearArchive);
            tabArchive.Controls.Add(panelBottom);
            tabControl.TabPages.Add(tabArchive);

            // === События ===
            btnLoad.Click += (s, e) =>
            {
                LoadTable("SELECT * FROM player_chests_archive ORDER BY archived_at DESC LIMIT 1000", gridArchive);
            };

            btnSave.Click += (s, e) =>
            {
                SaveGridToDatabase(gridArchive, "player_chests_archive");
            };


            btnRestore.Click += (s, e) => RestoreArchiveToSummary();

            btnClearArchive.Click += (s, e) => ClearArchiveTable();
        }

        private void RestoreArchiveToSummary()
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База данных не найдена."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var dr = MessageBox.Show(
                "Восстановить весь архив обратно в сводную таблицу?\n\n" +
                "Записи будут перенесены из player_chests_archive в player_chests.\n" +
                "Если в архиве есть дубли по avtor + date + chest_type + clan_id, они будут суммированы.",
                L.S("Подтверждение"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (dr != DialogResult.Yes)
                return;

            try
            {
                int archiveRows = 0;

                using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();
                    EnsureUpsertSchemaForChests(conn);
                    EnsureArchiveSchema(conn);

                    using (var tx = conn.BeginTransaction())
                    {
                        // 1) Проверяем, есть ли что восстанавливать
                        using (var countCmd = new SqliteCommand("SELECT COUNT(*) FROM player_chests_archive;", conn, tx))
                        {
                            archiveRows = Convert.ToInt32(countCmd.ExecuteScalar());
                        }

                        if (archiveRows == 0)
                        {
                            tx.Rollback();
                            MessageBox.Show("Архив пуст.", L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        // 2) Существующие ключи: складываем value
                        using (var updateExisting = new SqliteCommand(@"
                            UPDATE player_chests
                            SET
                                value = value + (
                                    SELECT SUM(a.value)
                                    FROM player_chests_archive a
                                    WHERE a.avtor = player_chests.avtor
                                      AND a.date = player_chests.date
                                      AND a.chest_type = player_chests.chest_type
                                      AND a.clan_id = player_chests.clan_id
                                ),
                                gos = (
                                    SELECT MAX(a.gos)
                                    FROM player_chests_archive a
                                    WHERE a.avtor = player_chests.avtor
                                      AND a.date = player_chests.date
                                      AND a.chest_type = player_chests.chest_type
                                      AND a.clan_id = player_chests.clan_id
                                ),
                                batch_id = (
                                    SELECT MAX(a.batch_id)
                                    FROM player_chests_archive a
                                    WHERE a.avtor = player_chests.avtor
                                      AND a.date = player_chests.date
                                      AND a.chest_type = player_chests.chest_type
                                      AND a.clan_id = player_chests.clan_id
                                )
                            WHERE EXISTS (
                                SELECT 1
                                FROM player_chests_archive a
                                WHERE a.avtor = player_chests.avtor
                                  AND a.date = player_chests.date
                                  AND a.chest_type = player_chests.chest_type
                                  AND a.clan_id = player_chests.clan_id
                            );
                        ", conn, tx))
                        {
                            updateExisting.ExecuteNonQuery();
                        }

                        // 3) Новые ключи: вставляем суммированные значения
                        using (var insertMissing = new SqliteCommand(@"
                            INSERT INTO player_chests (avtor, date, chest_type, value, clan_id, gos, batch_id)
                            SELECT
                                a.avtor,
                                a.date,
                                a.chest_type,
                                SUM(a.value) AS value,
                                a.clan_id,
                                MAX(a.gos) AS gos,
                                MAX(a.batch_id) AS batch_id
                            FROM player_chests_archive a
                            WHERE NOT EXISTS (
                                SELECT 1
                                FROM player_chests p
                                WHERE p.avtor = a.avtor
                                  AND p.date = a.date
                                  AND p.chest_type = a.chest_type
                                  AND p.clan_id = a.clan_id
                            )
                            GROUP BY
                                a.avtor,
                                a.date,
                                a.chest_type,
                                a.clan_id;
                        ", conn, tx))
                        {
                            insertMissing.ExecuteNonQuery();
                        }

                        // 4) Очищаем архив
                        using (var deleteArchive = new SqliteCommand("DELETE FROM player_chests_archive;", conn, tx))
                        {
                            deleteArchive.ExecuteNonQuery();
                        }

                        tx.Commit();
                    }

                    // Не обязательно, но можно сразу сжать файл после массовой операции
                    using (var vacuum = new SqliteCommand("VACUUM;", conn))
                    {
                        try { vacuum.ExecuteNonQuery(); } catch { }
                    }
                }

                // 5) Обновляем обе таблицы на экране
                LoadTable("SELECT * FROM player_chests ORDER BY date DESC, avtor", gridSummary);
                LoadTable("SELECT * FROM player_chests_archive ORDER BY archived_at DESC LIMIT 1000", gridArchive);

                MessageBox.Show(
                    $"Архив восстановлен.\nИсходных строк архива было: {archiveRows}.\nДубли по avtor + date + chest_type + clan_id суммированы.",
                    L.S("Готово"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка восстановления архива: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ClearArchiveTable()
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База данных не найдена."), L.S("Ошибка"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var dr = MessageBox.Show(
                "Полностью очистить архив?\n\n" +
                "Это удалит все записи из player_chests_archive без возможности отмены.",
                L.S("Подтверждение"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (dr != DialogResult.Yes)
                return;

            try
            {
                using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();

                    using (var delCmd = new SqliteCommand("DELETE FROM player_chests_archive;", conn))
                    {
                        delCmd.ExecuteNonQuery();
                    }

                    // На всякий случай сжимаем файл после массового удаления
                    using (var vacuumCmd = new SqliteCommand("VACUUM;", conn))
                    {
                        try { vacuumCmd.ExecuteNonQuery(); } catch { /* ignore */ }
                    }
                }

                LoadTable("SELECT * FROM player_chests_archive ORDER BY archived_at DESC LIMIT 1000", gridArchive);

                MessageBox.Show("Архив полностью очищен.",
                    L.S("Готово"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка очистки архива: " + ex.Message,
                    L.S("Ошибка"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }



        private void ArchiveSummaryUpToDate(DateTime inclusiveDate, bool onlyCurrentClan)
        {
            if (!File.Exists(dbPath))
            {
                MessageBox.Show(L.S("База данных не найдена."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                var cutoff = inclusiveDate.ToString("yyyy-MM-dd");
                int clan = Form1.CurrentClan.Id;

                using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                {
                    conn.Open();
                    EnsureArchiveSchema(conn);

                    // сколько записей подходит под условие
                    string whereClan = onlyCurrentClan ? "WHERE date <= @cutoff AND value > 0 AND clan_id = @clan" : "WHERE date <= @cutoff AND value > 0";


                    int count;
                    using (var countCmd = new SqliteCommand(
                        $"SELECT COUNT(*) FROM player_chests {whereClan};", conn))
                    {
                        countCmd.Parameters.AddWithValue("@cutoff", cutoff);
                        if (onlyCurrentClan) countCmd.Parameters.AddWithValue("@clan", clan);
                        count = Convert.ToInt32(countCmd.ExecuteScalar());
                    }

                    if (count == 0)
                    {
                        MessageBox.Show(L.S("Нет записей для архивации по выбранной дате."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    using var tx = conn.BeginTransaction();

                    // Переносим в архив (UPSERT)
                    using (var ins = new SqliteCommand($@"
                        INSERT INTO player_chests_archive (avtor, date, chest_type, value, clan_id, gos, batch_id, archived_at)
                        SELECT avtor, date, chest_type, value, clan_id, gos, batch_id, strftime('%Y-%m-%d %H:%M:%S','now')
                        FROM player_chests
                        {whereClan}
                        ON CONFLICT(avtor, date, chest_type, clan_id) DO UPDATE SET
                            value       = player_chests_archive.value + excluded.value,
                            gos         = excluded.gos,
                            batch_id    = excluded.batch_id,
                            archived_at = excluded.archived_at;
                    ", conn, tx))
                    {
                        ins.Parameters.AddWithValue("@cutoff", cutoff);
                        if (onlyCurrentClan) ins.Parameters.AddWithValue("@clan", clan);
                        ins.ExecuteNonQuery();
                    }

                    using (var del = new SqliteCommand($@"
                        DELETE FROM player_chests {whereClan};", conn, tx))
                    {
                        del.Parameters.AddWithValue("@cutoff", cutoff);
                        if (onlyCurrentClan) del.Parameters.AddWithValue("@clan", clan);
                        del.ExecuteNonQuery();
                    }

                    tx.Commit();
                }

                LoadTable("SELECT * FROM player_chests ORDER BY date DESC, avtor", gridSummary);
                LoadTable("SELECT * FROM player_chests_archive ORDER BY archived_at DESC LIMIT 1000", gridArchive);
                MessageBox.Show("Перенос завершён. До даты: " + cutoff + ".",
                                L.S("Готово"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка архивации: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static async Task<bool> UploadSummaryTableAsync(DataTable summaryTable)
        {
            if (!ClanService.IsInternetAvailable())
            {
                return false;
            }

            // Берём настройку (дефолт 7) и считаем границы
            int days = ReadUploadDaysCountOrDefault();

            // Собираем ТОЛЬКО НЕ УДАЛЁННЫЕ строки за окно days
            var chests = new List<object>();
            foreach (DataRow row in summaryTable.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;                   // ВАЖНО: никакого доступа к Original для удалённых
                if (!RowDateWithinWindow(row["date"], days)) continue;                // дополнительная защита на клиенте

                string avtor = row["avtor"]?.ToString()?.Trim();
                string datev = row["date"]?.ToString()?.Trim();
                string type = row["chest_type"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(avtor) || string.IsNullOrEmpty(datev) || string.IsNullOrEmpty(type)) continue;

                chests.Add(new
                {
                    avtor,
                    date = datev,
                    chest_type = type,
                    value = GetIntValue(row["value"]),
                    clanId = Form1.CurrentClan.Id,
                    gos = Form1.CurrentClan.GOS,
                    batch_id = row["batch_id"]?.ToString()?.Trim() ?? string.Empty
                });
            }

            if (chests.Count == 0) return false;

            try
            {
                using var client = new HttpClient();
                var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(chests, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, "application/json");
                using var response = await client.PostAsync("https://api.chests.example/api/chests.php", content);

                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private void InitializeSynonymsTab()
        {
            var tabSynonyms = new TabPage("Синонимы");

            gridSynonyms = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false
            };

            AddTextBoxColumn(gridSynonyms, "avtor_false", "Псевдоним", 150);
            AddTextBoxColumn(gridSynonyms, "avtor", "Настоящее имя", 150);

            tabSynonyms.Controls.Add(gridSynonyms);

            var panelButtons = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Padding = new Padding(10)
            };

            var btnSave = new Button
            {
                Text = "Сохранить изменения",
                Location = new Point(10, 10),
                Size = new Size(150, 35)
            };

            var btnRefresh = new Button
            {
                Text = "Обновить синонимы",
                Location = new Point(170, 10),
                Size = new Size(150, 35)
            };

            var btnLoadFromServer = new Button
            {
                Text = "Загрузить синонимы",
                Location = new Point(550, 10),
                Size = new Size(150, 35)
            };

            var btnUploadToServer = new Button
            {
                Text = "Выгрузить синонимы",
                Location = new Point(710, 10),
                Size = new Size(150, 35)
            };

            btnSave.BackColor = Color.FromArgb(33, 150, 243);
            btnSave.ForeColor = Color.White;
            btnRefresh.BackColor = Color.FromArgb(33, 150, 243);
            btnRefresh.ForeColor = Color.White;
            btnLoadFromServer.BackColor = Color.FromArgb(33, 150, 243);
            btnLoadFromServer.ForeColor = Color.White;
            btnUploadToServer.BackColor = Color.FromArgb(255, 152, 0);
            btnUploadToServer.ForeColor = Color.White;

            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnRefresh.FlatStyle = FlatStyle.Flat;
            btnRefresh.FlatAppearance.BorderSize = 0;
            btnLoadFromServer.FlatStyle = FlatStyle.Flat;
            btnLoadFromServer.FlatAppearance.BorderSize = 0;
            btnUploadToServer.FlatStyle = FlatStyle.Flat;
            btnUploadToServer.FlatAppearance.BorderSize = 0;

            btnSave.Cursor = Cursors.Hand;
            btnRefresh.Cursor = Cursors.Hand;
            btnLoadFromServer.Cursor = Cursors.Hand;
            btnUploadToServer.Cursor = Cursors.Hand;

            panelButtons.Controls.AddRange(new Control[] { btnSave, btnRefresh, btnLoadFromServer, btnUploadToServer });
            tabSynonyms.Controls.Add(panelButtons);
            gridSynonyms.DataError += (s, e) => e.ThrowException = false;

            // Авто-заполнение новых строк синонимов (чтобы не было DBNull)
            gridSynonyms.DefaultValuesNeeded += (s, e) =>
            {
                if (gridSynonyms.Columns.Contains("avtor_false"))
                    e.Row.Cells["avtor_false"].Value = "";
                if (gridSynonyms.Columns.Contains("avtor"))
                    e.Row.Cells["avtor"].Value = "";
            };

            tabControl.TabPages.Add(tabSynonyms);

            btnSave.Click += (s, e) =>
            {
                SaveGridToDatabase(gridSynonyms, "synonyms_local");
                ApplySynonyms();
            };

            btnRefresh.Click += (s, e) => { ApplySynonyms(); };
            btnLoadFromServer.Click += async (s, e) =>
            {
                if (!ClanService.IsInternetAvailable())
                {
                    MessageBox.Show(L.S("Нет интернета."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                try
                {
                    SaveGridToDatabase(gridSynonyms, "synonyms_local");
                    var list = await SynonymService.LoadFromServerAsync(Form1.CurrentClan.Id);

                    // Проверяем новые синонимы
                    var localSynonyms = new List<SynonymService.Synonym>();
                    using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                    {
                        conn.Open();
                        var cmd = new SqliteCommand("SELECT avtor_false, avtor FROM synonyms_local", conn);
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                            localSynonyms.Add(new SynonymService.Synonym { FalseName = r["avtor_false"].ToString(), TrueName = r["avtor"].ToString() });
                    }

                    var localHash = new HashSet<string>();
                    foreach (var synonym in localSynonyms)
                        localHash.Add($"{synonym.FalseName}|{synonym.TrueName}");

                    int newCount = 0;
                    var table = (DataTable)gridSynonyms.DataSource;
                    foreach (var synonym in list)
                    {
                        string key = $"{synonym.FalseName}|{synonym.TrueName}";
                        if (!localHash.Contains(key))
                        {
                            // Новый — добавляем
                            table.Rows.Add(synonym.FalseName, synonym.TrueName);
                            newCount++;
                        }
                    }

                    if (newCount > 0)
                    {
                        SaveGridToDatabase(gridSynonyms, "synonyms_local");
                    }

                    MessageBox.Show($"Добавлено {newCount} новых синонимов из {list.Count}.", L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);

                    ApplySynonyms();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка загрузки: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            btnUploadToServer.Click += async (s, e) =>
            {
                if (!ClanService.IsInternetAvailable())
                {
                    MessageBox.Show(L.S("Нет интернета."), L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    SaveGridToDatabase(gridSynonyms, "synonyms_local");

                    var serverHashSet = await SynonymService.GetServerSynonymsHashAsync(Form1.CurrentClan.Id);
                    var localSynonyms = new List<SynonymService.Synonym>();

                    // Читаем локальные синонимы из БД
                    using (var conn = new SqliteConnection($"Data Source={dbPath};"))
                    {
                        conn.Open();
                        var cmd = new SqliteCommand("SELECT avtor_false, avtor FROM synonyms_local", conn);
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            localSynonyms.Add(new SynonymService.Synonym
                            {
                                FalseName = r["avtor_false"].ToString(),
                                TrueName = r["avtor"].ToString(),
                            });
                        }
                    }

                    var newSynonyms = new List<SynonymService.Synonym>();

                    foreach (var local in localSynonyms)
                    {
                        string key = $"{local.FalseName}|{local.TrueName}";
                        if (!serverHashSet.Contains(key))
                        {
                            newSynonyms.Add(local);
                        }
                    }

                    if (newSynonyms.Count == 0)
                    {
                        MessageBox.Show(L.S("Все синонимы уже синхронизированы."), L.S("Информация"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    var (success, message, count) = await SynonymService.UploadToServerAsync(newSynonyms, Form1.CurrentClan.Id, Form1.CurrentClan.GOS);

                    if (success)
                    {
                        MessageBox.Show($"Выгружено {count} синонимов.\n{message}", L.S("Успех"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Не удалось выгрузить: {message}", L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка выгрузки: " + ex.Message, L.S("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }
    }
}
