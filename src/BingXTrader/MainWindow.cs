/*
 * Hosts the trading bot's main window: it authenticates the user, builds the API client, creates
 * the three trading tabs around that client, loads symbols, balance, positions and orders, and
 * then refreshes them every 30 seconds on a UI timer. Start-up runs Window_Loaded, then the
 * security service start, then the saved config or the login dialog, then CompleteInitialization.
 * Key replacement, trial expiry and re-login reuse the same tab-building and data-loading steps.
 * The flags _isInitialized, _isUpdating and _isSecurityBlocked are shared by every handler and
 * decide what may run. A security violation stops trading, blocks the tab services, locks the
 * controls and closes the application after a warning dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BingXTrader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced, not reused, on every login or key change, and each new instance gets
        /// Client_OnLogMessage and Client_OnPositionClosed attached. It is null until
        /// authentication succeeds and is set to null again before a re-login, so the data methods
        /// that call it must only run after a client has been assigned.
        /// </summary>
        private BingXClient _client;
        /// <summary>
        /// Created in the constructor but started only after the tabs and data are loaded
        /// (CompleteInitialization or UpdateApiKeys). Every stop routine in this class halts it.
        /// Ticks arrive on the UI thread, so the handler may touch controls directly.
        /// </summary>
        private readonly DispatcherTimer _autoUpdateTimer;
        /// <summary>
        /// Holds the saved user configuration and the validation date. It is consulted at start-up
        /// to decide on revalidation and on every timer tick for the trial check.
        /// </summary>
        private readonly AuthenticationManager _authManager;
        /// <summary>
        /// Raises OnSecurityViolation and OnLogMessage. It is started in Window_Loaded and stopped
        /// and disposed in OnClosing.
        /// </summary>
        private readonly SecurityService _securityService;

        // Торговые вкладки
        private AutoTradingTab _autoTradingTab;
        /// <summary>
        /// All three tabs are recreated together from the current _client and disposed before being
        /// replaced. They are null until the first successful initialization, so every access goes
        /// through ?. or a null check.
        /// </summary>
        private ManualTradingTab _manualTradingTab;
        private SmartTradingTab _smartTradingTab;

        // Состояние приложения
        private bool _isInitialized = false;
        /// <summary>
        /// Stays true for the length of one timer-driven refresh. A tick that fires while the
        /// previous async update is still awaiting returns at once instead of overlapping it.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Once true it is never reset in this class. From then on SetUIEnabled keeps the controls
        /// disabled, CheckSecurityBlock refuses user operations, and the timer tick, pair selection
        /// and status updates return early.
        /// </summary>
        private bool _isSecurityBlocked = false;
        /// <summary>
        /// Local time of the last completed refresh, written only by UpdateTimestamp.
        /// </summary>
        private DateTime _lastDataUpdate = DateTime.MinValue;
        /// <summary>
        /// Last USDT balance fetched by UpdateBalanceAsync, kept at full precision while the text
        /// block shows it rounded.
        /// </summary>
        private decimal _currentBalance = 0;

        public MainWindow()
        {
            // Must run first, because SetInitialState and LogMessage below touch named controls
            // such as StatusTextBlock and LogTextBox, which exist only after the XAML is loaded.
            InitializeComponent();
            _authManager = new AuthenticationManager();
            _securityService = new SecurityService();

            // Подписываемся на события безопасности
            _securityService.OnSecurityViolation += SecurityService_OnSecurityViolation;
            // Both handlers are attached before Window_Loaded calls StartAsync, so violations and
            // log lines raised during that first start already reach this window.
            _securityService.OnLogMessage += SecurityService_OnLogMessage;

            // Инициализация таймера автообновления (каждые 30 секунд для большей стабильности)
            _autoUpdateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            // The tick handler checks _isInitialized, _isUpdating and _isSecurityBlocked itself.
            // Even if a tick fired early it would do nothing until initialization has finished.
            _autoUpdateTimer.Tick += AutoUpdateTimer_Tick;

            // Установка начального состояния
            SetInitialState();

            // Инициализация логов
            LogMessage("🚀 SupertrendTradingBot v2.0 запущен - поддержка всех стратегий");
            LogMessage("🔒 Система безопасности инициализирована ");
        }

        #region Система безопасности

        /// <summary>
        /// Обработка нарушения безопасности
        /// </summary>
        private void SecurityService_OnSecurityViolation(string message)
        {
            // Can be raised from any thread. The steps that touch controls are therefore
            // marshalled through Dispatcher.Invoke, and LogMessage marshals its own calls.
            try
            {
                LogMessage("🚨 КРИТИЧЕСКОЕ НАРУШЕНИЕ БЕЗОПАСНОСТИ ОБНАРУЖЕНО!");
                LogMessage($"🚨 Причина: {message}");

                // Set before the emergency steps run. Any timer tick or button handler entered
                // from this point returns early, even while the warning dialog is still open.
                _isSecurityBlocked = true;

                // Выполняем экстренную остановку
                Dispatcher.Invoke(() =>
                {
                    // Order matters: the services are stopped first, then blocked from restarting,
                    // and only then is the modal window shown, which shuts the application down
                    // when it closes.
                    StopAllTradingSystemsForSecurity();
                    BlockAllTradingServices();
                    ShowSecurityWarningWindow(message);
                });
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Критическая ошибка обработки нарушения безопасности: {ex.Message}");

                // В случае критической ошибки все равно показываем предупреждение
                Dispatcher.Invoke(() =>
                {
                    // Reached when handling the violation itself threw: a plain message box is
                    // shown, and this path also ends in shutdown.
                    MessageBox.Show(
                        "КРИТИЧЕСКАЯ ОШИБКА СИСТЕМЫ БЕЗОПАСНОСТИ!\n\n" +
                        "Все торговые операции остановлены.\n" +
                        "Приложение будет закрыто для обеспечения безопасности.\n\n" +
                        "Обновите программу на официальном сайте:\n" +
                        "https://belvovel.example/",
                        "🚨 Критическая ошибка безопасности",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    Application.Current.Shutdown();
                });
            }
        }

        /// <summary>
        /// Принудительная блокировка всех торговых сервисов системой безопасности
        /// </summary>
        private void BlockAllTradingServices()
        {
            // Each tab is handled only if it exists. When the block happens before the first
            // initialization there is nothing to block, and only the log lines are written.
            try
            {
                LogMessage("🔒 БЛОКИРОВКА ВСЕХ ТОРГОВЫХ СЕРВИСОВ СИСТЕМОЙ БЕЗОПАСНОСТИ");

                // Блокируем автоторговлю через SetSecurityBlocked
                if (_autoTradingTab?._autoTradingService != null)
                {
                    // The auto tab is blocked through its _autoTradingService member directly,
                    // while the smart tab exposes its own SetSecurityBlocked.
                    _autoTradingTab._autoTradingService.SetSecurityBlocked(true);
                    LogMessage("🔒 AutoTradingService заблокирован");
                }

                // Блокируем смарт торговлю через SetSecurityBlocked
                if (_smartTradingTab != null)
                {
                    _smartTradingTab.SetSecurityBlocked(true);
                    LogMessage("🔒 SmartTradingTab заблокирован");
                }

                // Блокируем ручную торговлю через публичный метод
                if (_manualTradingTab != null)
                {
                    // Looks the method up by name at runtime. If ManualTradingTab has no public
                    // SetSecurityBlocked, the result is null and only a warning is logged. If the
                    // name is overloaded, GetMethod throws, and the inner catch logs that without
                    // stopping the outer flow.
                    try
                    {
                        // Используем рефлексию для вызова публичного метода SetSecurityBlocked
                        var setSecurityBlockedMethod = typeof(ManualTradingTab).GetMethod("SetSecurityBlocked");
                        if (setSecurityBlockedMethod != null)
                        {
                            // The argument array must match the parameter list; here it is the
                            // single bool true.
                            setSecurityBlockedMethod.Invoke(_manualTradingTab, new object[] { true });
                            LogMessage("🔒 ManualTradingTab заблокирован");
                        }
                        else
                        {
                            LogMessage("⚠️ ManualTradingTab не поддерживает блокировку безопасности");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ Ошибка блокировки ManualTradingTab: {ex.Message}");
                    }
                }

                LogMessage("🔒 Все доступные торговые сервисы заблокированы системой безопасности");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка блокировки торговых сервисов: {ex.Message}");
            }
        }

        /// <summary>
        /// Обработка сообщений от сервиса безопасности
        /// </summary>
        private void SecurityService_OnLogMessage(string message)
        {
            // Forwards the service's lines unchanged into the window log. LogMessage marshals to
            // the UI thread itself, so the thread this event is raised on does not matter.
            LogMessage(message);
        }

        /// <summary>
        /// Экстренная остановка всех торговых систем при нарушении безопасности
        /// </summary>
        private void StopAllTradingSystemsForSecurity()
        {
            // Unlike StopAllTradingSystems, this also disables the controls and paints a red
            // blocked status. Each step is best-effort, and any exception is only logged.
            try
            {
                LogMessage("🛑 ЭКСТРЕННАЯ ОСТАНОВКА ВСЕХ ТОРГОВЫХ СИСТЕМ (СИСТЕМА БЕЗОПАСНОСТИ)");

                // Останавливаем автоторговлю
                if (_autoTradingTab?._autoTradingService?.IsAutoTradingEnabled == true)
                {
                    // Called only while auto trading is on, so an idle service is never told to
                    // stop.
                    _autoTradingTab._autoTradingService.StopAutoTrading();
                    LogMessage("🛑 Автоторговля экстренно остановлена по требованию системы безопасности");
                }

                // Останавливаем смарт торговлю
                if (_smartTradingTab != null)
                {
                    // The smart service is read from SmartTradingTab's private
                    // _smartTradingService field by reflection. If the field is absent or holds
                    // another type, the as-cast yields null and the stop is skipped.
                    var smartTradingService = typeof(SmartTradingTab).GetField("_smartTradingService",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_smartTradingTab) as UniversalAutoTradingService;

                    if (smartTradingService?.IsEnabled == true)
                    {
                        smartTradingService.StopSmartTrading();
                        LogMessage("🛑 Умная торговля экстренно остановлена по требованию системы безопасности");
                    }
                }

                // Останавливаем обновления
                _autoUpdateTimer?.Stop();

                // Блокируем UI элементы
                SetUIEnabled(false);

                StatusTextBlock.Text = "🚨 СИСТЕМА ЗАБЛОКИРОВАНА ПО СООБРАЖЕНИЯМ БЕЗОПАСНОСТИ";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                // SetUIEnabled has already written the short blocked API text, because the flag
                // was set before this method runs; this line replaces it with the longer wording.
                ApiStatusTextBlock.Text = "API: 🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ";

                LogMessage("🛑 Все торговые системы экстренно остановлены");
                LogMessage("🚨 Интерфейс заблокирован по соображениям безопасности");
                LogMessage("🔒 Для возобновления работы обновите приложение на официальном сайте");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка экстренной остановки систем: {ex.Message}");
            }
        }

        /// <summary>
        /// Показать окно предупреждения безопасности
        /// </summary>
        private void ShowSecurityWarningWindow(string message)
        {
            try
            {
                LogMessage("🚨 Отображение критического окна предупреждения безопасности");

                // The status text comes from the security service, or a fixed placeholder when the
                // service is null. Setting Owner ties the dialog to this window.
                var securityWindow = new SecurityWarningWindow(message, _securityService?.GetSecurityStatus() ?? "Неизвестен")
                {
                    Owner = this
                };

                // ShowDialog blocks until the user closes the window. Shutdown follows whatever
                // the dialog returns.
                securityWindow.ShowDialog();

                LogMessage("🚨 Окно безопасности закрыто - завершаем работу приложения");
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Критическая ошибка показа окна безопасности: {ex.Message}");

                // Fallback - показываем простое сообщение
                MessageBox.Show(
                    "🚨 СИСТЕМА БЕЗОПАСНОСТИ\n\n" +
                    "Ваш торговый робот был остановлен по соображениям безопасности.\n\n" +
                    "Для продолжения работы:\n" +
                    "• Перейдите на официальный сайт\n" +
                    "• Скачайте последнюю версию программы\n" +
                    "• Установите обновление\n\n" +
                    "Официальный сайт:\n" +
                    "https://belvovel.example/\n\n" +
                    "Спасибо за понимание!",
                    "🚨 Система безопасности",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Both paths of this method end in Application.Current.Shutdown, so callers such
                // as Window_Loaded simply return right after it.
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Проверка блокировки безопасности перед операцией
        /// </summary>
        private bool CheckSecurityBlock(string operationName)
        {
            // Returns true when the operation may proceed. When blocked, it logs, shows a modal
            // explanation and returns false, and every caller returns at once on false.
            if (_isSecurityBlocked)
            {
                LogMessage($"🚨 Операция '{operationName}' заблокирована системой безопасности");

                MessageBox.Show(
                    $"Операция '{operationName}' недоступна.\n\n" +
                    "🚨 Система безопасности заблокировала все торговые функции.\n\n" +
                    "Для возобновления работы:\n" +
                    "• Обновите приложение на официальном сайте\n" +
                    "• Перезапустите программу после обновления\n\n" +
                    "https://belvovel.example/",
                    "🚨 Система безопасности",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }
            return true;
        }

        #endregion

        #region Инструкции

        /// <summary>
        /// Обработка нажатия кнопки "Инструкция"
        /// </summary>
        private void InstructionsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opened modally and owned by the main window. Any error while creating or showing
                // it is logged and reported instead of leaving the click handler.
                var instructionsWindow = new InstructionsWindow();
                instructionsWindow.Owner = this;
                LogMessage("📖 Открыта инструкция по использованию робота");
                instructionsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка открытия инструкции: {ex.Message}");
                ShowError("Ошибка", "Не удалось открыть инструкцию");
            }
        }

        #endregion

        #region Замена API ключей

        /// <summary>
        /// Обработка нажатия кнопки "Обновление API"
        /// </summary>
        private void UpdateApiKeysButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LogMessage("🔑 Пользователь запросил обновление API ключей из главного окна");
                // UpdateApiKeys handles its own errors in its catch block; this handler only logs
                // the request before starting it.
                UpdateApiKeys();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка при вызове обновления API ключей: {ex.Message}");
                ShowError("Ошибка", $"Не удалось начать процесс обновления API ключей:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Замена или обновление API ключей с реинициализацией всех систем
        /// </summary>
        public async void UpdateApiKeys()
        {
            // The sequence is: refuse when security-blocked, ask for confirmation, stop every
            // trading system and the timer, drop the old client, collect new keys, then rebuild
            // the client, tabs and data the same way first start-up does. Open positions and
            // orders on the account are not touched by any step here.
            try
            {
                LogMessage("🔑 НАЧАЛО ПРОЦЕССА ЗАМЕНЫ/ОБНОВЛЕНИЯ API КЛЮЧЕЙ");

                // Проверяем блокировку безопасности
                if (_isSecurityBlocked)
                {
                    LogMessage("🚨 Обновление API ключей заблокировано системой безопасности");
                    MessageBox.Show(
                        "Обновление API ключей недоступно.\n\n" +
                        "🚨 Система безопасности заблокировала все функции.\n\n" +
                        "Для возобновления работы обновите приложение на официальном сайте:\nhttps://belvovel.example/",
                        "🚨 Система безопасности",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Подтверждение у пользователя
                var confirmResult = MessageBox.Show(
                    "🔑 ЗАМЕНА ИЛИ ОБНОВЛЕНИЕ API КЛЮЧЕЙ\n\n" +
                    "Вы хотите:\n" +
                    "• Заменить текущие API ключи на новые\n" +
                    "• Или подключить другой аккаунт BingX\n\n" +
                    "⚠️ ВНИМАНИЕ:\n" +
                    "• Все активные торговые операции будут остановлены\n" +
                    "• Позиции и ордера останутся открытыми на бирже\n" +
                    "• Вам потребуется ввести UID и новые API ключи\n" +
                    "• После обновления работа возобновится с новыми ключами\n\n" +
                    "Продолжить замену API ключей?",
                    "Подтверждение замены API ключей",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes cancels before anything has been stopped, leaving the
                // current client and tabs running.
                if (confirmResult != MessageBoxResult.Yes)
                {
                    LogMessage("❌ Замена API ключей отменена пользователем");
                    return;
                }

                // Останавливаем все торговые системы
                LogMessage("⏸️ Остановка всех торговых систем перед заменой API...");
                // This also stops the auto-update timer, so no tick runs against the client that
                // is about to be replaced.
                StopAllTradingSystems();

                // Сбрасываем состояние инициализации
                _isInitialized = false;

                // Показываем индикатор обновления
                SetUIEnabled(false);

                // Освобождаем текущий клиент API
                if (_client != null)
                {
                    // The handlers are detached before the reference is dropped, so the old
                    // client's events no longer write to this window's log or trigger refreshes.
                    LogMessage("🔌 Отключение текущего API клиента...");

                    // Отписываемся от событий
                    _client.OnLogMessage -= Client_OnLogMessage;
                    _client.OnPositionClosed -= Client_OnPositionClosed;

                    _client = null;
                }

                // Показываем окно авторизации для ввода новых ключей
                LogMessage("🔐 Открытие окна для ввода новых API ключей...");
                LogMessage("💡 Режим: Полная замена ключей (чистый ввод)");

                // Passes true, the same flag OpenNewAuthenticationWindow uses, and overrides the
                // window title for the key-replacement case.
                var authWindow = new AuthenticationWindow(true)
                {
                    Owner = this,
                    Title = "🔑 Замена API ключей - Введите новые данные"
                };

                // Opened modally. The outcome is read from the window's properties afterwards
                // rather than from the dialog result.
                authWindow.ShowDialog();

                // Проверяем результат авторизации
                if (!string.IsNullOrEmpty(authWindow.ApiKey) && !string.IsNullOrEmpty(authWindow.ApiSecret))
                {
                    // Success needs a non-empty key and secret. The UID is only logged and shown
                    // and is not checked here.
                    LogMessage("✅ Получены новые API ключи для UID: " + authWindow.Uid);

                    // Инициализируем новый API клиент
                    LogMessage("🔗 Инициализация нового API клиента...");
                    // A fresh client with the new credentials, wired to the same two handlers as
                    // at start-up.
                    _client = new BingXClient(authWindow.ApiKey, authWindow.ApiSecret);

                    // Подписываемся на события клиента
                    _client.OnLogMessage += Client_OnLogMessage;
                    _client.OnPositionClosed += Client_OnPositionClosed;

                    // Обновляем дату валидации
                    await _authManager.UpdateValidationDateAsync();

                    LogMessage("✅ Новый API клиент успешно инициализирован");

                    // ВАЖНО: Реинициализируем ВСЕ вкладки с новым API клиентом
                    LogMessage("🔄 Реинициализация всех торговых вкладок с новыми API ключами...");
                    // The old tabs still hold the previous client, so they are disposed and
                    // rebuilt around the new one before any data is loaded.
                    await ReInitializeAllTabs();

                    // Загружаем данные с новыми ключами
                    LogMessage("📊 Загрузка данных с новыми API ключами...");
                    // If the tab rebuild or the data load fails, control goes to the catch below
                    // with _isInitialized still false and the controls still disabled.
                    await LoadInitialData();

                    // Запускаем автообновление
                    _autoUpdateTimer.Start();

                    // Включаем UI
                    SetUIEnabled(true);
                    // Set last, so the timer and pair-selection handlers stay idle until the tabs
                    // and data are in place.
                    _isInitialized = true;

                    LogMessage("🎉 ЗАМЕНА API КЛЮЧЕЙ ЗАВЕРШЕНА УСПЕШНО!");
                    LogMessage("✅ Все системы работают с новыми API ключами");
                    LogMessage("✅ Подключен аккаунт с UID: " + authWindow.Uid);

                    MessageBox.Show(
                        $"API ключи успешно заменены!\n\n" +
                        $"✅ Подключен аккаунт: {authWindow.Uid}\n" +
                        $"✅ Новые API ключи активны\n" +
                        $"✅ Все системы реинициализированы\n" +
                        $"✅ Торговля готова к возобновлению\n\n" +
                        $"Вы можете продолжить работу с роботом.",
                        "✅ Замена завершена успешно",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // Авторизация отменена пользователем
                    LogMessage("❌ Замена API ключей отменена пользователем (ключи не введены)");

                    // Yes shuts the application down. Any other answer calls UpdateApiKeys again,
                    // which starts over at the confirmation prompt while _client is still null,
                    // the timer is stopped and the controls stay disabled.
                    var retryResult = MessageBox.Show(
                        "Замена API ключей отменена.\n\n" +
                        "Без API ключей приложение не может работать.\n\n" +
                        "Что вы хотите сделать?",
                        "⚠️ Замена отменена",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (retryResult == MessageBoxResult.Yes)
                    {
                        LogMessage("👋 Завершение работы приложения по запросу пользователя");
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        LogMessage("🔄 Повторный запрос замены API ключей...");
                        // Starts a new, independent run of the whole flow; this run ends once that
                        // call hands control back.
                        UpdateApiKeys();
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ КРИТИЧЕСКАЯ ОШИБКА при замене API ключей: {ex.Message}");

                MessageBox.Show(
                    "Произошла ошибка при замене API ключей:\n\n" +
                    ex.Message + "\n\n" +
                    "Приложение будет перезапущено.\n\n" +
                    "Рекомендуется:\n" +
                    "• Проверить подключение к интернету\n" +
                    "• Убедиться в корректности API ключей\n" +
                    "• Проверить права доступа API ключей на бирже BingX\n" +
                    "• Обновить приложение на официальном сайте",
                    "❌ Критическая ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // After the error dialog, HandleInitializationError asks whether to retry. Yes
                // reruns the full Window_Loaded start-up sequence, not just key entry.
                HandleInitializationError(ex);
            }
        }

        /// <summary>
        /// Реинициализация всех вкладок с новым API клиентом
        /// </summary>
        private async Task ReInitializeAllTabs()
        {
            // Takes the same steps as InitializeAllTabs. It rethrows, so the catch in
            // UpdateApiKeys decides what happens next.
            try
            {
                // The old tabs are disposed first; the null-conditional calls do nothing for a tab
                // that was never created.
                LogMessage("📑 Реинициализация всех торговых вкладок с новым API клиентом...");

                // Освобождаем старые вкладки
                _manualTradingTab?.Dispose();
                _autoTradingTab?.Dispose();
                _smartTradingTab?.Dispose();

                // Инициализируем ручную торговлю PRO с новым клиентом
                LogMessage("🎛️ Реинициализация ручной торговли PRO...");
                // Each tab is built from the current _client and then placed into its XAML
                // container, replacing the disposed instance shown there.
                _manualTradingTab = new ManualTradingTab(_client);
                ManualTradingContainer.Content = _manualTradingTab;
                LogMessage("✅ Ручная торговля PRO реинициализирована");

                // Инициализируем автоматическую торговлю с новым клиентом
                LogMessage("🤖 Реинициализация автоматической торговли...");
                _autoTradingTab = new AutoTradingTab(_client);
                AutoTradingContainer.Content = _autoTradingTab;
                LogMessage("✅ Автоматическая торговля реинициализирована");

                // Инициализируем умную торговлю с новым клиентом
                LogMessage("🧠 Реинициализация умной торговли...");
                _smartTradingTab = new SmartTradingTab(_client);
                SmartTradingContainer.Content = _smartTradingTab;
                LogMessage("✅ СМАРТТРЕЙДЕР реинициализирован");

                // Загружаем начальные настройки для всех систем
                await LoadAllSettings();

                LogMessage("📑 Все вкладки реинициализированы с новым API клиентом");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка реинициализации вкладок: {ex.Message}");
                throw;
            }
        }

        #endregion

        #region Инициализация

        /// <summary>
        /// Fills in placeholder texts before any data exists. Errors are only logged, so a problem
        /// here does not stop the constructor.
        /// </summary>
        private void SetInitialState()
        {
            try
            {
                // Начальное состояние UI
                StatusTextBlock.Text = "Инициализация...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);

                BalanceTextBlock.Text = "0.00";
                TimestampTextBlock.Text = "Последнее обновление: --:--:--";
                PriceUpdateTextBlock.Text = "Обновление цены: --";
                ApiStatusTextBlock.Text = "API: Инициализация";

                // With no client yet, this disables the trading controls and shows the waiting
                // status, overwriting the orange initialization texts set just above.
                SetUIEnabled(false);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка установки начального состояния: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the pair selector and the Buy/Sell buttons are toggled; the tabs manage their own
        /// controls. The status text follows a fixed precedence: security block first, then
        /// enabled, then waiting.
        /// </summary>
        private void SetUIEnabled(bool enabled)
        {
            // Основные элементы управления
            bool canEnable = enabled && !_isSecurityBlocked;

            // The security flag wins over the argument, so SetUIEnabled(true) after a block still
            // leaves these controls disabled. The null checks skip any control that is not
            // present.
            if (PairComboBox != null) PairComboBox.IsEnabled = canEnable;
            if (BuyButton != null) BuyButton.IsEnabled = canEnable;
            if (SellButton != null) SellButton.IsEnabled = canEnable;

            // Обновляем статус в зависимости от состояния
            if (_isSecurityBlocked)
            {
                StatusTextBlock.Text = "🚨 СИСТЕМА ЗАБЛОКИРОВАНА ПО СООБРАЖЕНИЯМ БЕЗОПАСНОСТИ";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                ApiStatusTextBlock.Text = "API: 🚨 ЗАБЛОКИРОВАНО";
            }
            else if (enabled)
            {
                StatusTextBlock.Text = "✅ Готов к работе (Все стратегии доступны)";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                ApiStatusTextBlock.Text = "API: ✅ Подключен";
            }
            else
            {
                StatusTextBlock.Text = "⏳ Ожидание авторизации...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);
                ApiStatusTextBlock.Text = "API: ⏳ Не подключен";
            }
        }

        /// <summary>
        /// Entry point for start-up, and also re-entered by the retry in HandleInitializationError.
        /// Each run starts the security service again and may create a new client.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LogMessage("🔐 Начало процесса авторизации...");

                // Запускаем систему безопасности
                LogMessage("🔒 Запуск системы безопасности...");
                // Started before any credentials are read, so a blocked installation never reaches
                // authentication.
                await _securityService.StartAsync();

                // Проверяем, не заблокирована ли система
                if (_securityService.IsBlocked)
                {
                    // The warning window shuts the application down, so returning here ends
                    // start-up.
                    LogMessage("🚨 Система заблокирована при запуске - показываем предупреждение");
                    _isSecurityBlocked = true;
                    ShowSecurityWarningWindow("Система безопасности заблокировала работу робота при запуске.");
                    return;
                }

                LogMessage($"🔒 Статус безопасности: {_securityService.GetSecurityStatus()}");
                LogMessage($"🔒 Следующая проверка: {_securityService.GetNextCheckInfo()}");

                // Проверяем сохраненную авторизацию
                var savedConfig = await _authManager.LoadConfigAsync();

                // A stored config is used only when AuthenticationManager does not ask for
                // revalidation. Otherwise the login dialog runs even though a config exists.
                if (savedConfig == null || _authManager.NeedsRevalidation())
                {
                    LogMessage("🔑 Требуется авторизация пользователя");
                    await HandleAuthentication();
                }
                else
                {
                    LogMessage("✅ Используем сохраненные учетные данные");
                    await InitializeWithConfig(savedConfig);
                }

                // _client is still null when the user cancelled login, and
                // HandleAuthenticationFailure has then already requested shutdown, so completion
                // is skipped. The block flag is checked again because a violation may have arrived
                // during the awaits above.
                if (_client != null && !_isSecurityBlocked)
                {
                    await CompleteInitialization();
                }
                else if (_isSecurityBlocked)
                {
                    LogMessage("🚨 Инициализация прервана из-за блокировки системы безопасности");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Критическая ошибка при загрузке: {ex.Message}");
                // InitializeWithConfig and CompleteInitialization rethrow their errors, which end
                // up here, and HandleInitializationError then offers a retry.
                HandleInitializationError(ex);
            }
        }

        /// <summary>
        /// Shows the login dialog. When both key and secret come back non-empty, it creates the
        /// client and records the validation date. Cancellation, or any error, ends the application
        /// through HandleAuthenticationFailure, and errors are caught here rather than passed to
        /// the caller.
        /// </summary>
        private async Task HandleAuthentication()
        {
            try
            {
                // False is the flag used for the first login; UpdateApiKeys and
                // OpenNewAuthenticationWindow pass true.
                var authWindow = new AuthenticationWindow(false);
                authWindow.Owner = this;

                LogMessage("🔐 Открытие окна авторизации...");
                authWindow.ShowDialog();

                if (!string.IsNullOrEmpty(authWindow.ApiKey) && !string.IsNullOrEmpty(authWindow.ApiSecret))
                {
                    LogMessage("✅ Получены учетные данные, инициализация клиента...");
                    // The validation date is recorded only after the client exists. If that update
                    // throws, _client stays assigned, but the catch still requests shutdown.
                    _client = new BingXClient(authWindow.ApiKey, authWindow.ApiSecret);

                    // Подписываемся на события клиента
                    _client.OnLogMessage += Client_OnLogMessage;
                    _client.OnPositionClosed += Client_OnPositionClosed;

                    // Обновляем дату валидации
                    await _authManager.UpdateValidationDateAsync();

                    LogMessage("🔗 API клиент успешно инициализирован");
                }
                else
                {
                    LogMessage("❌ Авторизация отменена пользователем");
                    HandleAuthenticationFailure();
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка авторизации: {ex.Message}");
                HandleAuthenticationFailure();
            }
        }

        /// <summary>
        /// Builds the client from the stored key and secret. The trailing await of an already
        /// completed task adds no wait and only gives the method its async form. Errors are logged
        /// and rethrown to Window_Loaded.
        /// </summary>
        private async Task InitializeWithConfig(UserConfig config)
        {
            try
            {
                // Инициализируем клиент с сохраненной конфигурацией
                _client = new BingXClient(config.ApiKey, config.ApiSecret);

                // Подписываемся на события клиента
                _client.OnLogMessage += Client_OnLogMessage;
                _client.OnPositionClosed += Client_OnPositionClosed;

                LogMessage("🔗 API клиент инициализирован с сохраненными данными");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка инициализации с сохраненной конфигурацией: {ex.Message}");
                throw;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// The finishing sequence shared by start-up, same-UID re-login and new-UID login: tabs,
        /// then data, then timer, then controls and flag. The tabs must exist before settings and
        /// data are loaded, and the flag is set last.
        /// </summary>
        private async Task CompleteInitialization()
        {
            try
            {
                LogMessage("⚙️ Завершение инициализации всех систем...");

                // Инициализируем все вкладки
                await InitializeAllTabs();

                // Загружаем начальные данные
                await LoadInitialData();

                // Запускаем автообновление
                _autoUpdateTimer.Start();

                // Включаем UI
                SetUIEnabled(true);
                _isInitialized = true;

                LogMessage("✅ Полная инициализация завершена успешно");
                LogMessage("🎯 Все торговые стратегии готовы к работе:");
                LogMessage("   📊 Ручная торговля - базовые операции");
                LogMessage("   🎛️ Ручная торговля PRO - расширенные возможности");
                LogMessage("   🤖 Автоматическая торговля - стратегия мартингейла");
                LogMessage("   💡 СМАРТТРЕЙДЕР - автопоиск валют + мартингейл");

                // Добавляем информацию о безопасности
                LogMessage("🔒 Система безопасности активна");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка завершения инициализации: {ex.Message}");
                // Rethrown so the caller's catch decides: Window_Loaded and RestartAuthentication
                // offer a retry, while OpenNewAuthenticationWindow shuts down.
                throw;
            }
        }

        /// <summary>
        /// Disposes any tabs from an earlier run, builds all three around _client in a fixed order
        /// and then loads settings. If one tab constructor fails, the remaining tabs are not built
        /// and the error is rethrown.
        /// </summary>
        private async Task InitializeAllTabs()
        {
            try
            {
                LogMessage("📑 Инициализация всех торговых вкладок...");

                // Освобождаем вкладки прежней инициализации (повторная авторизация или попытка)
                _manualTradingTab?.Dispose();
                _autoTradingTab?.Dispose();
                _smartTradingTab?.Dispose();

                // Инициализируем ручную торговлю PRO
                LogMessage("🎛️ Инициализация ручной торговли PRO...");
                // ManualTradingTab comes first, then AutoTradingTab, then SmartTradingTab.
                // LoadAllSettings reads _autoTradingTab, so it has to run after all three exist.
                _manualTradingTab = new ManualTradingTab(_client);
                ManualTradingContainer.Content = _manualTradingTab;
                LogMessage("✅ Ручная торговля PRO готова");

                // Инициализируем автоматическую торговлю
                LogMessage("🤖 Инициализация автоматической торговли...");
                _autoTradingTab = new AutoTradingTab(_client);
                AutoTradingContainer.Content = _autoTradingTab;
                LogMessage("✅ Автоматическая торговля готова");

                // Инициализируем умную торговлю
                LogMessage("🧠 Инициализация умной торговли...");
                _smartTradingTab = new SmartTradingTab(_client);
                SmartTradingContainer.Content = _smartTradingTab;
                LogMessage("✅ СМАРТТРЕЙДЕР готов");

                // Загружаем настройки для всех торговых систем
                await LoadAllSettings();

                LogMessage("📑 Все вкладки инициализированы успешно");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка инициализации вкладок: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Only the auto-trading service loads settings here, with a null argument; for smart
        /// trading there is just a log line. Errors are logged and not rethrown, so initialization
        /// continues without settings.
        /// </summary>
        private async Task LoadAllSettings()
        {
            try
            {
                // Загружаем настройки автоторговли
                if (_autoTradingTab?._autoTradingService != null)
                {
                    _autoTradingTab._autoTradingService.LoadSettings(null);
                    LogMessage("📂 Настройки автоторговли загружены");
                }

                LogMessage("📂 Настройки умной торговли инициализированы");

                // Keeps the async signature; nothing in this method awaits real work.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка загрузки настроек: {ex.Message}");
            }
        }

        private async Task LoadInitialData()
        {
            try
            {
                // The three loads are started together from the UI thread. Their awaits overlap,
                // and each continuation returns to the UI thread, so they can update controls
                // directly. If any of them fails, awaiting WhenAll rethrows and the timestamp is
                // not updated.
                LogMessage("📊 Загрузка начальных данных...");

                // Загружаем символы, баланс и позиции параллельно
                await Task.WhenAll(
                    UpdateSymbolsAsync(),
                    UpdateBalanceAsync(),
                    UpdatePositionsAndOrdersAsync()
                );

                UpdateTimestamp();
                LogMessage("📊 Начальные данные загружены");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка загрузки начальных данных: {ex.Message}");
                // Rethrown so start-up or key replacement stops instead of enabling the controls
                // on partial data.
                throw;
            }
        }

        /// <summary>
        /// Shutdown is requested, not immediate: the calling method keeps running, and
        /// Window_Loaded then finds _client null and skips completion.
        /// </summary>
        private void HandleAuthenticationFailure()
        {
            MessageBox.Show("Авторизация не выполнена.\nПриложение будет закрыто.",
                "Ошибка авторизации", MessageBoxButton.OK, MessageBoxImage.Warning);
            Application.Current.Shutdown();
        }

        private void HandleInitializationError(Exception ex)
        {
            LogMessage($"💥 Критическая ошибка инициализации: {ex.Message}");

            var result = MessageBox.Show(
                $"Произошла критическая ошибка при инициализации:\n\n{ex.Message}\n\n" +
                "Попробовать еще раз?",
                "Критическая ошибка",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            // Yes waits one second on a pool thread and then reruns Window_Loaded on the UI thread
            // through Dispatcher.Invoke. Because Window_Loaded is async void, Invoke returns at
            // its first await. The rerun starts the security service and authentication again from
            // the beginning.
            if (result == MessageBoxResult.Yes)
            {
                // Попробуем переинициализировать через некоторое время
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    Dispatcher.Invoke(() => Window_Loaded(this, new RoutedEventArgs()));
                });
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        #endregion

        #region События API клиента

        private void Client_OnLogMessage(string message)
        {
            // The [API] prefix tells client messages apart from this window's own lines in the
            // shared log.
            LogMessage($"[API] {message}");
        }

        private void Client_OnPositionClosed(string symbol)
        {
            // Waits two seconds off the UI thread, then refreshes positions, orders and balance
            // back on the UI thread, because those methods write to list views and text blocks.
            LogMessage($"📢 Уведомление: позиция {symbol} закрыта на бирже");

            // Запускаем обновление через небольшую задержку
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                await Dispatcher.InvokeAsync(async () =>
                {
                    await UpdatePositionsAndOrdersAsync();
                    await UpdateBalanceAsync();
                });
            });
        }

        #endregion

        #region Автообновление

        private async void AutoUpdateTimer_Tick(object sender, EventArgs e)
        {
            // The tick is skipped until initialization has finished, while a previous tick's
            // update is still running, and permanently after a security block.
            if (!_isInitialized || _isUpdating || _isSecurityBlocked) return;

            try
            {
                // Set before the first await. The finally clears it even when the update throws,
                // so a single failure does not stall later ticks.
                _isUpdating = true;
                await PerformBackgroundUpdate();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка автообновления: {ex.Message}");
                // A failed update only changes the API status text. The timer keeps running, and
                // the next tick tries again.
                ApiStatusTextBlock.Text = "API: ❌ Ошибка обновления";
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private async Task PerformBackgroundUpdate()
        {
            // The per-tick refresh runs the trial check, balance, positions and orders, the
            // selected pair's price, the timestamp and finally the status line. Balance and
            // positions run one after the other here, unlike the parallel initial load.
            try
            {
                // КРИТИЧЕСКИ ВАЖНО: Проверяем триал при каждом автообновлении
                await CheckTrialStatusPeriodically();

                // Если проверка триала заблокировала систему, дальше не идем
                if (_isSecurityBlocked) return;

                // _isSecurityBlocked is checked again after the awaited trial check because it can
                // change while that check runs; CheckTrialStatusPeriodically itself never sets it.
                await UpdateBalanceAsync();
                await UpdatePositionsAndOrdersAsync();

                // Обновляем цену выбранной пары
                var currentSymbol = PairComboBox?.SelectedItem as string;
                // SelectedItem is null before symbols are loaded or when nothing is selected, and
                // the price step is then skipped.
                if (currentSymbol != null)
                {
                    await UpdateSelectedPairPrice(currentSymbol);
                }

                UpdateTimestamp();

                // Обновляем статус торговых систем
                UpdateTradingSystemsStatus();

                // Reached only when every step above has completed. Any exception skips it and is
                // rethrown to AutoUpdateTimer_Tick, which shows the error status.
                ApiStatusTextBlock.Text = "API: ✅ Активен";
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Периодическая проверка статуса триала в фоне
        /// </summary>
        private async Task CheckTrialStatusPeriodically()
        {
            try
            {
                var savedConfig = await _authManager.LoadConfigAsync();
                // Without a stored config there is no UID to check, so the tick continues
                // normally.
                if (savedConfig == null)
                {
                    return; // Нет сохраненной конфигурации
                }

                // Проверяем триальный период через AuthenticationManager
                var isValid = await _authManager.ValidateUidSilentAsync(savedConfig.Uid);

                // A false result stops trading and the timer, then shows the trial dialog. On the
                // UI thread Dispatcher.Invoke runs the lambda at once, so this method waits until
                // the dialog closes.
                if (!isValid)
                {
                    LogMessage("⚠️ ТРИАЛ ИСТЕК: Показываем окно ошибки лицензии");

                    // Останавливаем все торговые операции
                    StopAllTradingSystems();

                    // Показываем окно истечения триала
                    Dispatcher.Invoke(() =>
                    {
                        ShowTrialExpiredWindow();
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and count as a passed check, so the refresh goes on.
                LogMessage($"⚠️ Ошибка проверки триала в фоне: {ex.Message}");
            }
        }

        /// <summary>
        /// Остановить все торговые системы
        /// </summary>
        private void StopAllTradingSystems()
        {
            // Stops auto and smart trading only when they are running, then stops the auto-update
            // timer. Unlike the security variant, it leaves the controls and status text as they
            // are. Errors are only logged.
            try
            {
                LogMessage("🛑 ОСТАНОВКА ВСЕХ ТОРГОВЫХ СИСТЕМ");

                // Останавливаем автоторговлю
                if (_autoTradingTab?._autoTradingService?.IsAutoTradingEnabled == true)
                {
                    _autoTradingTab._autoTradingService.StopAutoTrading();
                    LogMessage("🛑 Автоторговля остановлена");
                }

                // Останавливаем смарт торговлю
                if (_smartTradingTab != null)
                {
                    // The same reflection lookup of the private _smartTradingService field as
                    // elsewhere; a null result skips the stop.
                    var smartTradingService = typeof(SmartTradingTab).GetField("_smartTradingService",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_smartTradingTab) as UniversalAutoTradingService;

                    if (smartTradingService?.IsEnabled == true)
                    {
                        smartTradingService.StopSmartTrading();
                        LogMessage("🛑 Умная торговля остановлена");
                    }
                }

                // Останавливаем автообновление
                _autoUpdateTimer?.Stop();
                LogMessage("🛑 Автообновление остановлено");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка остановки торговых систем: {ex.Message}");
            }
        }

        /// <summary>
        /// Показать окно истечения триала
        /// </summary>
        private void ShowTrialExpiredWindow()
        {
            try
            {
                var licenseWindow = new LicenseErrorWindow(this, "Триальный период (1 час) истек, и ваш UID недействителен.");
                // ShowDialog returns bool?. True leads to a new login, with
                // ShouldOpenNewAuthWindow choosing a new UID over the same one. False or null ends
                // the application.
                var dialogResult = licenseWindow.ShowDialog();

                if (dialogResult == true)
                {
                    if (licenseWindow.ShouldOpenNewAuthWindow)
                    {
                        // Пользователь хочет ввести новый UID
                        LogMessage("🔄 Пользователь запросил ввод нового UID");
                        OpenNewAuthenticationWindow();
                    }
                    else
                    {
                        // Пользователь хочет пройти авторизацию с тем же UID
                        LogMessage("🔄 Пользователь запросил повторную авторизацию");
                        RestartAuthentication();
                    }
                }
                else
                {
                    // Пользователь отменил - закрываем приложение
                    LogMessage("👋 Завершение работы приложения по истечении триала");
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // A failure while showing this dialog also shuts down, so the window does not keep
                // running with an expired trial.
                LogMessage($"❌ Ошибка показа окна истечения триала: {ex.Message}");
                // В случае ошибки закрываем приложение
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Открыть новое окно авторизации для смены UID
        /// </summary>
        private async void OpenNewAuthenticationWindow()
        {
            try
            {
                LogMessage("🔐 Открытие нового окна авторизации для ввода UID...");

                // Останавливаем все торговые операции
                StopAllTradingSystems();

                // Сбрасываем состояние инициализации
                _isInitialized = false;
                // Trading and the timer are stopped, the flag cleared and the controls disabled
                // before _client is nulled, so no tick or handler uses the client while it is
                // absent.
                SetUIEnabled(false);

                // Освобождаем текущий клиент
                _client = null;

                // Показываем окно авторизации в режиме полного сброса (пустое поле UID)
                var authWindow = new AuthenticationWindow(true)
                {
                    Owner = this
                };

                LogMessage("🔐 Показ окна авторизации в чистом режиме...");
                // Unlike UpdateApiKeys, cancelling this dialog shuts the application down straight
                // away, with no retry prompt.
                authWindow.ShowDialog();

                if (!string.IsNullOrEmpty(authWindow.ApiKey) && !string.IsNullOrEmpty(authWindow.ApiSecret))
                {
                    LogMessage("✅ Получены новые учетные данные для UID: " + authWindow.Uid);

                    // Инициализируем клиент с новыми данными
                    _client = new BingXClient(authWindow.ApiKey, authWindow.ApiSecret);
                    _client.OnLogMessage += Client_OnLogMessage;
                    _client.OnPositionClosed += Client_OnPositionClosed;

                    // CompleteInitialization then rebuilds the tabs around the new client and
                    // restarts the timer. Its errors reach the catch below, which shuts the
                    // application down.
                    LogMessage("🔗 API клиент успешно реинициализирован");

                    // Завершаем инициализацию с новыми данными
                    await CompleteInitialization();
                }
                else
                {
                    LogMessage("❌ Новая авторизация отменена пользователем");
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка открытия нового окна авторизации: {ex.Message}");
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Перезапуск процесса авторизации
        /// </summary>
        private async void RestartAuthentication()
        {
            try
            {
                LogMessage("🔄 Перезапуск процесса авторизации...");

                // Сбрасываем состояние инициализации
                _isInitialized = false;
                // Clears the flag and disables the controls before the client is dropped, so timer
                // ticks and pair selection stay idle during the new login.
                SetUIEnabled(false);

                // Освобождаем текущий клиент
                _client = null;

                // Снова запускаем процесс авторизации
                await HandleAuthentication();

                // Если авторизация прошла успешно, завершаем инициализацию
                if (_client != null)
                {
                    // _client is null after a cancelled login, when shutdown has already been
                    // requested, and completion is then skipped.
                    await CompleteInitialization();
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка перезапуска авторизации: {ex.Message}");
                HandleInitializationError(ex);
            }
        }

        /// <summary>
        /// Обновление статуса всех торговых систем
        /// </summary>
        private void UpdateTradingSystemsStatus()
        {
            try
            {
                // Returns early when blocked, so the red blocked status written by the security
                // path is not replaced.
                if (_isSecurityBlocked) return;

                var activeSystems = new List<string>();

                // Проверяем автоторговлю
                if (_autoTradingTab?._autoTradingService?.IsAutoTradingEnabled == true)
                {
                    activeSystems.Add("🤖 Авто");
                }

                // Проверяем смарт торговлю
                if (_smartTradingTab != null)
                {
                    var smartTradingService = typeof(SmartTradingTab).GetField("_smartTradingService",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_smartTradingTab) as UniversalAutoTradingService;

                    if (smartTradingService?.IsEnabled == true)
                    {
                        activeSystems.Add("🧠 Умная");
                    }
                }

                // With auto trading on and smart trading off, the status reads 'Активны: 🤖 Авто'.
                // With both on, both labels are joined by a comma. With neither, the ready text is
                // shown.
                if (activeSystems.Any())
                {
                    StatusTextBlock.Text = $"✅ Активны: {string.Join(", ", activeSystems)}";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    StatusTextBlock.Text = "✅ Готов к работе (Все стратегии доступны)";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления статуса систем: {ex.Message}");
            }
        }

        private async Task UpdateSelectedPairPrice(string symbol)
        {
            try
            {
                var lastPrice = await _client.GetLastPriceAsync(symbol, 3, 1000);
                // F5 always shows five decimals, so 0.5 becomes 0.50000. Errors are only logged
                // and not rethrown, so a failed price does not fail the timer refresh or the pair
                // selection.
                PriceUpdateTextBlock.Text = $"Цена {symbol}: {lastPrice:F5}";
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления цены {symbol}: {ex.Message}");
            }
        }

        #endregion

        #region Операции обновления данных

        private async Task UpdateSymbolsAsync()
        {
            try
            {
                StatusTextBlock.Text = "🔄 Загрузка торговых пар...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);

                var symbols = await _client.GetSymbolsAsync();
                PairComboBox.ItemsSource = symbols;

                // The selection prefers the first symbol containing BTCUSDT or BTC-USDT, otherwise
                // the first in the list; with an empty list nothing is selected. Setting it raises
                // PairComboBox_SelectionChanged, which ignores it during start-up because
                // _isInitialized is still false, but fetches the price when symbols are reloaded
                // later.
                if (symbols.Any())
                {
                    // Выбираем BTC-USDT или первую доступную пару
                    var btcPair = symbols.FirstOrDefault(s =>
                        s.Contains("BTCUSDT") || s.Contains("BTC-USDT"));

                    if (btcPair != null)
                    {
                        PairComboBox.SelectedItem = btcPair;
                    }
                    else
                    {
                        PairComboBox.SelectedIndex = 0;
                    }
                }

                // The count is reported even when it is zero.
                StatusTextBlock.Text = $"✅ Загружено {symbols.Count} торговых пар";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                LogMessage($"📊 Загружено {symbols.Count} торговых пар для всех систем");
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "❌ Ошибка загрузки торговых пар";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                LogMessage($"❌ Ошибка загрузки торговых пар: {ex.Message}");
                // Rethrown after marking the status, so the initial load fails, or the symbols
                // button shows an error dialog.
                throw;
            }
        }

        private async Task UpdateBalanceAsync()
        {
            try
            {
                var balance = await _client.GetUsdtBalanceAsync();
                _currentBalance = balance;

                // F2 rounds for display only, while _currentBalance keeps the full value. The
                // colour bands are green from 1000 up, orange from 100 up to below 1000, and red
                // below 100. For example, 250.456 shows as 250.46 in orange.
                BalanceTextBlock.Text = balance.ToString("F2");

                // Изменение цвета в зависимости от размера баланса
                if (balance >= 1000)
                {
                    BalanceTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                }
                else if (balance >= 100)
                {
                    BalanceTextBlock.Foreground = new SolidColorBrush(Colors.Orange);
                }
                else
                {
                    BalanceTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления баланса: {ex.Message}");
                BalanceTextBlock.Text = "Ошибка";
                BalanceTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                // The error text stays visible until the next successful fetch, and the exception
                // still reaches the caller.
                throw;
            }
        }

        private async Task UpdatePositionsAndOrdersAsync()
        {
            try
            {
                // Параллельно загружаем позиции и ордера
                var positionsTask = _client.GetOpenPositionsAsync();
                var ordersTask = _client.GetOpenOrdersAsync();

                // Both requests are started before either is awaited. After WhenAll, the two
                // awaits below return the already completed results without waiting again.
                await Task.WhenAll(positionsTask, ordersTask);

                var positions = await positionsTask;
                var orders = await ordersTask;

                // Обновляем UI
                PositionsListView.ItemsSource = positions;
                OrdersListView.ItemsSource = orders;

                // Логируем только при наличии позиций или ордеров
                if (positions.Any() || orders.Any())
                {
                    // Logged only when at least one position or order exists, which keeps idle
                    // refreshes out of the log.
                    LogMessage($"📊 Обновлено: {positions.Count} позиций, {orders.Count} ордеров");

                    // Показываем информацию о мартингейл циклах
                    int autoMartingales = 0;
                    int smartMartingales = 0;

                    // The auto service's private _martingaleTrackers dictionary is read by
                    // reflection; if the field is missing or of another type, the count stays 0.
                    // The smart service offers GetMartingaleTrackers, but the service itself is
                    // still taken from the tab's private field.
                    if (_autoTradingTab?._autoTradingService != null)
                    {
                        // Получаем количество активных мартингейл циклов из системы автоторговли
                        var martingaleTrackers = typeof(AutoTradingService).GetField("_martingaleTrackers",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_autoTradingTab._autoTradingService) as Dictionary<string, AutoTradingService.MartingaleTracker>;
                        if (martingaleTrackers != null)
                        {
                            autoMartingales = martingaleTrackers.Count;
                        }
                    }

                    if (_smartTradingTab != null)
                    {
                        var smartTradingService = typeof(SmartTradingTab).GetField("_smartTradingService",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_smartTradingTab) as UniversalAutoTradingService;
                        if (smartTradingService != null)
                        {
                            smartMartingales = smartTradingService.GetMartingaleTrackers().Count;
                        }
                    }

                    // Example: 2 positions, 1 order, 1 auto tracker and 0 smart trackers log the
                    // update line plus 'Авто(1) + Умная(0)'. With both counts at 0, only the first
                    // line appears.
                    if (autoMartingales > 0 || smartMartingales > 0)
                    {
                        LogMessage($"🎯 Активных мартингейл циклов: Авто({autoMartingales}) + Умная({smartMartingales})");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления позиций/ордеров: {ex.Message}");
                throw;
            }
        }

        private void UpdateTimestamp()
        {
            // Records local time and shows it as HH:mm:ss, for example 14:05:09; it is called only
            // after a refresh step has completed.
            _lastDataUpdate = DateTime.Now;
            TimestampTextBlock.Text = $"Последнее обновление: {_lastDataUpdate:HH:mm:ss}";
        }

        #endregion

        #region Обработчики событий UI

        // Ручное обновление
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The security check comes first, so a blocked user sees the explanation even before
            // initialization. The refresh covers balance, positions and orders, but not the symbol
            // list or the price.
            if (!CheckSecurityBlock("Обновление данных")) return;

            if (!_isInitialized)
            {
                LogMessage("⚠️ Приложение еще не инициализировано");
                return;
            }

            try
            {
                StatusTextBlock.Text = "🔄 Обновление данных...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);

                await UpdateBalanceAsync();
                await UpdatePositionsAndOrdersAsync();

                UpdateTimestamp();
                UpdateTradingSystemsStatus();

                StatusTextBlock.Text = "✅ Данные обновлены";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);

                LogMessage("🔄 Данные обновлены вручную");
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "❌ Ошибка обновления";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                ShowError("Ошибка обновления данных", ex.Message);
                LogMessage($"❌ Ошибка ручного обновления: {ex.Message}");
            }
        }

        // Обновление торговых пар
        private async void UpdateSymbolsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSecurityBlock("Обновление торговых пар")) return;

            if (!_isInitialized)
            {
                LogMessage("⚠️ Приложение еще не инициализировано");
                return;
            }

            try
            {
                await UpdateSymbolsAsync();
                LogMessage("🔄 Список торговых пар обновлен для всех систем");
            }
            catch (Exception ex)
            {
                // UpdateSymbolsAsync has already logged the error and set the status, so this
                // catch only adds the dialog.
                ShowError("Ошибка обновления торговых пар", ex.Message);
            }
        }

        // Выбор торговой пары
        private async void PairComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes before initialization, when the item is not a string, and
            // after a security block; symbol is bound only when the pattern matches.
            if (!_isInitialized || !(PairComboBox.SelectedItem is string symbol) || _isSecurityBlocked) return;

            try
            {
                await UpdateSelectedPairPrice(symbol);
                LogMessage($"📊 Выбрана торговая пара: {symbol}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка получения цены для {symbol}: {ex.Message}");
            }
        }

        // Очистка логов
        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the whole log box and then writes the banner lines again, so the cleared log
            // starts with them.
            LogTextBox.Clear();
            LogMessage("🗑️ Логи очищены");
            LogMessage("🚀 SupertrendTradingBot v2.0 - Все системы готовы к работе");
            LogMessage("🔒 Система безопасности активна");
        }

        #endregion

        #region Ручная торговля

        private async void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            // BUY and SELL share ExecuteSimpleOrder; only the side string differs, and it is
            // passed to the client as it is.
            if (!CheckSecurityBlock("BUY ордер")) return;
            await ExecuteSimpleOrder("BUY");
        }

        private async void SellButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSecurityBlock("SELL ордер")) return;
            await ExecuteSimpleOrder("SELL");
        }

        private async Task ExecuteSimpleOrder(string side)
        {
            if (!_isInitialized)
            {
                ShowError("Ошибка", "Приложение еще не инициализировано");
                return;
            }

            // Checks run in order: initialized, pair selected, amount positive. Each failure shows
            // an error and returns before any request is sent.
            var symbol = PairComboBox.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(symbol))
            {
                ShowError("Ошибка", "Выберите торговую пару");
                return;
            }

            // TryParse uses the current culture, so whether '25.5' or '25,5' is accepted depends
            // on the system's decimal separator. '0', '-3' and 'abc' are all rejected.
            if (!decimal.TryParse(AmountTextBox.Text, out decimal amount) || amount <= 0)
            {
                ShowError("Ошибка", "Введите корректную сумму");
                return;
            }

            try
            {
                StatusTextBlock.Text = $"🔄 Выполнение {side} ордера...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);

                LogMessage($"🚀 Размещение {side} ордера:");
                LogMessage($"   💰 Пара: {symbol}");
                LogMessage($"   📊 Сумма: {amount} USDT");

                var result = await _client.PlaceMarketOrderAsync(symbol, side, amount, 3, 1000);
                var orderResult = _client.FormatOrderResult(result);

                // Success is judged only by whether the formatted result text contains 'Успешно';
                // any other text is treated as a failed order.
                if (orderResult.Contains("Успешно"))
                {
                    StatusTextBlock.Text = $"✅ {side} ордер выполнен";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                    LogMessage($"✅ {side} ордер для {symbol} выполнен успешно");

                    // Обновляем позиции через небольшую задержку
                    await Task.Delay(2000);
                    // The refresh runs after a two-second pause and only on success. An exception
                    // from it is caught below and reported through the same path as order errors.
                    await UpdatePositionsAndOrdersAsync();
                    await UpdateBalanceAsync();
                }
                else
                {
                    StatusTextBlock.Text = "❌ Ошибка выполнения ордера";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                    LogMessage($"❌ Ошибка {side} ордера: {orderResult}");
                }
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "❌ Ошибка выполнения ордера";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                LogMessage($"❌ Исключение при выполнении {side} ордера: {ex.Message}");
                ShowError("Ошибка выполнения ордера", ex.Message);
            }
        }

        // Закрытие позиции
        private async void ClosePositionButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckSecurityBlock("Закрытие позиции")) return;

            if (!_isInitialized)
            {
                ShowError("Ошибка", "Приложение еще не инициализировано");
                return;
            }

            // The as-cast yields null both when nothing is selected and when the selected item is
            // not a Position.
            var selectedPosition = PositionsListView.SelectedItem as Position;
            if (selectedPosition == null)
            {
                ShowError("Ошибка", "Выберите позицию для закрытия");
                return;
            }

            try
            {
                // Дополнительное подтверждение
                var result = MessageBox.Show(
                    $"Закрыть позицию {selectedPosition.Symbol} {selectedPosition.PositionSide}?\n\n" +
                    $"⚠️ ВНИМАНИЕ: Это может повлиять на активные мартингейл циклы!",
                    "Подтверждение",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;

                StatusTextBlock.Text = $"🔄 Закрытие позиции {selectedPosition.Symbol}...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);

                LogMessage($"🔄 Закрытие позиции {selectedPosition.Symbol} {selectedPosition.PositionSide}...");

                var closeResult = await _client.ClosePositionAsync(selectedPosition);
                var resultText = _client.FormatOrderResult(closeResult);

                if (resultText.Contains("Успешно"))
                {
                    StatusTextBlock.Text = $"✅ Позиция {selectedPosition.Symbol} закрыта";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                    LogMessage($"✅ Позиция {selectedPosition.Symbol} успешно закрыта");
                }
                else
                {
                    StatusTextBlock.Text = "❌ Ошибка закрытия позиции";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                    LogMessage($"❌ Ошибка закрытия позиции: {resultText}");
                }

                // Обновляем данные через небольшую задержку
                await Task.Delay(1000);
                // Runs after a one-second pause whether or not the close succeeded, so the lists
                // are reloaded in both cases.
                await UpdatePositionsAndOrdersAsync();
                await UpdateBalanceAsync();
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "❌ Ошибка закрытия позиции";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                LogMessage($"❌ Исключение при закрытии позиции: {ex.Message}");
                ShowError("Ошибка закрытия позиции", ex.Message);
            }
        }

        // Отмена ордера
        private void CancelOrderButton_Click(object sender, RoutedEventArgs e)
        {
            // No order is cancelled here; the button only points the user to the tabs.
            ShowInfo("Информация", "Для полного управления ордерами используйте специализированные вкладки:\n\n" +
                "• 'Ручная торговля PRO' - расширенный функционал\n" +
                "• 'Автоматическая торговля' - стратегия мартингейла\n" +
                "• 'Умная торговля' - автопоиск валют + мартингейл");
        }

        #endregion

        #region Trailing Stop и расширенные функции

        // Trailing Stop настройки
        private void UseTrailingStopCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ShowInfo("Информация", "Trailing Stop и расширенные функции управления рисками доступны в специализированных вкладках:\n\n" +
                "• 'Ручная торговля PRO' - для детального контроля\n" +
                "• 'Автоматическая торговля' - для стратегии мартингейла с триггерами\n" +
                "• 'Умная торговля' - для автоматического поиска валют");

            // Сбрасываем чекбокс
            if (UseTrailingStopCheckBox != null)
            {
                // Unchecking raises Unchecked, not Checked, so this handler is not entered again.
                UseTrailingStopCheckBox.IsChecked = false;
            }
        }

        #endregion

        #region Логирование

        private void LogMessage(string message)
        {
            try
            {
                // Dispatcher.Invoke lets any thread log. On the UI thread it runs at once; from
                // other threads it blocks until the UI thread has appended the line. Each line
                // gets a local HH:mm:ss stamp, for example '[09:30:00] message'.
                Dispatcher.Invoke(() =>
                {
                    LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
                    LogTextBox.ScrollToEnd();
                });
            }
            catch (Exception ex)
            {
                // В случае ошибки логирования выводим в консоль
                Console.WriteLine($"Ошибка логирования: {ex.Message}");
            }
        }

        #endregion

        #region Вспомогательные методы

        private void ShowError(string title, string message)
        {
            // The dialog comes first and blocks the caller until it is dismissed, then the line is
            // logged. ShowInfo and ShowWarning follow the same pattern with a different icon and
            // log prefix.
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            LogMessage($"❌ {title}: {message}");
        }

        private void ShowInfo(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            LogMessage($"ℹ️ {title}: {message}");
        }

        private void ShowWarning(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            LogMessage($"⚠️ {title}: {message}");
        }

        #endregion

        #region Закрытие приложения

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Shutdown order: timer, security service, auto trading (stop and save settings),
                // smart trading, tab disposal, security disposal. All steps share one try, so the
                // first exception skips the rest, and base.OnClosing still runs afterwards.
                LogMessage("👋 Завершение работы всех систем...");

                // Останавливаем автообновления
                _autoUpdateTimer?.Stop();

                // Останавливаем сервис безопасности
                _securityService?.Stop();
                LogMessage("🔒 Сервис безопасности остановлен");

                // Останавливаем все торговые системы
                if (_autoTradingTab?._autoTradingService != null)
                {
                    if (_autoTradingTab._autoTradingService.IsAutoTradingEnabled)
                    {
                        _autoTradingTab._autoTradingService.StopAutoTrading();
                    }
                    // Settings are saved even when auto trading was not running; SaveSettings gets
                    // null, as LoadSettings does in LoadAllSettings.
                    _autoTradingTab._autoTradingService.SaveSettings(null);
                    LogMessage("💾 Настройки автоторговли сохранены");
                }

                // Останавливаем умную торговлю
                if (_smartTradingTab != null)
                {
                    var smartTradingService = typeof(SmartTradingTab).GetField("_smartTradingService",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_smartTradingTab) as UniversalAutoTradingService;

                    if (smartTradingService?.IsEnabled == true)
                    {
                        smartTradingService.StopSmartTrading();
                    }
                    LogMessage("💾 Умная торговля остановлена");
                }

                // Освобождаем ресурсы вкладок
                _autoTradingTab?.Dispose();
                _manualTradingTab?.Dispose();
                _smartTradingTab?.Dispose();

                // Освобождаем ресурсы сервиса безопасности
                _securityService?.Dispose();

                LogMessage("✅ Все торговые системы корректно завершены");
                LogMessage("✅ Ресурсы освобождены успешно");
                LogMessage("🔒 Система безопасности отключена корректно");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка при завершении работы: {ex.Message}");
            }

            // This method never sets e.Cancel, so closing always goes ahead.
            base.OnClosing(e);
        }

        #endregion

        #region Информация о лицензии

        private async void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new LicenseManager is created on each click. Its info text is shown together
                // with a Yes/No prompt to change the license.
                var licenseManager = new LicenseManager();
                var licenseInfo = await licenseManager.GetLicenseInfoAsync();

                var result = MessageBox.Show(
                    $"{licenseInfo}\n\nХотите изменить лицензию?",
                    "Информация о лицензии",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    var licenseWindow = new LicenseActivationWindow();
                    // A successful activation only asks for a restart; nothing in this window is
                    // reinitialized.
                    if (licenseWindow.ShowDialog() == true)
                    {
                        MessageBox.Show(
                            "Лицензия успешно обновлена!\n\n" +
                            "Перезапустите приложение для применения изменений.",
                            "Лицензия обновлена",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Ошибка при получении информации о лицензии:\n\n{ex.Message}",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
