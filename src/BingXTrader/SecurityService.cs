/*
 * Keeps the trading robot running or blocked, based on a saved flag, a remote status text and
 * integrity-violation events. The constructor creates default settings, overlays them from the
 * JSON file, then wires the integrity checker. StartAsync must be called afterwards: it either
 * shows an existing block or runs the startup check and starts the 48-hour timer. Each check
 * probes the status URL, reads its text and lets ProcessSecurityResult set IsBlocked and
 * LastCheckResult before SaveSettings writes them back. A block raises OnSecurityViolation on the
 * UI dispatcher and stops the timer; an unreachable server or an exception during a check leaves
 * IsBlocked unchanged.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BingXTrader
{
    public class SecurityService : IDisposable
    {
        /// <summary>
        /// This is a relative file name, so the settings file is read and written in the process's
        /// current working directory.
        /// </summary>
        private const string SECURITY_SETTINGS_FILE = "SecuritySettings.json";
        
        /// <summary>
        /// Both URLs are expression-bodied, so ProtectedUrls is called again on every access rather
        /// than once.
        /// </summary>
        private static string PRIMARY_URL => ProtectedUrls.GetBlockCheckUrl();
        private static string DOWNLOAD_URL => ProtectedUrls.GetWebsiteUrl();
        
        /// <summary>
        /// One client with a 30-second timeout is reused for every probe and status request and is
        /// disposed only in Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// DispatcherTimer ticks on the dispatcher of the thread that created it. It runs only
        /// after StartAsync or ForceSecurityCheckAsync starts it, and every block path stops it.
        /// </summary>
        private readonly DispatcherTimer _securityTimer;
        /// <summary>
        /// Null when its construction failed; GetIntegrityStatus and ForceIntegrityCheck then fall
        /// back through null-conditional calls.
        /// </summary>
        private DllIntegrityChecker _integrityChecker; // Сервис проверки целостности DLL
        
        /// <summary>
        /// LoadSettings replaces this object wholesale when the file deserializes, so references to
        /// the earlier instance go stale.
        /// </summary>
        private SecuritySettings _settings;
        /// <summary>
        /// Set to false in the constructor, so every check that combines it with IsBlocked reduces
        /// to the block flag alone.
        /// </summary>
        private readonly bool _isDeveloperMode; // Режим разработчика

        /// <summary>
        /// Raised with the text for the blocking window; handlers attached after construction miss
        /// anything raised inside the constructor.
        /// </summary>
        public event SecurityViolationDelegate OnSecurityViolation;
        public event LogMessageDelegate OnLogMessage;

        /// <summary>
        /// Reports false rather than throwing when settings are missing, so a null settings object
        /// reads as not blocked.
        /// </summary>
        public bool IsBlocked
        {
            get
            {
                if (_settings == null)
                {
                    LogMessage("⚠️ Настройки безопасности не инициализированы при проверке IsBlocked");
                    return false;
                }
                return _settings.IsBlocked;
            }
        }

        /// <summary>
        /// Order matters here. Defaults are set first, so a missing or unreadable file still leaves
        /// usable settings. The integrity checker is wired after loading, so a failure there marks
        /// the loaded settings as blocked, which StartAsync then sees. No subscriber can be
        /// attached before the constructor returns, so its log lines and events reach no one.
        /// </summary>
        public SecurityService()
        {
            _isDeveloperMode = false;
            
            _settings = new SecuritySettings(); // Инициализируем по умолчанию
            
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            _securityTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromHours(48) // каждые 48 часов
            };
            _securityTimer.Tick += SecurityTimer_Tick;

            LoadSettings();
            
            InitializeIntegrityChecker();

            LogMessage("🔒 Сервис безопасности инициализирован");
            LogMessage("🔒 Проверки безопасности каждые 48 часов");
        }

        /// <summary>
        /// Инициализация системы проверки целостности DLL
        /// </summary>
        private void InitializeIntegrityChecker()
        {
            // If creating the checker or subscribing to it throws, the catch marks settings
            // blocked in memory only. Nothing is saved here, so the block lasts for this process
            // unless a later save writes it.
            try
            {
                _integrityChecker = new DllIntegrityChecker();
                
                // Подписываемся на события нарушения целостности
                _integrityChecker.OnIntegrityViolation += IntegrityChecker_OnViolation;
                _integrityChecker.OnLogMessage += LogMessage;
                
                LogMessage("🛡️ Система проверки целостности BOT активирована");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Критическая ошибка инициализации проверки целостности: {ex.Message}");
                OnSecurityViolation?.Invoke("Критическая ошибка инициализации системы защиты DLL");
                // Вызов из конструктора: подписчиков еще нет, блокировку сообщит StartAsync
                _settings.IsBlocked = true;
            }
        }

        private string MaskUrl(string url)
        {
            return StringProtector.MaskUrl(url);
        }

        /// <summary>
        /// Обработка событий нарушения целостности DLL с принудительной блокировкой
        /// </summary>
        private void IntegrityChecker_OnViolation(string reason, string details)
        {
            // The flag is saved before the UI is notified and the timer stopped, so a successful
            // file write keeps the block across restarts even if a handler throws. Any exception
            // in these steps ends the process with exit code 1 instead.
            try
            {
                LogMessage("🚨 КРИТИЧЕСКОЕ НАРУШЕНИЕ ЦЕЛОСТНОСТИ BOT!");
                LogMessage($"🚨 Причина: {reason}");
                LogMessage($"🚨 Детали: {details}");
                
                // НЕМЕДЛЕННАЯ блокировка робота + сохранение в настройки
                if (_settings == null)
                {
                    _settings = new SecuritySettings();
                    LogMessage("⚠️ Настройки безопасности были null, создаем новые");
                }
                
                _settings.IsBlocked = true;
                _settings.LastCheckResult = false;
                SaveSettings();
                
                // Создаем экран блокировки
                var message = CreateDllIntegrityViolationMessage(reason, details);
                
                // Показываем предупреждение с информацией о DLL
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // Invoke runs the handler synchronously on the UI thread; with no current
                    // Application the whole call is skipped and no handler is told.
                    OnSecurityViolation?.Invoke(message);
                });

                // Принудительно останавливаем проверки
                _securityTimer?.Stop();
                
                LogMessage("🚨 ВСЕ СИСТЕМЫ БЕЗОПАСНОСТИ ЗАБЛОКИРОВАНЫ");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обработки нарушения целостности: {ex.Message}");
                
                // В случае ошибки все равно блокируем
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Создание сообщения для экрана блокировки
        /// </summary>
        private string CreateDllIntegrityViolationMessage(string reason, string details)
        {
            // Embeds the reason and details exactly as the checker passed them, plus the download
            // site URL.
            return $"🚨 КРИТИЧЕСКОЕ НАРУШЕНИЕ БЕЗОПАСНОСТИ\n\n" +
                   $"Обнаружена модификация исполняемого файла!\n\n" +
                   $"Причина: {reason}\n" +
                   $"Детали: {details}\n\n" +
                   $"Все торговые операции немедленно остановлены.\n\n" +
                   $"Для восстановления работы:\n" +
                   $"• Загрузите оригинальную версию с официального сайта\n" +
                   $"• Проверьте систему на вирусы\n" +
                   $"• Убедитесь в целостности файлов\n\n" +
                   $"Официальный сайт: {DOWNLOAD_URL}";
        }

        /// <summary>
        /// An existing block returns early, without contacting the server or starting the timer.
        /// Otherwise one check always runs first, and the timer starts only if that check leaves
        /// IsBlocked false. Exceptions reaching this method's own catch block the robot and save
        /// the flag, unlike exceptions inside a check.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                LogMessage("🔒 Запуск сервиса безопасности...");
                
                // Проверяем блокировку. Разработчик может работать без блокировки
                if (_settings?.IsBlocked == true && !_isDeveloperMode)
                {
                    LogMessage("🚨 СИСТЕМА УЖЕ ЗАБЛОКИРОВАНА - показываем предупреждение");
                    // Уточнение: если блокировка произошла из-за целостности DLL, сообщение будет другим
                    string securityMessage = _integrityChecker != null 
                        ? "Система была заблокирована из-за нарушения целостности файлов" 
                        : CreateSecurityMessage();
                        
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        OnSecurityViolation?.Invoke(securityMessage);
                    });
                    return;
                }
                
                // Выполняем проверку ВСЕГДА при запуске
                LogMessage("🔍 Выполнение обязательной проверки безопасности при запуске...");
                await PerformSecurityCheckAsync();
                
                // Если после проверки система заблокирована и мы не в режиме разработчика
                if (_settings?.IsBlocked == true && !_isDeveloperMode)
                {
                    LogMessage("🚨 СИСТЕМА ЗАБЛОКИРОВАНА - регулярные проверки отключены");
                    return;
                }
                
                // Запускаем таймер только если система разблокирована или мы в режиме разработчика
                _securityTimer.Start();
                LogMessage("✅ Сервис безопасности активен");
                
                LogMessage("✅ Система проверки целостности Робота работает");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка запуска сервиса безопасности: {ex.Message}");
                // В случае ошибки блокируем систему для безопасности
                if (_settings != null)
                {
                    _settings.IsBlocked = true;
                    SaveSettings();
                }
                // Raised directly here, not through Dispatcher.Invoke as in the other branches.
                OnSecurityViolation?.Invoke(CreateSecurityMessage());
            }
        }

        public void Stop()
        {
            try
            {
                // Only stops the timer and disposes the checker; the HttpClient stays usable until
                // Dispose, and StartAsync does not recreate the checker.
                _securityTimer?.Stop();
                _integrityChecker?.Dispose(); // Останавливаем проверку целостности
                LogMessage("⏹️ Сервис безопасности остановлен");
                LogMessage("⏹️ Система проверки целостности BOT остановлена");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка остановки сервиса безопасности: {ex.Message}");
            }
        }

        /// <summary>
        /// Обработчик таймера - планируемые проверки каждые 48 часов
        /// </summary>
        private async void SecurityTimer_Tick(object sender, EventArgs e)
        {
            // Relies on PerformSecurityCheckAsync catching its own exceptions, since an async void
            // handler returns no task for a caller to observe.
            LogMessage("⏰ ПЛАНОВАЯ ПРОВЕРКА БЕЗОПАСНОСТИ (каждые 48 часов)");
            
            await PerformSecurityCheckAsync();
        }

        /// <summary>
        /// Проверка безопасности
        /// </summary>
        private async Task PerformSecurityCheckAsync()
        {
            // There are three outcomes. A reachable server lets the status text decide through
            // ProcessSecurityResult. A failed probe or non-2xx answer sets LastCheckResult true
            // and leaves IsBlocked untouched. An exception, such as the second request failing, is
            // treated the same as an unreachable server.
            try
            {
                LogMessage("🔍 НАЧАЛО ПРОВЕРКИ БЕЗОПАСНОСТИ");
                
                // Пробуем основной сервер (приоритет для блокировки)
                LogMessage("   🌐 Проверка сервера авторизации...");
                
                // Обновляем время следующей проверки
                if (_settings != null)
                {
                    // Times are stamped before any request, so they update even when the server is
                    // down; NextCheckTime only feeds GetNextCheckInfo, while the timer interval
                    // decides the real next tick.
                    _settings.LastCheckTime = DateTime.UtcNow;
                    _settings.NextCheckTime = DateTime.UtcNow.AddHours(48);
                }
                
                // This makes two GETs. The probe's response body is discarded and
                // GetSecurityStatusAsync fetches the same URL again, so the server can answer
                // differently between them. A failure on the second request throws into the catch
                // below.
                if (await CheckUrlAsync(PRIMARY_URL))
                {
                    var status = await GetSecurityStatusAsync(PRIMARY_URL);
                    
                    // КРИТИЧНО: Сразу обрабатываем результат
                    await ProcessSecurityResult(status, PRIMARY_URL);
                    // Returning here skips the unreachable-server branch, so LastCheckResult comes
                    // only from the status answer.
                    return; // Выходим после обработки основного сервера
                }
                
                // Если основной сервер недоступен - НЕ БЛОКИРУЕМ
                LogMessage($"⚠️ Сервер недоступен - продолжаем работу в автономном режиме");
                
                // Обновляем статус без блокировки
                if (_settings != null)
                {
                    _settings.LastCheckResult = true;
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Критическая ошибка проверки безопасности: {ex.Message}");
                
                // При критических ошибках - НЕ блокируем
                if (_settings != null)
                {
                    _settings.LastCheckResult = true;
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Проверка доступности URL
        /// </summary>
        private async Task<bool> CheckUrlAsync(string url)
        {
            // Any 2xx counts as available, for example 204. A 404 or 500 returns false just like a
            // timeout or DNS error, and every failure is logged with the masked URL.
            try
            {
                using var response = await _httpClient.GetAsync(url);
                // Сервер считается доступным только если статус 200-299
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                // Любое исключение = сервер недоступен
                LogMessage($"⚠️ Сервер {MaskUrl(url)} недоступен: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Получение статуса безопасности
        /// </summary>
        private async Task<string> GetSecurityStatusAsync(string url)
        {
            // Normalizes the body, so " True\r\n" becomes "true"; ToLower uses the current
            // culture. A non-2xx answer makes EnsureSuccessStatusCode throw, which is logged and
            // rethrown to the caller.
            try
            {
                LogMessage($"🔍 Проверка статуса: {MaskUrl(url)}");
                using var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                
                var status = await response.Content.ReadAsStringAsync();
                status = status.Trim().ToLower();
                
                LogMessage($"📥 Получен ответ: '{status}' от {MaskUrl(url)}");
                return status;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка получения статуса от {MaskUrl(url)}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Отдельная обработка результата безопасности
        /// </summary>
        private async Task ProcessSecurityResult(string status, string checkedUrl)
        {
            // Only the exact normalized strings "true" and "false" are recognized. Anything else,
            // including an empty body, counts as a pass and clears the block. The method awaits
            // nothing, so it completes synchronously. It returns before saving only when settings
            // are null.
            try
            {
                if (_settings == null) return;
                
                // Обрабатываем статус с четкой логикой
                if (status == "true")
                {
                    // Статус TRUE = все хорошо, работаем дальше
                    LogMessage($"✅ ПРОВЕРКА ПРОЙДЕНА: Статус 'true' получен от {MaskUrl(checkedUrl)}");
                    _settings.LastCheckResult = true;
                    _settings.IsBlocked = false;
                }
                else if (status == "false")
                {
                    // Статус FALSE = нарушение, блокируем работу
                    LogMessage($"🚨 НАРУШЕНИЕ БЕЗОПАСНОСТИ: Статус 'false' получен от {MaskUrl(checkedUrl)}");
                    // The block is set before the message is shown, so handlers reading IsBlocked
                    // already see true. The timer then stops and is restarted only by StartAsync
                    // or ForceSecurityCheckAsync.
                    _settings.LastCheckResult = false;
                    _settings.IsBlocked = true;
                    
                    LogMessage($"🚨 НЕМЕДЛЕННАЯ АКТИВАЦИЯ БЛОКИРОВКИ СИСТЕМЫ");
                    
                    // Показываем предупреждение
                    var message = CreateSecurityMessage();
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        OnSecurityViolation?.Invoke(message);
                    });

                    // Останавливаем проверки
                    _securityTimer?.Stop();
                }
                else
                {
                    // Неизвестный статус - предупреждаем, но НЕ блокируем
                    LogMessage($"⚠️ НЕИЗВЕСТНЫЙ СТАТУС: '{status}' от {MaskUrl(checkedUrl)} - продолжаем работу");
                    _settings.LastCheckResult = true;
                    _settings.IsBlocked = false;
                }
                
                // Runs after the branch, so all three outcomes are saved.
                SaveSettings();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обработки результата: {ex.Message}");
            }
        }

        /// <summary>
        /// Создание сообщения для пользователя (без URL сервера)
        /// </summary>
        private string CreateSecurityMessage()
        {
            return $"🚨 СИСТЕМА БЕЗОПАСНОСТИ\n\n" +
                   $"Ваш торговый робот был остановлен в связи с обновлением системы безопасности.\n\n" +
                   $"Для продолжения работы:\n" +
                   $"• Перейдите на официальный сайт\n" +
                   $"• Скачайте последнюю версию робота\n" +
                   $"• Обновите программное обеспечение\n\n" +
                   $"Официальный сайт: {DOWNLOAD_URL}\n\n" +
                   $"Спасибо за понимание!";
        }

        /// <summary>
        /// Получить статус системы проверки целостности DLL
        /// </summary>
        public string GetIntegrityStatus()
        {
            // Returns fallback strings instead of throwing, so GetFullSecurityInfo can embed the
            // result directly.
            try
            {
                return _integrityChecker?.GetIntegrityStatus() ?? "❌ Система проверки целостности не активна";
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка получения статуса целостности: {ex.Message}");
                return "❌ Ошибка системы проверки целостности";
            }
        }

        /// <summary>
        /// Принудительная проверка целостности DLL
        /// </summary>
        public void ForceIntegrityCheck()
        {
            try
            {
                LogMessage("🔍 Запуск принудительной проверки целостности DLL...");
                // When the checker is null, only the log line happens.
                _integrityChecker?.ForceIntegrityCheck();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка принудительной проверки целостности: {ex.Message}");
            }
        }

        /// <summary>
        /// Принудительная проверка безопасности
        /// </summary>
        public async Task ForceSecurityCheckAsync()
        {
            // Clears IsBlocked before the check so the result is decided afresh: a "false" answer
            // sets the block again, while "true" lifts it. The timer restarts only when the robot
            // was blocked before and is unblocked after. If it was not blocked, the timer is left
            // as it was.
            try
            {
                LogMessage("🔍 ПРИНУДИТЕЛЬНАЯ ПРОВЕРКА БЕЗОПАСНОСТИ");
                
                if (_settings != null)
                {
                    // Временно снимаем блокировку на время проверки
                    bool wasBlocked = _settings.IsBlocked;
                    _settings.IsBlocked = false;
                    
                    await PerformSecurityCheckAsync();
                    
                    // Проверяем результат
                    LogMessage($"✅ Принудительная проверка завершена. Статус: {GetSecurityStatus()}");
                    
                    // Если блокировка снялась, перезапускаем таймер
                    if (wasBlocked && !_settings.IsBlocked)
                    {
                        _securityTimer.Start();
                        LogMessage("🔄 Регулярные проверки возобновлены");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка принудительной проверки: {ex.Message}");
            }
        }

        /// <summary>
        /// Получить текущий статус с сервера (для отладки)
        /// </summary>
        public async Task<string> GetCurrentServerStatusAsync()
        {
            // A diagnostic path that changes neither settings nor the timer. It returns the
            // normalized status, "unavailable" when the probe fails, or "error" when the second
            // request throws.
            try
            {
                LogMessage("🔍 Получение текущего статуса с защищенного сервера...");
                
                if (await CheckUrlAsync(PRIMARY_URL))
                {
                    var status = await GetSecurityStatusAsync(PRIMARY_URL);
                    LogMessage($"📥 Статус от сервера: '{status}'");
                    return status;
                }
                else
                {
                    LogMessage("❌ Защищенный сервер недоступен");
                    return "unavailable";
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка получения статуса: {ex.Message}");
                return "error";
            }
        }

        /// <summary>
        /// A missing file keeps the constructor's defaults. A file that deserializes to null, such
        /// as a literal null, resets to defaults. Malformed JSON lands in the catch, where the
        /// constructor's defaults still stand. A past NextCheckTime is pushed to 48 hours from now,
        /// so GetNextCheckInfo does not show an overdue check right after startup.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(SECURITY_SETTINGS_FILE))
                {
                    var json = File.ReadAllText(SECURITY_SETTINGS_FILE);
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<SecuritySettings>(json);
                    
                    if (settings != null)
                    {
                        _settings = settings;
                        
                        // Убеждаемся что есть время для следующей проверки
                        if (_settings.NextCheckTime <= DateTime.UtcNow)
                        {
                            _settings.NextCheckTime = DateTime.UtcNow.AddHours(48);
                        }
                        
                        LogMessage("📂 Настройки безопасности загружены");
                        LogMessage($"   📅 Последняя проверка: {_settings.LastCheckTime:yyyy-MM-dd HH:mm:ss}");
                        LogMessage($"   📅 Следующая проверка: {_settings.NextCheckTime:yyyy-MM-dd HH:mm:ss}");
                        LogMessage($"   🔒 Текущий статус: {(_settings.IsBlocked ? "ЗАБЛОКИРОВАНО" : "АКТИВНО")}");
                    }
                    else
                    {
                        LogMessage("⚠️ Файл настроек поврежден, создаем новые настройки");
                        _settings = new SecuritySettings();
                    }
                }
                else
                {
                    LogMessage("📂 Созданы новые настройки безопасности (проверки каждые 48 часов)");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка загрузки настроек безопасности: {ex.Message}");
                if (_settings == null)
                {
                    _settings = new SecuritySettings();
                }
            }
        }

        /// <summary>
        /// Builds a fresh copy of the four state fields with LastCheckUrl emptied, so LastCheckUrl
        /// is never written. The file is overwritten whole, and write errors are only logged,
        /// leaving the in-memory state as the only current copy.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                if (_settings != null)
                {
                    // Очищаем URL перед сохранением (0% информации об источнике)
                    var settingsToSave = new SecuritySettings
                    {
                        LastCheckTime = _settings.LastCheckTime,
                        NextCheckTime = _settings.NextCheckTime,
                        LastCheckResult = _settings.LastCheckResult,
                        IsBlocked = _settings.IsBlocked,
                        LastCheckUrl = "" // Никаких URL в конфигурации
                    };
                    
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(settingsToSave, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(SECURITY_SETTINGS_FILE, json);
                    LogMessage("💾 Настройки безопасности сохранены (URL защищен)");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка сохранения настроек безопасности: {ex.Message}");
            }
        }

        /// <summary>
        /// For example, 49 h 30 min left gives "Через 2д 1ч 30м". The stored UTC time is compared
        /// with UtcNow, and zero or negative time reports that a check is due.
        /// </summary>
        public string GetNextCheckInfo()
        {
            if (_settings == null)
            {
                LogMessage("⚠️ Настройки безопасности не инициализированы");
                return "Настройки не загружены";
            }
            
            var timeLeft = _settings.NextCheckTime - DateTime.UtcNow;
            
            if (timeLeft <= TimeSpan.Zero)
            {
                return "Требуется проверка";
            }
            
            return $"Через {timeLeft.Days}д {timeLeft.Hours}ч {timeLeft.Minutes}м";
        }

        /// <summary>
        /// Goes through IsBlocked; the null case is already handled above.
        /// </summary>
        public string GetSecurityStatus()
        {
            if (_settings == null)
            {
                LogMessage("⚠️ Настройки безопасности не инициализированы");
                return "❌ Настройки не загружены";
            }
            
            if (IsBlocked)
            {
                return "🚨 ЗАБЛОКИРОВАНО";
            }
            else
            {
                return "✅ АКТИВНО";
            }
        }

        /// <summary>
        /// Получить полную информацию о системе безопасности
        /// </summary>
        public string GetFullSecurityInfo()
        {
            // Combines the status, the next-check text and the integrity report; the helpers'
            // null-settings fallback texts appear inline rather than failing.
            try
            {
                string info = $"🔒 СИСТЕМА БЕЗОПАСНОСТИ\n" +
                             $"Статус: {GetSecurityStatus()}\n" +
                             $"Следующая проверка: {GetNextCheckInfo()}\n\n";
                
                info += "🛡️ ПРОВЕРКА ЦЕЛОСТНОСТИ DLL\n" + GetIntegrityStatus();
                
                return info;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка получения информации: {ex.Message}");
                return "❌ Ошибка получения информации о безопасности";
            }
        }

        /// <summary>
        /// Stop runs first, so the timer cannot tick against a disposed HttpClient.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Stop();
                _httpClient?.Dispose();
                _integrityChecker?.Dispose(); // Освобождаем ресурсы проверки целостности
                LogMessage("🗑️ Ресурсы сервиса безопасности освобождены");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка освобождения ресурсов: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefixes every line with a fixed tag; with no subscriber the message is dropped.
        /// </summary>
        private void LogMessage(string message)
        {
            OnLogMessage?.Invoke($"[БЕЗОПАСНОСТЬ] {message}");
        }

        // Типы делегатов
        public delegate void SecurityViolationDelegate(string message);
        /// <summary>
        /// Both delegates are nested, so code outside refers to them as
        /// SecurityService.SecurityViolationDelegate and SecurityService.LogMessageDelegate.
        /// </summary>
        public delegate void LogMessageDelegate(string message);
    }
}
