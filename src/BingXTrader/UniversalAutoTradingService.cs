/*
 * Runs an automated pair-selection loop on top of an exchange client. A scanner finds candidate
 * symbols, and the chosen ones are handed to an inner AutoTradingService as per-pair settings.
 * Each pair is watched until its martingale cycle ends or it stays idle too long, then it is
 * removed and blocked for 60 minutes. Four DispatcherTimers drive the work on the dispatcher
 * thread: scanning, per-minute cycle monitoring, indicator refresh at the chosen timeframe, and a
 * 30-second sweep that lifts expired blocks and queues those symbols for a rescan. The timers
 * share the active pair list, the rescan queue, the block table and the enabled, scanning and
 * security flags. StartSmartTradingAsync must run first to start the timers; a security block
 * stops trading and makes most operations return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BingXTrader
{
    /// <summary>
    /// Collections and dictionaries here are read and written without locks. The timer handlers all
    /// run on the dispatcher thread that created the DispatcherTimers.
    /// </summary>
    public class UniversalAutoTradingService
    {
        private readonly BingXClient _client;
        private readonly CurrencyScanner _scanner;
        private readonly AutoTradingService _autoTradingService;
        /// <summary>
        /// Started only when slots are free: by the initial scan when it found no pairs, or by
        /// monitoring when a slot opens. It is stopped again once all slots are filled.
        /// </summary>
        private readonly DispatcherTimer _scanTimer;
        private readonly DispatcherTimer _monitoringTimer;
        /// <summary>
        /// Its interval is replaced from the indicator timeframe each time UpdateTimerIntervals
        /// runs.
        /// </summary>
        private readonly DispatcherTimer _indicatorUpdateTimer;
        /// <summary>
        /// Sweeps the block table every 30 seconds, so a pair can stay listed up to about 30
        /// seconds past its 60-minute block.
        /// </summary>
        private readonly DispatcherTimer _blockingTimer;
        
        /// <summary>
        /// Reentrancy guard for scans. The async tick handlers yield at every await, so without it
        /// a later tick or a manual scan could start a second scan while the first is still waiting
        /// on the scanner.
        /// </summary>
        private bool _isScanning = false;
        private bool _isEnabled = false;
        /// <summary>
        /// While true, CheckSecurityBlock refuses operations and every tick handler returns at
        /// once.
        /// </summary>
        private bool _isSecurityBlocked = false;

        public UniversalTradingSettings Settings { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<TradingCandidate> FoundCandidates { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<string> ActiveTradingPairs { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<BlockedPairViewModel> BlockedPairs { get; private set; }

        /// <summary>
        /// Symbols to re-check on the next scan cycle. It is filled when a block expires or when a
        /// rescanned pair finds no free slot, and ProcessNewCandidates skips symbols held here.
        /// </summary>
        private readonly HashSet<string> _pairsToRescan = new();
        /// <summary>
        /// UTC time each active pair was added. It starts the 30-minute idle clock that
        /// UpdateActiveTrading checks.
        /// </summary>
        private readonly Dictionary<string, DateTime> _pairAddedTime = new();
        /// <summary>
        /// Records whether a martingale tracker has ever been seen for the pair. This lets
        /// monitoring tell "cycle not started yet" apart from "cycle finished".
        /// </summary>
        private readonly Dictionary<string, bool> _pairHadMartingale = new();
        
        /// <summary>
        /// UTC time each symbol was blocked. Entries stay after expiry until the 30-second sweep
        /// removes them, so readers compare the elapsed time with _blockDuration rather than
        /// trusting presence alone.
        /// </summary>
        private readonly Dictionary<string, DateTime> _blockedPairs = new();
        /// <summary>
        /// Keyed like _blockedPairs; both entries are written together in BlockPair and removed
        /// together on expiry.
        /// </summary>
        private readonly Dictionary<string, string> _blockReasons = new();
        private readonly TimeSpan _blockDuration = TimeSpan.FromMinutes(60);

        public event LogMessageDelegate OnLogMessage;
        public event StatusUpdateDelegate OnStatusUpdate;
        public event DataUpdateDelegate OnDataUpdate;

        public bool IsEnabled => _isEnabled;

        public delegate void LogMessageDelegate(string message);
        public delegate void StatusUpdateDelegate(string status);
        /// <summary>
        /// Returns Task so the forwarder set up in the constructor can await the subscriber instead
        /// of firing and forgetting.
        /// </summary>
        public delegate Task DataUpdateDelegate();

        /// <summary>
        /// Builds the scanner and auto-trading service around the same client, forwards their
        /// events, and creates the timers without starting them.
        /// </summary>
        public UniversalAutoTradingService(BingXClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _scanner = new CurrencyScanner(_client);
            _autoTradingService = new AutoTradingService(_client);

            // Child log lines are prefixed with their source and go through this class's own
            // OnLogMessage, so a single subscriber sees all of them.
            _scanner.OnLogMessage += (msg) => LogMessage($"[СКАНЕР] {msg}");
            _autoTradingService.OnLogMessage += (msg) => LogMessage($"[ТОРГОВЛЯ] {msg}");
            _autoTradingService.OnStatusUpdate += (status) => UpdateStatus(status);
            // Relays the inner service's data update to this class's subscribers. The null check
            // is needed because awaiting the result of a null delegate invocation would throw.
            _autoTradingService.OnDataUpdate += async () =>
            {
                if (OnDataUpdate != null)
                    await OnDataUpdate();
            };

            Settings = new UniversalTradingSettings();
            FoundCandidates = new System.Collections.ObjectModel.ObservableCollection<TradingCandidate>();
            ActiveTradingPairs = new System.Collections.ObjectModel.ObservableCollection<string>();
            BlockedPairs = new System.Collections.ObjectModel.ObservableCollection<BlockedPairViewModel>();

            // Placeholder interval: UpdateTimerIntervals overwrites it with
            // Settings.ScanIntervalMinutes when trading starts.
            _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _scanTimer.Tick += ScanTimer_Tick;

            _monitoringTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _monitoringTimer.Tick += MonitoringTimer_Tick;

            _indicatorUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _indicatorUpdateTimer.Tick += IndicatorUpdateTimer_Tick;

            _blockingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _blockingTimer.Tick += BlockingTimer_Tick;

            LogMessage("🎯 Универсальная торговая система инициализирована");
            LogMessage("🔒 Система 60-минутной блокировки пар активирована");
            LogMessage("🔒 Система безопасности интегрирована в СМАРТТРЕЙДЕР");
        }
        
        /// <summary>
        /// The flag is set before StopSmartTrading runs so the stop path picks the security status
        /// text. Lifting the block only clears the flags here and in the inner service; trading is
        /// not restarted.
        /// </summary>
        public void SetSecurityBlocked(bool blocked)
        {
            _isSecurityBlocked = blocked;
            if (blocked)
            {
                LogMessage("🚨 СМАРТТРЕЙДЕР ЗАБЛОКИРОВАНА СИСТЕМОЙ БЕЗОПАСНОСТИ");
                if (_isEnabled)
                {
                    StopSmartTrading();
                }
                _autoTradingService.SetSecurityBlocked(true);
            }
            else
            {
                LogMessage("🔓 Блокировка системы безопасности снята для СМАРТТРЕЙДЕР");
                _autoTradingService.SetSecurityBlocked(false);
            }
        }
        
        /// <summary>
        /// Returns true when the operation may proceed. When blocked it logs the refused operation
        /// by name and returns false.
        /// </summary>
        private bool CheckSecurityBlock(string operationName)
        {
            if (_isSecurityBlocked)
            {
                LogMessage($"🚨 Операция '{operationName}' заблокирована системой безопасности");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts a symbol on the 60-minute block list, drops its martingale tracker so a later cycle
        /// starts from level zero, and takes it out of the rescan queue.
        /// </summary>
        public void BlockPair(string symbol, string reason)
        {
            try
            {
                if (!CheckSecurityBlock($"Блокировка пары {symbol}")) return;
                
                var blockTime = DateTime.UtcNow;
                // Indexer assignment overwrites any existing entry, so blocking an already blocked
                // pair restarts its full 60 minutes.
                _blockedPairs[symbol] = blockTime;
                _blockReasons[symbol] = reason;
                
                LogMessage($"🔒 ПАРА ЗАБЛОКИРОВАНА: {symbol} на 60 минут ({reason})");
                // When the private field is found, this is the inner service's live dictionary, so
                // the Remove below changes its state. When the field is missing, an empty copy is
                // returned and the Remove does nothing.
                var trackers = GetMartingaleTrackers();
                if (trackers.ContainsKey(symbol))
                {
                    trackers.Remove(symbol);
                    LogMessage($"🧹 Трекер мартингейла удален для {symbol} - при разблокировке начнется с уровня 0");
                }
                // Without this, an unblocked-then-reblocked symbol still queued for rescan would
                // be picked up again by the next scan cycle.
                _pairsToRescan.Remove(symbol);
                UpdateBlockedPairsDisplay();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка блокировки пары {symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses only the stored time: a pair blocked 59 minutes ago gives 59 &lt; 60 and is
        /// blocked; at 60 minutes it is free, even if the sweep has not yet removed the entry.
        /// </summary>
        public bool IsPairBlocked(string symbol)
        {
            if (!_blockedPairs.ContainsKey(symbol)) return false;
            
            var blockTime = _blockedPairs[symbol];
            var elapsed = DateTime.UtcNow - blockTime;
            return elapsed < _blockDuration;
        }

        /// <summary>
        /// Order matters here. First all open positions for the symbol are closed, then its orders
        /// are cancelled, then its tracker and pair settings are removed, and only last is it
        /// blocked. A failure on one position is logged and the loop goes on to the next.
        /// </summary>
        public async Task ForceClosePairAndBlock(string symbol)
        {
            try
            {
                if (!CheckSecurityBlock($"Принудительное закрытие {symbol}")) return;
                
                LogMessage($"🔒 ПРИНУДИТЕЛЬНОЕ ЗАКРЫТИЕ И БЛОКИРОВКА: {symbol}");
                // Fetches every open position and filters by symbol on this side.
                var positions = (await _client.GetOpenPositionsAsync()).Where(p => p.Symbol == symbol).ToList();
                foreach (var position in positions)
                {
                    try
                    {
                        await _client.ClosePositionAsync(position);
                        LogMessage($"✅ Позиция закрыта: {position.Symbol} {position.PositionSide}");
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ Ошибка закрытия позиции {position.Symbol}: {ex.Message}");
                    }
                }
                await CancelAllOrdersForSymbol(symbol);
                var trackers = GetMartingaleTrackers();
                if (trackers.ContainsKey(symbol))
                {
                    trackers.Remove(symbol);
                    LogMessage($"🧹 Трекер мартингейла удален для {symbol} - при разблокировке начнется с уровня 0");
                }
                RemovePairFromTrading(symbol);
                BlockPair(symbol, "Ручное закрытие");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка принудительного закрытия {symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels each open order of one symbol one at a time. A failed cancel is logged and does
        /// not stop the remaining ones.
        /// </summary>
        private async Task CancelAllOrdersForSymbol(string symbol)
        {
            try
            {
                if (!CheckSecurityBlock($"Отмена ордеров для {symbol}")) return;
                
                var orders = (await _client.GetOpenOrdersAsync()).Where(o => o.Symbol == symbol).ToList();
                foreach (var order in orders)
                {
                    try
                    {
                        await _client.CancelOrderAsync(order.Symbol, order.OrderId);
                        LogMessage($"✅ Ордер отменен: {order.Symbol} #{order.OrderId}");
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ Ошибка отмены ордера {order.OrderId}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка отмены ордеров для {symbol}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Expired blocks are lifted first, so the display rebuilt right after no longer lists
        /// them.
        /// </summary>
        private void BlockingTimer_Tick(object sender, EventArgs e)
        {
            if (_isSecurityBlocked) return;
            
            try
            {
                UpdateBlockedPairs();
                UpdateBlockedPairsDisplay();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления блокировок: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes blocks that have reached 60 minutes and queues those symbols for a rescan, so a
        /// freed pair can re-enter trading only if it still meets the scan criteria.
        /// </summary>
        private void UpdateBlockedPairs()
        {
            try
            {
                var currentTime = DateTime.UtcNow;
                var expiredPairs = new List<string>();
                
                foreach (var kvp in _blockedPairs.ToList())
                {
                    var elapsed = currentTime - kvp.Value;
                    if (elapsed >= _blockDuration)
                    {
                        expiredPairs.Add(kvp.Key);
                    }
                }
                
                // Expired symbols are collected first and removed afterwards, because removing
                // from a Dictionary while enumerating it throws.
                foreach (var symbol in expiredPairs)
                {
                    _blockedPairs.Remove(symbol);
                    var reason = _blockReasons.GetValueOrDefault(symbol, "неизвестная причина");
                    _blockReasons.Remove(symbol);
                    
                    LogMessage($"🔓 БЛОКИРОВКА СНЯТА: {symbol} доступна для торговли (была заблокирована по: {reason})");
                    
                    // The queued symbol is picked up by the next PerformScanAsync, or by the scan
                    // timer, which monitoring restarts when the queue is not empty.
                    _pairsToRescan.Add(symbol);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления заблокированных пар: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the bound BlockedPairs collection from the block table, with a countdown for
        /// each still-active block.
        /// </summary>
        private void UpdateBlockedPairsDisplay()
        {
            try
            {
                var currentTime = DateTime.UtcNow;
                
                // Rebuilt from scratch each call rather than updated in place, so removed or
                // expired entries cannot linger in the view.
                BlockedPairs.Clear();
                
                foreach (var kvp in _blockedPairs)
                {
                    var blockTime = kvp.Value;
                    var elapsed = currentTime - blockTime;
                    var remaining = _blockDuration - elapsed;
                    
                    if (remaining > TimeSpan.Zero)
                    {
                        // The countdown uses only the Hours, Minutes and Seconds components. For
                        // example, 42 minutes 5 seconds left shows "00:42:05", and a block set
                        // this instant shows "01:00:00".
                        var blockedPair = new BlockedPairViewModel
                        {
                            Symbol = kvp.Key,
                            BlockReason = _blockReasons.GetValueOrDefault(kvp.Key, "Неизвестная причина"),
                            BlockTime = blockTime,
                            RemainingTime = $"{remaining.Hours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}"
                        };
                        
                        BlockedPairs.Add(blockedPair);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка отображения заблокированных пар: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Counts only blocks still within 60 minutes, so expired entries the sweep has not yet
        /// removed are not included.
        /// </summary>
        public int GetBlockedPairsCount()
        {
            var currentTime = DateTime.UtcNow;
            return _blockedPairs.Count(kvp => (currentTime - kvp.Value) < _blockDuration);
        }

        /// <summary>
        /// Refuses while security-blocked and does nothing when already running. Otherwise it
        /// starts the inner service and three timers, then runs the initial scan, which decides
        /// whether the scan timer starts.
        /// </summary>
        public async Task StartSmartTradingAsync()
        {
            if (!CheckSecurityBlock("Запуск СМАРТТРЕЙДЕР")) return;
            
            if (_isEnabled) return;

            try
            {
                // Set before the first await, so a second call made while the initial scan is
                // pending returns at the guard above.
                _isEnabled = true;

                LogMessage("🚀 ЗАПУСК СМАРТТРЕЙДЕР");
                LogMessage($"📊 Настройки сканирования:");
                LogMessage($"   🎯 Движение цены: ≥{Settings.MinPriceMovementPercent}% за {Settings.ScanTimeframeMinutes} мин");
                LogMessage($"   💰 Минимальный объем: {Settings.MinVolume24h:N0} USDT");
                LogMessage($"   🔢 Максимум пар: {Settings.MaxSimultaneousPairs}");
                LogMessage($"   ⏱️ Интервал сканирования: {Settings.ScanIntervalMinutes} мин");
                LogMessage($"   📊 Таймфрейм индикаторов: {Settings.Timeframe}");
                LogMessage($"   🔒 Блокировка завершенных пар: 60 минут");
                LogMessage($"   🔒 Система безопасности: активна");

                
                // Intervals are applied before the timers start, so the first indicator tick
                // already uses the timeframe-based period.
                UpdateTimerIntervals();
                
                _autoTradingService.StartAutoTrading();
                _monitoringTimer.Start();
                _indicatorUpdateTimer.Start();
                _blockingTimer.Start();
                
                
                // The scan timer is not started here; PerformInitialScanAsync starts it only if no
                // pair was added.
                await PerformInitialScanAsync();
                UpdateStatus("СМАРТТРЕЙДЕР активна");

                LogMessage("✅ СМАРТТРЕЙДЕР запущена успешно");
            }
            catch (Exception ex)
            {
                // Every tick handler checks _isEnabled, so resetting it makes the timers' ticks
                // return without work. The exception is rethrown to the caller after logging.
                _isEnabled = false;
                LogMessage($"❌ Ошибка запуска СМАРТТРЕЙДЕР: {ex.Message}");
                UpdateStatus("Ошибка запуска");
                throw;
            }
        }

        /// <summary>
        /// Not gated by the security check, so it still works while blocked. Stopping the timers
        /// first keeps further ticks from running while the pairs are cleared.
        /// </summary>
        public void StopSmartTrading()
        {
            if (!_isEnabled) return;

            try
            {
                _isEnabled = false;

                _scanTimer.Stop();
                _monitoringTimer.Stop();
                _indicatorUpdateTimer.Stop();
                _blockingTimer.Stop();
                
                _autoTradingService.StopAutoTrading();
                // Clears active pairs, candidates and the rescan queue but leaves the block table.
                // Blocks therefore survive a stop and restart, and the blocking timer resumes
                // counting them on the next start.
                ClearActivePairs();
                
                if (_isSecurityBlocked)
                {
                    UpdateStatus("СМАРТТРЕЙДЕР: 🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ");
                }
                else
                {
                    UpdateStatus("СМАРТТРЕЙДЕР остановлена");
                }
                LogMessage("⏹️ СМАРТТРЕЙДЕР остановлена");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка остановки СМАРТТРЕЙДЕР: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the current Settings, so it must run again after the settings object is replaced
        /// while trading.
        /// </summary>
        private void UpdateTimerIntervals()
        {
            try
            {
                _scanTimer.Interval = TimeSpan.FromMinutes(Settings.ScanIntervalMinutes);

                var indicatorUpdateInterval = GetIndicatorUpdateInterval(Settings.Timeframe);
                _indicatorUpdateTimer.Interval = indicatorUpdateInterval;

                LogMessage($"⏱️ ИНТЕРВАЛЫ ОБНОВЛЕНЫ:");
                LogMessage($"   🔍 Сканирование: каждые {Settings.ScanIntervalMinutes} мин (по требованию)");
                LogMessage($"   📊 Индикаторы: каждые {indicatorUpdateInterval.TotalMinutes} мин (таймфрейм: {Settings.Timeframe})");
                LogMessage($"   👁️ Мониторинг: каждую минуту");
                LogMessage($"   🔒 Блокировка: проверка каждые 30 секунд");
                LogMessage($"   🔒 Система безопасности: активна");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления интервалов таймеров: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Maps the indicator timeframe to a refresh period: "15m" gives 15 minutes and "4h" gives
        /// 240. Any unlisted value, such as "3m", falls back to 1 minute.
        /// </summary>
        private TimeSpan GetIndicatorUpdateInterval(string timeframe)
        {
            return timeframe switch
            {
                "1m" => TimeSpan.FromMinutes(1),
                "5m" => TimeSpan.FromMinutes(5),
                "15m" => TimeSpan.FromMinutes(15),
                "1h" => TimeSpan.FromMinutes(60),
                "4h" => TimeSpan.FromMinutes(240),
                "1d" => TimeSpan.FromMinutes(1440),
                _ => TimeSpan.FromMinutes(1)
            };
        }
        
        /// <summary>
        /// Replaces the whole settings object. Timers are retuned only while running; otherwise
        /// StartSmartTradingAsync applies them. Pair settings are built only in
        /// AddCandidateToTrading, so nothing is resent for pairs already trading.
        /// </summary>
        public void ApplySettings(UniversalTradingSettings newSettings)
        {
            try
            {
                if (!CheckSecurityBlock("Применение настроек")) return;
                
                Settings = newSettings;
                
                if (_isEnabled)
                {
                    UpdateTimerIntervals();
                }
                
                LogMessage("✅ Настройки применены и таймеры обновлены");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка применения настроек: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans only when a slot is free or a rescan is pending. For example, with a maximum of 3,
        /// 3 active pairs and an empty queue, the tick does nothing.
        /// </summary>
        private async void ScanTimer_Tick(object sender, EventArgs e)
        {
            if (!_isEnabled || _isScanning || _isSecurityBlocked) return;
            
            if (ActiveTradingPairs.Count < Settings.MaxSimultaneousPairs || _pairsToRescan.Count > 0)
            {
                await PerformScanAsync();
            }
        }

        /// <summary>
        /// Every minute, checks each active pair's cycle state; this is also where a stopped scan
        /// timer gets restarted.
        /// </summary>
        private async void MonitoringTimer_Tick(object sender, EventArgs e)
        {
            if (!_isEnabled || _isSecurityBlocked) return;
            await UpdateActiveTrading();
        }
        
        /// <summary>
        /// Runs at the interval chosen from the indicator timeframe.
        /// </summary>
        private async void IndicatorUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (!_isEnabled || _isSecurityBlocked) return;
            await UpdateIndicatorsForActivePairs();
        }

        /// <summary>
        /// The first scan after start. Besides adding pairs, it decides whether the periodic scan
        /// timer runs.
        /// </summary>
        private async Task PerformInitialScanAsync()
        {
            if (!CheckSecurityBlock("Первоначальное сканирование")) return;
            if (_isScanning) return;
            _isScanning = true;

            try
            {
                LogMessage("🔍 ПЕРВОНАЧАЛЬНОЕ СКАНИРОВАНИЕ");
                var candidates = await _scanner.ScanForCandidatesAsync(Settings);
                FoundCandidates.Clear();
                // Only the first 20 candidates are shown in the bound collection, but the full
                // list is passed on for selection.
                foreach (var candidate in candidates.Take(20))
                {
                    FoundCandidates.Add(candidate);
                }
                await ProcessNewCandidates(candidates);
                // If all slots are full, or some pairs were added, the scan timer stays off and
                // monitoring restarts it when cycles finish. It starts here only when nothing was
                // added.
                if (ActiveTradingPairs.Count >= Settings.MaxSimultaneousPairs)
                {
                    LogMessage($"🛑 СКАНИРОВАНИЕ ПРИОСТАНОВЛЕНО: все слоты заняты ({ActiveTradingPairs.Count}/{Settings.MaxSimultaneousPairs})");
                }
                else if (ActiveTradingPairs.Count > 0)
                {
                    LogMessage($"📊 Найдены пары для торговли: {ActiveTradingPairs.Count}/{Settings.MaxSimultaneousPairs}");
                    LogMessage("🔄 Автосканирование остановлено до завершения циклов");
                }
                else
                {
                    _scanTimer.Start();
                    LogMessage("🔄 АВТОМАТИЧЕСКОЕ СКАНИРОВАНИЕ ВКЛЮЧЕНО: пары не найдены");
                }
                LogMessage($"📊 Первоначальное сканирование завершено. Найдено кандидатов: {candidates.Count}");
                LogMessage($"🔒 Заблокированных пар: {GetBlockedPairsCount()}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка первоначального сканирования: {ex.Message}");
            }
            finally
            {
                _isScanning = false;
            }
        }

        /// <summary>
        /// One scan cycle. Pending rescans are handled before any new market scan. The finally
        /// block always clears _isScanning, so a failed scan does not block later ones.
        /// </summary>
        private async Task PerformScanAsync()
        {
            if (!CheckSecurityBlock("Сканирование рынка")) return;
            if (_isScanning) return;
            _isScanning = true;

            try
            {
                LogMessage($"🔍 НАЧАЛО ЦИКЛА СКАНИРОВАНИЯ");
                // Rescans go first so freed pairs get free slots ahead of fresh candidates.
                if (_pairsToRescan.Count > 0)
                {
                    LogMessage($"🔄 ПЕРЕСКАНИРОВАНИЕ завершенных пар: {string.Join(", ", _pairsToRescan)}");
                    await PerformRescanAsync();
                }
                // Skips the full market scan when the rescan already filled every slot.
                if (Settings.MaxSimultaneousPairs - ActiveTradingPairs.Count > 0)
                {
                    var candidates = await _scanner.ScanForCandidatesAsync(Settings);
                    FoundCandidates.Clear();
                    foreach (var candidate in candidates.Take(20))
                    {
                        FoundCandidates.Add(candidate);
                    }
                    await ProcessNewCandidates(candidates);
                }
                LogMessage($"📊 Цикл сканирования завершен.");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка сканирования: {ex.Message}");
            }
            finally
            {
                _isScanning = false;
            }
        }

        /// <summary>
        /// If a scan is already running, the guard inside PerformScanAsync makes this return
        /// without scanning.
        /// </summary>
        public async Task PerformManualScanAsync()
        {
            if (!CheckSecurityBlock("Ручное сканирование")) return;
            await PerformScanAsync();
        }

        /// <summary>
        /// Re-evaluates each queued symbol against a fresh scan and adds it when it still qualifies
        /// and a slot is free.
        /// </summary>
        private async Task PerformRescanAsync()
        {
            try
            {
                if (!CheckSecurityBlock("Пересканирование пар")) return;
                
                // Copy then clear, so symbols re-queued below for lack of a slot land in a fresh
                // queue for the next cycle instead of extending this loop.
                var symbolsToRescan = _pairsToRescan.ToList();
                _pairsToRescan.Clear();

                foreach (var symbol in symbolsToRescan)
                {
                    try
                    {
                        // A still-blocked symbol is dropped from the queue; UpdateBlockedPairs
                        // queues it again when its block expires.
                        if (IsPairBlocked(symbol))
                        {
                            LogMessage($"🔒 ПЕРЕСКАНИРОВАНИЕ: {symbol} заблокирована, пропускаем");
                            continue;
                        }
                        
                        // Runs a full scanner pass for each queued symbol and looks for that
                        // symbol in the result, so three queued symbols mean three scanner calls.
                        var candidates = await _scanner.ScanForCandidatesAsync(Settings);
                        var candidate = candidates.FirstOrDefault(c => c.Symbol == symbol);
                        if (candidate != null)
                        {
                            LogMessage($"✅ ПЕРЕСКАНИРОВАНИЕ: {symbol} соответствует критериям");
                            if (ActiveTradingPairs.Count < Settings.MaxSimultaneousPairs)
                            {
                                await AddCandidateToTrading(candidate);
                            }
                            else
                            {
                                LogMessage($"⏳ ПЕРЕСКАНИРОВАНИЕ: {symbol} в очереди - нет свободных слотов");
                                // Kept for the next cycle; ScanTimer_Tick and monitoring both
                                // treat a non-empty queue as a reason to scan.
                                _pairsToRescan.Add(symbol);
                            }
                        }
                        else
                        {
                            LogMessage($"❌ ПЕРЕСКАНИРОВАНИЕ: {symbol} больше не соответствует критериям");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ Ошибка пересканирования {symbol}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка процесса пересканирования: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills the free slots from the candidate list in scanner order and stops the scan timer
        /// once every slot is taken.
        /// </summary>
        private async Task ProcessNewCandidates(List<TradingCandidate> candidates)
        {
            try
            {
                if (!CheckSecurityBlock("Обработка новых кандидатов")) return;
                
                var currentActive = ActiveTradingPairs.Count;
                var availableSlots = Settings.MaxSimultaneousPairs - currentActive;
                if (availableSlots <= 0)
                {
                    LogMessage($"📊 Все слоты заняты ({currentActive}/{Settings.MaxSimultaneousPairs})");
                    if (_scanTimer.IsEnabled)
                    {
                        _scanTimer.Stop();
                        LogMessage($"🛑 АВТОМАТИЧЕСКОЕ СКАНИРОВАНИЕ ОСТАНОВЛЕНО: все слоты заняты");
                    }
                    return;
                }
                LogMessage($"📊 Доступно слотов для новых пар: {availableSlots}");

                // Skips active, queued and blocked symbols, then takes the first free-slot count
                // of them. With a maximum of 5 and 3 active, candidates [A active, B blocked, C,
                // D, E] yield C and D.
                var newCandidates = candidates
                    .Where(c => !ActiveTradingPairs.Contains(c.Symbol) && !_pairsToRescan.Contains(c.Symbol) && !IsPairBlocked(c.Symbol))
                    .Take(availableSlots)
                    .ToList();
                    
                // Counted over the whole candidate list, including candidates beyond the slots
                // taken, for the log line only.
                var blockedCandidates = candidates.Count(c => IsPairBlocked(c.Symbol));
                if (blockedCandidates > 0)
                {
                    LogMessage($"🔒 Пропущено заблокированных кандидатов: {blockedCandidates}");
                }

                foreach (var candidate in newCandidates)
                {
                    await AddCandidateToTrading(candidate);
                }

                // Checked again after adding, because candidates may have filled the last slots.
                if (ActiveTradingPairs.Count >= Settings.MaxSimultaneousPairs)
                {
                    if (_scanTimer.IsEnabled)
                    {
                        _scanTimer.Stop();
                        LogMessage($"🛑 АВТОМАТИЧЕСКОЕ СКАНИРОВАНИЕ ОСТАНОВЛЕНО: все слоты заполнены");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обработки кандидатов: {ex.Message}");
            }
        }

        /// <summary>
        /// The settings are sent to the inner service before the symbol joins the active list. A
        /// failure is logged and the symbol stays out of the list.
        /// </summary>
        private async Task AddCandidateToTrading(TradingCandidate candidate)
        {
            try
            {
                if (!CheckSecurityBlock($"Добавление в торговлю {candidate.Symbol}")) return;
                
                LogMessage($"🎯 ДОБАВЛЕНИЕ В ТОРГОВЛЮ: {candidate.Symbol}");
                LogMessage($"   📈 Движение: {candidate.MovementDescription}");
                LogMessage($"   💰 Объем 24ч: {candidate.Volume24h:N0} USDT");
                // Per-pair settings are built from the current Settings at add time; later
                // ApplySettings calls do not resend them.
                var pairSettings = Settings.ToTradePairSettings(candidate.Symbol);
                _autoTradingService.UpdatePairSettings(pairSettings);
                ActiveTradingPairs.Add(candidate.Symbol);
                // Resets the idle clock and the martingale-seen flag, so monitoring starts this
                // pair at "cycle not started".
                _pairAddedTime[candidate.Symbol] = DateTime.UtcNow;
                _pairHadMartingale[candidate.Symbol] = false;
                LogMessage($"✅ {candidate.Symbol} добавлен в активную торговлю");
                LogMessage($"📊 Активных пар: {ActiveTradingPairs.Count}/{Settings.MaxSimultaneousPairs}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка добавления {candidate.Symbol}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Skips the refresh entirely when no pair is active.
        /// </summary>
        private async Task UpdateIndicatorsForActivePairs()
        {
            try
            {
                if (!CheckSecurityBlock("Обновление индикаторов")) return;
                if (ActiveTradingPairs.Count == 0) return;
                LogMessage($"📊 ОБНОВЛЕНИЕ ИНДИКАТОРОВ для {ActiveTradingPairs.Count} активных пар ({Settings.Timeframe})");
                await ForceUpdateAllIndicators();
                LogMessage($"✅ Обновление индикаторов завершено");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка массового обновления индикаторов: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Looks up a non-public instance method named ProcessTradingStrategies on the inner
        /// service by reflection and calls it with no arguments. If the method is missing or does
        /// not return a Task, nothing runs and nothing is logged.
        /// </summary>
        private async Task ForceUpdateAllIndicators()
        {
            try
            {
                if (!CheckSecurityBlock("Принудительное обновление индикаторов")) return;
                var processMethod = typeof(AutoTradingService).GetMethod("ProcessTradingStrategies", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (processMethod != null)
                {
                    // An exception thrown before the method returns arrives wrapped by Invoke, and
                    // a faulted task throws at the await; both end in the catch below.
                    var task = processMethod.Invoke(_autoTradingService, null) as Task;
                    if (task != null)
                    {
                        await task;
                        // Only logging: one shared strategy pass has already run, and this loop
                        // does no extra work per pair.
                        foreach (var symbol in ActiveTradingPairs.ToList())
                        {
                            LogMessage($"🔄 Индикаторы обновлены для {symbol} (каждые {_indicatorUpdateTimer.Interval.TotalMinutes} мин)");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка принудительного обновления индикаторов: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs each active pair through a small state machine. A tracker appearing marks the cycle
        /// as started. A tracker gone with no open positions marks it finished. No tracker for over
        /// 30 minutes since being added is a timeout. Finished pairs are removed and blocked, and
        /// scanning resumes when slots free up.
        /// </summary>
        private async Task UpdateActiveTrading()
        {
            try
            {
                if (!CheckSecurityBlock("Обновление активной торговли")) return;
                
                var completedPairs = new List<(string symbol, string reason)>();
                foreach (var symbol in ActiveTradingPairs.ToList())
                {
                    try
                    {
                        // On the tick where the tracker first appears, the local hadMartingale is
                        // still false, so neither branch below runs until the next tick.
                        var hasMartingaleNow = HasActiveMartingale(symbol);
                        var hadMartingale = _pairHadMartingale.GetValueOrDefault(symbol, false);
                        if (hasMartingaleNow && !hadMartingale)
                        {
                            _pairHadMartingale[symbol] = true;
                            LogMessage($"🎯 {symbol}: МАРТИНГЕЙЛ АКТИВИРОВАН - начало торгового цикла");
                        }
                        // The tracker alone is not enough to end a cycle: open positions for the
                        // symbol keep the pair active until they close.
                        if (hadMartingale && !hasMartingaleNow)
                        {
                            var positions = await _client.GetOpenPositionsAsync();
                            var hasPositions = positions.Any(p => p.Symbol == symbol);
                            if (!hasPositions)
                            {
                                var completionReason = await DetermineCycleCompletionReason(symbol);
                                LogMessage($"🏁 ЦИКЛ ЗАВЕРШЕН: {symbol} - {completionReason}");
                                completedPairs.Add((symbol, completionReason));
                            }
                        }
                        else if (!hasMartingaleNow && !hadMartingale && _pairAddedTime.ContainsKey(symbol))
                        {
                            // Applies only to pairs that never showed a tracker. For example, a
                            // pair added 31 minutes ago with no tracker yet times out, while one
                            // added 29 minutes ago waits another tick.
                            var timeWithoutActivity = DateTime.UtcNow - _pairAddedTime[symbol];
                            if (timeWithoutActivity.TotalMinutes > 30)
                            {
                                LogMessage($"⏰ ТАЙМАУТ: {symbol} - нет торговой активности более 30 минут");
                                completedPairs.Add((symbol, "Таймаут активности"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ Ошибка проверки состояния {symbol}: {ex.Message}");
                    }
                }
                // Removal and blocking happen after the loop, so the per-pair checks above all see
                // the same active list.
                foreach (var (symbol, reason) in completedPairs)
                {
                    RemovePairFromTrading(symbol);
                    BlockPair(symbol, reason);
                }
                // Resumes scanning only with a free slot and either no active pairs or pending
                // rescans. With a maximum of 3, 2 active and an empty queue, the timer stays off.
                if (ActiveTradingPairs.Count < Settings.MaxSimultaneousPairs && !_scanTimer.IsEnabled)
                {
                    if (ActiveTradingPairs.Count == 0 || _pairsToRescan.Count > 0)
                    {
                        _scanTimer.Start();
                        LogMessage($"🔄 АВТОМАТИЧЕСКОЕ СКАНИРОВАНИЕ ВОЗОБНОВЛЕНО: есть свободные слоты ({ActiveTradingPairs.Count}/{Settings.MaxSimultaneousPairs})");
                    }
                }
                // For example, 2 of 3 pairs active with 1 blocked and 1 queued gives the base text
                // followed by "(заблокировано: 1) (ожидают: 1)".
                var status = $"Умная торговля: {ActiveTradingPairs.Count}/{Settings.MaxSimultaneousPairs} пар";
                var blockedCount = GetBlockedPairsCount();
                if (blockedCount > 0)
                {
                    status += $" (заблокировано: {blockedCount})";
                }
                if (_pairsToRescan.Count > 0)
                {
                    status += $" (ожидают: {_pairsToRescan.Count})";
                }
                if (_isSecurityBlocked)
                {
                    status = "🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ";
                }
                UpdateStatus(status);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления торговли: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the max-level reason when a tracker exists whose Level has reached the pair's
        /// MaxMartingaleLevels, for example Level 5 with a maximum of 5. Otherwise it returns the
        /// take-profit label, and on an exception a generic completion label.
        /// </summary>
        private async Task<string> DetermineCycleCompletionReason(string symbol)
        {
            try
            {
                var tracker = GetMartingaleTracker(symbol);
                if (tracker != null)
                {
                    var pairSettings = _autoTradingService.TradePairSettings.FirstOrDefault(s => s.Symbol == symbol);
                    if (pairSettings != null && tracker.Level >= pairSettings.MaxMartingaleLevels)
                    {
                        return "Максимальное колено мартингейла";
                    }
                }
                return "Take Profit";
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка определения причины завершения {symbol}: {ex.Message}");
                return "Цикл завершен";
            }
        }

        /// <summary>
        /// Reads the inner service's private _martingaleTrackers field by reflection. It returns
        /// null when the field is missing, has another type, has no entry for the symbol, or the
        /// read throws.
        /// </summary>
        private AutoTradingService.MartingaleTracker GetMartingaleTracker(string symbol)
        {
            try
            {
                var field = typeof(AutoTradingService).GetField("_martingaleTrackers", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var dictionary = field?.GetValue(_autoTradingService) as Dictionary<string, AutoTradingService.MartingaleTracker>;
                if (dictionary != null && dictionary.ContainsKey(symbol))
                {
                    return dictionary[symbol];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True only when the reflected tracker dictionary exists and has an entry for the symbol.
        /// Any failure to read it counts as no active martingale.
        /// </summary>
        private bool HasActiveMartingale(string symbol)
        {
            try
            {
                var field = typeof(AutoTradingService).GetField("_martingaleTrackers", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var dictionary = field?.GetValue(_autoTradingService) as Dictionary<string, AutoTradingService.MartingaleTracker>;
                return dictionary != null && dictionary.ContainsKey(symbol);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Drops the pair from the inner service and from the local active, added-time and
        /// martingale-seen tables. It does not block; callers call BlockPair themselves.
        /// </summary>
        private void RemovePairFromTrading(string symbol)
        {
            try
            {
                _autoTradingService.RemovePairSettings(symbol);
                ActiveTradingPairs.Remove(symbol);
                _pairAddedTime.Remove(symbol);
                _pairHadMartingale.Remove(symbol);
                LogMessage($"🗑️ {symbol} удален из активной торговли (цикл завершен)");
                LogMessage($"📊 Активных пар: {ActiveTradingPairs.Count}/{Settings.MaxSimultaneousPairs}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка удаления {symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes every active pair's settings from the inner service, then empties the local
        /// collections and tables. The block table is left untouched.
        /// </summary>
        private void ClearActivePairs()
        {
            try
            {
                var symbols = ActiveTradingPairs.ToList();
                foreach (var symbol in symbols)
                {
                    _autoTradingService.RemovePairSettings(symbol);
                }
                ActiveTradingPairs.Clear();
                FoundCandidates.Clear();
                _pairsToRescan.Clear();
                _pairAddedTime.Clear();
                _pairHadMartingale.Clear();
                LogMessage($"🗑️ Все активные пары очищены");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка очистки пар: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the inner service's own dictionary when the reflected field matches, so callers'
        /// changes affect live trading state. Otherwise it returns a new empty dictionary, so
        /// callers never get null.
        /// </summary>
        public Dictionary<string, AutoTradingService.MartingaleTracker> GetMartingaleTrackers()
        {
            try
            {
                var field = typeof(AutoTradingService).GetField("_martingaleTrackers", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                return field?.GetValue(_autoTradingService) as Dictionary<string, AutoTradingService.MartingaleTracker> 
                    ?? new Dictionary<string, AutoTradingService.MartingaleTracker>();
            }
            catch
            {
                return new Dictionary<string, AutoTradingService.MartingaleTracker>();
            }
        }

        /// <summary>
        /// With no subscribers the message is dropped; UpdateStatus below behaves the same way.
        /// </summary>
        private void LogMessage(string message)
        {
            OnLogMessage?.Invoke(message);
        }

        private void UpdateStatus(string status)
        {
            OnStatusUpdate?.Invoke(status);
        }
    }
}
