using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ChestMaster.Models
{
    public static class TextNormalization
    {
        /// <summary>
        /// Decomposes, drops combining marks, then recomposes. "é" becomes "e", and "й" becomes
        /// "и", because it decomposes into "и" plus a mark.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            var normalized = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    builder.Append(ch);
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Для БД: один и тот же логин всегда должен попадать в одну и ту же запись.
        /// </summary>
        public static string CanonicalLogin(string? input)
        {
            // The steps run in order: compatibility forms such as full-width letters are folded
            // first, then ё is replaced and marks are stripped. "  Ёжик_99!! " becomes "ЕЖИК_99".
            // Blank input, or input with nothing left, gives "UNKNOWN".
            if (string.IsNullOrWhiteSpace(input))
                return "UNKNOWN";

            var result = input.Trim();

            // Совместимые формы Unicode приводим к одному виду
            result = result.Normalize(NormalizationForm.FormKC);

            // Ё/Е -> Е
            result = result.Replace('ё', 'е').Replace('Ё', 'Е');

            // Убираем диакритику, если вдруг попалась
            result = RemoveDiacritics(result);

            // Оставляем буквы/цифры из любых языков, пробелы, точки, дефисы, подчёркивания
            result = Regex.Replace(result, @"[^\p{L}\p{Nd}\s._-]+", "");

            // Убираем двойные пробелы
            result = Regex.Replace(result, @"\s+", " ").Trim();

            // Для консистентной БД делаем upper
            result = result.ToUpperInvariant();

            return string.IsNullOrWhiteSpace(result) ? "UNKNOWN" : result;
        }

        /// <summary>
        /// Для сравнений при незначительных расхождениях регистра / пробелов.
        /// </summary>
        public static string CanonicalForCompare(string? input)
        {
            // Only trims, collapses whitespace and upper-cases. Unlike the login form it keeps
            // punctuation and ё, and blank input gives an empty string rather than "UNKNOWN".
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            return Regex.Replace(input.Trim(), @"\s+", " ").ToUpperInvariant();
        }
    }
}
