/*
 * Hosts the automated-trading tab: the constructor creates an AutoTradingService from the client,
 * binds its pair settings and a locally rebuilt collection of martingale cycles to two grids, and
 * then starts two DispatcherTimers. Service events feed the log text box and the status indicator.
 * The 5-second timer copies the service's private tracker dictionary, read by field name through
 * reflection, into view models and recolours the cycle counter. Button handlers add, edit and
 * remove pairs, start and stop the service, and load or save named settings profiles. Every UI
 * handler catches its own exceptions and reports them either to the log or in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BingXTrader
{
    public partial class AutoTradingTab : UserControl
    {
        /// <summary>
        /// Checked for null in the constructor and shared with the service and with the symbol
        /// selection window, so it is never null after construction.
        /// </summary>
        private readonly BingXClient _client;
        /// <summary>
        /// Created once in the constructor and never replaced; Dispose detaches this tab's handlers
        /// from it.
        /// </summary>
        public AutoTradingService _autoTradingService;
        private DispatcherTimer _logClearTimer;
        private DispatcherTimer _uiUpdateTimer;
        /// <summary>
        /// Re-entrancy flag for UiUpdateTimer_Tick, so a tick that arrives while a refresh is still
        /// running is skipped instead of starting a nested refresh.
        /// </summary>
        private bool _isUpdatingUI = false;

        // Коллекция циклов мартингейла для отображения
        public ObservableCollection<MartingaleCycleViewModel> ActiveMartingaleCycles { get; private set; }

        /// <summary>
        /// The order of the init calls matters. The service must exist before BindDataToUI reads
        /// TradePairSettings and before InitializeUI loads profiles and sets button state. The
        /// cycle collection must exist before it is bound. The timers start last, so their first
        /// tick finds everything wired.
        /// </summary>
        public AutoTradingTab(BingXClient client)
        {
            InitializeComponent();

            // Rejects a null client before any service or window is built with it.
            _client = client ?? throw new ArgumentNullException(nameof(client));

            // Инициализируем сервис автоторговли
            InitializeAutoTradingService();

            // Инициализируем коллекции
            InitializeCollections();

            // Привязываем данные к UI
            BindDataToUI();

            // Инициализируем UI
            InitializeUI();

            // Инициализируем таймеры
            InitializeTimers();

            // Called directly rather than raised by the service, so the greeting goes through the
            // same timestamped, dispatcher-marshalled log path.
            AutoTradingService_OnLogMessage("🎯 AutoTradingTab инициализирован - стратегия мартингейла готова к работе");
        }

        #region Инициализация

        private void InitializeAutoTradingService()
        {
            // The service is built with the same client the tab received; all later pair and
            // profile operations go through this one instance.
            _autoTradingService = new AutoTradingService(_client);

            // Подписываемся на события сервиса
            _autoTradingService.OnLogMessage += AutoTradingService_OnLogMessage;
            _autoTradingService.OnStatusUpdate += AutoTradingService_OnStatusUpdate;
            // The three subscriptions made here are removed in Dispose; any new event added here
            // needs a matching unsubscribe there.
            _autoTradingService.OnDataUpdate += AutoTradingService_OnDataUpdate;
        }

        private void InitializeCollections()
        {
            ActiveMartingaleCycles = new ObservableCollection<MartingaleCycleViewModel>();
        }

        /// <summary>
        /// TradePairsDataGrid shows the service's own settings collection rather than a copy, so
        /// adds and removes done through the service appear in the grid directly.
        /// </summary>
        private void BindDataToUI()
        {
            // Привязываем настройки пар
            TradePairsDataGrid.ItemsSource = _autoTradingService.TradePairSettings;

            // Привязываем циклы мартингейла
            MartingaleCyclesDataGrid.ItemsSource = ActiveMartingaleCycles;
        }

        /// <summary>
        /// LoadSettingsProfiles and UpdateUIState both return early when the service is null, so
        /// this must run after InitializeAutoTradingService to have any effect.
        /// </summary>
        private void InitializeUI()
        {
            // Устанавливаем интервал проверки по умолчанию
            CheckIntervalComboBox.SelectedIndex = 1; // 1 минута

            // Настройки логов
            AutoClearLogsCheckBox.IsChecked = true;

            // Загружаем профили настроек
            LoadSettingsProfiles();

            // Обновляем состояние кнопок
            UpdateUIState();
        }

        /// <summary>
        /// Both timers run on the dispatcher thread and keep running until Dispose stops them,
        /// whether or not trading is enabled.
        /// </summary>
        private void InitializeTimers()
        {
            // Таймер автоочистки логов каждые 10 минут
            _logClearTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10)
            };
            _logClearTimer.Tick += LogClearTimer_Tick;
            // Every 10 minutes the tick trims the log, but only when the auto-clear box is ticked
            // at that moment.
            _logClearTimer.Start();

            // Таймер обновления UI каждые 5 секунд
            _uiUpdateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _uiUpdateTimer.Tick += UiUpdateTimer_Tick;
            // Every 5 seconds the tick rebuilds the cycle list, recolours the counter and redraws
            // the pairs grid.
            _uiUpdateTimer.Start();
        }

        #endregion

        #region UI обновление

        /// <summary>
        /// Runs the three refresh steps in order. The statistics step reads
        /// ActiveMartingaleCycles.Count, so it must come after the collection is rebuilt.
        /// </summary>
        private void UiUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick while a previous refresh has not finished.
            if (_isUpdatingUI) return;

            try
            {
                _isUpdatingUI = true;

                // Обновляем циклы мартингейла
                Dispatcher.Invoke(() =>
                {
                    UpdateActiveMartingaleCycles();
                    UpdateMartingaleStatistics();
                    UpdateStrategyBlockedStatus();
                });
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка при обновлении UI: {ex.Message}");
            }
            finally
            {
                // Reset in finally so that a thrown exception cannot leave the flag set and block
                // every later tick.
                _isUpdatingUI = false;
            }
        }

        /// <summary>
        /// Reads the check box at tick time, so ticking or unticking it takes effect on the next
        /// tick without restarting the timer.
        /// </summary>
        private void LogClearTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (AutoClearLogsCheckBox?.IsChecked == true)
                    {
                        ClearOldLogs();
                    }
                });
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка при автоочистке логов: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the list on every call: it clears all view models and creates one per tracker.
        /// The order follows the dictionary's enumeration, and no previous view model or grid
        /// selection survives a refresh.
        /// </summary>
        private void UpdateActiveMartingaleCycles()
        {
            if (_autoTradingService == null) return;

            try
            {
                // Получаем циклы из сервиса
                var trackers = GetMartingaleTrackersFromService();

                // If reading the trackers fails, an empty dictionary comes back, so the list is
                // cleared rather than left stale.
                ActiveMartingaleCycles.Clear();

                foreach (var tracker in trackers.Values)
                {
                    var viewModel = new MartingaleCycleViewModel(tracker);
                    ActiveMartingaleCycles.Add(viewModel);
                }

                // Показываем сообщение, если нет активных циклов
                if (NoActiveCyclesTextBlock != null)
                {
                    // The placeholder text is shown exactly when the rebuilt list is empty and
                    // hidden otherwise.
                    NoActiveCyclesTextBlock.Visibility = ActiveMartingaleCycles.Count == 0 ?
                        Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления циклов мартингейла: {ex.Message}");
            }
        }

        /// <summary>
        /// Colour bands for the cycle count: 0 is green, 1 to 3 is orange, 4 or more is red. For
        /// example, 2 running cycles shows "2" in orange.
        /// </summary>
        private void UpdateMartingaleStatistics()
        {
            try
            {
                int activeCycles = ActiveMartingaleCycles.Count;

                if (ActiveMartingaleCyclesTextBlock != null)
                {
                    ActiveMartingaleCyclesTextBlock.Text = activeCycles.ToString();
                    ActiveMartingaleCyclesTextBlock.Foreground = new SolidColorBrush(
                        activeCycles > 3 ? Colors.Red :
                        activeCycles > 0 ? Colors.Orange : Colors.Green);
                }
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления статистики: {ex.Message}");
            }
        }

        /// <summary>
        /// Only forces the pairs grid to re-read its row values; this tab computes no
        /// blocked-status data of its own.
        /// </summary>
        private void UpdateStrategyBlockedStatus()
        {
            try
            {
                // Обновляем статус торговли для каждой пары
                TradePairsDataGrid?.Items.Refresh();
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления статуса блокировки: {ex.Message}");
            }
        }

        // Метод получения данных из сервиса через reflection
        private Dictionary<string, AutoTradingService.MartingaleTracker> GetMartingaleTrackersFromService()
        {
            try
            {
                // Looks up the service's non-public instance field by its exact name. If the field
                // is renamed or retyped, this silently yields an empty dictionary and the cycle
                // grid stays empty.
                var field = typeof(AutoTradingService).GetField("_martingaleTrackers",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (field != null)
                {
                    var trackers = field.GetValue(_autoTradingService) as Dictionary<string, AutoTradingService.MartingaleTracker>;
                    // Returns the service's own dictionary instance, not a snapshot. The caller
                    // only enumerates its values and never modifies it.
                    return trackers ?? new Dictionary<string, AutoTradingService.MartingaleTracker>();
                }
            }
            catch
            {
                // Игнорируем ошибки доступа
            }

            // Reached when the field is missing or any reflection call throws; callers can always
            // enumerate the result.
            return new Dictionary<string, AutoTradingService.MartingaleTracker>();
        }

        #endregion

        #region Автоочистка логов

        /// <summary>
        /// Trimming only starts once the log passes 1000 split pieces, and then keeps the last 500.
        /// For example, 1200 pieces gives Skip(700), leaving 500, followed by the auto-clear notice
        /// line.
        /// </summary>
        private void ClearOldLogs()
        {
            try
            {
                // The count comes from splitting on '\n'. Each appended entry ends in '\n', so the
                // piece after the last newline, usually empty, is counted as well.
                if (AutoTradingLogTextBox?.Text.Split('\n').Length > 1000)
                {
                    var lines = AutoTradingLogTextBox.Text.Split('\n');
                    var keepLines = lines.Skip(lines.Length - 500).ToArray();

                    AutoTradingLogTextBox.Text = string.Join("\n", keepLines);
                    // The notice is appended after rejoining, so the trimmed text ends with it and
                    // the caret is moved to the end.
                    AutoTradingLogTextBox.AppendText($"\n[{DateTime.Now:HH:mm:ss}] === Автоочистка: оставлено 500 последних строк ===\n");
                    AutoTradingLogTextBox.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка очистки логов: {ex.Message}");
            }
        }

        #endregion

        #region Обработчики событий сервиса

        /// <summary>
        /// Handler for the service's log event and also the tab's own log writer. Dispatcher.Invoke
        /// makes it callable from a non-UI thread. Each entry gets a local HH:mm:ss prefix and a
        /// trailing newline.
        /// </summary>
        private void AutoTradingService_OnLogMessage(string message)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    AutoTradingLogTextBox?.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
                    AutoTradingLogTextBox?.ScrollToEnd();
                });
            }
            catch (Exception ex)
            {
                // Failures here are written to the console instead of being logged again, which
                // would recurse into this same method.
                Console.WriteLine($"Ошибка логирования: {ex.Message}");
            }
        }

        /// <summary>
        /// Marshals the status text to the UI thread and then refreshes the colour indicator and
        /// the enabled state of the buttons, since a status change usually means trading was
        /// started or stopped.
        /// </summary>
        private void AutoTradingService_OnStatusUpdate(string status)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (AutoTradingStatusTextBlock != null)
                    {
                        AutoTradingStatusTextBlock.Text = status;
                    }

                    UpdateStatusIndicator(status);
                    UpdateUIState();
                });
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления статуса: {ex.Message}");
            }
        }

        private async System.Threading.Tasks.Task AutoTradingService_OnDataUpdate()
        {
            try
            {
                // Данные доступны автоматически через привязку
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления данных: {ex.Message}");
            }
        }

        #endregion

        #region UI обновления

        private void UpdateStatusIndicator(string status)
        {
            try
            {
                // Green when the status text contains "активна" (an ordinal, case-sensitive
                // substring test), red otherwise. The same brush is shared by the dot and the
                // status text.
                var brush = new SolidColorBrush(status.Contains("активна") ? Colors.Green : Colors.Red);

                if (StatusIndicator != null)
                {
                    StatusIndicator.Fill = brush;
                }

                if (AutoTradingStatusTextBlock != null)
                {
                    AutoTradingStatusTextBlock.Foreground = brush;
                }
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления индикатора: {ex.Message}");
            }
        }

        /// <summary>
        /// Derives the enabled state of all controls from two facts: whether the service reports
        /// trading as enabled, and whether a pair row is selected.
        /// </summary>
        private void UpdateUIState()
        {
            try
            {
                if (_autoTradingService == null) return;

                bool isEnabled = _autoTradingService.IsAutoTradingEnabled;
                // Edit and Remove depend on the selection alone, not on whether trading is
                // running.
                bool hasSelectedPair = TradePairsDataGrid?.SelectedItem != null;

                // Обновляем состояние кнопок
                if (StartAutoTradingButton != null)
                {
                    // Start and Stop are mutually exclusive. While running, Start is disabled,
                    // grey and labelled as working, and Stop is enabled and red; when stopped, the
                    // reverse holds.
                    StartAutoTradingButton.IsEnabled = !isEnabled;
                    StartAutoTradingButton.Content = isEnabled ? "🚀 Работает..." : "🚀 Запустить";
                    StartAutoTradingButton.Background = new SolidColorBrush(isEnabled ? Colors.Gray : Colors.Green);
                }

                if (StopAutoTradingButton != null)
                {
                    StopAutoTradingButton.IsEnabled = isEnabled;
                    StopAutoTradingButton.Background = new SolidColorBrush(isEnabled ? Colors.Red : Colors.Gray);
                }

                // Обновляем состояние других элементов управления
                if (CheckIntervalComboBox != null)
                {
                    // The interval is locked while running. The selection handler also refuses
                    // changes then, so the service's timer interval is only changed while stopped.
                    CheckIntervalComboBox.IsEnabled = !isEnabled;
                }

                // Обновляем кнопки торговых пар
                if (EditPairButton != null) EditPairButton.IsEnabled = hasSelectedPair;
                if (RemovePairButton != null) RemovePairButton.IsEnabled = hasSelectedPair;
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка обновления состояния UI: {ex.Message}");
            }
        }

        #endregion

        #region Обработчики событий UI

        /// <summary>
        /// Starting has three gates: at least one pair must have IsActive set, every active pair
        /// must pass ValidateSettings, and the user must confirm. Inactive pairs are neither
        /// validated nor started.
        /// </summary>
        private void StartAutoTradingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var activeSettings = _autoTradingService.TradePairSettings.Where(s => s.IsActive).ToList();

                if (!activeSettings.Any())
                {
                    ShowWarningMessage("Нет активных торговых пар",
                        "Добавьте торговые пары и активируйте их в настройках.\n\n" +
                        "Для стратегии мартингейла убедитесь, что настроены:\n" +
                        "• Параметры Supertrend\n" +
                        "• Stop Loss и Take Profit\n" +
                        "• Настройки мартингейла");
                    return;
                }

                // Each failing pair contributes one bullet line. The message shows all of them at
                // once, and nothing starts until every line is resolved.
                var validationErrors = ValidateSettings(activeSettings);
                if (validationErrors.Any())
                {
                    ShowWarningMessage("Некорректные настройки",
                        $"Следующие пары имеют некорректные настройки:\n\n{string.Join("\n", validationErrors)}\n\nПроверьте и исправьте настройки перед запуском.");
                    return;
                }

                var symbols = string.Join(", ", activeSettings.Select(s => s.Symbol));

                var result = MessageBox.Show(
                    $"🎯 ЗАПУСК СТРАТЕГИИ МАРТИНГЕЙЛА\n\n" +
                    $"Активные пары: {symbols}\n\n" +
                    $"⚠️ ВНИМАНИЕ:\n" +
                    $"• Стратегия использует автоматический мартингейл\n" +
                    $"• Риск потери средств при неблагоприятном движении рынка\n" +
                    $"• Убедитесь в наличии достаточного баланса\n\n" +
                    $"Продолжить?",
                    "Подтверждение запуска",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes, including closing the box, leaves the service
                // stopped.
                if (result == MessageBoxResult.Yes)
                {
                    _autoTradingService.StartAutoTrading();
                    AutoTradingService_OnLogMessage($"🚀 Стратегия мартингейла запущена для {activeSettings.Count} пар");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка запуска автоторговли", ex.Message);
            }
        }

        /// <summary>
        /// Stopping only calls StopAutoTrading after confirmation; as the prompt says, this tab
        /// closes no positions or orders itself.
        /// </summary>
        private void StopAutoTradingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MessageBox.Show(
                    "⏹️ ОСТАНОВКА АВТОТОРГОВЛИ\n\n" +
                    "⚠️ ВНИМАНИЕ:\n" +
                    "• Активные позиции останутся открытыми\n" +
                    "• Установленные ордера SL/TP останутся активными\n" +
                    "• Циклы мартингейла будут прерваны\n\n" +
                    "Остановить автоторговлю?",
                    "Подтверждение остановки",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    _autoTradingService.StopAutoTrading();
                    AutoTradingService_OnLogMessage("⏹️ Автоторговля остановлена пользователем");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка остановки автоторговли", ex.Message);
            }
        }

        /// <summary>
        /// Adding a pair is a two-dialog flow. The first dialog picks a symbol, then the code
        /// rejects symbols already present, builds defaults and opens the editor. Only a confirmed
        /// editor result is passed to the service.
        /// </summary>
        private void AddPairButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var symbolWindow = new SymbolSelectionWindow(_client);
                var result = symbolWindow.ShowDialog();

                if (result == true)
                {
                    var selectedSymbol = symbolWindow.SelectedSymbol;
                    if (string.IsNullOrEmpty(selectedSymbol)) return;

                    // The duplicate check is an exact, case-sensitive string comparison against
                    // the symbols already held by the service.
                    var existingPair = _autoTradingService.TradePairSettings
                        .FirstOrDefault(s => s.Symbol == selectedSymbol);

                    if (existingPair != null)
                    {
                        ShowInfoMessage("Символ уже добавлен",
                            $"Настройки для {selectedSymbol} уже существуют.\n\nИспользуйте кнопку 'Изменить' для редактирования.");
                        return;
                    }

                    // The editor receives this same object. The instance handed to
                    // UpdatePairSettings is whatever state the editor left in it; cancelling
                    // discards it without touching the service.
                    var newSettings = CreateDefaultMartingaleSettings(selectedSymbol);
                    var editWindow = new TradePairSettingsWindow(newSettings, isNew: true);

                    if (editWindow.ShowDialog() == true)
                    {
                        _autoTradingService.UpdatePairSettings(newSettings);
                        AutoTradingService_OnLogMessage($"➕ Добавлена пара: {selectedSymbol} (стратегия мартингейла)");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка добавления пары", ex.Message);
            }
        }

        /// <summary>
        /// Hands the selected settings object itself to the editor. Afterwards only the grid is
        /// refreshed and no service method is called, so any change reaches the service only
        /// through that shared object.
        /// </summary>
        private void EditPairButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TradePairsDataGrid.SelectedItem is TradePairSettings selectedSettings)
                {
                    var editWindow = new TradePairSettingsWindow(selectedSettings, isNew: false);

                    if (editWindow.ShowDialog() == true)
                    {
                        // Redraws the rows so edited values show up in the grid.
                        TradePairsDataGrid.Items.Refresh();
                        AutoTradingService_OnLogMessage($"✏️ Настройки обновлены: {selectedSettings.Symbol}");
                    }
                }
                else
                {
                    ShowInfoMessage("Выбор пары", "Выберите пару для редактирования из списка.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка редактирования настроек", ex.Message);
            }
        }

        /// <summary>
        /// Removal goes through the service by symbol after a Yes answer; the grid updates through
        /// its binding to the service's collection.
        /// </summary>
        private void RemovePairButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TradePairsDataGrid.SelectedItem is TradePairSettings selectedSettings)
                {
                    var result = MessageBox.Show(
                        $"🗑️ УДАЛЕНИЕ НАСТРОЕК\n\n" +
                        $"Символ: {selectedSettings.Symbol}\n\n" +
                        $"⚠️ Это действие нельзя отменить!\n" +
                        $"Удалить настройки?",
                        "Подтверждение удаления",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        _autoTradingService.RemovePairSettings(selectedSettings.Symbol);
                        AutoTradingService_OnLogMessage($"🗑️ Удалены настройки: {selectedSettings.Symbol}");
                    }
                }
                else
                {
                    ShowInfoMessage("Выбор пары", "Выберите пару для удаления из списка.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка удаления настроек", ex.Message);
            }
        }

        #endregion

        #region Работа с настройками

        /// <summary>
        /// Fills the profile combo box with a fixed "По умолчанию" entry first, then each file name
        /// from the service, and selects the first entry. Calling it again fully replaces the list.
        /// </summary>
        private void LoadSettingsProfiles()
        {
            try
            {
                if (_autoTradingService == null) return;

                var availableFiles = _autoTradingService.GetAvailableSettingsFiles();

                SettingsProfileComboBox?.Items.Clear();
                SettingsProfileComboBox?.Items.Add("По умолчанию");

                foreach (var file in availableFiles)
                {
                    // A file named "TradePairSettings" is not listed as its own entry.
                    if (file != "TradePairSettings")
                    {
                        SettingsProfileComboBox?.Items.Add(file);
                    }
                }

                if (SettingsProfileComboBox?.Items.Count > 0)
                {
                    // After any reload, the selection goes back to the default entry, so callers
                    // that want another profile must select it again.
                    SettingsProfileComboBox.SelectedIndex = 0; // "По умолчанию"
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка загрузки профилей", ex.Message);
            }
        }

        /// <summary>
        /// The default entry maps to a null file name. Any other entry is passed to the service as
        /// its displayed text. A false result from LoadSettings shows no message.
        /// </summary>
        private void LoadSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_autoTradingService == null || SettingsProfileComboBox?.SelectedItem == null) return;

                var selectedProfile = SettingsProfileComboBox.SelectedItem.ToString();
                // This null mapping is shared with SaveSettingsButton_Click; both must agree on
                // the sentinel label.
                var fileName = selectedProfile == "По умолчанию" ? null : selectedProfile;

                var success = _autoTradingService.LoadSettings(fileName);

                if (success)
                {
                    TradePairsDataGrid?.Items.Refresh();
                    ShowInfoMessage("Настройки загружены",
                        $"Профиль '{selectedProfile}' успешно загружен.\n\n" +
                        $"Загружено настроек: {_autoTradingService.TradePairSettings.Count}");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка загрузки настроек", ex.Message);
            }
        }

        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_autoTradingService == null || SettingsProfileComboBox?.SelectedItem == null) return;

                var selectedProfile = SettingsProfileComboBox.SelectedItem.ToString();
                var fileName = selectedProfile == "По умолчанию" ? null : selectedProfile;

                // Saves to whichever profile is currently selected; no name is asked for here. A
                // false result shows no message.
                var success = _autoTradingService.SaveSettings(fileName);

                if (success)
                {
                    ShowInfoMessage("Настройки сохранены",
                        $"Профиль '{selectedProfile}' успешно сохранен.\n\n" +
                        $"Сохранено настроек: {_autoTradingService.TradePairSettings.Count}");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка сохранения настроек", ex.Message);
            }
        }

        /// <summary>
        /// Creating a profile trims the entered name, rejects names already in the combo box, asks
        /// the service to create it, and then rebuilds the list so the new name can be selected.
        /// </summary>
        private void NewProfileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_autoTradingService == null) return;

                var inputDialog = new InputDialog("Новый профиль", "Введите имя профиля:");
                if (inputDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputDialog.ResponseText))
                {
                    var profileName = inputDialog.ResponseText.Trim();

                    // Items holds plain strings, so Contains is an exact, case-sensitive match.
                    // For example, "Test" and "test" count as different profiles.
                    if (SettingsProfileComboBox?.Items.Contains(profileName) == true)
                    {
                        ShowWarningMessage("Профиль существует",
                            $"Профиль '{profileName}' уже существует.\nВыберите другое имя.");
                        return;
                    }

                    var success = _autoTradingService.CreateNewSettingsProfile(profileName);

                    if (success)
                    {
                        // LoadSettingsProfiles resets the selection to the default entry, so the
                        // new profile is selected again right after the reload.
                        LoadSettingsProfiles();
                        SettingsProfileComboBox.SelectedItem = profileName;
                        ShowInfoMessage("Профиль создан", $"Профиль '{profileName}' успешно создан.");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка создания профиля", ex.Message);
            }
        }

        #endregion

        #region Дополнительные обработчики

        /// <summary>
        /// Maps the combo index to minutes and writes it into the service's private trading timer
        /// found by field name. When trading is running, the change is ignored.
        /// </summary>
        private void CheckIntervalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // While running, changes are ignored here, and UpdateUIState keeps the box
                // disabled then as well.
                if (_autoTradingService?.IsAutoTradingEnabled == true) return;

                // Index 0 gives 0.5 minutes (30 seconds); indexes 1, 2 and 3 give 1, 5 and 10
                // minutes; any other index, including -1 for no selection, falls back to 1 minute.
                var minutes = CheckIntervalComboBox?.SelectedIndex switch
                {
                    0 => 0.5,   // 30 сек
                    1 => 1.0,   // 1 мин
                    2 => 5.0,   // 5 мин
                    3 => 10.0,  // 10 мин
                    _ => 1.0
                };

                var timerField = typeof(AutoTradingService).GetField("_tradingTimer",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // Only applies when the field exists and holds a DispatcherTimer. Otherwise
                // nothing changes and nothing is logged.
                if (timerField?.GetValue(_autoTradingService) is System.Windows.Threading.DispatcherTimer timer)
                {
                    timer.Interval = TimeSpan.FromMinutes(minutes);
                    AutoTradingService_OnLogMessage($"⏰ Интервал проверки: {minutes} мин.");
                }
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка изменения интервала: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes directly to the text box rather than through the log handler, leaving just the
        /// two marker lines after the clear.
        /// </summary>
        private void ClearLogsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AutoTradingLogTextBox?.Clear();
                AutoTradingLogTextBox?.AppendText($"[{DateTime.Now:HH:mm:ss}] === Логи очищены вручную ===\n");
                AutoTradingLogTextBox?.AppendText($"[{DateTime.Now:HH:mm:ss}] 🎯 Стратегия мартингейла готова к работе\n");
            }
            catch (Exception ex)
            {
                AutoTradingService_OnLogMessage($"❌ Ошибка очистки логов: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps Edit and Remove in step with whether a row is selected.
        /// </summary>
        private void TradePairsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUIState();
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// New pairs start with IsActive false, so Start ignores them until they are activated. The
        /// default values pass every ValidateSettings check; for example, a martingale multiplier
        /// of 1.5 is above 1 and the maximum level of 3 is above 0.
        /// </summary>
        private TradePairSettings CreateDefaultMartingaleSettings(string symbol)
        {
            return new TradePairSettings
            {
                Symbol = symbol,
                IsActive = false,
                Timeframe = "1h",
                TradeAmount = 10,
                AtrPeriod = 10,
                Multiplier = 1.2m,
                UseStopLoss = true,
                StopLossPercent = 3.0m,
                UseTakeProfit = true,
                TakeProfitPercent = 3.0m,
                TriggerPercent = 3.0m,
                UseMartingale = true,
                MartingaleMultiplier = 1.5m,
                MaxMartingaleLevels = 3
            };
        }

        /// <summary>
        /// Checks each pair independently and returns one line per failing pair, in input order; an
        /// empty list means every pair passed. Stop-loss, take-profit and martingale values are
        /// only checked when their Use flag is on.
        /// </summary>
        private List<string> ValidateSettings(List<TradePairSettings> settings)
        {
            var errors = new List<string>();

            foreach (var setting in settings)
            {
                var symbolErrors = new List<string>();

                if (setting.TradeAmount <= 0) symbolErrors.Add("некорректная сумма");
                if (setting.AtrPeriod <= 0) symbolErrors.Add("некорректный период ATR");
                if (setting.Multiplier <= 0) symbolErrors.Add("некорректный множитель");

                if (setting.UseStopLoss && setting.StopLossPercent <= 0)
                    symbolErrors.Add("некорректный Stop Loss");

                if (setting.UseTakeProfit && setting.TakeProfitPercent <= 0)
                    symbolErrors.Add("некорректный Take Profit");

                if (setting.UseMartingale)
                {
                    // The martingale multiplier must be strictly greater than 1, so 1.0 is
                    // rejected while 1.01 passes.
                    if (setting.MartingaleMultiplier <= 1)
                        symbolErrors.Add("некорректный множитель мартингейла");
                    if (setting.MaxMartingaleLevels <= 0)
                        symbolErrors.Add("некорректное количество уровней мартингейла");
                }

                if (symbolErrors.Any())
                {
                    // Produces lines such as "• XYZ: некорректная сумма, некорректный период ATR"
                    // when one pair has several problems.
                    errors.Add($"• {setting.Symbol}: {string.Join(", ", symbolErrors)}");
                }
            }

            return errors;
        }

        private void ShowInfoMessage(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowWarningMessage(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowErrorMessage(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion

        #region Освобождение ресурсов

        /// <summary>
        /// Stops both tab timers and detaches the three service handlers added in
        /// InitializeAutoTradingService. The farewell is written afterwards by calling the log
        /// handler directly, so it still reaches the text box.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _logClearTimer?.Stop();
                _uiUpdateTimer?.Stop();

                if (_autoTradingService != null)
                {
                    // Each -= removes the same method group added with +=, so the service no
                    // longer holds references to this tab through these events.
                    _autoTradingService.OnLogMessage -= AutoTradingService_OnLogMessage;
                    _autoTradingService.OnStatusUpdate -= AutoTradingService_OnStatusUpdate;
                    _autoTradingService.OnDataUpdate -= AutoTradingService_OnDataUpdate;
                }

                AutoTradingService_OnLogMessage("👋 AutoTradingTab завершает работу");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при освобождении ресурсов: {ex.Message}");
            }
        }

        #endregion

        #region Диалог ввода

        /// <summary>
        /// A modal one-line text prompt built entirely in code. ResponseText is only set when OK is
        /// pressed.
        /// </summary>
        public class InputDialog : Window
        {
            /// <summary>
            /// Stays null when the dialog is cancelled or closed; callers check DialogResult before
            /// reading it.
            /// </summary>
            public string ResponseText { get; private set; }

            public InputDialog(string title, string promptText)
            {
                Title = title;
                Width = 400;
                Height = 180;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;

                var grid = new Grid();
                grid.Margin = new Thickness(15);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var promptLabel = new TextBlock { Text = promptText, Margin = new Thickness(0, 0, 0, 10), FontSize = 14 };
                Grid.SetRow(promptLabel, 0);

                var inputTextBox = new TextBox { Margin = new Thickness(0, 0, 0, 15), Height = 25, FontSize = 12 };
                Grid.SetRow(inputTextBox, 1);

                var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                var okButton = new Button { Content = "OK", Width = 80, Height = 30, IsDefault = true, Margin = new Thickness(0, 0, 10, 0) };
                var cancelButton = new Button { Content = "Отмена", Width = 80, Height = 30, IsCancel = true };

                // Setting DialogResult to true closes the window and makes ShowDialog return true.
                // Cancel has IsCancel set, so Escape or Cancel returns false and ResponseText
                // stays unset.
                okButton.Click += (s, e) => { ResponseText = inputTextBox.Text; DialogResult = true; };

                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);
                Grid.SetRow(buttonPanel, 2);

                grid.Children.Add(promptLabel);
                grid.Children.Add(inputTextBox);
                grid.Children.Add(buttonPanel);
                Content = grid;

                // Focus is given on Loaded so the user can type straight away; Enter triggers OK
                // because that button has IsDefault set.
                Loaded += (s, e) => inputTextBox.Focus();
            }
        }

        #endregion
    }
}
