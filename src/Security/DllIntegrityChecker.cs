/*
 * Watches the running program's own executable file and raises OnIntegrityViolation when it no
 * longer matches a baseline recorded earlier. The constructor locates the file, loads the baseline
 * from a hidden .integrity file beside it or builds and saves a fresh one, then starts a 30-second
 * timer that runs PerformIntegrityCheck on a thread-pool thread. Each check compares existence,
 * size, write time, SHA-256, MD5 and, when the baseline has one, the signing certificate hash,
 * stopping at the first mismatch. The baseline is stored as JSON XOR-masked with a key derived
 * from machine name, OS version and executable path. Callers subscribe after construction and
 * dispose to stop the timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;

namespace BingXTrader
{
    /// <summary>
    /// Система сверки хеша - проверяет целостность DLL и блокирует работу при изменениях
    /// </summary>
    public class DllIntegrityChecker : IDisposable
    {
        /// <summary>
        /// Событие нарушения целостности
        /// </summary>
        public delegate void IntegrityViolationDelegate(string reason, string details);
        /// <summary>
        /// Raised on a thread-pool thread for periodic checks, or on the caller's thread through
        /// ForceIntegrityCheck, so handlers that touch a UI need to marshal to it themselves.
        /// </summary>
        public event IntegrityViolationDelegate? OnIntegrityViolation;

        public delegate void LogMessageDelegate(string message);
        public event LogMessageDelegate? OnLogMessage;

        /// <summary>
        /// Created last in the constructor, so no check can run before the baseline is in place.
        /// </summary>
        private readonly System.Threading.Timer _integrityCheckTimer;
        private readonly string _applicationPath;
        private readonly string _integrityDataFile;
        /// <summary>
        /// Non-null once the constructor returns, because a null load fails validation and is
        /// replaced by a fresh baseline.
        /// </summary>
        private DllIntegrityData? _referenceData;
        /// <summary>
        /// Set by Dispose and checked at the start of each timer callback, so a tick that fires
        /// after disposal does nothing.
        /// </summary>
        private bool _isDisposed = false;

        public DllIntegrityChecker()
        {
            try
            {
                // Получаем путь к текущей сборке
                var assembly = Assembly.GetExecutingAssembly();
                // Location is empty for assemblies not loaded from a file, such as in a
                // single-file bundle, so the process's main module path is used instead.
                _applicationPath = assembly.Location;

                if (string.IsNullOrEmpty(_applicationPath))
                {
                    _applicationPath = Process.GetCurrentProcess().MainModule?.FileName;
                }

                if (string.IsNullOrEmpty(_applicationPath))
                {
                    throw new SecurityException("Не удалось определить путь к исполняемому файлу");
                }

                // Путь к файлу с эталонными данными
                var directory = Path.GetDirectoryName(_applicationPath);
                // The baseline file sits in the executable's own directory, so each installation
                // folder keeps its own.
                _integrityDataFile = Path.Combine(directory, ".integrity");

                LogMessage($"🔍 Инициализация системы проверки целостности DLL");
                LogMessage($"   📁 Исполняемый файл: {Path.GetFileName(_applicationPath)}");

                // Инициализируем эталонные данные
                InitializeReferenceData();

                // Запускаем периодическую проверку каждые 30 секунд (первая - через 30 секунд, когда вызывающий код уже подписан на события)
                _integrityCheckTimer = new System.Threading.Timer(PerformIntegrityCheck, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

                LogMessage("✅ Система проверки целостности активирована (проверка каждые 30 сек)");
            }
            catch (Exception ex)
            {
                // Setup failures, including an unresolved path or a file that cannot be hashed,
                // are logged and rethrown, so construction fails rather than returning an instance
                // without a baseline.
                LogMessage($"❌ Критическая ошибка инициализации проверки целостности: {ex.Message}");
                OnIntegrityViolation?.Invoke("Ошибка инициализации", ex.Message);
                // Подписчиков внутри конструктора еще нет: ошибку получает вызывающий код
                throw;
            }
        }
        /// <summary>
        /// Инициализация эталонных данных при первом запуске
        /// </summary>
        private void InitializeReferenceData()
        {
            try
            {
                // A file that cannot be decrypted or parsed loads as null, fails validation, and
                // is replaced with a baseline of the executable as it is now.
                if (File.Exists(_integrityDataFile))
                {
                    // Загружаем существующие эталонные данные
                    _referenceData = LoadReferenceData();
                    LogMessage("📂 Загружены сохраненные эталонные данные");

                    // Проверяем корректность загруженных данных
                    if (!ValidateReferenceData())
                    {
                        LogMessage("⚠️ Сохраненные данные повреждены, создаем новые");
                        CreateNewReferenceData();
                    }
                }
                else
                {
                    // Создаем новые эталонные данные
                    LogMessage("🔧 Создание новых эталонных данных при первом запуске");
                    CreateNewReferenceData();
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка инициализации эталонных данных: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Создание новых эталонных данных
        /// </summary>
        private void CreateNewReferenceData()
        {
            try
            {
                // Every field is read from the executable at this moment; SHA-256 failures
                // propagate, while MD5 and signature failures become empty strings.
                _referenceData = new DllIntegrityData
                {
                    FilePath = _applicationPath,
                    CreationTime = DateTime.UtcNow,
                    LastModified = File.GetLastWriteTimeUtc(_applicationPath),
                    FileSize = new FileInfo(_applicationPath).Length,
                    Sha256Hash = CalculateFileHash(_applicationPath),
                    Md5Hash = CalculateFileMd5Hash(_applicationPath),
                    DigitalSignature = GetDigitalSignatureInfo(_applicationPath),
                    MachineId = GenerateMachineId()
                };

                // SaveReferenceData swallows its own errors, so the in-memory baseline is used
                // even when the file was not written, and the next start builds a new one.
                SaveReferenceData();
                LogMessage($"✅ Новые эталонные данные созданы и сохранены");
                // Base64 of a 32-byte SHA-256 hash is 44 characters, so the 16-character prefix is
                // always available.
                LogMessage($"   🔐 SHA256: {_referenceData.Sha256Hash.Substring(0, 16)}...");
                LogMessage($"   📏 Размер: {_referenceData.FileSize:N0} байт");
                LogMessage($"   📅 Модификация: {_referenceData.LastModified:yyyy-MM-dd HH:mm:ss} UTC");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка создания эталонных данных: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Проверка корректности эталонных данных
        /// </summary>
        private bool ValidateReferenceData()
        {
            // Only required fields and the existence of the recorded path are checked; hashes are
            // not recomputed here, that is left to the periodic check.
            try
            {
                if (_referenceData == null)
                    return false;

                // Проверяем обязательные поля
                if (string.IsNullOrEmpty(_referenceData.Sha256Hash))
                    return false;

                if (string.IsNullOrEmpty(_referenceData.FilePath))
                    return false;

                if (_referenceData.FileSize <= 0)
                    return false;

                // Проверяем, что файл в эталонных данных существует
                if (!File.Exists(_referenceData.FilePath))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Выполнение проверки целостности
        /// </summary>
        private void PerformIntegrityCheck(object? state)
        {
            // Returns silently after disposal or without a baseline, which covers a tick racing
            // Dispose.
            if (_isDisposed || _referenceData == null)
                return;

            try
            {
                // Проверяем существование файла
                if (!File.Exists(_applicationPath))
                {
                    TriggerViolation("Исполняемый файл удален", $"Файл {_applicationPath} не найден");
                    return;
                }

                // Получаем текущую информацию о файле
                var currentFileInfo = new FileInfo(_applicationPath);

                // Проверяем размер файла
                if (currentFileInfo.Length != _referenceData.FileSize)
                {
                    // Checks run cheapest first and stop at the first mismatch, so a size change
                    // is reported without hashing the file.
                    TriggerViolation("Изменение размера файла",
                        $"Размер изменился с {_referenceData.FileSize:N0} на {currentFileInfo.Length:N0} байт");
                    return;
                }

                // Проверяем время модификации
                var currentLastModified = currentFileInfo.LastWriteTimeUtc;
                // Differences up to one second are accepted: 0.6 seconds passes, 1.2 seconds
                // triggers a violation.
                if (Math.Abs((currentLastModified - _referenceData.LastModified).TotalSeconds) > 1)
                {
                    TriggerViolation("Изменение времени модификации",
                        $"Время изменилось с {_referenceData.LastModified:yyyy-MM-dd HH:mm:ss} " +
                        $"на {currentLastModified:yyyy-MM-dd HH:mm:ss} UTC");
                    return;
                }

                // Проверяем SHA256 хеш (основная проверка целостности)
                var currentSha256 = CalculateFileHash(_applicationPath);
                if (currentSha256 != _referenceData.Sha256Hash)
                {
                    TriggerViolation("Изменение содержимого файла",
                        $"SHA256 хеш не соответствует эталонному\n" +
                        $"Эталонный: {_referenceData.Sha256Hash.Substring(0, 16)}...\n" +
                        $"Текущий:   {currentSha256.Substring(0, 16)}...");
                    return;
                }

                // Дополнительные проверки (менее критичные)
                var currentMd5 = CalculateFileMd5Hash(_applicationPath);
                // If MD5 hashing failed when the baseline was made, the stored value is empty and
                // any later successful hash mismatches; a failure now yields empty and mismatches
                // a stored hash.
                if (currentMd5 != _referenceData.Md5Hash)
                {
                    TriggerViolation("Изменение MD5 хеша", "MD5 хеш не соответствует эталонному");
                    return;
                }

                // Проверка цифровой подписи (если доступна)
                if (!string.IsNullOrEmpty(_referenceData.DigitalSignature))
                {
                    // A baseline without a signature skips this check, so signing a previously
                    // unsigned file is not reported here.
                    var currentSignature = GetDigitalSignatureInfo(_applicationPath);
                    if (currentSignature != _referenceData.DigitalSignature)
                    {
                        TriggerViolation("Изменение цифровой подписи", "Цифровая подпись файла была изменена или удалена");
                        return;
                    }
                }

                // Логируем успешную проверку примерно раз в 10 циклов (5 минут)
                var cycleCount = Environment.TickCount / 30000;
                // TickCount counts milliseconds since system start, so the quotient advances every
                // 30 seconds and success is logged when a check lands in every tenth window; at
                // TickCount 600,500 the quotient is 20 and it logs.
                if (cycleCount % 10 == 0)
                {
                    LogMessage($"🔍 Проверка целостности #{cycleCount}: ✅ Файл не модифицирован");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка проверки целостности: {ex.Message}");
                // Any unexpected exception, such as the file being locked during hashing, is
                // itself treated as a violation.
                TriggerViolation("Ошибка проверки", ex.Message);
            }
        }
        /// <summary>
        /// Обработка нарушения целостности
        /// </summary>
        private void TriggerViolation(string reason, string details)
        {
            // The timer is stopped before the event is raised so periodic checks do not repeat the
            // violation while handlers run.
            try
            {
                LogMessage("🚨 КРИТИЧЕСКОЕ НАРУШЕНИЕ ЦЕЛОСТНОСТИ DLL ОБНАРУЖЕНО!");
                LogMessage($"🚨 Причина: {reason}");
                LogMessage($"🚨 Детали: {details}");
                LogMessage("🚨 ПРИЛОЖЕНИЕ БУДЕТ ЗАБЛОКИРОВАНО!");

                // Останавливаем проверку
                _integrityCheckTimer?.Change(Timeout.Infinite, Timeout.Infinite);

                // Вызываем событие
                OnIntegrityViolation?.Invoke(reason, details);

                // Принудительная очистка памяти
                PerformSecurityCleanup();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обработки нарушения: {ex.Message}");
                // If logging, a handler or the cleanup throws, the process exits with code 1.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Очистка при нарушении безопасности
        /// </summary>
        private void PerformSecurityCleanup()
        {
            try
            {
                // Принудительная сборка мусора
                GC.Collect();
                // Waiting for finalizers between two collections lets objects released by
                // finalizers be collected in the second pass.
                GC.WaitForPendingFinalizers();
                GC.Collect();

                LogMessage("🔥 Критические данные очищены");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка очистки данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Вычисление SHA256 хеша файла
        /// </summary>
        private string CalculateFileHash(string filePath)
        {
            try
            {
                using var stream = File.OpenRead(filePath);
                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(stream);
                // Base64 text rather than hex, so stored and current hashes compare as
                // 44-character strings.
                return Convert.ToBase64String(hashBytes);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка вычисления SHA256: {ex.Message}");
                // Rethrown so a hashing failure during a check becomes a violation and during
                // setup aborts construction.
                throw;
            }
        }

        /// <summary>
        /// Вычисление MD5 хеша файла
        /// </summary>
        private string CalculateFileMd5Hash(string filePath)
        {
            try
            {
                using var stream = File.OpenRead(filePath);
                using var md5 = MD5.Create();
                var hashBytes = md5.ComputeHash(stream);
                return Convert.ToBase64String(hashBytes);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка вычисления MD5: {ex.Message}");
                // Unlike SHA-256, an MD5 failure returns an empty string instead of throwing.
                return string.Empty;
            }
        }

        /// <summary>
        /// Получение информации о цифровой подписи файла
        /// </summary>
        private string GetDigitalSignatureInfo(string filePath)
        {
            try
            {
                var cert = X509Certificate.CreateFromSignedFile(filePath);
                // Returns the certificate's SHA-1 hash as hex; an unsigned file throws from
                // CreateFromSignedFile and lands in the catch, giving an empty string.
                return cert?.GetCertHashString() ?? string.Empty;
            }
            catch
            {
                // Файл может не быть подписан, это не критично
                return string.Empty;
            }
        }

        /// <summary>
        /// Генерация уникального ID машины для привязки
        /// </summary>
        private string GenerateMachineId()
        {
            try
            {
                var info = Environment.MachineName + Environment.UserName + (Environment.OSVersion?.ToString() ?? "");
                using var sha256 = SHA256.Create();
                var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(info));
                // The 32 hash bytes give 44 Base64 characters, of which the first 16 are kept.
                return Convert.ToBase64String(hash).Substring(0, 16);
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Сохранение эталонных данных
        /// </summary>
        private void SaveReferenceData()
        {
            try
            {
                // The record is serialized to indented JSON and masked before writing, so the file
                // on disk does not read as text.
                var json = JsonSerializer.Serialize(_referenceData, new JsonSerializerOptions { WriteIndented = true });
                var encryptedData = EncryptString(json);
                // Скрытый системный файл не перезаписывается: сначала снимаем атрибуты
                if (File.Exists(_integrityDataFile))
                    File.SetAttributes(_integrityDataFile, FileAttributes.Normal);
                // WriteAllBytes replaces any existing content rather than appending.
                File.WriteAllBytes(_integrityDataFile, encryptedData);

                // Скрываем файл
                File.SetAttributes(_integrityDataFile, FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка сохранения эталонных данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Загрузка эталонных данных
        /// </summary>
        private DllIntegrityData? LoadReferenceData()
        {
            try
            {
                var encryptedData = File.ReadAllBytes(_integrityDataFile);
                var json = DecryptString(encryptedData);
                // Any read, decode or parse failure returns null, which InitializeReferenceData
                // treats as damaged data.
                return JsonSerializer.Deserialize<DllIntegrityData>(json);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка загрузки эталонных данных: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Шифрование строки
        /// </summary>
        private byte[] EncryptString(string text)
        {
            // Each byte is XORed with a key byte, cycling every 32 bytes, and with its own
            // position modulo 256; for byte 33 the mask is key[1] XOR 33.
            var data = System.Text.Encoding.UTF8.GetBytes(text);

            // Простое XOR шифрование с ключом на основе машинных данных
            var key = GenerateEncryptionKey();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= (byte)(key[i % key.Length] ^ (i % 256));
            }

            return data;
        }

        /// <summary>
        /// Дешифрование строки
        /// </summary>
        private string DecryptString(byte[] data)
        {
            // XOR with the same mask restores the text, so this mirrors EncryptString; it
            // overwrites the passed array in place.
            var key = GenerateEncryptionKey();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= (byte)(key[i % key.Length] ^ (i % 256));
            }

            // Bytes masked under a different key decode to unreadable text, and the JSON parse in
            // LoadReferenceData then fails.
            return System.Text.Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Генерация ключа шифрования на основе машинных данных
        /// </summary>
        private byte[] GenerateEncryptionKey()
        {
            // The key changes whenever the machine name, OS version string or executable path
            // changes, after which a stored baseline fails to load and is replaced on the next
            // start.
            var keyData = Environment.MachineName + (Environment.OSVersion?.ToString() ?? "") + _applicationPath;
            using var sha256 = SHA256.Create();
            return sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(keyData));
        }

        /// <summary>
        /// Принудительная проверка целостности
        /// </summary>
        public void ForceIntegrityCheck()
        {
            // Runs the same check synchronously on the calling thread, so any violation is raised
            // there.
            LogMessage("🔍 Принудительная проверка целостности DLL...");
            PerformIntegrityCheck(null);
        }

        /// <summary>
        /// Получение статуса проверки целостности
        /// </summary>
        public string GetIntegrityStatus()
        {
            if (_referenceData == null)
                return "❌ Эталонные данные не инициализированы";

            // Takes a 16-character prefix of the hash, which every value produced by
            // CalculateFileHash is long enough for.
            return $"✅ Система активна\n" +
                   $"📁 Файл: {Path.GetFileName(_referenceData.FilePath)}\n" +
                   $"📏 Размер: {_referenceData.FileSize:N0} байт\n" +
                   $"📅 Создано: {_referenceData.CreationTime:yyyy-MM-dd HH:mm:ss} UTC\n" +
                   $"🔐 Hash: {_referenceData.Sha256Hash.Substring(0, 16)}...";
        }

        private void LogMessage(string message)
        {
            OnLogMessage?.Invoke($"[DLL-INTEGRITY] {message}");
        }

        /// <summary>
        /// Stops the timer and marks the instance disposed; a callback already past its disposal
        /// check finishes its current run.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _integrityCheckTimer?.Dispose();
                _isDisposed = true;
                LogMessage("🗑️ Система проверки целостности остановлена");
            }
        }
    }
}
