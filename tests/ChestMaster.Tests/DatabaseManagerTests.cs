/*
 * Drives the database manager form through its four grids: gift log, synonyms, summary and
 * archive. Each test seeds the local tables through Db, builds the form and presses its buttons by
 * caption, then checks the tables and the messages collected in ui.Boxes. Grid and Table reach the
 * form's private grid fields by reflection and return the DataTable bound to each, so row edits
 * made there go through the same save paths as user edits. Form1.CurrentClan supplies the clan id
 * and GOS stamped on new rows. Server tests use a random clan id so repeated runs do not collide.
 */
using System.Data;
using System.Reflection;
using System.Text.Json;
using ChestMaster.Models;
using Xunit;

namespace ChestMaster.Tests
{
    public class DatabaseManagerTests
    {
        /// <summary>
        /// Looks a grid up by its private field name; the cast fails if the field is renamed or
        /// holds another control type.
        /// </summary>
        private static DataGridView Grid(DatabaseManagerForm form, string name) => (DataGridView)Ui.Field(form, name);
        /// <summary>
        /// Assumes each grid is bound directly to a DataTable, so edits to it are what the save
        /// buttons persist.
        /// </summary>
        private static DataTable Table(DatabaseManagerForm form, string name) => (DataTable)Grid(form, name).DataSource;
        /// <summary>
        /// Dates in the chest tables are compared as yyyy-MM-dd strings, so today's rows are seeded
        /// in that format.
        /// </summary>
        private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

        [Fact]
        public void TheFourTabsLoadTheirTables()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Db.Log("Редкий сундук", "ALEX", "Склеп", 20);
                Db.Exec("INSERT INTO synonyms_local (avtor_false, avtor, clan_id, gos) VALUES (@p0, @p1, 0, 0)", "ALEKS", "ALEX");
                Db.Chest("player_chests", "ALEX", Today, "Склеп_15", 2, 0);
                Db.Chest("player_chests_archive", "BORIS", "2026-01-01", "Склеп_15", 4, 0);
                Ui.StartElsewhere();

                var form = new DatabaseManagerForm();

                // Each grid is filled as soon as the form is constructed; no load button is
                // pressed.
                Assert.Equal("ALEX", Table(form, "gridLogs").Rows[0]["GIFTAUTHOR"]);
                Assert.Equal("ALEKS", Table(form, "gridSynonyms").Rows[0]["avtor_false"]);
                Assert.Equal(2L, Convert.ToInt64(Table(form, "gridSummary").Rows[0]["value"]));
                Assert.Equal("BORIS", Table(form, "gridArchive").Rows[0]["avtor"]);
                // Loading the four tabs raises no message box.
                Assert.Empty(ui.Boxes);
            });
        }

        [Fact]
        public void MoveToSummaryFilesUnsyncedLogsByCategoryAndMarksThemSynced()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                // As the chests tab saves them: rules without a level get "Level": 0 (any level).
                var conditions = Paths.GiftConditionsPath;
                // Rewrites gift_conditions.json through the GiftConditions model, then invokes the
                // private static LoadRules so the classification below uses the rewritten rules
                // rather than any cached earlier.
                File.WriteAllText(conditions, JsonSerializer.Serialize(JsonSerializer.Deserialize<GiftConditions>(File.ReadAllText(conditions))));
                typeof(GiftCondition).GetMethod("LoadRules", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                // Rows created by the move are stamped with clan id 7 and GOS 3.
                Form1.CurrentClan = new ClanData { Id = 7, GOS = 3 };
                Db.Log("Редкий сундук", "ALEX", "Лес", 20);
                Db.Log("Сундук Склепа", "BORIS", "Склеп", 15);
                Db.Log("Сундук Склепа", "BORIS", "Склеп", 15);
                Db.Log("Золотой сундук", "BORIS", "Кузница", 10);
                Db.Log("Сундук", "CLARA", "Лес", 1);
                // CLARA's level-1 log is marked synced, so the move must skip it.
                Db.Exec("UPDATE gift_log_local SET synced = 1 WHERE GIFTAUTHOR = 'CLARA'");
                // This log carries its own timestamp, so its summary row is dated 2026-01-06.
                Db.Log("Сундук", "CLARA", "Склеп", 20, "2026-01-06 10:00:00");
                // An existing "Boris" row for Склеп_15. The two unsynced BORIS crypt logs are
                // added to it, giving 1 + 2 = 3 under the row's original spelling.
                Db.Chest("player_chests", "Boris", "2026-01-05", "Склеп_15", 1, 7);
                var form = new DatabaseManagerForm();

                Ui.Click(Grid(form, "gridLogs").Parent, "Переместить в сводную →");

                // ALEX's rare chest, BORIS's forge chest and CLARA's level-20 crypt each give a
                // value of 1 in their category; the skipped synced log adds nothing.
                Assert.Equal(new[]
                {
                    "ALEX|2026-01-05|Редкие_сундуки|1|7|3",
                    "BORIS|2026-01-05|Склепы_и_кузницы|1|7|3",
                    "Boris|2026-01-05|Склеп_15|3|7|3",
                    "CLARA|2026-01-06|Склепы_и_кузницы|1|7|3",
                }, Db.Rows("SELECT avtor, date, chest_type, value, clan_id, gos FROM player_chests ORDER BY avtor, chest_type"));
                // After the move, every log row is marked synced, so a second move would add
                // nothing.
                Assert.Equal(new[] { "0" }, Db.Rows("SELECT COUNT(*) FROM gift_log_local WHERE synced = 0"));
                // The summary grid is reloaded with the four resulting rows.
                Assert.Equal(4, Table(form, "gridSummary").Rows.Count);
                Assert.Empty(ui.Boxes);
            });
        }

        [Fact]
        public void SavingTheLogWritesEditedAddedAndDeletedRows()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Db.Log("Сундук", "ALEX", "Склеп", 15);
                Db.Log("Сундук", "BORIS", "Склеп", 15);
                var form = new DatabaseManagerForm();
                var logs = Table(form, "gridLogs");

                // Editing one row, deleting another and adding a third covers the update, delete
                // and insert paths of a single save.
                logs.Select("GIFTAUTHOR = 'ALEX'")[0]["GIFTLVL"] = 20;
                logs.Select("GIFTAUTHOR = 'BORIS'")[0].Delete();
                var added = logs.NewRow();
                added["GIFTAUTHOR"] = "CLARA"; added["GIFTTYPE"] = "Редкий сундук"; added["GIFTSOURCE"] = "Кузница"; added["GIFTLVL"] = 5;
                logs.Rows.Add(added);
                Ui.Click(Grid(form, "gridLogs").Parent, "Сохранить изменения");

                // One save reports once, whatever mix of changes it wrote.
                Assert.Equal("Изменения сохранены.", ui.Boxes.Single());
                Assert.Equal(new[] { "ALEX|Склеп|20", "CLARA|Кузница|5" },
                    Db.Rows("SELECT GIFTAUTHOR, GIFTSOURCE, GIFTLVL FROM gift_log_local ORDER BY GIFTAUTHOR"));
            });
        }

        [Fact]
        public void ClearLogEmptiesTheLogOnlyWhenConfirmed()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Db.Log("Сундук", "ALEX", "Склеп", 15);
                var form = new DatabaseManagerForm();
                var page = Grid(form, "gridLogs").Parent;

                // Answering No to the confirmation leaves the log row in place.
                ui.Answer = DialogResult.No;
                Ui.Click(page, "Очистить лог");
                Assert.Equal(new[] { "1" }, Db.Rows("SELECT COUNT(*) FROM gift_log_local"));

                ui.Answer = DialogResult.Yes;
                // With Yes, the table is emptied and the bound grid is cleared too.
                Ui.Click(page, "Очистить лог");
                Assert.Equal("Лог полностью очищен.", ui.Boxes.Last());
                Assert.Equal(new[] { "0" }, Db.Rows("SELECT COUNT(*) FROM gift_log_local"));
                Assert.Equal(0, Table(form, "gridLogs").Rows.Count);
            });
        }

        [Fact]
        public void SynonymsSaveAndApplyToTheLogAndTheMergedSummary()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Form1.CurrentClan = new ClanData { Id = 7, GOS = 3 };
                // Two existing mappings: OLD will be deleted and EDIT retargeted to Y.
                Db.Exec("INSERT INTO synonyms_local (avtor_false, avtor, clan_id, gos) VALUES ('OLD', 'GONE', 7, 3), ('EDIT', 'X', 7, 3)");
                Db.Log("Сундук", "ALEKS", "Склеп", 15);
                // ALEX and ALEKS both have Склеп_15 rows for today, so once ALEKS maps to ALEX the
                // summary shows one merged row.
                Db.Chest("player_chests", "ALEX", Today, "Склеп_15", 2, 7);
                Db.Chest("player_chests", "ALEKS", Today, "Склеп_15", 3, 7);
                var form = new DatabaseManagerForm();
                var synonyms = Table(form, "gridSynonyms");

                synonyms.Select("avtor_false = 'OLD'")[0].Delete();
                synonyms.Select("avtor_false = 'EDIT'")[0]["avtor"] = "Y";
                // Column order is avtor_false, then avtor.
                synonyms.Rows.Add("ALEKS", "ALEX");
                Ui.Click(Grid(form, "gridSynonyms").Parent, "Сохранить изменения");

                // Saved rows take clan 7 and GOS 3 from CurrentClan.
                Assert.Equal(new[] { "ALEKS|ALEX|7|3", "EDIT|Y|7|3" },
                    Db.Rows("SELECT avtor_false, avtor, clan_id, gos FROM synonyms_local ORDER BY avtor_false"));
                // After the save, the log grid shows the mapped author ALEX for the ALEKS entry.
                Assert.Equal("ALEX", Table(form, "gridLogs").Rows[0]["GIFTAUTHOR"]);
                var summary = Table(form, "gridSummary");
                // The merged summary row sums the two: 2 + 3 = 5.
                Assert.Equal("ALEX|5", summary.Rows[0]["avtor"] + "|" + summary.Rows[0]["value"]);

                // Saved, the merged sum replaces both rows, so a new load does not add ALEKS again.
                Ui.Click(Grid(form, "gridSummary").Parent, "Сохранить изменения");
                // Saving the merged grid replaces both stored rows with the single summed one.
                Assert.Equal(1, summary.Rows.Count);
                Assert.Equal(new[] { "ALEX|5" }, Db.Rows("SELECT avtor, value FROM player_chests"));
            });
        }

        [Fact]
        public void SynonymsUploadToAndLoadFromTheServer()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                // A random clan id keeps this run's rows apart from other runs on the shared
                // server.
                int clan = new Random().Next(100000, 900000);
                Form1.CurrentClan = new ClanData { Id = clan, GOS = 2 };
                Db.Exec("INSERT INTO synonyms_local (avtor_false, avtor, clan_id, gos) VALUES ('ALEKS', 'ALEX', @p0, 2)", clan);
                var form = new DatabaseManagerForm();
                var page = Grid(form, "gridSynonyms").Parent;

                Ui.Click(page, "Выгрузить синонимы");
                ui.Box("Выгружено 1 синонимов.");
                // A second upload finds nothing new to send.
                Ui.Click(page, "Выгрузить синонимы");
                ui.Box("Все синонимы уже синхронизированы.");

                // Deleting locally and downloading into a fresh form restores the one mapping
                // under the same clan id.
                Db.Exec("DELETE FROM synonyms_local");
                form = new DatabaseManagerForm();
                Ui.Click(Grid(form, "gridSynonyms").Parent, "Загрузить синонимы");
                ui.Box("Добавлено 1 новых синонимов из 1.");
                Assert.Equal(new[] { $"ALEKS|ALEX|{clan}" }, Db.Rows("SELECT avtor_false, avtor, clan_id FROM synonyms_local"));
            });
        }

        [Fact]
        public void SavingTheSummaryUpsertsEditsAndDeletesRemovedRows()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Form1.CurrentClan = new ClanData { Id = 7, GOS = 3 };
                Db.Chest("player_chests", "ALEX", Today, "Склеп_15", 2, 7);
                Db.Chest("player_chests", "BORIS", Today, "Склеп_15", 3, 7);
                var form = new DatabaseManagerForm();
                var summary = Table(form, "gridSummary");

                summary.Select("avtor = 'ALEX'")[0]["value"] = 9;
                summary.Select("avtor = 'BORIS'")[0].Delete();
                // Column order is avtor, date, chest_type, value, clan_id, gos, batch_id; the
                // empty batch id is filled in on save.
                summary.Rows.Add("CLARA", Today, "Редкие_сундуки", 1, 7, 3, "");
                Ui.Click(Grid(form, "gridSummary").Parent, "Сохранить изменения");

                // The two upserts are the edited ALEX row and the new CLARA row; the deleted BORIS
                // row is removed.
                Assert.Equal("Сводная сохранена. Upsert: 2, пропущено: 0.", ui.Boxes.Single());
                // ALEX keeps the batch id it was seeded with, while CLARA's new row gets the
                // form's currentBatchId.
                Assert.Equal(new[] { $"ALEX|9|b1", $"CLARA|1|{form.currentBatchId}" },
                    Db.Rows("SELECT avtor, value, batch_id FROM player_chests ORDER BY avtor"));
            });
        }

        [Fact]
        public void ArchiveUpToADateMovesTheCurrentClanOrAllClans()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Form1.CurrentClan = new ClanData { Id = 7, GOS = 3 };
                Db.Chest("player_chests", "ALEX", "2026-01-01", "Склеп_15", 2, 7);
                Db.Chest("player_chests", "ALEX", "2026-01-03", "Склеп_15", 2, 7);
                Db.Chest("player_chests", "BORIS", "2026-01-01", "Склеп_15", 3, 8);
                // An archive row already exists for ALEX on 2026-01-01, so moving the matching
                // summary row adds to it rather than creating a second row.
                Db.Chest("player_chests_archive", "ALEX", "2026-01-01", "Склеп_15", 5, 7);
                var form = new DatabaseManagerForm();
                var page = Grid(form, "gridSummary").Parent;
                ((DateTimePicker)Ui.Field(form, "dtArchiveTo")).Value = new DateTime(2026, 1, 2);

                // With the current-clan box checked and the end date 2026-01-02, only ALEX's
                // clan-7 row from 2026-01-01 moves, making 5 + 2 = 7. The 2026-01-03 row and clan
                // 8 stay.
                Ui.Click(page, "Перенести в архив →");
                Assert.Equal("Перенос завершён. До даты: 2026-01-02.", ui.Boxes.Last());
                Assert.Equal(new[] { "ALEX|2026-01-01|7|7" }, Db.Rows("SELECT avtor, date, value, clan_id FROM player_chests_archive"));

                ((CheckBox)Ui.Field(form, "chkArchiveOnlyCurrentClan")).Checked = false;
                // With the box unchecked, all clans are moved, so BORIS's clan-8 row follows. The
                // 2026-01-03 row is still after the end date and stays.
                Ui.Click(page, "Перенести в архив →");
                Assert.Equal(new[] { "ALEX|2026-01-03" }, Db.Rows("SELECT avtor, date FROM player_chests"));
                Assert.Equal(new[] { "ALEX|7|7", "BORIS|3|8" }, Db.Rows("SELECT avtor, value, clan_id FROM player_chests_archive ORDER BY avtor"));
                Assert.Equal(2, Table(form, "gridArchive").Rows.Count);
            });
        }

        [Fact]
        public void SummaryUploadsToAndLoadsFromTheServerAndTellsAnUploadedSession()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                int clan = new Random().Next(100000, 900000);
                Form1.CurrentClan = new ClanData { Id = clan, GOS = 3 };
                Db.Chest("player_chests", "ALEX", Today, "Склеп_15", 2, clan);
                // A 2020 row that is not uploaded; loading back below yields only ALEX.
                Db.Chest("player_chests", "OLD", "2020-01-01", "Склеп_15", 2, clan);
                var form = new DatabaseManagerForm();
                var page = Grid(form, "gridSummary").Parent;

                Ui.Click(page, "Выгрузить на сервер -->");
                ui.Box("Сводная за");
                // The upload records the form's batch id against the clan in uploaded_batches.
                Assert.Equal(new[] { form.currentBatchId + "|" + clan }, Db.Rows("SELECT batch_id, clan_id FROM uploaded_batches"));

                Db.Exec("DELETE FROM player_chests");
                form = new DatabaseManagerForm();
                Ui.Click(Grid(form, "gridSummary").Parent, "<-- Загрузить сводную с сервера");
                ui.Box("Загружено 1 записей.");
                var row = Table(form, "gridSummary").Rows[0];
                Assert.Equal($"ALEX|{Today}|2|{clan}", $"{row["avtor"]}|{row["date"]}|{row["value"]}|{row["clan_id"]}");

                // Three uploaded batches one second apart, with ids in the same yyyyMMdd-HHmmss
                // shape. A new form then raises exactly one message starting with "Сессия '".
                for (int s = 0; s < 3; s++)
                    Db.Exec("INSERT OR REPLACE INTO uploaded_batches (batch_id, clan_id) VALUES (@p0, @p1)", DateTime.Now.AddSeconds(s).ToString("yyyyMMdd-HHmmss"), clan);
                ui.Boxes.Clear();
                new DatabaseManagerForm();
                Assert.StartsWith("Сессия '", Assert.Single(ui.Boxes));
            });
        }

        [Fact]
        public void ArchiveTabLoadsSavesRestoresSummedAndClears()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                Db.Chest("player_chests", "ALEX", "2026-01-01", "Склеп_15", 2, 7);
                Db.Chest("player_chests_archive", "ALEX", "2026-01-01", "Склеп_15", 5, 7);
                Db.Chest("player_chests_archive", "BORIS", "2026-01-01", "Склеп_15", 1, 7);
                var form = new DatabaseManagerForm();
                var page = Grid(form, "gridArchive").Parent;

                // Added after the form was built, so it only appears once the archive is reloaded,
                // bringing the count to 3.
                Db.Chest("player_chests_archive", "CLARA", "2026-01-01", "Склеп_15", 4, 7);
                Ui.Click(page, "Загрузить архив");
                var archive = Table(form, "gridArchive");
                Assert.Equal(3, archive.Rows.Count);
                archive.Select("avtor = 'CLARA'")[0].Delete();
                archive.Select("avtor = 'BORIS'")[0]["value"] = 6;
                Ui.Click(page, "Сохранить архив");
                // After CLARA's row is deleted, the save reports two upserts, for ALEX and the
                // edited BORIS.
                Assert.Equal("Архив сохранён. Upsert: 2, пропущено: 0.", ui.Boxes.Last());

                // Restoring adds archive values into the summary (ALEX 2 + 5 = 7, BORIS 6) and
                // then empties the archive.
                Ui.Click(page, "Восстановить архив");
                Assert.StartsWith("Архив восстановлен.", ui.Boxes.Last());
                Assert.Equal(new[] { "ALEX|7", "BORIS|6" }, Db.Rows("SELECT avtor, value FROM player_chests ORDER BY avtor"));
                Assert.Equal(new[] { "0" }, Db.Rows("SELECT COUNT(*) FROM player_chests_archive"));

                // Clearing is checked with a fresh row, so an already-empty table cannot pass by
                // accident.
                Db.Chest("player_chests_archive", "DASHA", "2026-01-01", "Склеп_15", 1, 7);
                Ui.Click(page, "Очистить архив");
                Assert.Equal("Архив полностью очищен.", ui.Boxes.Last());
                Assert.Equal(new[] { "0" }, Db.Rows("SELECT COUNT(*) FROM player_chests_archive"));
            });
        }
    }
}
