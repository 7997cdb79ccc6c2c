/*
 * Decides whether a BingX UID may use the program: either a license from LicenseManager that
 * matches the UID and has not expired, or a single one-hour trial per computer, with a lockout
 * after repeated failures. It also stores the API credentials. Two JSON files next to the
 * executable hold the state. user_config.json holds the UID, the API key, the API secret
 * (DPAPI-protected on Windows) and the last validation date. auth_state.json holds the trial UID
 * and its start time, plus the failed-attempt counter. ValidateUidAsync is the interactive check:
 * it starts the trial, counts failures and saves the state. ValidateUidSilentAsync only reads the
 * state. UpdateValidationDateAsync resets the 24-hour clock that NeedsRevalidation reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BingXTrader
{
    /// <summary>
    /// Проверка UID: лицензия или триальный период (1 час, один раз на компьютер)
    /// </summary>
    public class AuthenticationManager
    {
        private const string ConfigFileName = "user_config.json";
        private const string StateFileName = "auth_state.json";
        /// <summary>
        /// Marks a stored secret as DPAPI-protected. A value without this prefix is returned
        /// unchanged by UnprotectSecret.
        /// </summary>
        private const string ProtectedSecretPrefix = "dpapi:";
        private const int MaxFailedAttempts = 5;
        private static readonly TimeSpan TrialDuration = TimeSpan.FromHours(1);
        /// <summary>
        /// Example: the fifth failure is at 12:00 and a new attempt comes at 12:10, so 5 minutes
        /// remain. At 12:16 the counter is reset and the check runs again.
        /// </summary>
        private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan RevalidationInterval = TimeSpan.FromHours(24);

        /// <summary>
        /// Both paths sit in the application base directory, so every instance reads and writes the
        /// same two files.
        /// </summary>
        private readonly string _configFilePath;
        private readonly string _stateFilePath;
        private readonly LicenseManager _licenseManager = new LicenseManager();

        /// <summary>
        /// Состояние триала и неудачных попыток ввода UID
        /// </summary>
        private class AuthState
        {
            /// <summary>
            /// auth_state.json is written with these property names. Tests edit "TrialStartTime" by
            /// name, so renaming a property changes the file format.
            /// </summary>
            public string TrialUid { get; set; } = string.Empty;
            public DateTime? TrialStartTime { get; set; }
            public int FailedAttempts { get; set; }
            public DateTime? LastFailedAttempt { get; set; }
        }

        public AuthenticationManager()
        {
            _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
            _stateFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StateFileName);
        }

        /// <summary>
        /// Returns null when the file is missing or contains JSON null. Otherwise the secret comes
        /// back as plaintext.
        /// </summary>
        public async Task<UserConfig> LoadConfigAsync()
        {
            if (!File.Exists(_configFilePath))
                return null;

            var json = await File.ReadAllTextAsync(_configFilePath);
            var config = JsonSerializer.Deserialize<UserConfig>(json);
            if (config != null)
                config.ApiSecret = UnprotectSecret(config.ApiSecret);
            return config;
        }

        /// <summary>
        /// LastValidationDate is left null, so right after new credentials are saved,
        /// NeedsRevalidation returns true.
        /// </summary>
        public async Task SaveConfigAsync(string uid, string apiKey, string apiSecret)
        {
            await SaveConfigAsync(new UserConfig { Uid = uid, ApiKey = apiKey, ApiSecret = apiSecret });
        }

        public async Task UpdateValidationDateAsync()
        {
            // Loads and saves again, so the secret is unprotected and then protected anew. The
            // call does nothing when no config exists.
            var config = await LoadConfigAsync();
            if (config == null)
                return;

            config.LastValidationDate = DateTime.Now;
            await SaveConfigAsync(config);
        }

        public bool NeedsRevalidation()
        {
            if (!File.Exists(_configFilePath))
                return true;

            // Reads synchronously and skips the unprotect step because only the date is needed.
            // Example: a validation 25 hours ago gives 25h > 24h, so the result is true.
            var config = JsonSerializer.Deserialize<UserConfig>(File.ReadAllText(_configFilePath));
            return config?.LastValidationDate == null ||
                   DateTime.Now - config.LastValidationDate.Value > RevalidationInterval;
        }

        /// <summary>
        /// Returns true for a license or for this UID's running trial, and false for this UID's
        /// expired trial. It throws for a bad format, for a different UID after the trial is used,
        /// or during a lockout. A false result and a throw both count as failures.
        /// </summary>
        public async Task<bool> ValidateUidAsync(string uid)
        {
            var state = LoadState();

            // This check sits before the try, so a blocked attempt neither adds to the counter nor
            // rewrites the state file.
            if (state.FailedAttempts >= MaxFailedAttempts && state.LastFailedAttempt.HasValue)
            {
                // Example: 14.2 minutes remain, and Math.Ceiling turns that into "15 минут" in the
                // message.
                var remaining = state.LastFailedAttempt.Value + LockoutDuration - DateTime.Now;
                if (remaining > TimeSpan.Zero)
                    throw new Exception($"Превышено максимальное количество попыток. Повторите через {(int)Math.Ceiling(remaining.TotalMinutes)} минут");

                // The lockout has passed. The reset counter is saved by the finally below,
                // whatever the result.
                state.FailedAttempts = 0;
            }

            try
            {
                // The format check runs inside the try, so a malformed UID counts toward the
                // lockout.
                if (!IsValidUidFormat(uid))
                    throw new Exception("UID должен содержать 8-10 цифр");

                // The license is checked first, so a licensed UID passes even after another UID
                // has used the trial.
                if (!await HasLicenseAsync(uid))
                {
                    if (!state.TrialStartTime.HasValue)
                    {
                        // Первый запуск на этом компьютере - начинаем триал
                        state.TrialUid = uid;
                        // The first unlicensed UID binds the trial to this computer's state file,
                        // and the call returns true.
                        state.TrialStartTime = DateTime.Now;
                    }
                    else if (state.TrialUid != uid)
                    {
                        // A different UID tries after the trial has started. This throws and
                        // counts as a failure through the catch.
                        throw new Exception("Триальный период уже был использован на этом компьютере");
                    }
                    else if (!IsTrialRunning(state))
                    {
                        // This UID's own expired trial returns false instead of throwing, but it
                        // still counts toward the lockout.
                        state.FailedAttempts++;
                        state.LastFailedAttempt = DateTime.Now;
                        return false;
                    }
                }

                state.FailedAttempts = 0;
                return true;
            }
            catch
            {
                // Any exception thrown inside the try counts as a failure, including one from the
                // license lookup, and is then rethrown unchanged.
                state.FailedAttempts++;
                state.LastFailedAttempt = DateTime.Now;
                throw;
            }
            finally
            {
                // Runs on every path, so the trial start and the counter changes are saved.
                SaveState(state);
            }
        }

        /// <summary>
        /// Never starts a trial, counts failures or writes the state. A UID with no trial started
        /// gets false unless it is licensed.
        /// </summary>
        public async Task<bool> ValidateUidSilentAsync(string uid)
        {
            if (!IsValidUidFormat(uid))
                return false;

            if (await HasLicenseAsync(uid))
                return true;

            var state = LoadState();
            return state.TrialUid == uid && IsTrialRunning(state);
        }

        public async Task<string> GetTrialStatusMessageAsync()
        {
            var license = await _licenseManager.LoadLicenseAsync();
            // Any unexpired license is reported here, whatever its UID.
            if (license != null && license.ExpiryDate > DateTime.Now)
                return $"Лицензия действительна до {license.ExpiryDate:dd.MM.yyyy}";

            var state = LoadState();
            // No trial has started yet, so the result is an empty string.
            if (!state.TrialStartTime.HasValue)
                return string.Empty;

            if (!IsTrialRunning(state))
                return "Триальный период (1 час) истек";

            // Rounds up. Example: 30.2 minutes left shows as 31.
            var minutesLeft = (int)Math.Ceiling((state.TrialStartTime.Value + TrialDuration - DateTime.Now).TotalMinutes);
            return $"Триальный период: осталось {minutesLeft} мин.";
        }

        private static bool IsValidUidFormat(string uid)
        {
            // char.IsDigit also accepts non-ASCII Unicode decimal digits.
            return !string.IsNullOrEmpty(uid) && uid.Length >= 8 && uid.Length <= 10 && uid.All(char.IsDigit);
        }

        private async Task<bool> HasLicenseAsync(string uid)
        {
            var license = await _licenseManager.LoadLicenseAsync();
            return license != null && license.BingxUID == uid && license.ExpiryDate > DateTime.Now;
        }

        private static bool IsTrialRunning(AuthState state)
        {
            // The comparison is strict, so at exactly one hour the trial is over.
            return state.TrialStartTime.HasValue && DateTime.Now - state.TrialStartTime.Value < TrialDuration;
        }

        private async Task SaveConfigAsync(UserConfig config)
        {
            // The config is copied into a new object, so the caller's object keeps its plaintext
            // secret.
            var stored = new UserConfig { Uid = config.Uid, ApiKey = config.ApiKey, ApiSecret = ProtectSecret(config.ApiSecret), LastValidationDate = config.LastValidationDate };
            var json = JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(_configFilePath, json);
        }

        // Секрет API хранится в файле зашифрованным DPAPI (Windows): расшифровать его может только этот пользователь.
        // Файл с открытым секретом (без префикса) читается как есть
        private static string ProtectSecret(string secret) => OperatingSystem.IsWindows()
            ? ProtectedSecretPrefix + Convert.ToBase64String(Dpapi(Encoding.UTF8.GetBytes(secret ?? string.Empty), true))
            : secret;

        /// <summary>
        /// The secret is decoded only on Windows and only with the prefix. Elsewhere the stored
        /// text is returned as it is.
        /// </summary>
        private static string UnprotectSecret(string stored) => OperatingSystem.IsWindows() && stored?.StartsWith(ProtectedSecretPrefix) == true
            ? Encoding.UTF8.GetString(Dpapi(Convert.FromBase64String(stored.Substring(ProtectedSecretPrefix.Length)), false))
            : stored;

        /// <summary>
        /// CurrentUser scope means a file copied to another account or machine cannot be decrypted
        /// there; Unprotect throws.
        /// </summary>
        private static byte[] Dpapi(byte[] data, bool protect) => protect
            ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
            : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

        private AuthState LoadState()
        {
            if (!File.Exists(_stateFilePath))
                return new AuthState();

            // A missing file or a JSON null gives a fresh state. Malformed JSON makes the
            // deserializer throw.
            return JsonSerializer.Deserialize<AuthState>(File.ReadAllText(_stateFilePath)) ?? new AuthState();
        }

        private void SaveState(AuthState state)
        {
            File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
