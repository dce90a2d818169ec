/*
 * Exchanges OCR name-correction pairs with a per-clan synonyms endpoint. LoadFromServerAsync reads
 * the pairs, UploadToServerAsync posts a list of them, GetServerSynonymsHashAsync turns the loaded
 * pairs into a set of joined strings for comparison, and TestConnectionAsync checks only the
 * status. All four share one static HttpClient and log requests, responses or errors to the
 * console. Failures come back as an empty list, a false tuple or false rather than as exceptions.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;

namespace ChestMaster.Services
{
    public static class SynonymService
    {
        private const string Url = "https://chest-tracker.example/api/synonyms.php";

        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler();
            return new HttpClient(handler);
        }

        /// <summary>
        /// Built once through CreateHttpClient on a default handler and shared by every call below.
        /// </summary>
        private static readonly HttpClient client = CreateHttpClient();

        // Класс для работы с синонимами
        public class Synonym
        {
            public string FalseName { get; set; } = string.Empty;  // то, что распознал OCR
            public string TrueName { get; set; } = string.Empty;   // правильное имя, которое должно быть
        }

        // Загрузка синонимов с сервера (только для текущего clan_id)
        public static async Task<List<Synonym>> LoadFromServerAsync(int clanId)
        {
            try
            {
                var response = await client.GetAsync($"{Url}?clan_id={clanId}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Ответ сервера (загрузка): {json}");
                    
                    using var jsonDoc = JsonDocument.Parse(json);
                    var root = jsonDoc.RootElement;
                    
                    // Data is read only when "success" exists and is true. GetBoolean throws if it
                    // is not a JSON boolean, and the catch then returns an empty list; a true
                    // success without "data" also falls through to an empty list.
                    if (root.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        if (root.TryGetProperty("data", out var data))
                        {
                            var synonyms = new List<Synonym>();
                            foreach (var item in data.EnumerateArray())
                            {
                                // The server names map as avtor_false to FalseName and avtor to
                                // TrueName, with null values becoming "". GetProperty throws when
                                // a row lacks either name, so one bad row empties the whole
                                // result.
                                synonyms.Add(new Synonym
                                {
                                    FalseName = item.GetProperty("avtor_false").GetString() ?? "",
                                    TrueName = item.GetProperty("avtor").GetString() ?? ""
                                });
                            }
                            return synonyms;
                        }
                    }
                    else if (root.TryGetProperty("error", out var error))
                    {
                        Console.WriteLine($"Ошибка сервера: {error.GetString()}");
                    }
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"HTTP ошибка: {response.StatusCode} - {errorContent}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка загрузки синонимов: {ex.Message}");
            }
            
            return new List<Synonym>();
        }

        // Выгрузка синонимов на сервер (с указанием clan_id и gos)
        public static async Task<(bool success, string message, int count)> UploadToServerAsync(List<Synonym> synonyms, int clanId, int gos)
        {
            try
            {
                // The upload names false_name and true_name differ from the download names. The
                // camel-case policy only lowers a leading capital, so the snake_case names pass
                // through unchanged, giving
                // {"clan_id":3,"gos":1,"synonyms":[{"false_name":…,"true_name":…}]}.
                var data = new
                {
                    clan_id = clanId,
                    gos = gos,
                    synonyms = synonyms.Select(s => new
                    {
                        false_name = s.FalseName,
                        true_name = s.TrueName
                    }).ToList()
                };

                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(data, options);
                Console.WriteLine($"Отправляемые данные: {json}");

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(Url, content);
                
                // The body is read whatever the status, so it can be logged and placed in the
                // error message.
                var responseContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"Ответ сервера: {response.StatusCode} - {responseContent}");
                
                if (response.IsSuccessStatusCode)
                {
                    using var resultDoc = JsonDocument.Parse(responseContent);
                    var root = resultDoc.RootElement;
                    
                    if (root.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        int count = 0;
                        // A missing count is reported as 0 even on success, and a non-integer
                        // count throws into the catch, which returns a false tuple.
                        if (root.TryGetProperty("count", out var countElement))
                        {
                            count = countElement.GetInt32();
                        }
                        return (true, $"Успешно выгружено {count} синонимов", count);
                    }
                    else if (root.TryGetProperty("error", out var error))
                    {
                        return (false, error.GetString() ?? "Неизвестная ошибка сервера", 0);
                    }
                }

                // Попробуем получить детали ошибки от сервера
                return (false, $"HTTP ошибка: {response.StatusCode} - {responseContent}", 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка выгрузки синонимов: {ex.Message}");
                return (false, $"Ошибка: {ex.Message}", 0);
            }
        }

        // Загрузка хэша синонимов с сервера для проверки обновлений
        public static async Task<HashSet<string>> GetServerSynonymsHashAsync(int clanId)
        {
            // Each pair becomes "False|True", so FalseName "abc" with TrueName "abd" gives
            // "abc|abd", and duplicate pairs collapse. A failed load yields an empty set, the same
            // as a clan with no synonyms.
            var serverSynonyms = await LoadFromServerAsync(clanId);
            var hash = new HashSet<string>();
            foreach (var s in serverSynonyms)
            {
                hash.Add($"{s.FalseName}|{s.TrueName}");
            }
            return hash;
        }

        // Тестирование подключения с указанным clan_id
        public static async Task<bool> TestConnectionAsync(int clanId)
        {
            try
            {
                // Only the HTTP status is checked, so a success-status reply carrying "success":
                // false still counts as connected.
                var response = await client.GetAsync($"{Url}?clan_id={clanId}");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
