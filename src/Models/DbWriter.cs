/*
 * Writes gift-log rows into the SQLite database at Paths.DbPath and reads back the latest
 * player_chests batch, opening a fresh connection for each operation. Before each insert the
 * author name is mapped through a synonym dictionary loaded from synonyms_local and cached in
 * static fields. The cache is rebuilt when it is over ten seconds old or when the database file's
 * write time has moved past the one recorded at the last load.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Collections.Generic;

namespace ChestMaster.Models
{
    public static class DbWriter
    {
        /// <summary>
        /// Serializes cache refreshes so only one thread at a time rebuilds and swaps the
        /// dictionary.
        /// </summary>
        private static readonly object _synonymLock = new object();

        /// <summary>
        /// Maps a misread author name to its correct form, ignoring case; each successful reload
        /// replaces it as a whole instead of editing it in place.
        /// </summary>
        private static Dictionary<string, string> _synonyms = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both timestamps start at MinValue, so the first call always loads; they advance only
        /// after a successful read, so a failed load is retried on the next call.
        /// </summary>
        private static DateTime _lastLoadTime = DateTime.MinValue;
        private static DateTime _lastDbWriteTime = DateTime.MinValue;

        /// <summary>
        /// Загружает синонимы из Local-таблицы в память, если кеш устарел.
        /// </summary>
        private static void EnsureSynonymsLoaded()
        {
            // Example: after a load at 12:00:00 with no later writes to the file, a call at
            // 12:00:05 returns at once and one at 12:00:11 reloads.
            lock (_synonymLock)
            {
                // Кеш ещё свежий — выходим
                if ((DateTime.Now - _lastLoadTime).TotalSeconds < 10 &&
                    File.GetLastWriteTime(Paths.DbPath) <= _lastDbWriteTime)
                    return;

                // Any exception while reading leaves the previous dictionary and both timestamps
                // as they were.
                try
                {
                    var newDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    using var conn = new SqliteConnection($"Data Source={Paths.DbPath};");
                    conn.Open();

                    using var cmd = new SqliteCommand("SELECT avtor_false, avtor FROM synonyms_local", conn);
                    using var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        string falseName = reader["avtor_false"]?.ToString()?.Trim();
                        string trueName  = reader["avtor"]?.ToString()?.Trim();

                        // Rows with a blank false name are skipped, and when the same name appears
                        // twice (ignoring case) the first row read wins. A null correct name maps
                        // the entry to itself.
                        if (!string.IsNullOrWhiteSpace(falseName) && !newDict.ContainsKey(falseName))
                            newDict[falseName] = trueName ?? falseName;
                    }

                    // The map is filled in a separate dictionary and assigned at the end, so
                    // lookups never see a half-filled map.
                    _synonyms      = newDict;
                    _lastLoadTime  = DateTime.Now;
                    _lastDbWriteTime = File.GetLastWriteTime(Paths.DbPath);
                }
                catch
                {
                    // при ошибке — оставляем старый синоним-кеш
                }
            }
        }

        /// <summary>Нормализует имя автора по таблице синонимов</summary>
        private static string ResolveAuthorSynonym(string author)
        {
            // Blank input returns "Unknown" without touching the cache.
            if (string.IsNullOrWhiteSpace(author))
                return "Unknown";

            EnsureSynonymsLoaded();

            // Lookup uses the trimmed input, and a name absent from the table is returned trimmed
            // but otherwise unchanged.
            if (_synonyms.TryGetValue(author.Trim(), out var trueName))
                return trueName;

            return author.Trim();
        }

        public static void InsertGiftLogLocal(
            string fullRecognition,
            string giftType,
            string giftAuthor,
            string giftSource,
            int giftLvl,
            int monthNumber,
            int weekNumber,
            int firstDay)
        {
            // The author goes through the synonym map, null text arguments are stored as
            // "Unknown", and the numeric arguments are stored as passed.
            var normalizedAuthor = ResolveAuthorSynonym(giftAuthor);

            using var conn = new SqliteConnection($"Data Source={Paths.DbPath};");
            conn.Open();

            using var cmd = new SqliteCommand(@"
                INSERT INTO gift_log_local 
                (FullRecognition, GIFTTYPE, GIFTAUTHOR, GIFTSOURCE, GIFTLVL, MonthNumber, week, FirstDay)
                VALUES (@FullRecognition, @GIFTTYPE, @GIFTAUTHOR, @GIFTSOURCE, @GIFTLVL, @MonthNumber, @week, @FirstDay)", conn);

            cmd.Parameters.AddWithValue("@FullRecognition", fullRecognition ?? "Unknown");
            cmd.Parameters.AddWithValue("@GIFTTYPE",        giftType        ?? "Unknown");
            cmd.Parameters.AddWithValue("@GIFTAUTHOR",      normalizedAuthor ?? "Unknown");
            cmd.Parameters.AddWithValue("@GIFTSOURCE",      giftSource      ?? "Unknown");
            cmd.Parameters.AddWithValue("@GIFTLVL",         giftLvl);
            cmd.Parameters.AddWithValue("@MonthNumber",     monthNumber);
            cmd.Parameters.AddWithValue("@week",            weekNumber);
            cmd.Parameters.AddWithValue("@FirstDay",        firstDay);

            // Inserts a single row with no explicit transaction.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the batch id of the player_chests row with the highest rowid, together with all
        /// rows that share that id.
        /// </summary>
        public static (string BatchId, DataTable Table) LoadLastBatchSummary()
        {
            string batchId;

            using (var conn = new SqliteConnection($"Data Source={Paths.DbPath};"))
            {
                conn.Open();
                using var cmd = new SqliteCommand(
                    "SELECT batch_id FROM player_chests ORDER BY rowid DESC LIMIT 1", conn);
                // With no rows or a null batch_id, the id falls back to the current time in
                // yyyyMMdd-HHmmss form, and the second query then selects only rows carrying that
                // exact string.
                batchId = cmd.ExecuteScalar()?.ToString() ?? DateTime.Now.ToString("yyyyMMdd-HHmmss");
            }

            var table = new DataTable();

            using (var conn = new SqliteConnection($"Data Source={Paths.DbPath};"))
            {
                conn.Open();
                using var cmd = new SqliteCommand(
                    "SELECT * FROM player_chests WHERE batch_id = @batch", conn);
                cmd.Parameters.AddWithValue("@batch", batchId);

                using var reader = cmd.ExecuteReader();
                // DataTable.Load takes its columns from the result set, so the table mirrors
                // whatever columns player_chests has.
                table.Load(reader);
            }

            return (batchId, table);
        }
    }
}
