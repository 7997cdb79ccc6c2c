/*
 * Checks a license key and exchange UID against a list downloaded from a license server and keeps
 * the accepted license in a JSON file beside the executable. ValidateLicenseAsync fetches the list
 * with retries, then searches it for an entry whose key and UID both match, checking that entry's
 * active flag and expiry date. On success it returns a LicenseData built from the caller's inputs
 * and the server's expiry. SaveLicenseAsync, LoadLicenseAsync, DeleteLicense,
 * HasActiveLicenseAsync and GetLicenseInfoAsync all work on that one local file through
 * _licenseFilePath. The local checks read only the file's stored expiry and do not contact the
 * server.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BingXTrader
{
    public class LicenseManager
    {
        private const string LicenseFileName = "licenses.json";
        /// <summary>
        /// Expression-bodied, so every read calls ProtectedUrls.GetLicenseServerUrl again instead
        /// of caching the result.
        /// </summary>
        private static string LicenseServerUrl => ProtectedUrls.GetLicenseServerUrl();
        private const bool DeveloperMode = false;
        private const string LocalLicensesFile = "test_licenses.json";

        private readonly string _licenseFilePath;
        private readonly HttpClient _httpClient;

        public LicenseManager()
        {
            // The file path is built from the application base directory, not the working
            // directory, so the file location does not depend on how the program was started.
            _licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseFileName);
            // Each LicenseManager owns one HttpClient. The 90-second timeout applies to each
            // attempt separately, so three timed-out attempts plus the 2 s and 4 s waits can take
            // about 276 s in total.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(90) // Увеличиваем таймаут до 90 секунд
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "BingXTrader/2.0");
        }

        /// <summary>
        /// Проверка наличия действующей лицензии
        /// </summary>
        public async Task<bool> HasActiveLicenseAsync()
        {
            try
            {
                // Only the local file is consulted. Neither the server nor the stored key and UID
                // are rechecked, so a saved file whose expiry is still in the future counts as
                // active.
                if (!File.Exists(_licenseFilePath))
                    return false;

                var license = await LoadLicenseAsync();
                if (license == null)
                    return false;

                // Проверяем срок действия
                if (license.ExpiryDate < DateTime.Now)
                    return false;

                return true;
            }
            catch
            {
                // Any failure while reading or comparing is reported as "no license" rather than
                // thrown.
                return false;
            }
        }

        /// <summary>
        /// Валидация лицензии
        /// </summary>
        public async Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey, string bingxUid)
        {
            try
            {
                // The request is a plain GET on the server URL. The key and UID are not sent; the
                // whole license list is downloaded and searched locally.
                var serverResult = await ValidateLicenseOnServerAsync(LicenseServerUrl, licenseKey, bingxUid);
                return serverResult;
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Ошибка проверки лицензии: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Проверка лицензии на сервере с несколькими попытками
        /// </summary>
        private async Task<LicenseValidationResult> ValidateLicenseOnServerAsync(string url, string licenseKey, string bingxUid)
        {
            const int maxRetries = 3;
            const int retryDelayMs = 2000;
            Exception? lastException = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Each attempt issues a fresh GET. A response, successful or not, ends the
                    // loop without any further retry.
                    var response = await _httpClient.GetAsync(url);

                    // A non-success HTTP status returns at once without retrying. Only exceptions
                    // lead to another attempt.
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        return new LicenseValidationResult
                        {
                            IsValid = false,
                            ErrorMessage = $"Ошибка подключения к серверу лицензий. Код: {(int)response.StatusCode}\n\nПожалуйста, обратитесь в техподдержку."
                        };
                    }

                    // The body is decoded as UTF-8 whatever charset the response declares.
                    var responseBytes = await response.Content.ReadAsByteArrayAsync();
                    var content = Encoding.UTF8.GetString(responseBytes);

                    return await ValidateLicenseFromJsonAsync(content, licenseKey, bingxUid);
                }
                catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException || ex.Message.Contains("timeout"))
                {
                    lastException = ex;
                    if (attempt < maxRetries)
                    {
                        // Ждем перед повторной попыткой
                        await Task.Delay(retryDelayMs * attempt);
                        continue;
                    }
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(retryDelayMs * attempt);
                        continue;
                    }
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = $"Ошибка подключения к серверу: {ex.Message}\n\nПроверьте интернет-соединение и попробуйте снова."
                    };
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    if (attempt < maxRetries)
                    {
                        await Task.Delay(retryDelayMs * attempt);
                        continue;
                    }
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = $"Ошибка проверки лицензии: {ex.Message}"
                    };
                }
            }

            // Reached only when the third attempt ended in a matching timeout, because every other
            // path returns inside the loop.
            return new LicenseValidationResult
            {
                IsValid = false,
                ErrorMessage = $"Не удалось подключиться к серверу после {maxRetries} попыток.\n\nПоследняя ошибка: {lastException?.Message}\n\nПроверьте интернет-соединение и попробуйте позже."
            };
        }

        /// <summary>
        /// Проверка лицензии из JSON контента
        /// </summary>
        private async Task<LicenseValidationResult> ValidateLicenseFromJsonAsync(string jsonContent, string licenseKey, string bingxUid)
        {
            try
            {
                var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(jsonContent);
                // The response must be an object with a "licenses" array. If "licenses" is missing
                // or is not an array, the cast yields null and the format error is returned.
                var licensesArray = jsonObject["licenses"] as JArray;

                if (licensesArray == null)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "Некорректный формат данных лицензий"
                    };
                }

                var totalLicenses = 0;

                foreach (var licenseItem in licensesArray)
                {
                    var key = licenseItem["licenseKey"]?.ToString();
                    // Takes the first of these property names present on the entry and falls back
                    // to an empty string. The comparison below is exact and case-sensitive, so
                    // only the property name is looked up loosely, not the UID value.
                    var uid = licenseItem["bindedUID"]?.ToString() ?? licenseItem["bingxUID"]?.ToString() ?? licenseItem["bingxUid"]?.ToString() ?? licenseItem["BingxUID"]?.ToString() ?? licenseItem["uid"]?.ToString() ?? licenseItem["UID"]?.ToString() ?? "";
                    var isActive = licenseItem["isActive"]?.ToObject<bool>() ?? false;
                    var expiryDate = licenseItem["expiryDate"]?.ToString();
                    var clientName = licenseItem["clientName"]?.ToString() ?? "";
                    var email = licenseItem["email"]?.ToString() ?? "";

                    totalLicenses++;

                    // The first entry matching both key and UID decides the result. Any later
                    // duplicates are never examined.
                    if (key == licenseKey && uid == bingxUid)
                    {
                        // Проверка активности
                        if (!isActive)
                        {
                            return new LicenseValidationResult
                            {
                                IsValid = false,
                                ErrorMessage = "Лицензия деактивирована или заблокирована.\nОбратитесь в техподдержку."
                            };
                        }

                        // Проверка срока действия
                        if (!string.IsNullOrEmpty(expiryDate) && DateTime.TryParse(expiryDate, out DateTime expiry))
                        {
                            if (expiry < DateTime.Now)
                            {
                                return new LicenseValidationResult
                                {
                                    IsValid = false,
                                    ErrorMessage = $"Лицензия истекла {expiry:dd.MM.yyyy}.\nОбратитесь в техподдержку для продления."
                                };
                            }

                            // Key and UID come from the caller's arguments, which equal the
                            // matched entry's values. ActivationDate records the moment of this
                            // check.
                            var licenseData = new LicenseData
                            {
                                LicenseKey = licenseKey,
                                BingxUID = bingxUid,
                                ExpiryDate = expiry,
                                ClientName = clientName,
                                Email = email,
                                ActivationDate = DateTime.Now
                            };

                            return new LicenseValidationResult
                            {
                                IsValid = true,
                                LicenseData = licenseData
                            };
                        }
                        else
                        {
                            return new LicenseValidationResult
                            {
                                IsValid = false,
                                ErrorMessage = "Некорректная дата окончания лицензии"
                            };
                        }
                    }
                }

                // Also returned when the array is empty.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Лицензия не найдена.\nПроверьте правильность введенных данных."
                };
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Ошибка обработки лицензий: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Загрузка данных лицензии из файла
        /// </summary>
        public async Task<LicenseData?> LoadLicenseAsync()
        {
            try
            {
                if (!File.Exists(_licenseFilePath))
                    return null;

                var json = await File.ReadAllTextAsync(_licenseFilePath);
                // Property names follow the JsonPropertyName attributes on LicenseData. A missing,
                // unreadable or malformed file yields null instead of an exception.
                return JsonSerializer.Deserialize<LicenseData>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Сохранение данных лицензии
        /// </summary>
        public async Task SaveLicenseAsync(LicenseData license)
        {
            try
            {
                // Writes the file with the same attribute-defined property names that
                // LoadLicenseAsync reads, indented, and overwrites any existing file.
                var json = JsonSerializer.Serialize(license, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                await File.WriteAllTextAsync(_licenseFilePath, json);
            }
            catch (Exception ex)
            {
                // Errors are rethrown as a general Exception carrying only the original message,
                // so callers must catch Exception rather than IO-specific types.
                throw new Exception($"Ошибка сохранения лицензии: {ex.Message}");
            }
        }

        /// <summary>
        /// Удаление лицензии
        /// </summary>
        public void DeleteLicense()
        {
            try
            {
                if (File.Exists(_licenseFilePath))
                {
                    // Deleting when no file exists is a no-op, not an error.
                    File.Delete(_licenseFilePath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка удаления лицензии: {ex.Message}");
            }
        }

        /// <summary>
        /// Получение информации о лицензии для отображения
        /// </summary>
        public async Task<string> GetLicenseInfoAsync()
        {
            try
            {
                var license = await LoadLicenseAsync();
                if (license == null)
                    return "Лицензия не активирована";

                // TimeSpan.Days truncates toward zero. With 20 hours left it gives 0, so the
                // status shows the expired text even though HasActiveLicenseAsync still returns
                // true.
                var daysLeft = (license.ExpiryDate - DateTime.Now).Days;
                var status = daysLeft > 0 ? $"Активна (осталось {daysLeft} дней)" : "Истекла";

                return $"Лицензия: {license.LicenseKey}\n" +
                       $"UID: {license.BingxUID}\n" +
                       $"Статус: {status}\n" +
                       $"Истекает: {license.ExpiryDate:dd.MM.yyyy}";
            }
            catch
            {
                return "Ошибка получения информации о лицензии";
            }
        }
    }

    /// <summary>
    /// Данные лицензии
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// "bingxUID" below is one of the names the server-list parser also accepts, so a saved
        /// file and a server entry use the same spelling for that field.
        /// </summary>
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("bingxUID")]
        public string BingxUID { get; set; } = string.Empty;

        [JsonPropertyName("expiryDate")]
        public DateTime ExpiryDate { get; set; }

        [JsonPropertyName("activationDate")]
        public DateTime ActivationDate { get; set; }

        [JsonPropertyName("clientName")]
        public string ClientName { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Результат валидации лицензии
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// ErrorMessage stays empty and LicenseData is set only on the success path above. Every
        /// failure path sets IsValid false and leaves LicenseData null.
        /// </summary>
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public LicenseData? LicenseData { get; set; }
    }
}
