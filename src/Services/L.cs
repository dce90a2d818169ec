/*
 * Looks up translated UI text. Load reads a Russian base table and, for other languages, a second
 * table from JSON files in the Languages folder beside the executable. T translates by explicit
 * key and S by a key derived from the Russian text through KeyFor; each tries the current-language
 * table, then the Russian one, then a fallback. Apply walks a Windows Forms form and replaces
 * control texts, tab page texts, tool-strip item texts and grid or list column headers with S
 * results. Until Load has run both tables are empty, so every lookup returns its fallback or its
 * input.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace ChestMaster.Services
{
    public static class L
    {
        /// <summary>
        /// Both tables ignore key case, so keys that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, string> _dict = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _ruFallback = new(StringComparer.OrdinalIgnoreCase);

        public static string CurrentLanguage { get; private set; } = "ru";

        public static void Load(string lang)
        {
            // Normalizes the code, so "  EN " becomes "en", while null or blank input selects
            // Russian.
            CurrentLanguage = string.IsNullOrWhiteSpace(lang) ? "ru" : lang.Trim().ToLowerInvariant();

            // Clearing both tables first means switching language drops every entry left from the
            // previous load.
            _ruFallback.Clear();
            _dict.Clear();

            // Всегда грузим RU как fallback
            LoadInto(_ruFallback, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "ru.json"));

            // For Russian, _dict stays empty and lookups rely only on _ruFallback.
            if (CurrentLanguage != "ru")
                LoadInto(_dict, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", $"{CurrentLanguage}.json"));
        }

        /// <summary>
        /// A missing file, invalid JSON or a JSON null leaves target unchanged, and exceptions are
        /// swallowed, so a broken file quietly degrades to fallbacks. File keys differing only in
        /// case collapse into one entry and the last one wins. Null values are stored as empty
        /// strings, which the lookups treat as absent.
        /// </summary>
        private static void LoadInto(Dictionary<string, string> target, string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (map == null) return;
                foreach (var kv in map)
                    target[kv.Key] = kv.Value ?? string.Empty;
            }
            catch
            {
            }
        }

        public static string T(string key, string? fallback = null)
        {
            // A blank key returns the fallback or an empty string, never the key.
            if (string.IsNullOrWhiteSpace(key)) return fallback ?? string.Empty;

            if (CurrentLanguage != "ru" && _dict.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v))
                return v;

            if (_ruFallback.TryGetValue(key, out var r) && !string.IsNullOrEmpty(r))
                return r;

            // When neither table has a non-empty value, the caller's fallback is used, otherwise
            // the key itself, so an untranslated key shows up as raw text.
            return fallback ?? key;
        }

        /// <summary>Перевести строку по русскому тексту (стабильный ключ по SHA1). Падает обратно на сам текст, если перевода нет.</summary>
        public static string S(string? ruText)
        {
            // Null or empty input comes back unchanged, and null stays null.
            if (string.IsNullOrEmpty(ruText)) return ruText!;
            var key = KeyFor(ruText);
            if (CurrentLanguage != "ru" && _dict.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v))
                return v;
            if (_ruFallback.TryGetValue(key, out var r) && !string.IsNullOrEmpty(r))
                return r;
            return ruText;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1 and keeps the first 10 lowercase hex characters behind
        /// "str.", giving 14-character keys. Any change to the Russian text, even in whitespace or
        /// case, produces a different key.
        /// </summary>
        public static string KeyFor(string ruText)
        {
            using var sha = SHA1.Create();
            var bytes = Encoding.UTF8.GetBytes(ruText);
            var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            return "str." + hash.Substring(0, 10);
        }

        /// <summary>Перевод всех контролов формы по русскому тексту. Соответствие ключей — через Languages/{lang}.json (ключи str.XXXX).</summary>
        public static void Apply(System.Windows.Forms.Form form)
        {
            if (form == null) return;

            if (!string.IsNullOrWhiteSpace(form.Text))
                form.Text = S(form.Text);

            // Texts are translated recursively first, and the loop below then handles item
            // collections and column headers, which are not part of Controls.
            ApplyControls(form.Controls);

            // EnumerateAllControls yields the form itself as well as every descendant, so strips
            // placed directly on the form are reached.
            foreach (var control in EnumerateAllControls(form))
            {
                switch (control)
                {
                    case System.Windows.Forms.MenuStrip menu:
                        ApplyToolStripItems(menu.Items);
                        break;
                    case System.Windows.Forms.ContextMenuStrip cm:
                        ApplyToolStripItems(cm.Items);
                        break;
                    // Catches the remaining ToolStrip types; it has to come after MenuStrip and
                    // ContextMenuStrip, because C# rejects a case already covered by an earlier
                    // one.
                    case System.Windows.Forms.ToolStrip ts:
                        ApplyToolStripItems(ts.Items);
                        break;
                    case System.Windows.Forms.DataGridView dgv:
                        ApplyDataGridView(dgv);
                        break;
                    case System.Windows.Forms.ListView lv:
                        ApplyListView(lv);
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack instead of recursion, yielding the
        /// root first; children are pushed in order and so are popped in reverse. The walk is lazy
        /// and reads the tree while Apply's loop runs.
        /// </summary>
        private static IEnumerable<System.Windows.Forms.Control> EnumerateAllControls(System.Windows.Forms.Control? root)
        {
            if (root == null) yield break;
            var stack = new Stack<System.Windows.Forms.Control>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                yield return c;
                foreach (System.Windows.Forms.Control child in c.Controls)
                    stack.Push(child);
            }
        }

        /// <summary>
        /// Recurses through child collections, and only non-blank texts are passed through S.
        /// </summary>
        private static void ApplyControls(System.Windows.Forms.Control.ControlCollection controls)
        {
            foreach (System.Windows.Forms.Control c in controls)
            {
                if (!string.IsNullOrWhiteSpace(c.Text))
                    c.Text = S(c.Text);

                if (c.HasChildren)
                    ApplyControls(c.Controls);

                // The TabPages collection is walked explicitly, so each page's text and children
                // are translated here as well.
                if (c is System.Windows.Forms.TabControl tc)
                {
                    foreach (System.Windows.Forms.TabPage tp in tc.TabPages)
                    {
                        if (!string.IsNullOrWhiteSpace(tp.Text))
                            tp.Text = S(tp.Text);
                        if (tp.HasChildren)
                            ApplyControls(tp.Controls);
                    }
                }
            }
        }

        private static void ApplyToolStripItems(System.Windows.Forms.ToolStripItemCollection items)
        {
            foreach (System.Windows.Forms.ToolStripItem it in items)
            {
                if (!string.IsNullOrWhiteSpace(it.Text))
                    it.Text = S(it.Text);

                // Recurses into submenus only when they contain items.
                if (it is System.Windows.Forms.ToolStripDropDownItem dd && dd.DropDownItems.Count > 0)
                    ApplyToolStripItems(dd.DropDownItems);
            }
        }

        /// <summary>
        /// Only header texts change and cell values are left alone; exceptions are swallowed so one
        /// failing grid does not stop the rest of Apply.
        /// </summary>
        private static void ApplyDataGridView(System.Windows.Forms.DataGridView dgv)
        {
            try
            {
                foreach (System.Windows.Forms.DataGridViewColumn col in dgv.Columns)
                {
                    if (!string.IsNullOrWhiteSpace(col.HeaderText))
                        col.HeaderText = S(col.HeaderText);
                }
            }
            catch
            {
            }
        }

        private static void ApplyListView(System.Windows.Forms.ListView lv)
        {
            try
            {
                foreach (System.Windows.Forms.ColumnHeader ch in lv.Columns)
                {
                    if (!string.IsNullOrWhiteSpace(ch.Text))
                        ch.Text = S(ch.Text);
                }

                // A context menu assigned to a ListView is not a child control, so the tree walk
                // would not reach it and it is handled here.
                if (lv.ContextMenuStrip != null)
                    ApplyToolStripItems(lv.ContextMenuStrip.Items);
            }
            catch
            {
            }
        }
    }
}
