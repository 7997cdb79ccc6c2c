/*
 * Code-behind for a WPF user control that puts a trading service on screen. It builds a
 * UniversalAutoTradingService around the client passed in. It binds the service's candidate and
 * blocked-pair collections, plus a locally rebuilt list of martingale cycles, to list views. It
 * routes the service's log and status events into two log text boxes and the status controls. A
 * 5-second dispatcher timer polls the service for cycles and counters, and two more timers trim
 * the log boxes. Button handlers validate the form into a fresh settings object through
 * ApplySettingsFromUI before they start, scan or apply. One shared _isSecurityBlocked flag, set
 * through SetSecurityBlocked, gates every user action, pauses the polling work and overrides
 * button and indicator states.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;

namespace BingXTrader
{
    public partial class SmartTradingTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Exchange client handed to the service; the constructor rejects null, so it is never null
        /// after construction.
        /// </summary>
        private readonly BingXClient _client;
        /// <summary>
        /// Created in InitializeServices. Most methods dereference it without a null check, so it
        /// must exist before BindDataToUI, LoadSettingsToUI or any timer tick runs.
        /// </summary>
        private UniversalAutoTradingService _smartTradingService;
        /// <summary>
        /// Fires every 5 seconds on the UI thread and drives UiUpdateTimer_Tick, which pulls
        /// cycles, counters and blocked pairs from the service.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _uiUpdateTimer;
        /// <summary>
        /// Trims the scanner log every 10 minutes by default. Its interval is changed, or it is
        /// stopped, from ScannerLogIntervalComboBox through UpdateTimerInterval.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _scannerLogClearTimer;
        /// <summary>
        /// Same as the scanner trim timer but for the trading log, with a 5-minute default.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _tradingLogClearTimer;
        /// <summary>
        /// Re-entrancy guard for UiUpdateTimer_Tick: set for the duration of a refresh and cleared
        /// in its finally block.
        /// </summary>
        private bool _isUpdatingUI = false;
        /// <summary>
        /// Block state set only by SetSecurityBlocked. CheckSecurityBlock, ApplySettingsFromUI, the
        /// polling tick and the status handlers all read it to refuse work or to force red,
        /// disabled controls.
        /// </summary>
        private bool _isSecurityBlocked = false;

        /// <summary>
        /// Rebuilt from the service's trackers on every poll and bound to ActiveTradingListView.
        /// Its items are fresh view models each time, so code must not hold references to them
        /// across ticks.
        /// </summary>
        public ObservableCollection<SmartMartingaleViewModel> ActiveMartingaleCycles { get; private set; }

        /// <summary>
        /// Wires the tab in a fixed order. Controls exist after InitializeComponent, the service
        /// and collections are created before BindDataToUI reads them, timers start next, and
        /// LoadSettingsToUI runs last so the form shows the service's current settings.
        /// </summary>
        public SmartTradingTab(BingXClient client)
        {
            InitializeComponent();
            _client = client ?? throw new ArgumentNullException(nameof(client));

            InitializeServices();
            InitializeCollections();
            BindDataToUI();
            InitializeTimers();
            LoadSettingsToUI();

            LogToScanner("🧠 Умная торговля инициализирована");
            LogToTrading("⚡ Торговая система готова к работе");
            LogToTrading("🔒 Система безопасности интегрирована в СМАРТТРЕЙДЕР");
        }

        /// <summary>
        /// Switches the whole tab into or out of blocked mode. On block it stops the service if it
        /// is running and forwards the flag to the service. Dispatcher.Invoke then runs the UI
        /// update synchronously on the UI thread, so callers on other threads return only after the
        /// controls are changed.
        /// </summary>
        public void SetSecurityBlocked(bool blocked)
        {
            _isSecurityBlocked = blocked;

            if (blocked)
            {
                LogToTrading("🚨 СМАРТТРЕЙДЕР ЗАБЛОКИРОВАНА СИСТЕМОЙ БЕЗОПАСНОСТИ");
                LogToScanner("🚨 СКАНЕР ЗАБЛОКИРОВАН СИСТЕМОЙ БЕЗОПАСНОСТИ");

                // StopSmartTrading is called only when the service reports it is running, so
                // blocking an idle tab does not issue a stop.
                if (_smartTradingService?.IsEnabled == true)
                {
                    _smartTradingService.StopSmartTrading();
                }

                _smartTradingService?.SetSecurityBlocked(true);
                Dispatcher.Invoke(() => UpdateUISecurityState(true));
            }
            else
            {
                LogToTrading("🔓 Блокировка системы безопасности снята для СМАРТТРЕЙДЕР");
                LogToScanner("🔓 Блокировка системы безопасности снята для сканера");

                // Lifting the block only re-enables controls and clears the service flag; trading
                // is not restarted, and the user has to press Start again.
                _smartTradingService?.SetSecurityBlocked(false);
                Dispatcher.Invoke(() => UpdateUISecurityState(false));
            }
        }

        /// <summary>
        /// Gate used at the top of every user-action handler. It returns true when the action may
        /// proceed. When blocked, it logs the refused operation, shows a modal warning that waits
        /// until it is dismissed, and returns false so the caller exits early.
        /// </summary>
        private bool CheckSecurityBlock(string operationName)
        {
            if (_isSecurityBlocked)
            {
                LogToTrading($"🚨 Операция '{operationName}' заблокирована системой безопасности");

                MessageBox.Show($"Операция '{operationName}' недоступна.\n\n" +
                               $"🚨 Система безопасности заблокировала все торговые функции.\n\n" +
                               $"Для возобновления работы:\n" +
                               $"• Обновите приложение на официальном сайте\n" +
                               $"• Перезапустите программу после обновления\n\n" +
                               $"https://vendor.example/",
                               "🚨 Система безопасности",
                               MessageBoxButton.OK,
                               MessageBoxImage.Warning);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the enabled state, label and colour for blocked or unblocked mode to each
        /// control, skipping any that are null. When unblocking, the status text is left as is
        /// until the next OnStatusUpdate replaces it. Any failure is logged instead of thrown, so
        /// SetSecurityBlocked always completes.
        /// </summary>
        private void UpdateUISecurityState(bool blocked)
        {
            try
            {
                if (StartSmartTradingButton != null)
                {
                    StartSmartTradingButton.IsEnabled = !blocked;
                    if (blocked)
                    {
                        StartSmartTradingButton.Content = "🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ";
                        StartSmartTradingButton.Background = new SolidColorBrush(Colors.Red);
                    }
                    else
                    {
                        StartSmartTradingButton.Content = "🚀 Запустить СМАРТТРЕЙДЕР";
                        // ClearValue removes the local red brush so the button falls back to its
                        // style or default background, instead of being set to a guessed colour.
                        StartSmartTradingButton.ClearValue(Control.BackgroundProperty);
                    }
                }

                if (StopSmartTradingButton != null)
                {
                    StopSmartTradingButton.IsEnabled = !blocked;
                }

                if (ManualScanButton != null)
                {
                    ManualScanButton.IsEnabled = !blocked;
                    if (blocked)
                    {
                        ManualScanButton.Content = "🚨 ЗАБЛОКИРОВАНО";
                        ManualScanButton.Background = new SolidColorBrush(Colors.Red);
                    }
                    else
                    {
                        ManualScanButton.Content = "🔍 Ручное сканирование";
                        ManualScanButton.ClearValue(Control.BackgroundProperty);
                    }
                }

                if (CloseAndBlockPairButton != null)
                {
                    CloseAndBlockPairButton.IsEnabled = !blocked;
                }

                if (ApplySettingsButton != null)
                {
                    ApplySettingsButton.IsEnabled = !blocked;
                }

                if (ResetSettingsButton != null)
                {
                    ResetSettingsButton.IsEnabled = !blocked;
                }

                // The status text is only overwritten when blocking. Unblocking keeps the blocked
                // text until the service sends a new status.
                if (SmartTradingStatusTextBlock != null && blocked)
                {
                    SmartTradingStatusTextBlock.Text = "🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ";
                    SmartTradingStatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                }

                if (StatusIndicator != null)
                {
                    // Unblocking always paints the indicator gray, even if the service is running.
                    // UpdateStatusIndicator turns it green on the next status event.
                    StatusIndicator.Fill = new SolidColorBrush(blocked ? Colors.Red : Colors.Gray);
                }

                LogToTrading($"🔄 UI обновлен для режима безопасности: {(blocked ? "ЗАБЛОКИРОВАНО" : "РАЗБЛОКИРОВАНО")}");
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления UI безопасности: {ex.Message}");
            }
        }

        /// <summary>
        /// Subscribes the three service events; Dispose detaches the same three handlers.
        /// </summary>
        private void InitializeServices()
        {
            _smartTradingService = new UniversalAutoTradingService(_client);
            _smartTradingService.OnLogMessage += SmartTradingService_OnLogMessage;
            _smartTradingService.OnStatusUpdate += SmartTradingService_OnStatusUpdate;
            _smartTradingService.OnDataUpdate += SmartTradingService_OnDataUpdate;
        }

        private void InitializeCollections()
        {
            ActiveMartingaleCycles = new ObservableCollection<SmartMartingaleViewModel>();
        }

        /// <summary>
        /// Force-closes the selected cycle's symbol through the service after a confirmation. The
        /// finally block restores the button label and enabled state on every exit path, including
        /// the early returns for a block or a missing selection.
        /// </summary>
        private async void CloseAndBlockPairButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckSecurityBlock("Принудительное закрытие пары"))
                {
                    return;
                }

                // The selection survives polling because UpdateActiveMartingaleCycles re-selects
                // the cycle with the same symbol after each rebuild.
                var selectedCycle = ActiveTradingListView.SelectedItem as SmartMartingaleViewModel;
                if (selectedCycle == null)
                {
                    ShowErrorMessage("Выбор пары", "Выберите активный цикл мартингейла для закрытия.");
                    return;
                }

                var result = MessageBox.Show($"🔒 ПРИНУДИТЕЛЬНОЕ ЗАКРЫТИЕ И БЛОКИРОВКА\n\n" +
                    $"Символ: {selectedCycle.Symbol}\n" +
                    $"Текущий уровень: {selectedCycle.Level}\n" +
                    $"Рабочее время: {selectedCycle.WorkingTime}\n\n" +
                    $"⚠️ ВНИМАНИЕ:\n" +
                    $"• Все позиции и ордера будут закрыты\n" +
                    $"• Пара будет заблокирована на 60 минут\n" +
                    $"• Мартингейл цикл будет прерван\n\n" +
                    $"Продолжить?",
                    "Подтверждение принудительного закрытия",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // Disabling the button before the await stops a second click from starting
                    // another close while the first is still in progress.
                    CloseAndBlockPairButton.IsEnabled = false;
                    CloseAndBlockPairButton.Content = "🔄 Закрываем...";

                    LogToTrading($"🔒 НАЧАЛО принудительного закрытия: {selectedCycle.Symbol}");
                    // The await resumes on the UI thread, so the log and message box that follow
                    // may touch controls directly.
                    await _smartTradingService.ForceClosePairAndBlock(selectedCycle.Symbol);
                    LogToTrading($"✅ ЗАВЕРШЕНО принудительное закрытие: {selectedCycle.Symbol}");

                    ShowInfoMessage("Операция завершена",
                        $"Пара {selectedCycle.Symbol} закрыта и заблокирована на 60 минут.\n\n" +
                        $"Торговля по этой паре возобновится автоматически после истечения блокировки.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка принудительного закрытия", ex.Message);
                LogToTrading($"❌ Ошибка принудительного закрытия: {ex.Message}");
            }
            finally
            {
                // Re-enabled only when not blocked, so a block that arrives during the await
                // leaves the button disabled.
                CloseAndBlockPairButton.IsEnabled = !_isSecurityBlocked;
                CloseAndBlockPairButton.Content = "🔒 Закрыть и заблокировать пару";
            }
        }

        /// <summary>
        /// Shows the blocked-pair count and toggles the empty-list hint. While not blocked, it
        /// appends the count to the status text once. For example, status "Scanning" with 2 blocked
        /// pairs becomes "Scanning (заблокировано: 2)". Later ticks see that marker and leave the
        /// text alone, so the number stays until the service sends a new status.
        /// </summary>
        private void UpdateBlockedPairs()
        {
            try
            {
                if (_smartTradingService?.BlockedPairs == null)
                    return;

                var blockedCount = _smartTradingService.BlockedPairs.Count;

                if (BlockedPairsCountTextBlock != null)
                {
                    BlockedPairsCountTextBlock.Text = $"Заблокированных пар: {blockedCount}";
                }

                if (NoBlockedPairsTextBlock != null)
                {
                    NoBlockedPairsTextBlock.Visibility = blockedCount == 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                if (SmartTradingStatusTextBlock != null && blockedCount > 0 && !_isSecurityBlocked)
                {
                    var currentText = SmartTradingStatusTextBlock.Text;
                    // This Contains check is case-sensitive and ordinal. It relies on the
                    // lowercase word in the suffix written below, and on the uppercase word in the
                    // security-block status, to prevent a second append.
                    if (!currentText.Contains("заблокировано") && !currentText.Contains("БЕЗОПАСНОСТИ"))
                    {
                        SmartTradingStatusTextBlock.Text = $"{currentText} (заблокировано: {blockedCount})";
                    }
                }
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления заблокированных пар: {ex.Message}");
            }
        }

        /// <summary>
        /// The candidate and blocked-pair lists bind straight to the service's collections, so
        /// changes the service makes to them show up without polling. The active-cycle list binds
        /// to the local collection that the timer rebuilds.
        /// </summary>
        private void BindDataToUI()
        {
            CandidatesListView.ItemsSource = _smartTradingService.FoundCandidates;
            ActiveTradingListView.ItemsSource = ActiveMartingaleCycles;
            BlockedPairsListView.ItemsSource = _smartTradingService.BlockedPairs;
        }

        /// <summary>
        /// Creates and starts all three timers at once. The log-interval ComboBox handlers are
        /// attached only afterwards because they pass these timer fields to UpdateTimerInterval.
        /// </summary>
        private void InitializeTimers()
        {
            _uiUpdateTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _uiUpdateTimer.Tick += UiUpdateTimer_Tick;
            _uiUpdateTimer.Start();

            _scannerLogClearTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10)
            };
            _scannerLogClearTimer.Tick += ScannerLogClearTimer_Tick;
            _scannerLogClearTimer.Start();

            _tradingLogClearTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5)
            };
            _tradingLogClearTimer.Tick += TradingLogClearTimer_Tick;
            _tradingLogClearTimer.Start();

            ScannerLogIntervalComboBox.SelectionChanged += ScannerLogIntervalComboBox_SelectionChanged;
            TradingLogIntervalComboBox.SelectionChanged += TradingLogIntervalComboBox_SelectionChanged;
        }

        /// <summary>
        /// Copies the service's current settings into the form with default ToString formatting,
        /// which ApplySettingsFromUI later parses back using the same current culture.
        /// </summary>
        private void LoadSettingsToUI()
        {
            var settings = _smartTradingService.Settings;

            MinMovementTextBox.Text = settings.MinPriceMovementPercent.ToString();
            ScanTimeframeTextBox.Text = settings.ScanTimeframeMinutes.ToString();
            MaxPairsTextBox.Text = settings.MaxSimultaneousPairs.ToString();
            MinVolume24hTextBox.Text = settings.MinVolume24h.ToString();
            TradeAmountTextBox.Text = settings.TradeAmount.ToString();
            AtrPeriodTextBox.Text = settings.AtrPeriod.ToString();
            MultiplierTextBox.Text = settings.Multiplier.ToString();

            UseStopLossCheckBox.IsChecked = settings.UseStopLoss;
            StopLossTextBox.Text = settings.StopLossPercent.ToString();
            UseTakeProfitCheckBox.IsChecked = settings.UseTakeProfit;
            TakeProfitTextBox.Text = settings.TakeProfitPercent.ToString();

            // The trigger box is always checked on load and seeded from StopLossPercent, whatever
            // the stop-loss checkbox shows.
            UseTriggerCheckBox.IsChecked = true;
            TriggerTextBox.Text = settings.StopLossPercent.ToString();

            UseMartingaleCheckBox.IsChecked = settings.UseMartingale;
            MartingaleMultiplierTextBox.Text = settings.MartingaleMultiplier.ToString();
            MaxMartingaleLevelsTextBox.Text = settings.MaxMartingaleLevels.ToString();

            TimeframeComboBox.SelectedValue = settings.Timeframe;

            // The scan interval is matched by comparing each item's Tag text with the integer's
            // text. For example, 15 matches an item tagged "15". If no item matches, the previous
            // selection is left unchanged.
            foreach (ComboBoxItem item in ScanIntervalComboBox.Items)
            {
                if (item.Tag?.ToString() == settings.ScanIntervalMinutes.ToString())
                {
                    ScanIntervalComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Appends a timestamped line to the scanner log. Dispatcher.Invoke lets service callbacks
        /// on other threads call it; from the UI thread it runs inline. Failures go to the console
        /// so logging never throws into the caller.
        /// </summary>
        private void LogToScanner(string message)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    ScannerLogTextBox?.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
                    ScannerLogTextBox?.ScrollToEnd();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка логирования сканера: {ex.Message}");
            }
        }

        /// <summary>
        /// Trading-log counterpart of LogToScanner, with the same timestamp format, marshalling and
        /// console fallback.
        /// </summary>
        private void LogToTrading(string message)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    TradingLogTextBox?.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
                    TradingLogTextBox?.ScrollToEnd();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка логирования торговли: {ex.Message}");
            }
        }

        /// <summary>
        /// Routes each service message to one log or to both. The scanner keywords are tested
        /// first, so a message tagged "[ТОРГОВЛЯ]" that also contains "объем" lands in the scanner
        /// log with its tag kept. A message that matches neither list goes to both logs with an
        /// info prefix.
        /// </summary>
        private void SmartTradingService_OnLogMessage(string message)
        {
            try
            {
                if (IsScannerMessage(message))
                {
                    // Replace removes every occurrence of the tag, not only a leading one.
                    var scannerMessage = message.Replace("[СКАНЕР] ", "");
                    LogToScanner(scannerMessage);
                }
                else if (IsTradingMessage(message))
                {
                    var tradingMessage = message.Replace("[ТОРГОВЛЯ] ", "");
                    LogToTrading(tradingMessage);
                }
                else
                {
                    LogToScanner($"ℹ️ {message}");
                    LogToTrading($"ℹ️ {message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка маршрутизации логов: {ex.Message}");
            }
        }

        /// <summary>
        /// Keyword test for scanner messages. The comparison ignores case, so "анализ" matches
        /// "Анализ" and "volume" matches "Volume". Several entries are common words, so many
        /// messages qualify.
        /// </summary>
        private bool IsScannerMessage(string message)
        {
            var scannerKeywords = new[]
            {
                "[СКАНЕР]", "🔍", "сканирование", "КАНДИДАТ", "📊 Обработано:", "объем",
                "движение", "НАЧАЛО СКАНИРОВАНИЯ", "ЗАВЕРШЕНО:", "Анализ", "первая=",
                "макс=", "мин=", "К анализу отобрано:", "недостаточно данных", "метод", "Volume"
            };

            return scannerKeywords.Any(keyword => message.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keyword test for trading messages. It runs only when IsScannerMessage returned false, so
        /// it never overrides a scanner match.
        /// </summary>
        private bool IsTradingMessage(string message)
        {
            var tradingKeywords = new[]
            {
                "[ТОРГОВЛЯ]", "⚡", "мартингейл", "триггер", "ордер", "позиция",
                "ЗАПУСК ЦИКЛА", "Stop Loss", "Take Profit", "уровень", "колено",
                "BUY", "SELL", "LONG", "SHORT", "сработал", "закрыт", "БЕЗОПАСНОСТИ"
            };

            return tradingKeywords.Any(keyword => message.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Marshals service status onto the UI thread. While blocked, the status text is not
        /// overwritten, so the block message stays visible. The indicator and button states are
        /// refreshed on every status, which is how start and stop buttons track the running state.
        /// </summary>
        private void SmartTradingService_OnStatusUpdate(string status)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (!_isSecurityBlocked)
                    {
                        SmartTradingStatusTextBlock.Text = status;
                    }
                    UpdateStatusIndicator();
                    UpdateUIState();
                });
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления статуса: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns at once without touching the UI; the active list and counters are refreshed by
        /// the polling timer instead.
        /// </summary>
        private async Task SmartTradingService_OnDataUpdate()
        {
            try
            {
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Polling refresh. It is skipped entirely while blocked, so lists and counters freeze at
        /// their last values until the block is lifted. The guard flag makes a tick that starts
        /// while a previous refresh is still inside this method return immediately.
        /// </summary>
        private void UiUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (_isUpdatingUI || _isSecurityBlocked) return;

            try
            {
                _isUpdatingUI = true;

                UpdateActiveMartingaleCycles();
                UpdateActiveTradesCount();
                UpdateLastScanTime();
                UpdateBlockedPairs();
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления UI: {ex.Message}");
            }
            finally
            {
                _isUpdatingUI = false;
            }
        }

        /// <summary>
        /// Periodic trim of the scanner log. Errors are written back into that same log.
        /// </summary>
        private void ScannerLogClearTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                ClearOldLogs(ScannerLogTextBox, "сканера", LogToScanner);
            }
            catch (Exception ex)
            {
                LogToScanner($"❌ Ошибка автоочистки логов сканера: {ex.Message}");
            }
        }

        /// <summary>
        /// Periodic trim of the trading log, handled the same way as the scanner log.
        /// </summary>
        private void TradingLogClearTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                ClearOldLogs(TradingLogTextBox, "торговли", LogToTrading);
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка автоочистки логов торговли: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the chosen interval from the item's Tag and hands it to UpdateTimerInterval for
        /// the scanner trim timer.
        /// </summary>
        private void ScannerLogIntervalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ScannerLogIntervalComboBox.SelectedItem is ComboBoxItem item)
            {
                UpdateTimerInterval(_scannerLogClearTimer, item.Tag?.ToString(), "сканера", LogToScanner);
            }
        }

        /// <summary>
        /// Same as the scanner interval handler, but for the trading trim timer.
        /// </summary>
        private void TradingLogIntervalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TradingLogIntervalComboBox.SelectedItem is ComboBoxItem item)
            {
                UpdateTimerInterval(_tradingLogClearTimer, item.Tag?.ToString(), "торговли", LogToTrading);
            }
        }

        /// <summary>
        /// Parses the Tag as whole minutes. A positive value sets the interval and starts the
        /// timer, which also revives one stopped earlier. Zero or a negative value stops it. For
        /// example, "15" gives a 15-minute trim and "0" disables trimming. A tag that does not
        /// parse changes nothing and logs nothing.
        /// </summary>
        private void UpdateTimerInterval(System.Windows.Threading.DispatcherTimer timer, string intervalTag, string logType, Action<string> logger)
        {
            try
            {
                if (int.TryParse(intervalTag, out int minutes))
                {
                    if (minutes > 0)
                    {
                        timer.Interval = TimeSpan.FromMinutes(minutes);
                        timer.Start();
                        logger($"🔧 Интервал автоочистки логов {logType}: {minutes} мин");
                    }
                    else
                    {
                        timer.Stop();
                        logger($"🔧 Автоочистка логов {logType} отключена");
                    }
                }
            }
            catch (Exception ex)
            {
                logger($"❌ Ошибка обновления интервала {logType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Trims a log once it has more than 500 segments when split on newlines. It keeps the last
        /// 250 and then appends a marker line. For example, 620 segments skip the first 370 and
        /// keep 250. A null box makes the length comparison false, so nothing happens.
        /// </summary>
        private void ClearOldLogs(TextBox logTextBox, string logType, Action<string> logger)
        {
            try
            {
                if (logTextBox?.Text.Split('\n').Length > 500)
                {
                    var lines = logTextBox.Text.Split('\n');
                    // Lines end with a newline, so the last segment is empty and is one of the 250
                    // kept.
                    var keepLines = lines.Skip(lines.Length - 250).ToArray();
                    logTextBox.Text = string.Join("\n", keepLines);
                    logTextBox.AppendText($"\n[{DateTime.Now:HH:mm:ss}] === Автоочистка: оставлено 250 строк ===\n");
                    logTextBox.ScrollToEnd();
                    // The confirmation goes through the logger, so it lands after the marker in
                    // the freshly trimmed box.
                    logger($"🧹 Автоочистка логов {logType} выполнена");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка очистки логов {logType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the bound cycle list with a new view model per tracker on every poll. The
        /// selection is restored by symbol. If the selected symbol no longer has a tracker,
        /// FirstOrDefault yields null and the selection is cleared.
        /// </summary>
        private void UpdateActiveMartingaleCycles()
        {
            try
            {
                var trackers = _smartTradingService.GetMartingaleTrackers();
                // The symbol is captured before Clear, because clearing the bound collection drops
                // the list view's selection.
                var selectedSymbol = (ActiveTradingListView.SelectedItem as SmartMartingaleViewModel)?.Symbol;

                ActiveMartingaleCycles.Clear();

                foreach (var tracker in trackers.Values)
                {
                    ActiveMartingaleCycles.Add(new SmartMartingaleViewModel(tracker));
                }

                // Список пересоздан: восстанавливаем выбор пользователя
                ActiveTradingListView.SelectedItem = ActiveMartingaleCycles.FirstOrDefault(c => c.Symbol == selectedSymbol);

                if (NoActiveTradesTextBlock != null)
                {
                    // The "no active trades" hint is shown only when the rebuilt list is empty.
                    NoActiveTradesTextBlock.Visibility = ActiveMartingaleCycles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления циклов мартингейла: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the "active/max" counter with an optional lock suffix, such as "3/5 (🔒2)" for 3
        /// active, a maximum of 5 and 2 blocked. The colour is red when blocked, gray at 0, green
        /// below the maximum, and orange at or above it, so 5/5 shows orange.
        /// </summary>
        private void UpdateActiveTradesCount()
        {
            try
            {
                var activeCount = _smartTradingService.ActiveTradingPairs.Count;
                var maxCount = _smartTradingService.Settings.MaxSimultaneousPairs;
                var blockedCount = _smartTradingService.GetBlockedPairsCount();

                if (ActivePairsCountTextBlock != null)
                {
                    var countText = $"{activeCount}/{maxCount}";
                    if (blockedCount > 0)
                    {
                        countText += $" (🔒{blockedCount})";
                    }

                    ActivePairsCountTextBlock.Text = countText;

                    var color = _isSecurityBlocked ? Colors.Red :
                               activeCount == 0 ? Colors.Gray :
                               activeCount < maxCount ? Colors.Green : Colors.Orange;
                    ActivePairsCountTextBlock.Foreground = new SolidColorBrush(color);
                }
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления счетчика пар: {ex.Message}");
            }
        }

        /// <summary>
        /// Stamps the current local time on every poll, so the label shows when the tab last
        /// refreshed rather than a time reported by the service.
        /// </summary>
        private void UpdateLastScanTime()
        {
            try
            {
                if (LastScanTimeTextBlock != null && !_isSecurityBlocked)
                {
                    LastScanTimeTextBlock.Text = $"Последнее сканирование: {DateTime.Now:HH:mm:ss}";
                }
            }
            catch (Exception ex)
            {
                LogToScanner($"❌ Ошибка обновления времени сканирования: {ex.Message}");
            }
        }

        /// <summary>
        /// Indicator colour rule: red when blocked, otherwise green while the service reports it is
        /// running and gray when idle.
        /// </summary>
        private void UpdateStatusIndicator()
        {
            try
            {
                var isActive = _smartTradingService.IsEnabled;
                var color = _isSecurityBlocked ? Colors.Red : (isActive ? Colors.Green : Colors.Gray);

                if (StatusIndicator != null)
                {
                    StatusIndicator.Fill = new SolidColorBrush(color);
                }
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления индикатора: {ex.Message}");
            }
        }

        /// <summary>
        /// Reconciles buttons with the running and blocked state. Start is enabled only when idle
        /// and not blocked, and Stop only when running and not blocked. Manual scan and force-close
        /// stay available while running, unless blocked.
        /// </summary>
        private void UpdateUIState()
        {
            try
            {
                var isActive = _smartTradingService.IsEnabled;

                if (StartSmartTradingButton != null)
                {
                    StartSmartTradingButton.IsEnabled = !isActive && !_isSecurityBlocked;
                    if (_isSecurityBlocked)
                    {
                        StartSmartTradingButton.Content = "🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ";
                    }
                    else
                    {
                        StartSmartTradingButton.Content = isActive ? "🚀 Работает..." : "🚀 Запустить умную торговлю";
                    }
                }

                if (StopSmartTradingButton != null)
                {
                    StopSmartTradingButton.IsEnabled = isActive && !_isSecurityBlocked;
                }

                // Only these scanner fields and the apply and reset buttons are locked while
                // running; this method leaves the other settings controls alone.
                var controlsToUpdate = new Control[]
                {
                    MinMovementTextBox, ScanTimeframeTextBox, MaxPairsTextBox,
                    ScanIntervalComboBox, ApplySettingsButton, ResetSettingsButton
                };

                foreach (var control in controlsToUpdate)
                {
                    if (control != null)
                    {
                        control.IsEnabled = !isActive && !_isSecurityBlocked;
                    }
                }

                if (ManualScanButton != null)
                {
                    ManualScanButton.IsEnabled = !_isSecurityBlocked;
                    if (_isSecurityBlocked)
                    {
                        ManualScanButton.Content = "🚨 ЗАБЛОКИРОВАНО";
                        ManualScanButton.Background = new SolidColorBrush(Colors.Red);
                    }
                    else
                    {
                        ManualScanButton.Content = "🔍 Ручное сканирование";
                        ManualScanButton.ClearValue(Control.BackgroundProperty);
                    }
                }

                if (CloseAndBlockPairButton != null)
                {
                    CloseAndBlockPairButton.IsEnabled = !_isSecurityBlocked;
                }
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка обновления состояния UI: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates and applies the form, then asks for confirmation and starts the service.
        /// Settings are pushed to the service before the dialog, so answering No still leaves them
        /// applied. A validation failure shows the specific error from ApplySettingsFromUI and then
        /// this generic one.
        /// </summary>
        private async void StartSmartTradingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckSecurityBlock("Запуск умной торговли"))
                {
                    return;
                }

                if (!ApplySettingsFromUI())
                {
                    ShowErrorMessage("Ошибка настроек", "Проверьте корректность введенных параметров");
                    return;
                }

                // The summary reads values back from the service's Settings after
                // ApplySettingsFromUI, not from the text boxes.
                var result = MessageBox.Show(
                    $"🧠 ЗАПУСК УМНОЙ ТОРГОВЛИ\n\n" +
                    $"📊 Параметры сканирования:\n" +
                    $"• Движение цены: ≥{_smartTradingService.Settings.MinPriceMovementPercent}% за {_smartTradingService.Settings.ScanTimeframeMinutes} мин\n" +
                    $"• Максимум пар: {_smartTradingService.Settings.MaxSimultaneousPairs}\n" +
                    $"• Интервал сканирования: {_smartTradingService.Settings.ScanIntervalMinutes} мин\n\n" +
                    $"⚡ Параметры торговли:\n" +
                    $"• Стратегия: Supertrend + Мартингейл\n" +
                    $"• Размер позиции: {_smartTradingService.Settings.TradeAmount} USDT\n" +
                    $"• Максимум колен: {_smartTradingService.Settings.MaxMartingaleLevels}\n\n" +
                    $"🔒 БЕЗОПАСНОСТЬ:\n" +
                    $"• Система безопасности активна\n" +
                    $"• Автоматическая остановка при нарушениях\n\n" +
                    $"⚠️ ВНИМАНИЕ:\n" +
                    $"• Система будет автоматически искать и торговать валюты\n" +
                    $"• Применяется стратегия мартингейла с триггерами\n" +
                    $"• Убедитесь в наличии достаточного баланса\n\n" +
                    $"Запустить умную торговлю?",
                    "Подтверждение запуска",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Awaited on the UI thread, so the log line is written only after the start
                    // call completes; an exception skips it and reaches the catch.
                    await _smartTradingService.StartSmartTradingAsync();
                    LogToTrading("🚀 Умная торговля запущена пользователем");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка запуска", ex.Message);
                LogToTrading($"❌ Ошибка запуска умной торговли: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the service after confirmation. While blocked, CheckSecurityBlock refuses this
        /// action, and stopping is done by SetSecurityBlocked instead.
        /// </summary>
        private void StopSmartTradingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckSecurityBlock("Остановка умной торговли"))
                {
                    return;
                }

                var result = MessageBox.Show(
                    "⏹️ ОСТАНОВКА УМНОЙ ТОРГОВЛИ\n\n" +
                    "⚠️ ВНИМАНИЕ:\n" +
                    "• Активные позиции останутся открытыми\n" +
                    "• Установленные ордера SL/TP останутся активными\n" +
                    "• Сканирование валют будет остановлено\n" +
                    "• Циклы мартингейла будут прерваны\n\n" +
                    "Остановить умную торговлю?",
                    "Подтверждение остановки",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    _smartTradingService.StopSmartTrading();
                    LogToTrading("⏹️ Умная торговля остановлена пользователем");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка остановки", ex.Message);
                LogToTrading($"❌ Ошибка остановки умной торговли: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the same validation path as Start. Each failing field has already shown its own
        /// message before this generic error is shown.
        /// </summary>
        private void ApplySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckSecurityBlock("Применение настроек"))
                {
                    return;
                }

                if (ApplySettingsFromUI())
                {
                    ShowInfoMessage("Настройки применены", "Настройки умной торговли успешно обновлены");
                    LogToScanner("✅ Настройки сканера обновлены");
                    LogToTrading("✅ Настройки торговли обновлены");
                }
                else
                {
                    ShowErrorMessage("Ошибка настроек", "Проверьте корректность введенных параметров");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка применения настроек", ex.Message);
                LogToTrading($"❌ Ошибка применения настроек: {ex.Message}");
            }
        }

        /// <summary>
        /// After confirmation, writes default values into the form and re-applies them. The success
        /// message appears only when that re-apply passes; otherwise ApplySettingsFromUI has
        /// already reported the problem.
        /// </summary>
        private void ResetSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckSecurityBlock("Сброс настроек"))
                {
                    return;
                }

                var result = MessageBox.Show(
                    "🔄 СБРОС НАСТРОЕК\n\n" +
                    "Все настройки будут сброшены к значениям по умолчанию.\n\n" +
                    "Продолжить?",
                    "Подтверждение сброса",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    if (ResetSettingsToDefault())
                    {
                        ShowInfoMessage("Настройки сброшены", "Настройки восстановлены к значениям по умолчанию");
                        LogToScanner("🔄 Настройки сканера сброшены к умолчаниям");
                        LogToTrading("🔄 Настройки торговли сброшены к умолчаниям");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка сброса настроек", ex.Message);
                LogToTrading($"❌ Ошибка сброса настроек: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the form and runs one scan outside the timed schedule. The button is disabled
        /// before validation, and the finally block restores it on every path, including a
        /// validation failure.
        /// </summary>
        private async void ManualScanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckSecurityBlock("Ручное сканирование"))
                {
                    return;
                }

                ManualScanButton.IsEnabled = false;
                ManualScanButton.Content = "🔄 Сканирование...";

                LogToScanner("🔍 Запуск ручного сканирования...");

                if (!ApplySettingsFromUI())
                {
                    ShowErrorMessage("Ошибка настроек", "Проверьте корректность параметров сканирования");
                    return;
                }

                // Awaited on the UI thread, so the button stays disabled until the scan finishes
                // or throws.
                await _smartTradingService.PerformManualScanAsync();

                LogToScanner("✅ Ручное сканирование завершено");
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Ошибка сканирования", ex.Message);
                LogToScanner($"❌ Ошибка ручного сканирования: {ex.Message}");
            }
            finally
            {
                // The label and enabled state follow the block flag as it is at the end, which
                // covers a block that arrives during the scan.
                ManualScanButton.IsEnabled = !_isSecurityBlocked;
                ManualScanButton.Content = _isSecurityBlocked ? "🚨 ЗАБЛОКИРОВАНО" : "🔍 Ручное сканирование";
            }
        }

        /// <summary>
        /// Empties the scanner box, then writes fresh header lines so the log is never left blank.
        /// </summary>
        private void ClearScannerLogsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ScannerLogTextBox?.Clear();
                LogToScanner("=== Логи сканера очищены вручную ===");
                LogToScanner("🔍 Сканер готов к работе");
                LogToScanner("🔒 Система безопасности активна");
            }
            catch (Exception ex)
            {
                LogToScanner($"❌ Ошибка очистки логов сканера: {ex.Message}");
            }
        }

        /// <summary>
        /// Trading-log counterpart of the manual scanner clear.
        /// </summary>
        private void ClearTradingLogsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TradingLogTextBox?.Clear();
                LogToTrading("=== Логи торговли очищены вручную ===");
                LogToTrading("⚡ Торговая система готова к работе");
                LogToTrading("🔒 Система безопасности активна");
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка очистки логов торговли: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates every field into a new settings object and pushes it to the service.
        /// Validation stops at the first bad field, shows its message and returns false, so the
        /// service keeps its previous settings. Options that are switched off keep the values of
        /// the fresh object, not the values the service held before.
        /// </summary>
        private bool ApplySettingsFromUI()
        {
            try
            {
                if (_isSecurityBlocked)
                {
                    LogToTrading("🚨 Применение настроек заблокировано системой безопасности");
                    return false;
                }

                // A new object rather than a copy of the service's Settings, so fields this method
                // never assigns come from the type's defaults.
                var settings = new UniversalTradingSettings();

                LogToScanner("🔧 Применение настроек сканера...");

                // Parsing uses the current culture, matching the ToString calls that filled the
                // boxes. Accepted range: above 0 and at most 100.
                if (!decimal.TryParse(MinMovementTextBox.Text, out decimal movement) || movement <= 0 || movement > 100)
                {
                    ShowErrorMessage("Ошибка настроек", "Движение цены должно быть от 0.1% до 100%");
                    LogToScanner("❌ Некорректное значение движения цены");
                    return false;
                }
                settings.MinPriceMovementPercent = movement;

                // Accepted: 1 to 1440 minutes.
                if (!int.TryParse(ScanTimeframeTextBox.Text, out int timeframe) || timeframe <= 0 || timeframe > 1440)
                {
                    ShowErrorMessage("Ошибка настроек", "Период сканирования должен быть от 1 до 1440 минут");
                    LogToScanner("❌ Некорректное значение периода сканирования");
                    return false;
                }
                settings.ScanTimeframeMinutes = timeframe;

                // Accepted: 1 to 50 pairs.
                if (!int.TryParse(MaxPairsTextBox.Text, out int maxPairs) || maxPairs <= 0 || maxPairs > 50)
                {
                    ShowErrorMessage("Ошибка настроек", "Максимум пар должно быть от 1 до 50");
                    LogToScanner("❌ Некорректное значение максимума пар");
                    return false;
                }
                settings.MaxSimultaneousPairs = maxPairs;

                // Zero is allowed here, unlike the other numeric fields.
                if (!decimal.TryParse(MinVolume24hTextBox.Text, out decimal minVolume24h) || minVolume24h < 0)
                {
                    ShowErrorMessage("Ошибка настроек", "Минимальный объем 24ч должен быть неотрицательным числом");
                    LogToScanner("❌ Некорректное значение минимального объема 24ч");
                    return false;
                }
                settings.MinVolume24h = minVolume24h;
                LogToScanner($"📊 Установлен минимальный объем 24ч: {minVolume24h:N0} USDT");

                // The scan interval comes only from the selected item's Tag. A missing selection
                // or a tag that is not a positive integer fails validation.
                if (ScanIntervalComboBox.SelectedItem is ComboBoxItem intervalItem)
                {
                    if (int.TryParse(intervalItem.Tag?.ToString(), out int scanInterval) && scanInterval > 0)
                    {
                        settings.ScanIntervalMinutes = scanInterval;
                        LogToScanner($"✅ Интервал сканирования: {scanInterval} мин");
                    }
                    else
                    {
                        ShowErrorMessage("Ошибка настроек", "Некорректный интервал сканирования");
                        return false;
                    }
                }
                else
                {
                    ShowErrorMessage("Ошибка настроек", "Не выбран интервал сканирования");
                    return false;
                }

                LogToTrading("🔧 Применение настроек Supertrend...");

                // Accepted: above 0 and at most 10000.
                if (!decimal.TryParse(TradeAmountTextBox.Text, out decimal tradeAmount) || tradeAmount <= 0 || tradeAmount > 10000)
                {
                    ShowErrorMessage("Ошибка настроек", "Размер позиции должен быть от 0.01 до 10000 USDT");
                    LogToTrading("❌ Некорректный размер позиции");
                    return false;
                }
                settings.TradeAmount = tradeAmount;

                // Accepted: 5 to 100 inclusive.
                if (!int.TryParse(AtrPeriodTextBox.Text, out int atrPeriod) || atrPeriod < 5 || atrPeriod > 100)
                {
                    ShowErrorMessage("Ошибка настроек", "ATR период должен быть от 5 до 100");
                    LogToTrading("❌ Некорректный ATR период");
                    return false;
                }
                settings.AtrPeriod = atrPeriod;

                // Accepted: above 0 and at most 10.
                if (!decimal.TryParse(MultiplierTextBox.Text, out decimal multiplier) || multiplier <= 0 || multiplier > 10)
                {
                    ShowErrorMessage("Ошибка настроек", "Множитель должен быть от 0.1 до 10");
                    LogToTrading("❌ Некорректный множитель");
                    return false;
                }
                settings.Multiplier = multiplier;

                // The timeframe is the Tag text of the selected item. That text is what
                // GetIndicatorIntervalMinutes maps further down.
                if (TimeframeComboBox.SelectedItem is ComboBoxItem selectedTimeframe && selectedTimeframe.Tag != null)
                {
                    settings.Timeframe = selectedTimeframe.Tag.ToString();
                    LogToTrading($"✅ Таймфрейм индикаторов: {settings.Timeframe}");
                }
                else
                {
                    ShowErrorMessage("Ошибка настроек", "Не выбран таймфрейм");
                    LogToTrading("❌ Таймфрейм не выбран");
                    return false;
                }

                LogToTrading("🔧 Применение настроек риск-менеджмента...");

                // An indeterminate checkbox (null) counts as unchecked.
                settings.UseStopLoss = UseStopLossCheckBox.IsChecked ?? false;
                if (settings.UseStopLoss)
                {
                    if (!decimal.TryParse(StopLossTextBox.Text, out decimal stopLoss) || stopLoss <= 0 || stopLoss > 50)
                    {
                        ShowErrorMessage("Ошибка настроек", "Stop Loss должен быть от 0.1% до 50%");
                        LogToTrading("❌ Некорректное значение Stop Loss");
                        return false;
                    }
                    settings.StopLossPercent = stopLoss;
                    LogToTrading($"✅ Stop Loss: {stopLoss}%");
                }

                settings.UseTakeProfit = UseTakeProfitCheckBox.IsChecked ?? false;
                if (settings.UseTakeProfit)
                {
                    if (!decimal.TryParse(TakeProfitTextBox.Text, out decimal takeProfit) || takeProfit <= 0 || takeProfit > 100)
                    {
                        ShowErrorMessage("Ошибка настроек", "Take Profit должен быть от 0.1% до 100%");
                        LogToTrading("❌ Некорректное значение Take Profit");
                        return false;
                    }
                    settings.TakeProfitPercent = takeProfit;
                    LogToTrading($"✅ Take Profit: {takeProfit}%");
                }

                // The trigger value is validated but only takes effect when stop loss is off. It
                // then switches stop loss on with the trigger percent. For example, stop loss
                // unchecked and trigger 2 gives UseStopLoss true at 2%. Stop loss checked at 3 and
                // trigger 2 keeps 3%.
                bool useTrigger = UseTriggerCheckBox.IsChecked ?? false;
                if (useTrigger)
                {
                    if (!decimal.TryParse(TriggerTextBox.Text, out decimal triggerPercent) || triggerPercent <= 0 || triggerPercent > 50)
                    {
                        ShowErrorMessage("Ошибка настроек", "Триггер должен быть от 0.1% до 50%");
                        LogToTrading("❌ Некорректное значение триггера");
                        return false;
                    }

                    if (!settings.UseStopLoss)
                    {
                        settings.UseStopLoss = true;
                        settings.StopLossPercent = triggerPercent;
                    }

                    LogToTrading($"✅ Триггерные ордера: {triggerPercent}%");
                }

                LogToTrading("🔧 Применение настроек мартингейла...");

                settings.UseMartingale = UseMartingaleCheckBox.IsChecked ?? false;
                if (settings.UseMartingale)
                {
                    // Accepted multiplier: 1.1 to 10 inclusive. Levels must be 1 to 10. Both are
                    // checked only when martingale is on.
                    if (!decimal.TryParse(MartingaleMultiplierTextBox.Text, out decimal martingaleMultiplier) || martingaleMultiplier < 1.1m || martingaleMultiplier > 10)
                    {
                        ShowErrorMessage("Ошибка настроек", "Множитель мартингейла должен быть от 1.1 до 10");
                        LogToTrading("❌ Некорректный множитель мартингейла");
                        return false;
                    }
                    settings.MartingaleMultiplier = martingaleMultiplier;

                    if (!int.TryParse(MaxMartingaleLevelsTextBox.Text, out int maxLevels) || maxLevels <= 0 || maxLevels > 10)
                    {
                        ShowErrorMessage("Ошибка настроек", "Максимум колен мартингейла должно быть от 1 до 10");
                        LogToTrading("❌ Некорректное количество колен мартингейла");
                        return false;
                    }
                    settings.MaxMartingaleLevels = maxLevels;

                    LogToTrading($"✅ Мартингейл: множитель {martingaleMultiplier}x, макс. колен {maxLevels}");
                }

                LogToTrading("🔧 Проверка совместимости настроек...");

                // Asks for confirmation when scans run more often than the indicator timeframe.
                // For example, "15m" with a 5-minute interval gives 5 < 15, so the dialog appears.
                // No cancels without touching the service, and Yes continues.
                var indicatorIntervalMinutes = GetIndicatorIntervalMinutes(settings.Timeframe);
                if (settings.ScanIntervalMinutes < indicatorIntervalMinutes)
                {
                    var warningResult = MessageBox.Show(
                        $"Интервал сканирования ({settings.ScanIntervalMinutes} мин) меньше " +
                        $"интервала обновления индикаторов ({indicatorIntervalMinutes} мин для таймфрейма {settings.Timeframe}). " +
                        $"Рекомендуется использовать интервал сканирования не менее {indicatorIntervalMinutes} минут." +
                        $"\n\nПродолжить с текущими настройками?",
                        "Предупреждение о настройках",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (warningResult == MessageBoxResult.No)
                    {
                        LogToScanner("⚠️ Применение настроек отменено пользователем");
                        return false;
                    }
                }

                // Advisory only: it shows an error-styled box but does not return. Because the
                // trigger can switch stop loss on, it appears only when stop loss, take profit and
                // trigger are all off.
                if (!settings.UseStopLoss && !settings.UseTakeProfit && settings.UseMartingale)
                {
                    ShowErrorMessage("Предупреждение", "При включенном мартингейле рекомендуется использовать Stop Loss или Take Profit для ограничения рисков.");
                }

                LogToTrading("🔧 Финальное применение настроек...");

                // Separate catch so a failure inside the service is reported as an apply failure,
                // distinct from a form-processing error.
                try
                {
                    _smartTradingService.ApplySettings(settings);

                    LogToScanner($"✅ Настройки сканера применены:");
                    LogToScanner($"   • Движение: ≥{settings.MinPriceMovementPercent}%");
                    LogToScanner($"   • Период: {settings.ScanTimeframeMinutes} мин");
                    LogToScanner($"   • Макс. пар: {settings.MaxSimultaneousPairs}");
                    LogToScanner($"   • Мин. объем 24ч: {settings.MinVolume24h:N0} USDT");
                    LogToScanner($"   • Интервал: {settings.ScanIntervalMinutes} мин");

                    LogToTrading($"✅ Настройки торговли применены:");
                    LogToTrading($"   • Таймфрейм: {settings.Timeframe}");
                    LogToTrading($"   • Размер: {settings.TradeAmount} USDT");
                    LogToTrading($"   • ATR: {settings.AtrPeriod}, Множ: {settings.Multiplier}");
                    LogToTrading($"   • SL: {(settings.UseStopLoss ? $"{settings.StopLossPercent}%" : "выкл")}");
                    LogToTrading($"   • TP: {(settings.UseTakeProfit ? $"{settings.TakeProfitPercent}%" : "выкл")}");
                    LogToTrading($"   • Мартингейл: {(settings.UseMartingale ? $"{settings.MartingaleMultiplier}x, {settings.MaxMartingaleLevels} колен" : "выкл")}");
                    LogToTrading($"   • 🔒 Система безопасности: активна");

                    return true;
                }
                catch (Exception serviceEx)
                {
                    LogToTrading($"❌ Ошибка применения настроек в сервисе: {serviceEx.Message}");
                    ShowErrorMessage("Ошибка применения", $"Не удалось применить настройки: {serviceEx.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Критическая ошибка применения настроек: {ex.Message}");
                ShowErrorMessage("Критическая ошибка", $"Произошла ошибка при обработке настроек: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Converts a timeframe tag to minutes for the compatibility check. For example, "4h" is
        /// 240. Any unknown tag maps to 1, so every valid scan interval passes the check.
        /// </summary>
        private int GetIndicatorIntervalMinutes(string timeframe)
        {
            return timeframe switch
            {
                "1m" => 1,
                "5m" => 5,
                "15m" => 15,
                "1h" => 60,
                "4h" => 240,
                "1d" => 1440,
                _ => 1
            };
        }

        /// <summary>
        /// Mirrors LoadSettingsToUI but reads a new settings object, then runs ApplySettingsFromUI.
        /// The defaults therefore go through the same range checks and dialogs and reach the
        /// service only if they pass.
        /// </summary>
        private bool ResetSettingsToDefault()
        {
            try
            {
                var settings = new UniversalTradingSettings();

                MinMovementTextBox.Text = settings.MinPriceMovementPercent.ToString();
                ScanTimeframeTextBox.Text = settings.ScanTimeframeMinutes.ToString();
                MaxPairsTextBox.Text = settings.MaxSimultaneousPairs.ToString();
                MinVolume24hTextBox.Text = settings.MinVolume24h.ToString();
                TradeAmountTextBox.Text = settings.TradeAmount.ToString();
                AtrPeriodTextBox.Text = settings.AtrPeriod.ToString();
                MultiplierTextBox.Text = settings.Multiplier.ToString();
                UseStopLossCheckBox.IsChecked = settings.UseStopLoss;
                StopLossTextBox.Text = settings.StopLossPercent.ToString();
                UseTakeProfitCheckBox.IsChecked = settings.UseTakeProfit;
                TakeProfitTextBox.Text = settings.TakeProfitPercent.ToString();

                // As on load, the trigger is forced on and takes the default stop-loss percent.
                UseTriggerCheckBox.IsChecked = true;
                TriggerTextBox.Text = settings.StopLossPercent.ToString();

                UseMartingaleCheckBox.IsChecked = settings.UseMartingale;
                MartingaleMultiplierTextBox.Text = settings.MartingaleMultiplier.ToString();
                MaxMartingaleLevelsTextBox.Text = settings.MaxMartingaleLevels.ToString();
                TimeframeComboBox.SelectedValue = settings.Timeframe;

                foreach (ComboBoxItem item in ScanIntervalComboBox.Items)
                {
                    if (item.Tag?.ToString() == settings.ScanIntervalMinutes.ToString())
                    {
                        ScanIntervalComboBox.SelectedItem = item;
                        break;
                    }
                }

                return ApplySettingsFromUI();
            }
            catch (Exception ex)
            {
                LogToTrading($"❌ Ошибка сброса настроек: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Modal; returns only after the user closes the box.
        /// </summary>
        private void ShowInfoMessage(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowErrorMessage(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Shutdown sequence. Timers stop first so no tick reads the service while it winds down.
        /// The service is then stopped unconditionally, unlike the IsEnabled check in
        /// SetSecurityBlocked. Next the three event handlers are detached, and closing lines are
        /// written last through the log methods.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _uiUpdateTimer?.Stop();
                _scannerLogClearTimer?.Stop();
                _tradingLogClearTimer?.Stop();

                _smartTradingService?.StopSmartTrading();

                if (_smartTradingService != null)
                {
                    _smartTradingService.OnLogMessage -= SmartTradingService_OnLogMessage;
                    _smartTradingService.OnStatusUpdate -= SmartTradingService_OnStatusUpdate;
                    _smartTradingService.OnDataUpdate -= SmartTradingService_OnDataUpdate;
                }

                LogToTrading("👋 Умная торговля завершает работу");
                LogToScanner("👋 Сканер валют завершает работу");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при освобождении ресурсов: {ex.Message}");
            }
        }
    }
}
