/*
 * Wraps a chest-tracking web API over HTTP. It fetches clans by serial and recent chests as JSON,
 * posts chest uploads and clan edits, and downloads or uploads named JSON files, all through one
 * shared static HttpClient. The read methods turn a top-level "data" array into ClanData or
 * PlayerChest objects using the GetInt and GetString helpers, which match names case-insensitively
 * and fall back to defaults. Most methods swallow errors and return an empty list, null or false,
 * while UploadChestsAsync throws a wrapped exception instead.
 */
using ChestMaster.Models;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ChestMaster.Services
{
    public static class ApiClient
    {
        /// <summary>
        /// One instance is reused by every method here, so requests share its connection pool.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private const string BaseUrl = "https://chest-tracker.example/api/chests.php";
        private const string BaseUrlClans = "https://chest-tracker.example/api/clans.php";
        /// <summary>
        /// A non-success status, a missing "data" property or any exception all produce an empty
        /// list, so an empty result does not tell failure apart from having no clans.
        /// </summary>
        public static async Task<List<ClanData>> GetClansBySerialAsync(string serial)
        {
            try
            {
                var response = await client.GetAsync($"https://chest-tracker.example/api/chests.php?action=get_clans&serial={serial}");
                if (!response.IsSuccessStatusCode)
                    return new List<ClanData>();

                var stream = await response.Content.ReadAsStreamAsync();
                // The document is disposed when the method ends, so every value is copied into
                // ClanData objects inside this block while the elements are still valid.
                using var doc = await JsonDocument.ParseAsync(stream);

                if (doc.RootElement.TryGetProperty("data", out var dataElement))
                {
                    var clans = new List<ClanData>();
                    // EnumerateArray throws if "data" is not an array, and the catch below turns
                    // that into an empty list.
                    foreach (var clanJson in dataElement.EnumerateArray())
                    {
                        // Missing or wrongly typed values fall back: MiniImage and PinCode get
                        // fixed strings, DeleteOldChestsAfterDays gets 365, the integer fields get
                        // 0 and the other strings stay null. The mixed-case names such as "id" and
                        // "Abbreviation" still match because the lookup ignores case.
                        clans.Add(new ClanData
                        {
                            Id = GetInt(clanJson, "id", 0),
                            GOS = GetInt(clanJson, "gos", 0),
                            Abbreviation = GetString(clanJson, "Abbreviation"),
                            Name = GetString(clanJson, "Name"),
                            Visibility = GetInt(clanJson, "Visibility", 0),
                            Secret = GetInt(clanJson, "Secret", 0),
                            MiniImage = GetString(clanJson, "MiniImage") ?? "/images/img1.jpg",
                            PinCode = GetString(clanJson, "PinCode") ?? "0000000000",
                            Serial1 = GetString(clanJson, "Serial1"),
                            Serial2 = GetString(clanJson, "Serial2"),
                            Serial3 = GetString(clanJson, "Serial3"),
                            Serial4 = GetString(clanJson, "Serial4"),
                            Keywords = GetString(clanJson, "Keywords"),
                            Description = GetString(clanJson, "Description"),
                            DeleteOldChestsAfterDays = GetInt(clanJson, "DeleteOldChestsAfterDays", 365)
                        });
                    }
                    return clans;
                }
            }
            catch (Exception)
            {
            }
            return new List<ClanData>();
        }
        /// <summary>
        /// For example, clanId 5 with the default days gives the query
        /// action=get_chests&amp;clanId=5&amp;days=7, and a serial is appended only when it is
        /// non-empty.
        /// </summary>
        public static async Task<List<PlayerChest>> GetRecentChestsAsync(int clanId, int days = 7, string serial = null)
        {
            try
            {
                string url = $"{BaseUrl}?action=get_chests&clanId={clanId}&days={days}";
                if (!string.IsNullOrEmpty(serial))
                    url += $"&serial={serial}";

                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    using var doc = await JsonDocument.ParseAsync(stream);

                    if (doc.RootElement.TryGetProperty("data", out var dataElement))
                    {
                        var chests = new List<PlayerChest>();
                        foreach (var chestElement in dataElement.EnumerateArray())
                        {
                            // Unlike the clan reader, every string field here defaults to ""
                            // rather than null.
                            chests.Add(new PlayerChest
                            {
                                Avtor = GetString(chestElement, "Avtor") ?? "",
                                Date = GetString(chestElement, "Date") ?? "",
                                ChestType = GetString(chestElement, "ChestType") ?? "",
                                Value = GetInt(chestElement, "Value", 0),
                                ClanId = GetInt(chestElement, "ClanId", 0),
                                GOS = GetInt(chestElement, "GOS", 0),
                                BatchId = GetString(chestElement, "BatchId") ?? ""
                            });
                        }
                        return chests;
                    }
                }
            }
            catch (Exception)
            {
            }
            return new List<PlayerChest>();
        }
        /// <summary>
        /// Serializes an anonymous object holding the action, the serial and the whole chest list,
        /// with no naming policy, so chest properties keep their C# names. Any failure, including
        /// the status exception thrown inside the try, is rethrown as a new Exception whose message
        /// embeds the inner message.
        /// </summary>
        public static async Task UploadChestsAsync(List<PlayerChest> chests, string serial)
        {
            try
            {
                var payload = new
                {
                    action = "upload_chests",
                    serial = serial,
                    chests = chests
                };

                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(BaseUrl, content);

                if (!response.IsSuccessStatusCode)
                {
                    // The response body goes into the message so the server's explanation reaches
                    // the caller.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Ошибка ({response.StatusCode}): {errorContent}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Не удалось отправить данные: {ex.Message}");
            }
        }
        /// <summary>
        /// Only the id, abbreviation, name, keywords, description and four serials are sent, so
        /// fields such as PinCode or Visibility are not changed through this call. It posts to the
        /// clans endpoint, returns true only on a success status and turns any exception into
        /// false.
        /// </summary>
        public static async Task<bool> UpdateClanAsync(ClanData clan, string serial)
        {
            try
            {
                var payload = new
                {
                    action = "update_clan",
                    serial = serial,
                    clan = new
                    {
                        id = clan.Id,
                        Abbreviation = clan.Abbreviation,
                        Name = clan.Name,
                        Keywords = clan.Keywords,
                        Description = clan.Description,
                        Serial1 = clan.Serial1,
                        Serial2 = clan.Serial2,
                        Serial3 = clan.Serial3,
                        Serial4 = clan.Serial4
                    }
                };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(BaseUrlClans, content);
                if (response.IsSuccessStatusCode)
                    return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the body text on success, and null on a non-success status or an exception;
        /// fileName is inserted into the path exactly as given.
        /// </summary>
        public static async Task<string> DownloadFileAsStringAsync(string fileName)
        {
            try
            {
                var url = $"https://chest-tracker.example/assets/json/{fileName}";
                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStringAsync();
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Sends the serial, file name and content as form-urlencoded fields, not JSON, and reports
        /// only whether the status was a success.
        /// </summary>
        public static async Task<bool> UploadFileAsStringAsync(string fileName, string content, string serial)
        {
            try
            {
                var values = new Dictionary<string, string>
                {
                    { "serial", serial },
                    { "filename", fileName },
                    { "content", content }
                };
                var urlencoded = new FormUrlEncodedContent(values);
                var response = await client.PostAsync("https://chest-tracker.example/api/upload_json.php", urlencoded);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Scans the properties in order and returns on the first case-insensitive name match. A
        /// matching value that is not a JSON number gives the default instead of continuing the
        /// scan, so {"ID":"7"} yields 0. GetInt32 throws for numbers such as 1.5 or values outside
        /// int range, and the caller's catch then discards the whole result.
        /// </summary>
        private static int GetInt(JsonElement element, string propertyName, int defaultValue = 0)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (prop.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.Value.ValueKind == JsonValueKind.Number ? prop.Value.GetInt32() : defaultValue;
                }
            }
            return defaultValue;
        }
        /// <summary>
        /// Uses the same first-match rule. Non-string values, including JSON null and numbers, give
        /// null, and strings are trimmed, so "  ABC " becomes "ABC".
        /// </summary>
        private static string GetString(JsonElement element, string propertyName)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (prop.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString()?.Trim() : null;
                }
            }
            return null;
        }
    }
}
