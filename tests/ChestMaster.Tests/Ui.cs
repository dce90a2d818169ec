/*
 * Helpers shared by the tests: Db reads and writes the program's SQLite file, and Ui runs each
 * test body on a single STA thread that lives for the whole run. Run queues the body on that
 * thread, starts a 50 ms timer that answers message boxes and file dialogs while the body pumps
 * messages, then disposes every open form and rethrows any failure on the caller's thread.
 * FreshSettings resets the settings folder, config and current clan before a test builds its
 * forms. The reflection helpers Field, SetField and Call reach private members, and All and Click
 * walk control trees to find and press buttons by their text.
 */
using System.Diagnostics;
using System.Reflection;
using ChestMaster.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestMaster.Tests
{
    /// <summary>The test database, Settings/chests.db beside the program.</summary>
    internal static class Db
    {
        private static Microsoft.Data.Sqlite.SqliteCommand Command(Microsoft.Data.Sqlite.SqliteConnection c, string sql, object[] values)
        {
            var cmd = new Microsoft.Data.Sqlite.SqliteCommand(sql, c);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }

        public static void Exec(string sql, params object[] values)
        {
            // Every call opens and closes its own connection to the file at Paths.DbPath.
            using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Paths.DbPath};");
            c.Open();
            // Both schemas are made sure of before the statement runs, so an insert works even on
            // a database Form1 has only just created; Rows does not do this.
            DatabaseManagerForm.EnsureUpsertSchemaForChests(c);
            DatabaseManagerForm.EnsureArchiveSchema(c);
            using var cmd = Command(c, sql, values);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Each row's columns joined by '|'.</summary>
        public static List<string> Rows(string sql, params object[] values)
        {
            using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Paths.DbPath};");
            c.Open();
            using var cmd = Command(c, sql, values);
            using var r = cmd.ExecuteReader();
            var rows = new List<string>();
            while (r.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.GetValue(i).ToString())));
            return rows;
        }

        /// <summary>
        /// Without a date argument a row is stamped 2026-01-05 10:00:00.
        /// </summary>
        public static void Log(string type, string author, string source, int level, string insertDate = "2026-01-05 10:00:00") =>
            Exec("INSERT INTO gift_log_local (GIFTTYPE, GIFTAUTHOR, GIFTSOURCE, GIFTLVL, insert_date) VALUES (@p0, @p1, @p2, @p3, @p4)", type, author, source, level, insertDate);

        /// <summary>
        /// The table name is placed into the SQL text, while the other values are bound; every row
        /// gets gos 1 and batch b1.
        /// </summary>
        public static void Chest(string table, string avtor, string date, string type, int value, int clan) =>
            Exec($"INSERT INTO {table} (avtor, date, chest_type, value, clan_id, gos, batch_id) VALUES (@p0, @p1, @p2, @p3, @p4, 1, 'b1')", avtor, date, type, value, clan);
    }

    /// <summary>
    /// Runs a test on its own STA thread with a fresh Settings folder, answers the message boxes
    /// and dialogs it opens, and pumps the message loop while it waits.
    /// </summary>
    internal class Ui
    {
        /// <summary>The texts of the message boxes shown so far, in order.</summary>
        public readonly List<string> Boxes = new();
        /// <summary>The button pressed in a message box that offers it (Yes for confirmations).</summary>
        public DialogResult Answer = DialogResult.Yes;
        /// <summary>Where a save dialog saves its file; null presses Cancel.</summary>
        public string? SaveAs;

        /// <summary>
        /// One UI thread for all tests: Mono's WinForms posts async continuations to the thread
        /// that first made a control, so each test's forms must live on that same thread.
        /// </summary>
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new();

        static Ui()
        {
            // The thread takes queued actions one at a time until the process ends, so tests never
            // overlap on it; being a background thread, it does not keep the process alive.
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action<Ui> test)
        {
            Exception? failure = null;
            using var done = new ManualResetEventSlim();
            // The body runs on the UI thread while the calling thread blocks on done, so
            // exceptions are caught there and carried back.
            work.Add(() =>
            {
                var ui = new Ui();
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                // Ticks are handled whenever the UI thread pumps messages, through WaitFor or
                // inside a modal loop, which is how boxes shown during the body get answered.
                timer.Tick += (s, e) => ui.AnswerDialogs();
                timer.Start();
                try { test(ui); }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    timer.Stop();
                    // The open forms are copied to a list first because disposing a form removes
                    // it from Application.OpenForms.
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    done.Set();
                }
            });
            done.Wait();
            // The failure is wrapped with its ToString text so the report keeps the stack trace
            // from the UI thread.
            if (failure != null) throw new Exception(failure.ToString(), failure);
        }

        private static string? shippedConditions;

        /// <summary>An empty Settings folder beside the program, holding the shipped gift_conditions.json.</summary>
        public static void FreshSettings(string? configJson = null)
        {
            // Tests that moved the working directory elsewhere are brought back beside the program
            // first.
            Directory.SetCurrentDirectory(Paths.BaseDir);
            // Pooled connections are cleared so no open handle keeps the database file from being
            // deleted with the rest of the folder.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            var conditions = Paths.GiftConditionsPath;
            // The conditions file is read only on the first call, before anything is deleted, and
            // every later call writes that same text back.
            shippedConditions ??= File.ReadAllText(conditions);
            // Only files directly in the Settings folder are deleted; subfolders are left.
            foreach (var file in Directory.GetFiles(Paths.SettingsDir)) File.Delete(file);
            File.WriteAllText(conditions, shippedConditions);
            if (configJson != null) File.WriteAllText(Paths.ConfigPath, configJson);
            Form1.CurrentClan = new ClanData();
            // The clan is reset and the database made sure of after the files are gone, so each
            // test starts from an empty database.
            Form1.EnsureDatabase();
        }

        /// <summary>A new empty working directory, as a start through a shortcut may give.</summary>
        public static void StartElsewhere() =>
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);

        /// <summary>
        /// The method must run on the UI thread: DoEvents lets the answering timer and the forms'
        /// own handlers run between checks. The timeout message lists the boxes seen so far.
        /// </summary>
        public void WaitFor(Func<bool> done, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waited " + seconds + " s; boxes: " + string.Join(" / ", Boxes));
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits for a message box starting with this text, and returns its text.</summary>
        public string Box(string start, int seconds = 30)
        {
            WaitFor(() => Boxes.Any(b => b.StartsWith(start)), seconds);
            // Where several boxes match, the newest one is returned.
            return Boxes.Last(b => b.StartsWith(start));
        }

        private void AnswerDialogs()
        {
            // The forms are matched by the full names of WinForms' internal dialog classes; the
            // list is copied because pressing a button closes the form.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm" && form.Visible)
                {
                    var buttons = All(form).OfType<Button>().ToList();
                    // A null SaveAs cancels the save dialog and moves on to the next form.
                    if (SaveAs == null) { buttons.First(b => b.Text == "Cancel").PerformClick(); continue; }
                    // The file name box is taken as the first plain ComboBox whose text holds no
                    // "(*." filter pattern.
                    All(form).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("(*.")).Text = SaveAs;
                    buttons.First(b => b.Text == "Save").PerformClick();
                }
                if (form.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm")
                {
                    Boxes.Add((string)Field(form, "msgbox_text"));
                    var buttons = All(form).OfType<Button>().ToList();
                    (buttons.FirstOrDefault(b => b.DialogResult == Answer) ?? buttons.FirstOrDefault(b => b.Text.Replace("&", "") == Answer.ToString()) ?? buttons.First()).PerformClick();
                }
            }
        }

        public static object Field(object target, string name)
        {
            // Base types are searched in turn, so private fields declared by a base class are
            // found as well.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>
        /// Unlike Field, no base types are walked here; the lookup runs on the runtime type alone.
        /// </summary>
        public static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

        /// <summary>The stand-in for the game's gift screen, built by stubs/setup.sh.</summary>
        public static string GiftScreen
        {
            get
            {
                // Parent directories are climbed from the program's folder until one holds a stubs
                // folder.
                var dir = new DirectoryInfo(Paths.BaseDir);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs", "game", "GiftScreen.exe");
            }
        }

        public static object Call(object target, string name, params object[] args)
        {
            // The method is found by name alone, so an overloaded name makes GetMethod throw an
            // AmbiguousMatchException.
            var m = target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return m.Invoke(target, args);
        }

        /// <summary>
        /// Controls come out depth first, each before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        /// <summary>Clicks the button with this text (the n-th one where several share it).</summary>
        public static void Click(Control root, string text, int n = 0)
        {
            // Buttons are numbered in All's depth-first order, counting only those whose text
            // matches exactly.
            var button = All(root).OfType<Button>().Where(b => b.Text == text).ElementAt(n);
            // Each enclosing tab page is selected, and the form shown further down, because
            // PerformClick raises Click only for a button that can be selected, that is, one that
            // is visible and enabled.
            for (Control c = button; c != null; c = c.Parent)
                if (c is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            var form = button.FindForm();
            if (!form.Visible) form.Show();
            // Pending messages are handled first so the shown form and the newly selected tab are
            // laid out before the click.
            Application.DoEvents();
            button.PerformClick();
        }
    }
}
