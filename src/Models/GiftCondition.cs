/*
 * Maps a recognized gift type, source and level to a chest category, using rules read once from
 * the JSON file at Paths.GiftConditionsPath. The static constructor loads the giftMetadata array
 * on first use of the class. Any load problem is written to the console and leaves an empty rule
 * list, so every lookup then returns null. GetChestCategory walks the rules in file order and
 * returns the category of the first match, comparing trimmed, lower-cased text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ChestMaster.Models
{
    public static class GiftCondition
    {
        // Внутренний формат правила
        private class Rule
        {
            public string Category { get; set; } = "";
            public string   Field  { get; set; } = ""; // "GIFTTYPE" или "GIFTSOURCE"
            /// <summary>
            /// Used by GIFTTYPE rules, and by GIFTSOURCE rules whose Values list is null or empty.
            /// </summary>
            public string   Value  { get; set; }
            public List<string> Values { get; set; }   // список для GIFTSOURCE
            public int?   Level    { get; set; }
        }

        // Обёртка для десериализации из JSON
        private class RulesContainer
        {
            public List<Rule> giftMetadata { get; set; } = new();
        }

        /// <summary>
        /// Replaced rather than appended to, and loaded only in the static constructor, so changes
        /// to the file are not picked up by a running process.
        /// </summary>
        private static List<Rule> _rules;

        static GiftCondition()
        {
            _rules = new List<Rule>();
            LoadRules();
        }

        private static void LoadRules()
        {
            string filePath = Paths.GiftConditionsPath;

            try
            {
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("Файл условий не найден: " + filePath);
                    return;
                }

                var json = File.ReadAllText(filePath);
                // Case-insensitive binding lets keys such as "field" or "FIELD" fill Field and the
                // other rule properties.
                var opts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // Десериализуем сразу контейнер
                var container = JsonSerializer.Deserialize<RulesContainer>(json, opts);
                if (container?.giftMetadata != null)
                {
                    _rules = container.giftMetadata;
                    Console.WriteLine($"Загружено {_rules.Count} правил из giftMetadata.");
                }
                else
                {
                    Console.WriteLine("Поле 'giftMetadata' не найдено или пусто.");
                    _rules = new List<Rule>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка загрузки условий: " + ex.Message);
                _rules = new List<Rule>();
            }
        }

        /// <summary>
        /// Returns null when no rule matches. Example: with rules [GIFTSOURCE, Values
        /// ["Crypt","Citadel"], Level 0 → A] and [GIFTTYPE, "Epic", Level 10 → B], the call
        /// ("epic", " citadel ", 10) returns A, because the first rule already matches.
        /// </summary>
        public static string GetChestCategory(string type, string source, int level)
        {
            string normalizedType   = NormalizeString(type);
            string normalizedSource = NormalizeString(source);

            // A rule whose Field is neither GIFTTYPE nor GIFTSOURCE leaves matchTypeOrSrc false
            // and never matches.
            foreach (var rule in _rules)
            {
                bool matchTypeOrSrc = false;
                // A rule without Level (or with Level 0) matches any level; a rule with Level 5
                // matches only level 5.
                bool matchLevel = !rule.Level.HasValue || rule.Level.Value == 0 || rule.Level.Value == level;

                // Сопоставляем Field
                if (rule.Field.Equals("GIFTTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    matchTypeOrSrc = normalizedType == NormalizeString(rule.Value);
                }
                else if (rule.Field.Equals("GIFTSOURCE", StringComparison.OrdinalIgnoreCase))
                {
                    // A non-empty Values list takes precedence, and Value is then ignored for this
                    // rule.
                    if (rule.Values != null && rule.Values.Count > 0)
                    {
                        // Множественное значение
                        matchTypeOrSrc = rule.Values
                            .Select(NormalizeString)
                            .Contains(normalizedSource);
                    }
                    else if (!string.IsNullOrEmpty(rule.Value))
                    {
                        // Единичный
                        matchTypeOrSrc = normalizedSource == NormalizeString(rule.Value);
                    }
                }

                // Если нашли совпадения — возвращаем категорию
                if (matchTypeOrSrc && matchLevel)
                {
                    return rule.Category;
                }
            }

            return null; // Ничего не найдено
        }

        private static string NormalizeString(string value)
        {
            // Null becomes empty, so a null type matches a GIFTTYPE rule only when that rule's
            // Value is null, empty or whitespace. ToLower uses the current culture.
            return (value ?? "").Trim().ToLower();
        }
    }
}
