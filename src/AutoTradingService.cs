/*
 * Runs a timer-driven martingale trading loop over a set of trade pairs through BingXClient, and
 * reports progress through log, status and data-update events. Once a minute the tick walks the
 * active pairs. A pair with no tracker goes through Supertrend analysis, and a signal opens a
 * market position with stop-loss, take-profit and an opposite-side trigger order. A pair that
 * already has a tracker is watched instead: the trigger firing or the position closing moves it to
 * the next level or ends the cycle. The security-block flag is checked before almost every step,
 * and the trackers dictionary is the shared state that decides which path a pair takes.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BingXTrader
{
    public class AutoTradingService
    {
        /// <summary>
        /// Exchange client used for every market call; its own log messages are forwarded with a
        /// "[BingX]" prefix by the constructor.
        /// </summary>
        private readonly BingXClient _client;
        /// <summary>
        /// Drives TradingTimer_Tick every minute; started and stopped only by StartAutoTrading and
        /// StopAutoTrading.
        /// </summary>
        private readonly DispatcherTimer _tradingTimer;
        /// <summary>
        /// Re-entrancy guard: the tick handler awaits network calls that can outlast the one-minute
        /// interval, so a tick arriving while the flag is set returns at once instead of running a
        /// second pass over the same pairs.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Set only by SetSecurityBlocked; while true, CheckSecurityBlock rejects operations, the
        /// tick does nothing, and CompleteMartingaleCycle skips the cancel-all step.
        /// </summary>
        private bool _isSecurityBlocked = false;

        // Коллекция настроек пар для торговли
        public ObservableCollection<TradePairSettings> TradePairSettings { get; private set; }

        // Делегаты событий
        public delegate Task DataUpdateDelegate();
        /// <summary>
        /// Handlers receive each log line as a ready string; LogMessage drops the text when no
        /// handler is attached.
        /// </summary>
        public delegate void LogMessageDelegate(string message);
        public delegate void StatusUpdateDelegate(string status);

        // События для обновления интерфейса
        public event LogMessageDelegate? OnLogMessage;
        public event StatusUpdateDelegate? OnStatusUpdate;
        /// <summary>
        /// Awaited after each full pass over the pairs and after every completed martingale cycle,
        /// so handlers can refresh the displayed data.
        /// </summary>
        public event DataUpdateDelegate? OnDataUpdate;

        // Статус работы
        public bool IsAutoTradingEnabled { get; private set; } = false;

        /// <summary>
        /// Отслеживание цикла мартингейла по паре с синхронизацией ордеров
        /// </summary>
        public class MartingaleTracker
        {
            public string Symbol { get; set; } = "";
            /// <summary>
            /// Holds the literal "BUY" or "SELL"; the rest of the class flips it by comparing
            /// against "BUY", so any other value is treated as a short side.
            /// </summary>
            public string CurrentSide { get; set; } = ""; // BUY or SELL
            public decimal InitialPrice { get; set; }
            /// <summary>
            /// Trigger price for the next opposite-side order; written by
            /// SetupStopLossAndTakeProfit, or read back from the exchange's STOP_MARKET order after
            /// a trigger fires.
            /// </summary>
            public decimal CurrentStopLossPrice { get; set; }
            /// <summary>
            /// Compared against MaxMartingaleLevels to decide whether another trigger order or
            /// another continuation is allowed, and used as the exponent for the size multiplier.
            /// </summary>
            public int Level { get; set; } = 0; // 0 = начальная позиция, 1+ = уровни мартингейла
            public DateTime StartTime { get; set; }
            public bool HasActivePosition { get; set; } = false;
            /// <summary>
            /// Only trigger orders whose placement returned code "0" with a non-empty orderId end
            /// up here; an empty list means ProcessMartingaleCycle never treats a trigger as fired.
            /// </summary>
            public List<string> ActiveOrderIds { get; set; } = new List<string>(); // Храним ID активных ордеров

            /// <summary>
            /// StartTime is taken in UTC at creation, and CompleteMartingaleCycle uses it to log
            /// how long the cycle ran; Level starts at 0 and HasActivePosition starts false.
            /// </summary>
            public MartingaleTracker(string symbol, string side, decimal price)
            {
                Symbol = symbol;
                CurrentSide = side;
                InitialPrice = price;
                StartTime = DateTime.UtcNow;
            }
        }

        // Отслеживание текущих позиций мартингейла
        private readonly Dictionary<string, MartingaleTracker> _martingaleTrackers = new Dictionary<string, MartingaleTracker>();

        /// <summary>
        /// Wires the client log forwarding and the timer, but does not start the timer; trading
        /// begins only after StartAutoTrading.
        /// </summary>
        public AutoTradingService(BingXClient client)
        {
            _client = client;

            // Подписываемся на события клиента
            _client.OnLogMessage += (message) => LogMessage($"[BingX] {message}");

            // Инициализируем коллекцию настроек
            TradePairSettings = new ObservableCollection<TradePairSettings>();

            // Таймер для регулярного выполнения стратегий (каждую минуту)
            _tradingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            // The async lambda awaits the tick so its exceptions reach the try/catch inside
            // TradingTimer_Tick rather than the dispatcher.
            _tradingTimer.Tick += async (sender, e) => await TradingTimer_Tick(sender, e);

            LogMessage("🤖 Автоматическая торговля инициализирована");
            LogMessage("🔒 Система безопасности интегрирована в автоторговлю");
        }

        /// <summary>
        /// Устанавливает состояние блокировки системой безопасности с остановкой автоторговли
        /// </summary>
        /// <param name="blocked">Заблокирована ли система</param>
        public void SetSecurityBlocked(bool blocked)
        {
            // The flag is set before StopAutoTrading runs, because StopAutoTrading reads it to
            // choose the "blocked" status text over the plain "disabled" one.
            _isSecurityBlocked = blocked;

            // Blocking stops the timer when it is running, but unblocking only clears the flag and
            // logs; trading has to be restarted explicitly through StartAutoTrading.
            if (blocked)
            {
                LogMessage("🚨 АВТОТОРГОВЛЯ ЗАБЛОКИРОВАНА СИСТЕМОЙ БЕЗОПАСНОСТИ");
                if (IsAutoTradingEnabled)
                {
                    StopAutoTrading();
                }
            }
            else
            {
                LogMessage("🔓 Блокировка системы безопасности снята для автоторговли");
            }
        }

        /// <summary>
        /// Проверяет, разрешена ли операция системой безопасности
        /// </summary>
        /// <param name="operationName">Имя операции для логирования</param>
        /// <returns>True если операция разрешена, false если заблокирована</returns>
        private bool CheckSecurityBlock(string operationName)
        {
            // Central gate used by almost every operation; when blocked it logs the given
            // operation name and returns false, and callers return or skip on that.
            if (_isSecurityBlocked)
            {
                LogMessage($"🚨 Операция '{operationName}' заблокирована системой безопасности");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Запускает автоматическую торговлю
        /// </summary>
        public void StartAutoTrading()
        {
            if (!CheckSecurityBlock("Запуск автоторговли"))
            {
                return;
            }

            // A second start while already running returns here, so the timer is never started
            // twice and the start message is not repeated.
            if (IsAutoTradingEnabled)
                return;

            IsAutoTradingEnabled = true;
            _tradingTimer.Start();

            LogMessage("🚀 Автоматическая торговля запущена - новая стратегия мартингейла");
            UpdateStatus("Авто-торговля активна (Мартингейл)");
        }

        /// <summary>
        /// Останавливает автоматическую торговлю
        /// </summary>
        public void StopAutoTrading()
        {
            // Stopping only halts the timer; existing trackers, positions and exchange orders are
            // left as they are.
            if (!IsAutoTradingEnabled)
                return;

            IsAutoTradingEnabled = false;
            _tradingTimer.Stop();

            LogMessage("⏹️ Автоматическая торговля остановлена");

            // Если автоторговля была остановлена из-за блокировки, показываем соответствующий статус
            if (_isSecurityBlocked)
            {
                UpdateStatus("Авто-торговля: 🚨 ЗАБЛОКИРОВАНО СИСТЕМОЙ БЕЗОПАСНОСТИ");
            }
            else
            {
                UpdateStatus("Авто-торговля отключена");
            }
        }

        /// <summary>
        /// Выполняет проверку стратегий в соответствии с интервалом таймера
        /// </summary>
        private async Task TradingTimer_Tick(object? sender, EventArgs e)
        {
            // The blocked flag is checked here as well as inside the processing methods, so a
            // blocked tick returns without even logging.
            if (_isProcessing || !IsAutoTradingEnabled || _isSecurityBlocked)
                return;

            // Set before the first await and cleared in finally, so an exception inside the pass
            // still lets later ticks run.
            _isProcessing = true;
            try
            {
                await ProcessTradingStrategies();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка в автоматической торговле: {ex.Message}");
                UpdateStatus("Ошибка в авто-торговле");
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Обработка стратегий с проверкой состояния мартингейла и полной синхронизацией ордеров
        /// </summary>
        private async Task ProcessTradingStrategies()
        {
            if (!CheckSecurityBlock("Обработка торговых стратегий"))
                return;

            // ToList takes a snapshot of the active pairs, so UpdatePairSettings or
            // RemovePairSettings changing the ObservableCollection during the awaits below cannot
            // break the loop with a collection-modified exception.
            var activePairs = TradePairSettings.Where(p => p.IsActive).ToList();

            if (!activePairs.Any())
            {
                UpdateStatus("Нет активных пар для торговли");
                return;
            }

            LogMessage($"🔍 Проверка торговых стратегий для {activePairs.Count} активных пар...");

            foreach (var pairSettings in activePairs)
            {
                // Re-checked for every pair because the block flag can be set while earlier pairs
                // are being awaited; once blocked, the remaining pairs are skipped.
                if (!CheckSecurityBlock($"Обработка пары {pairSettings.Symbol}"))
                    continue; // Пропускаем пару если система заблокирована

                await ProcessPairStrategy(pairSettings);
            }

            // Уведомляем об обновлении данных
            if (OnDataUpdate != null)
            {
                // Raised once after all pairs have been processed, not once per pair.
                await OnDataUpdate();
            }
        }

        /// <summary>
        /// Обновляет настройки пары для торговли
        /// </summary>
        public void UpdatePairSettings(TradePairSettings settings)
        {
            if (!CheckSecurityBlock($"Обновление настроек для {settings.Symbol}"))
                return;

            // Pairs are identified by Symbol alone; when several entries share a symbol, only the
            // first is matched.
            var existingPair = TradePairSettings.FirstOrDefault(p => p.Symbol == settings.Symbol);

            if (existingPair != null)
            {
                // Обновляем существующую запись в коллекции
                var index = TradePairSettings.IndexOf(existingPair);
                // Assigning by index replaces the item in place and keeps its position in the
                // collection, unlike a remove followed by an add.
                TradePairSettings[index] = settings;
            }
            else
            {
                // Добавляем новую пару
                TradePairSettings.Add(settings);
            }
        }

        /// <summary>
        /// Удаляет пару из настроек для торговли
        /// </summary>
        public void RemovePairSettings(string symbol)
        {
            if (!CheckSecurityBlock($"Удаление настроек для {symbol}"))
                return;

            // Only the first matching entry is removed and a missing symbol is a silent no-op; any
            // tracker for that symbol stays in the dictionary.
            var pairToRemove = TradePairSettings.FirstOrDefault(p => p.Symbol == symbol);

            if (pairToRemove != null)
            {
                TradePairSettings.Remove(pairToRemove);
            }
        }

        /// <summary>
        /// Обработка стратегии пары: проверяет мартингейл и полную синхронизацию ордеров в реальном времени
        /// </summary>
        private async Task ProcessPairStrategy(TradePairSettings pairSettings)
        {
            try
            {
                // A tracker in the dictionary sends the pair to monitoring of its running cycle;
                // only pairs without one reach the block check and signal analysis below.
                if (!CheckSecurityBlock($"Анализ стратегии для {pairSettings.Symbol}"))
                    return;

                // Проверяем активный мартингейл
                if (_martingaleTrackers.ContainsKey(pairSettings.Symbol))
                {
                    LogMessage($"🔄 Обработка активного мартингейла для {pairSettings.Symbol}");
                    await ProcessMartingaleCycle(pairSettings);
                    return;
                }

                // Проверяем, может ли стратегия открывать новые позиции
                if (SupertrendStrategy.IsStrategyBlocked(pairSettings.Symbol))
                {
                    LogMessage($"🔒 Стратегия заблокирована для {pairSettings.Symbol} - ожидание завершения цикла");
                    return;
                }

                LogMessage($"📊 Анализ новых сигналов для {pairSettings.Symbol}");

                // Рассчитываем оптимальное количество свечей для корректной работы Supertrend
                // Для стабильной работы нужно минимум 200-300 свечей, чтобы ВСЕ цены были авторитетными
                int minBasedOnATR = Math.Max(pairSettings.AtrPeriod * 15, 200); // Минимум 200 свечей для стабильности
                // For AtrPeriod 10: 10 × 15 = 150, raised to 200, then to 500 requested bars; for
                // AtrPeriod 40: 600, which stays 600 because it is above 500.
                int requiredBars = Math.Max(500, minBasedOnATR); // Запрашиваем минимум 500 свечей для максимальной точности

                LogMessage($"📊 Загрузка исторических данных: запрашиваем {requiredBars} свечей для стабильной работы Supertrend");

                // Получаем достаточно бар для надежного расчета
                List<Candle> candles = await _client.GetHistoricalCandlesAsync(pairSettings.Symbol, pairSettings.Timeframe, requiredBars);

                LogMessage($"📊 Получено {candles.Count} свечей для {pairSettings.Symbol}");

                // Проверяем качество данных
                if (candles.Count < 500)
                {
                    LogMessage($"⚠️ ПРЕДУПРЕЖДЕНИЕ: Получено только {candles.Count} свечей из {requiredBars} запрошенных");
                    LogMessage($"📊 Минимум для стабильного Supertrend: 500 свечей");
                    // Below 500 candles the analysis still runs unless the count is under the
                    // smaller of 100 and three ATR periods: with AtrPeriod 10 the cutoff is 30, so
                    // 450 candles continue with a warning and 20 candles skip the pair.
                    if (candles.Count < Math.Min(100, pairSettings.AtrPeriod * 3))
                    {
                        LogMessage($"❌ Критически мало данных для {pairSettings.Symbol} - пропускаем анализ");
                        return;
                    }
                    else
                    {
                        LogMessage($"⚠️ Продолжаем анализ с ограниченной точностью для {pairSettings.Symbol}");
                    }
                }
                else
                {
                    LogMessage($"✅ Достаточно данных для качественного анализа {pairSettings.Symbol} ({candles.Count} свечей)");
                }

                // Получаем текущую цену для анализа пробоев
                decimal currentPrice = await _client.GetLastPriceAsync(pairSettings.Symbol);

                // Выполняем анализ с учетом текущей цены
                LogMessage($"🔍 Начинаем анализ Supertrend для {pairSettings.Symbol}:");
                LogMessage($"   - ATR период: {pairSettings.AtrPeriod}");
                LogMessage($"   - Множитель: {pairSettings.Multiplier}");
                LogMessage($"   - Таймфрейм: {pairSettings.Timeframe}");
                LogMessage($"   - Текущая цена: {currentPrice:F5}");

                string tradingSymbol = pairSettings.Symbol;
                // The live price and the trading symbol are passed along with the candles, and the
                // strategy's own log lines are prefixed with the symbol; any result other than
                // TradingSignal.None starts a cycle.
                TradingSignal currentTrend = SupertrendStrategy.Analyze(
                    candles,
                    pairSettings.AtrPeriod,
                    pairSettings.Multiplier,
                    pairSettings.Timeframe,
                    msg => LogMessage($"[{pairSettings.Symbol}] {msg}"), currentPrice, null, tradingSymbol);

                LogMessage($"📈 Сигнал Supertrend для {pairSettings.Symbol}: {currentTrend}");

                // ПРОВЕРЯЕМ СИГНАЛ И ЗАПУСКАЕМ МАРТИНГЕЙЛ
                if (currentTrend != TradingSignal.None)
                {
                    // The block is checked again right before money is committed, because the
                    // history and price requests above were awaited in between.
                    if (!CheckSecurityBlock($"Запуск мартингейла для {pairSettings.Symbol}"))
                        return;

                    await StartMartingaleCycle(pairSettings, currentTrend, currentPrice);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка при обработке стратегии для {pairSettings.Symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Запускает цикл мартингейла с usdtSize и установкой SL/TP в кросс-марже
        /// </summary>
        private async Task StartMartingaleCycle(TradePairSettings pairSettings, TradingSignal signal, decimal currentPrice)
        {
            try
            {
                if (!CheckSecurityBlock($"Запуск цикла мартингейла для {pairSettings.Symbol}"))
                    return;

                // Any non-None signal other than Buy, including Sell, maps to "SELL".
                string side = signal == TradingSignal.Buy ? "BUY" : "SELL";
                bool isLong = side == "BUY";

                LogMessage($"🚀 ЗАПУСК ЦИКЛА МАРТИНГЕЙЛА для {pairSettings.Symbol}:");
                LogMessage($"   - Направление: {side}");
                LogMessage($"   - Цена входа: {currentPrice:F5}");
                LogMessage($"   - Объем: {pairSettings.TradeAmount} USDT");

                // Открываем начальную позицию
                string orderResult = await _client.PlaceMarketOrderAsync(pairSettings.Symbol, side, pairSettings.TradeAmount);
                LogMessage($"📋 Результат открытия позиции: {orderResult}");

                // Проверяем успешность
                var jsonResult = JObject.Parse(orderResult);
                // The order counts as successful when the response code is "0" or when the raw
                // text contains no "error" key; a response that is not JSON throws in Parse and
                // lands in the catch below.
                bool orderSuccess = jsonResult["code"]?.ToString() == "0" || !orderResult.Contains("\"error\":");

                if (!orderSuccess)
                {
                    LogMessage($"❌ Не удалось открыть позицию для {pairSettings.Symbol}");
                    SupertrendStrategy.UnblockStrategy(pairSettings.Symbol);
                    return;
                }

                // Создаем трекер мартингейла
                var tracker = new MartingaleTracker(pairSettings.Symbol, side, currentPrice)
                {
                    HasActivePosition = true
                };
                // The tracker is stored only after a successful market order, so from the next
                // tick on this symbol goes through ProcessMartingaleCycle instead of signal
                // analysis.
                _martingaleTrackers[pairSettings.Symbol] = tracker;

                // A three-second pause lets the new position register before protective orders are
                // placed against its position side.
                await Task.Delay(3000); // Ждем стабилизации перед установкой SL/TP

                // Устанавливаем SL/TP с учетом мартингейла
                await SetupStopLossAndTakeProfit(pairSettings, tracker, currentPrice);

                LogMessage($"✅ Цикл мартингейла запущен для {pairSettings.Symbol}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка запуска мартингейла для {pairSettings.Symbol}: {ex.Message}");
                // Any exception here also calls UnblockStrategy, as the failed-order path does,
                // and no tracker is added in that case, so the symbol returns to signal analysis
                // on the next tick.
                SupertrendStrategy.UnblockStrategy(pairSettings.Symbol);
            }
        }

        /// <summary>
        /// Устанавливает SL/TP ордера по процентам из настроек для кросс-маржи
        /// </summary>
        private async Task SetupStopLossAndTakeProfit(TradePairSettings pairSettings, MartingaleTracker tracker, decimal entryPrice)
        {
            try
            {
                if (!CheckSecurityBlock($"Установка SL/TP для {pairSettings.Symbol}"))
                    return;

                // A side other than "BUY" is treated as short, and the protective orders are tied
                // to "LONG" or "SHORT" accordingly.
                bool isLong = tracker.CurrentSide == "BUY";
                // Используем positionSide в зависимости от направления позиции
                string positionSide = isLong ? "LONG" : "SHORT";

                // Получаем текущий баланс
                decimal availableFunds = await _client.GetUsdtBalanceAsync();

                // Рассчитываем SL/TP по процентам из настроек
                decimal slPrice = isLong
                    ? entryPrice * (1 - pairSettings.StopLossPercent / 100)
                    : entryPrice * (1 + pairSettings.StopLossPercent / 100);

                // Example: for a long entry at 100 with StopLossPercent 2 and TakeProfitPercent 3,
                // the stop-loss is 100 × 0.98 = 98 and the take-profit is 100 × 1.03 = 103; for a
                // short, the same inputs give 102 and 97.
                decimal tpPrice = isLong
                    ? entryPrice * (1 + pairSettings.TakeProfitPercent / 100)
                    : entryPrice * (1 - pairSettings.TakeProfitPercent / 100);

                // Сохраняем текущий SL в трекер
                tracker.CurrentStopLossPrice = slPrice;

                LogMessage($"💰 Установка SL/TP для {pairSettings.Symbol} (КРОСС-МАРЖА):");
                LogMessage($"   - Цена входа: {entryPrice:F5}");
                LogMessage($"   - Stop Loss: {slPrice:F5} ({pairSettings.StopLossPercent:F2}%)");
                LogMessage($"   - Take Profit: {tpPrice:F5} ({pairSettings.TakeProfitPercent:F2}%)");
                LogMessage($"   - Текущий баланс: {availableFunds:F2} USDT (информационно)");
                LogMessage($"   - 💡 КРОСС-МАРЖА: Управление рисками автоматическое");

                // Используем отдельные ордера SL и TP

                // Устанавливаем Stop Loss
                if (pairSettings.UseStopLoss)
                {
                    // The stop-loss price was already saved to the tracker above, even when
                    // UseStopLoss is off, so the trigger order still has a price. Each placement
                    // has its own try, so a failed stop-loss does not prevent the take-profit or
                    // the trigger.
                    try
                    {
                        LogMessage($"🔄 Устанавливаем Stop Loss для {pairSettings.Symbol}...");
                        string slResult = await _client.PlaceStopLossOrderAsync(pairSettings.Symbol, positionSide, slPrice);
                        LogMessage($"📉 Stop Loss установлен: {_client.FormatOrderResult(slResult)}");

                        // Небольшая пауза между ордерами
                        await Task.Delay(1500);
                    }
                    catch (Exception slEx)
                    {
                        LogMessage($"❌ Ошибка установки SL: {slEx.Message}");
                    }
                }

                // Устанавливаем Take Profit
                if (pairSettings.UseTakeProfit)
                {
                    try
                    {
                        LogMessage($"🔄 Устанавливаем Take Profit для {pairSettings.Symbol}...");
                        string tpResult = await _client.PlaceTakeProfitOrderAsync(pairSettings.Symbol, positionSide, tpPrice);
                        LogMessage($"📈 Take Profit установлен: {_client.FormatOrderResult(tpResult)}");

                        // Небольшая пауза между ордерами
                        await Task.Delay(1500);
                    }
                    catch (Exception tpEx)
                    {
                        LogMessage($"❌ Ошибка установки TP: {tpEx.Message}");
                    }
                }

                // Устанавливаем триггерный ордер для продолжения мартингейла
                // отдельно и по условиям из настроек
                if (pairSettings.UseMartingale && tracker.Level < pairSettings.MaxMartingaleLevels)
                {
                    // Only reached when martingale is enabled and the current level is below the
                    // maximum; SetupTriggerOrder then applies its own stricter next-level check.
                    await SetupTriggerOrder(pairSettings, tracker);
                }
                else
                {
                    LogMessage($"ℹ️ Триггерный ордер не создается:");
                    LogMessage($"   - UseMartingale: {pairSettings.UseMartingale}");
                    LogMessage($"   - Уровень: {tracker.Level}/{pairSettings.MaxMartingaleLevels}");
                    LogMessage($"   - Мартингейл активируется при мониторинге позиций");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка установки SL/TP для {pairSettings.Symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Устанавливает триггерный ордер для продолжения мартингейла В ПРОТИВОПОЛОЖНУЮ сторону
        /// Триггер открывает позицию в ПРОТИВОПОЛОЖНОМ направлении при достижении SL цены
        /// </summary>
        private async Task SetupTriggerOrder(TradePairSettings pairSettings, MartingaleTracker tracker)
        {
            try
            {
                if (!CheckSecurityBlock($"Установка триггерного ордера для {pairSettings.Symbol}"))
                    return;

                bool isLong = tracker.CurrentSide == "BUY";

                // КРИТИЧЕСКИ ВАЖНО: Триггер открывает позицию в ПРОТИВОПОЛОЖНОМ направлении
                string triggerSide = isLong ? "SELL" : "BUY";  // Противоположенное направление!
                // The trigger opens the opposite side: a long cycle gets a SELL/SHORT trigger and
                // a short cycle gets a BUY/LONG trigger, placed at the current stop-loss price.
                string triggerPositionSide = isLong ? "SHORT" : "LONG";  // Противоположенная позиция

                // Триггер активируется при достижении цены Stop Loss
                decimal triggerPrice = tracker.CurrentStopLossPrice;

                // Проверяем достижимость максимального уровня мартингейла
                int nextLevel = tracker.Level + 1;
                // The check is on the next level, not the current one: with MaxMartingaleLevels 3,
                // triggers are placed from levels 0 and 1, but at level 2 the next level is 3, so
                // no trigger is placed and all existing triggers for the symbol are cancelled.
                if (nextLevel >= pairSettings.MaxMartingaleLevels)
                {
                    LogMessage($"🔚 ДОСТИГНУТ МАКСИМАЛЬНЫЙ УРОВЕНЬ: Триггер НЕ создается");
                    LogMessage($"🗑️ ОТМЕНЯЕМ ВСЕ ТРИГГЕРНЫЕ ОРДЕРА для {pairSettings.Symbol} - достигнут лимит колен");

                    // Отменяем все триггерные ордера по символу
                    await CancelTriggerOrdersForSymbol(pairSettings.Symbol);
                    return;
                }

                // Рассчитываем размер для следующей позиции УВЕЛИЧИВАЯ размер
                decimal triggerSize = pairSettings.TradeAmount * (decimal)Math.Pow((double)pairSettings.MartingaleMultiplier, (double)nextLevel);

                // Минимальный лот для BingX
                triggerSize = Math.Max(triggerSize, 3.0m);

                // Выбираем TP для триггерных ордеров (второй TP если включен)
                decimal triggerTakeProfit = pairSettings.UseSecondTakeProfit
                    ? pairSettings.SecondTakeProfitPercent
                    : pairSettings.TakeProfitPercent;

                // The size above is TradeAmount × MartingaleMultiplier^nextLevel: 10 USDT with
                // multiplier 2 gives 20 at level 1 and 40 at level 2. It is then raised to at
                // least 3, so 1 USDT with multiplier 1.5 at level 1 (1.5) becomes 3. A power too
                // large for decimal throws OverflowException, which the outer catch logs.
                LogMessage($"🎯 Установка триггерного ордера для {pairSettings.Symbol} (КРОСС-МАРЖА + БЕЗОПАСНОСТЬ + ВТОРОЙ TP):");
                LogMessage($"   - Текущая позиция: {tracker.CurrentSide} {(isLong ? "LONG" : "SHORT")} (уровень {tracker.Level})");
                LogMessage($"   - Триггерная цена: {triggerPrice:F5} (цена Stop Loss)");
                LogMessage($"   - ИСПРАВЛЕНО: Направление триггера: {triggerSide} {triggerPositionSide}");
                LogMessage($"   - Размер триггера: {triggerSize:F2} USDT");
                LogMessage($"   - Для уровня: {nextLevel}");

                // Логируем выбор TakeProfit
                if (pairSettings.UseSecondTakeProfit)
                {
                    LogMessage($"   - 🎯 ВТОРОЙ TAKE PROFIT: {triggerTakeProfit:F2}% (для триггерных ордеров)");
                    LogMessage($"   - 📊 Первый TP: {pairSettings.TakeProfitPercent:F2}% (для начальной позиции)");
                }
                else
                {
                    LogMessage($"   - 📊 Take Profit: {triggerTakeProfit:F2}% (обычный)");
                }

                // Рассчитываем мультипликатор для этого уровня для информации
                decimal multiplier = (decimal)Math.Pow((double)pairSettings.MartingaleMultiplier, (double)nextLevel);
                LogMessage($"   - Мультипликатор: {multiplier:F2}x");

                // Устанавливаем триггерный ордер с последующими стоп-лоссом и тейк-профитом
                try
                {
                    LogMessage($"🔄 Создаем триггерный ордер для мартингейла {pairSettings.Symbol}...");
                    // The trigger carries the stop-loss percentage and the chosen take-profit
                    // percentage (the second one when UseSecondTakeProfit is on), so a position
                    // opened by the trigger gets its own protective orders.
                    string triggerResult = await _client.PlaceTriggerOrderWithSlTpAsync(
                        pairSettings.Symbol,
                        triggerSide,           // ПРОТИВОПОЛОЖНОЕ направление!
                        triggerPositionSide,   // ПРОТИВОПОЛОЖНАЯ позиция!
                        triggerPrice,
                        triggerSize,
                        pairSettings.StopLossPercent,
                        triggerTakeProfit);  // Второй TP для триггерных ордеров

                    LogMessage($"📋 Результат установки триггерного ордера: {_client.FormatOrderResult(triggerResult)}");

                    // Извлекаем ID ордера для отслеживания
                    var json = JObject.Parse(triggerResult);
                    // Only a "0" code counts as success here; unlike the market-order check, the
                    // absence of an "error" key is not enough.
                    if (json["code"]?.ToString() == "0")
                    {
                        // The ID is read from data.order.orderId; when it is missing, nothing is
                        // tracked, and ProcessMartingaleCycle cannot later detect this trigger
                        // firing.
                        string orderId = json["data"]?["order"]?["orderId"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(orderId))
                        {
                            tracker.ActiveOrderIds.Add(orderId);
                            LogMessage($"✅ Триггерный ордер мартингейла создан: ID {orderId}");
                            LogMessage($"   - При достижении цены {triggerPrice:F5}");
                            LogMessage($"   - Откроется {triggerSide} {triggerPositionSide} на {triggerSize:F2} USDT");
                            LogMessage($"   - С автоматическими SL: {pairSettings.StopLossPercent}% / TP: {triggerTakeProfit:F2}%");
                            LogMessage($"   - 💡 КРОСС-МАРЖА + 🔒 СИСТЕМА БЕЗОПАСНОСТИ + 🎯 ВТОРОЙ TP");
                        }
                    }
                    else
                    {
                        string error = json["msg"]?.ToString() ?? "Unknown error";
                        LogMessage($"❌ Не удалось установить триггерный ордер: {error}");
                    }
                }
                catch (Exception triggerEx)
                {
                    LogMessage($"❌ Ошибка создания триггерного ордера: {triggerEx.Message}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка установки триггерного ордера для {pairSettings.Symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Отменяет все триггерные ордера для указанного символа
        /// </summary>
        private async Task CancelTriggerOrdersForSymbol(string symbol)
        {
            try
            {
                if (!CheckSecurityBlock($"Отмена триггерных ордеров для {symbol}"))
                    return;

                LogMessage($"🗑️ Отмена триггерных ордеров для {symbol}");

                // Получаем все активные ордера по символу
                var activeOrders = await _client.GetOpenOrdersBySymbolAsync(symbol);

                // Фильтруем только триггерные ордера (TRIGGER_MARKET)
                var triggerOrders = activeOrders.Where(o => o.Type == "TRIGGER_MARKET").ToList();

                if (!triggerOrders.Any())
                {
                    LogMessage($"ℹ️ Триггерные ордера для {symbol} не найдены");
                    return;
                }

                LogMessage($"🔍 Найдено {triggerOrders.Count} триггерных ордеров для отмены");

                int canceledCount = 0;
                // Each cancel has its own try, so one failure is logged and counted out while the
                // remaining orders are still cancelled; the final log shows cancelled versus
                // found.
                foreach (var order in triggerOrders)
                {
                    try
                    {
                        await _client.CancelOrderAsync(order.Symbol, order.OrderId);
                        canceledCount++;
                        LogMessage($"✅ Триггерный ордер отменен: {order.Symbol} #{order.OrderId}");

                        // Half-second spacing between cancel requests.
                        await Task.Delay(500); // Пауза между отменами
                    }
                    catch (Exception orderEx)
                    {
                        LogMessage($"❌ Ошибка отмены триггерного ордера {order.OrderId}: {orderEx.Message}");
                    }
                }

                LogMessage($"📊 Отменено триггерных ордеров: {canceledCount}/{triggerOrders.Count} для {symbol}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка отмены триггерных ордеров для {symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Обрабатывает цикл мартингейла и триггерные ордера
        /// </summary>
        private async Task ProcessMartingaleCycle(TradePairSettings pairSettings)
        {
            try
            {
                if (!CheckSecurityBlock($"Обработка мартингейла для {pairSettings.Symbol}"))
                    return;

                // Indexing is safe here because ProcessPairStrategy calls this method only after
                // ContainsKey found the symbol.
                var tracker = _martingaleTrackers[pairSettings.Symbol];

                // Получаем текущие позиции
                var positions = await _client.GetOpenPositionsAsync();
                // Only the first open position with a matching symbol is considered; no position
                // means null, which drives the closed-position branch below.
                var currentPosition = positions.FirstOrDefault(p => p.Symbol == pairSettings.Symbol);

                // Получаем активные ордера
                var allOrders = await _client.GetOpenOrdersBySymbolAsync(pairSettings.Symbol);
                // Open orders are narrowed to TRIGGER_MARKET so that the tracked IDs can be
                // matched against the triggers that are still pending.
                var triggerOrders = allOrders.Where(o => o.Type == "TRIGGER_MARKET").ToList();

                LogMessage($"📊 Мониторинг мартингейла {pairSettings.Symbol}:");
                LogMessage($"   - Уровень: {tracker.Level}");
                LogMessage($"   - Сторона: {tracker.CurrentSide}");
                LogMessage($"   - Активных позиций: {(currentPosition != null ? 1 : 0)}");
                LogMessage($"   - Триггерных ордеров: {triggerOrders.Count}");

                // ЛОГИКА 1: Проверяем, сработал ли триггерный ордер
                if (tracker.ActiveOrderIds.Any() &&
                    !triggerOrders.Any(o => tracker.ActiveOrderIds.Contains(o.OrderId)))
                {
                    // A tracked trigger that no longer appears among the open trigger orders is
                    // taken as fired. The three checks run in order and each branch returns, so
                    // fired-trigger handling takes precedence over the closed-position check.
                    LogMessage($"🎯 ТРИГГЕРНЫЙ ОРДЕР СРАБОТАЛ для {pairSettings.Symbol}!");

                    // КРИТИЧЕСКИ ВАЖНО: Сначала увеличиваем уровень, потом создаем следующий триггер
                    LogMessage($"   - Предыдущий уровень: {tracker.Level}");
                    // The level goes up before any new trigger is placed, because
                    // SetupTriggerOrder derives both size and limit from tracker.Level + 1.
                    tracker.Level++;
                    LogMessage($"   - НОВЫЙ уровень: {tracker.Level}");

                    // Меняем направление позиции для следующего мартингейла
                    tracker.CurrentSide = tracker.CurrentSide == "BUY" ? "SELL" : "BUY";
                    // The trigger was placed at the old stop-loss price, so that price becomes the
                    // reference entry that HandlePositionClosed later compares against.
                    tracker.InitialPrice = tracker.CurrentStopLossPrice; // Новая позиция открыта по цене триггера (прежний SL)
                    LogMessage($"   - Новое направление: {tracker.CurrentSide}");

                    tracker.HasActivePosition = true;
                    // The old IDs are cleared here. If no new trigger is placed below, the list
                    // stays empty and this branch cannot fire again, so later ticks fall through
                    // to the position checks.
                    tracker.ActiveOrderIds.Clear(); // Очищаем старые ID ордеров

                    // Проверяем, можно ли создать новый триггерный ордер
                    if (tracker.Level < pairSettings.MaxMartingaleLevels)
                    {
                        // Example with MaxMartingaleLevels 3: at new level 1 the next trigger is
                        // placed for level 2; at new level 2 this branch is still taken, but
                        // SetupTriggerOrder sees level 3 reaching the limit and cancels triggers
                        // instead.
                        LogMessage($"🔄 Создаем новый триггерный ордер для уровня {tracker.Level + 1}");

                        // Ждем обновления позиций
                        await Task.Delay(5000);

                        // Получаем обновленную информацию о позиции
                        positions = await _client.GetOpenPositionsAsync();
                        currentPosition = positions.FirstOrDefault(p => p.Symbol == pairSettings.Symbol);

                        if (currentPosition != null)
                        {
                            // Ищем SL ордер для текущей новой позиции
                            var updatedOrders = await _client.GetOpenOrdersBySymbolAsync(pairSettings.Symbol);
                            // Searches for a STOP_MARKET order on the new position's side; the
                            // stop-loss percentage was passed with the trigger order in
                            // SetupTriggerOrder, and this reads back whatever stop-loss exists on
                            // the exchange.
                            var currentSlOrders = updatedOrders.Where(o =>
                                o.Type == "STOP_MARKET" &&
                                o.PositionSide == currentPosition.PositionSide &&
                                o.Symbol == pairSettings.Symbol).ToList();

                            if (currentSlOrders.Any())
                            {
                                // When several stop orders match, the first one's price becomes
                                // the new trigger price for the next opposite-side order.
                                tracker.CurrentStopLossPrice = currentSlOrders.First().Price;
                                LogMessage($"📊 Обновлена цена SL в трекере: {tracker.CurrentStopLossPrice:F5}");

                                // Устанавливаем следующий триггерный ордер
                                await SetupTriggerOrder(pairSettings, tracker);
                                return;
                            }
                            else
                            {
                                // Without a stop-loss price no further trigger is placed; because
                                // the IDs were already cleared, the cycle continues only through
                                // the closed-position handling on later ticks.
                                LogMessage($"⚠️ Не найден SL ордер для новой позиции {pairSettings.Symbol}");
                                return;
                            }
                        }
                        else
                        {
                            LogMessage($"⚠️ Не найдена новая позиция для {pairSettings.Symbol}");
                            return;
                        }
                    }
                    else
                    {
                        // At the final level no trigger is placed, but the tracker stays, so later
                        // ticks monitor the position until it closes.
                        LogMessage($"⚠️ Достигнут максимальный уровень мартингейла для {pairSettings.Symbol}: {tracker.Level}");
                        LogMessage($"🔚 НА ФИНАЛЬНОМ УРОВНЕ - триггерные ордера не создаются");
                        return;
                    }
                }

                // ЛОГИКА 2: Проверяем, закрылась ли позиция
                if (currentPosition == null && tracker.HasActivePosition)
                {
                    // Reached when no position exists but the tracker still expects one;
                    // HandlePositionClosed then decides between finishing and continuing the
                    // cycle.
                    LogMessage($"🎯 Позиция {pairSettings.Symbol} закрыта - проверяем причину");
                    await HandlePositionClosed(pairSettings, tracker);
                    return;
                }

                // ЛОГИКА 3: Позиция активна - обновляем статус
                if (currentPosition != null && !tracker.HasActivePosition)
                {
                    // Covers a position that exists while the tracker has it marked inactive; only
                    // the flag is updated and no orders are placed.
                    tracker.HasActivePosition = true;
                    LogMessage($"📊 Позиция {pairSettings.Symbol} обнаружена в процессе мартингейла");
                }

                LogMessage($"📊 Мониторинг мартингейла {pairSettings.Symbol}: уровень {tracker.Level}, сторона {tracker.CurrentSide}");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обработки мартингейла для {pairSettings.Symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Обрабатывает закрытие позиции и определяет действия
        /// </summary>
        private async Task HandlePositionClosed(TradePairSettings pairSettings, MartingaleTracker tracker)
        {
            try
            {
                if (!CheckSecurityBlock($"Обработка закрытия позиции {pairSettings.Symbol}"))
                    return;

                LogMessage($"🔍 Анализ закрытия позиции {pairSettings.Symbol}");

                // Получаем текущую цену для анализа
                decimal currentPrice = await _client.GetLastPriceAsync(pairSettings.Symbol);

                // Определяем была ли позиция закрыта по SL или TP
                bool isLong = tracker.CurrentSide == "BUY";
                bool closedByTakeProfit = false;
                bool closedByStopLoss = false;

                // Для BUY позиции: TP выше начальной цены, SL ниже
                // Для SELL позиции: TP ниже начальной цены, SL выше
                if (isLong)
                {
                    // The cause is inferred only from the last price versus the reference entry:
                    // for a long entered at 100, a price of 101 counts as take-profit, while 99,
                    // or exactly 100, counts as stop-loss.
                    closedByTakeProfit = currentPrice > tracker.InitialPrice;
                    closedByStopLoss = !closedByTakeProfit; // Упрощенный подход
                }
                else
                {
                    closedByTakeProfit = currentPrice < tracker.InitialPrice;
                    closedByStopLoss = !closedByTakeProfit;
                }

                // A take-profit close cancels all triggers before completing the cycle, which
                // counts as successful.
                if (closedByTakeProfit)
                {
                    LogMessage($"🎉 TAKE PROFIT сработал для {pairSettings.Symbol}!");
                    LogMessage($"   - Цикл мартингейла завершен успешно");
                    LogMessage($"   - Финальный уровень: {tracker.Level}");

                    // При срабатывании TP отменяем ВСЕ триггерные ордера
                    LogMessage($"🗑️ ОТМЕНЯЕМ ВСЕ ТРИГГЕРНЫЕ ОРДЕРА для {pairSettings.Symbol} - сработал Take Profit");
                    await CancelTriggerOrdersForSymbol(pairSettings.Symbol);

                    // Успешное закрытие - завершаем цикл
                    await CompleteMartingaleCycle(pairSettings, tracker, true);
                }
                else if (closedByStopLoss && tracker.Level < pairSettings.MaxMartingaleLevels)
                {
                    LogMessage($"🔄 STOP LOSS сработал для {pairSettings.Symbol} - продолжаем мартингейл");
                    LogMessage($"   - Переход на уровень: {tracker.Level + 1}");

                    // These two values are only logged; ContinueMartingaleCycle performs the
                    // actual side flip and level increase itself.
                    string oldSide = tracker.CurrentSide;
                    string newSide = tracker.CurrentSide == "BUY" ? "SELL" : "BUY";
                    LogMessage($"   - СМЕНА направления: {oldSide} -> {newSide}");

                    // Открываем следующую позицию мартингейла
                    await ContinueMartingaleCycle(pairSettings, tracker, currentPrice);
                }
                else
                {
                    // Reached when a stop-loss is inferred at or above the level limit; the cycle
                    // ends as unsuccessful after the triggers are cancelled.
                    LogMessage($"⚠️ Достигнут лимит мартингейла для {pairSettings.Symbol} или ошибка определения причины");

                    // При достижении лимита или ошибке также отменяем ВСЕ триггерные ордера
                    LogMessage($"🗑️ ОТМЕНЯЕМ ВСЕ ТРИГГЕРНЫЕ ОРДЕРА для {pairSettings.Symbol} - достигнут лимит или ошибка");
                    await CancelTriggerOrdersForSymbol(pairSettings.Symbol);

                    // Завершаем цикл принудительно
                    await CompleteMartingaleCycle(pairSettings, tracker, false);
                }
            }
            catch (Exception ex)
            {
                // On any error the cycle is still completed, so the tracker is removed and the
                // symbol goes back to signal analysis instead of staying stuck.
                LogMessage($"❌ Ошибка обработки закрытия позиции {pairSettings.Symbol}: {ex.Message}");
                // При ошибке завершаем цикл
                await CompleteMartingaleCycle(pairSettings, tracker, false);
            }
        }

        /// <summary>
        /// Продолжает цикл мартингейла с увеличением уровня и открытием позиции в противоположном направлении
        /// </summary>
        private async Task ContinueMartingaleCycle(TradePairSettings pairSettings, MartingaleTracker tracker, decimal currentPrice)
        {
            try
            {
                if (!CheckSecurityBlock($"Продолжение мартингейла для {pairSettings.Symbol}"))
                    return;

                // Обновляем параметры мартингейла
                tracker.HasActivePosition = false;
                // HasActivePosition is cleared before the market order, so it becomes true again
                // only if the order succeeds.
                tracker.Level++; // Увеличиваем уровень

                // Переключаем направление для противоположной позиции
                tracker.CurrentSide = tracker.CurrentSide == "BUY" ? "SELL" : "BUY";
                // The last price replaces the reference entry, and the same price is passed below
                // as the entry for the new stop-loss and take-profit.
                tracker.InitialPrice = currentPrice; // Обновляем цену входа

                LogMessage($"🔄 Продолжение мартингейла {pairSettings.Symbol} (КРОСС-МАРЖА + БЕЗОПАСНОСТЬ):");
                LogMessage($"   - НОВЫЙ уровень: {tracker.Level} (увеличен с {tracker.Level - 1})");
                LogMessage($"   - Новое направление: {tracker.CurrentSide}");

                // Применяем мартингейл к сумме
                decimal orderSizeUsdt = pairSettings.TradeAmount;

                // With martingale disabled the order uses the plain TradeAmount; unlike the
                // trigger path, no minimum of 3 is applied here.
                if (pairSettings.UseMartingale)
                {
                    // Рассчитываем размер с мультипликатором
                    decimal multiplierValue = (decimal)Math.Pow((double)pairSettings.MartingaleMultiplier, (double)tracker.Level);
                    // Example: TradeAmount 10 and multiplier 2 at new level 2 gives 10 × 2² = 40
                    // USDT.
                    orderSizeUsdt = pairSettings.TradeAmount * multiplierValue;

                    LogMessage($"   - Расчет размера: {pairSettings.TradeAmount} USDT × {pairSettings.MartingaleMultiplier}^{tracker.Level} = {orderSizeUsdt:F2} USDT");
                }

                LogMessage($"   - Размер ордера: {orderSizeUsdt:F2} USDT");

                // Логируем мультипликатор для информации
                decimal multiplier = (decimal)Math.Pow((double)pairSettings.MartingaleMultiplier, (double)tracker.Level);
                // This multiplier is computed and logged even when UseMartingale is off, so the
                // log can show a multiplier that was not applied to the size.
                LogMessage($"   - Мультипликатор: {multiplier:F2}x");
                LogMessage($"   - Цена входа: {currentPrice:F5}");
                LogMessage($"   - 💡 КРОСС-МАРЖА + 🔒 СИСТЕМА БЕЗОПАСНОСТИ");

                // Открываем новую позицию в противоположном направлении
                string orderResult = await _client.PlaceMarketOrderAsync(pairSettings.Symbol, tracker.CurrentSide, orderSizeUsdt);
                LogMessage($"📋 Результат нового ордера: {orderResult}");

                // Проверяем успешность
                var jsonResult = JObject.Parse(orderResult);
                // Same success rule as the opening order: a "0" code, or no "error" key in the raw
                // text.
                bool orderSuccess = jsonResult["code"]?.ToString() == "0" || !orderResult.Contains("\"error\":");

                if (orderSuccess)
                {
                    tracker.HasActivePosition = true;

                    // The pause matches the opening path, giving the position time to register
                    // before the protective orders and trigger are placed.
                    await Task.Delay(3000); // Ждем стабилизации позиции после открытия

                    // Устанавливаем SL/TP
                    await SetupStopLossAndTakeProfit(pairSettings, tracker, currentPrice);
                }
                else
                {
                    // A failed continuation ends the whole cycle as unsuccessful instead of
                    // retrying on the next tick.
                    LogMessage($"❌ Не удалось продолжить мартингейл для {pairSettings.Symbol}");
                    await CompleteMartingaleCycle(pairSettings, tracker, false);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка продолжения мартингейла для {pairSettings.Symbol}: {ex.Message}");
                await CompleteMartingaleCycle(pairSettings, tracker, false);
            }
        }

        /// <summary>
        /// Полностью завершает цикл мартингейла с отменой ВСЕХ ордеров
        /// </summary>
        private async Task CompleteMartingaleCycle(TradePairSettings pairSettings, MartingaleTracker tracker, bool successful)
        {
            try
            {
                // There is no block check at the top so that tracker removal always happens; the
                // cancellation helpers apply the block themselves.
                LogMessage($"🏁 ЗАВЕРШЕНИЕ ЦИКЛА МАРТИНГЕЙЛА для {pairSettings.Symbol}:");
                LogMessage($"   - Результат: {(successful ? "✅ Успешно (Take Profit)" : "❌ Неуспешно (Stop Loss/Лимит)")}");
                LogMessage($"   - Финальный уровень: {tracker.Level}");
                LogMessage($"   - Время работы: {(DateTime.UtcNow - tracker.StartTime).TotalMinutes:F1} минут");

                // КРИТИЧЕСКИ ВАЖНО: Отменяем ВСЕ ордера, включая триггерные
                LogMessage($"🗑️ ФИНАЛЬНАЯ ОТМЕНА ТРИГГЕРНЫХ ОРДЕРОВ для {pairSettings.Symbol}");
                // Trigger cancellation runs even when triggers were already cancelled earlier, for
                // example on take-profit, so no trigger can remain once the cycle ends.
                await CancelTriggerOrdersForSymbol(pairSettings.Symbol);

                // Отменяем ВСЕ остальные ордера по символу только если система не заблокирована
                if (!_isSecurityBlocked)
                {
                    // Checked directly on the flag, so a blocked system skips the cancel-all step
                    // without the extra block log line.
                    await CancelAllOrdersForSymbol(pairSettings.Symbol);
                }

                // Убираем из трекера
                _martingaleTrackers.Remove(pairSettings.Symbol);

                // Разблокируем стратегию для новых сигналов
                SupertrendStrategy.UnblockStrategy(pairSettings.Symbol);

                // From the next tick, with no tracker present, the symbol goes back through
                // IsStrategyBlocked and signal analysis.
                LogMessage($"🔓 Стратегия разблокирована для {pairSettings.Symbol} - готова к новым сигналам");

                // Уведомляем об обновлении данных
                if (OnDataUpdate != null)
                {
                    await OnDataUpdate();
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка завершения мартингейла для {pairSettings.Symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Отменяет ВСЕ ордера по торговой паре
        /// </summary>
        private async Task CancelAllOrdersForSymbol(string symbol)
        {
            try
            {
                // Unlike the order endpoints checked with "code", this response is read through
                // "success", "canceledCount" and "error" fields.
                if (!CheckSecurityBlock($"Отмена ордеров для {symbol}"))
                    return;

                LogMessage($"🗑️ Отмена всех ордеров для {symbol}");

                // Используем метод отмены всех ордеров по символу
                string result = await _client.CancelAllOrdersBySymbolAsync(symbol);

                LogMessage($"📋 Результат отмены ордеров: {result}");

                // Парсим результат
                var json = JObject.Parse(result);
                // A missing "success" field counts as failure, and a missing count falls back to
                // 0.
                if (json["success"]?.Value<bool>() == true)
                {
                    int canceledCount = json["canceledCount"]?.Value<int>() ?? 0;
                    LogMessage($"✅ Успешно отменено {canceledCount} ордеров для {symbol}");
                }
                else
                {
                    string error = json["error"]?.ToString() ?? "Unknown error";
                    LogMessage($"❌ Ошибка отмены ордеров для {symbol}: {error}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка отмены ордеров для {symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Сохраняет текущие настройки с проверкой безопасности
        /// </summary>
        /// <param name="fileName">Имя файла (опционально)</param>
        /// <returns>Успех операции</returns>
        public bool SaveSettings(string? fileName = null)
        {
            // A blocked system refuses to save and returns false without calling SettingsManager.
            if (!CheckSecurityBlock("Сохранение настроек"))
                return false;

            // The full collection is saved, inactive pairs included; the file name is passed as
            // given and may be null.
            bool result = SettingsManager.SaveTradePairSettings(TradePairSettings, fileName);

            if (result)
            {
                LogMessage("💾 Настройки сохранены.");
            }

            return result;
        }

        /// <summary>
        /// Загружает настройки торговых пар
        /// </summary>
        /// <param name="fileName">Имя файла (опционально)</param>
        /// <returns>Успех операции</returns>
        public bool LoadSettings(string? fileName = null)
        {
            if (!CheckSecurityBlock("Загрузка настроек"))
                return false;

            try
            {
                // A null result leaves the current collection unchanged and returns false;
                // exceptions are logged and also give false.
                var loadedSettings = SettingsManager.LoadTradePairSettings(fileName);

                if (loadedSettings != null)
                {
                    // The collection is cleared and refilled item by item instead of being
                    // replaced, so bindings to the same ObservableCollection instance keep
                    // working.
                    TradePairSettings.Clear();

                    foreach (var setting in loadedSettings)
                    {
                        TradePairSettings.Add(setting);
                    }

                    LogMessage($"📂 Загружено {loadedSettings.Count} настроек торговых пар");

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка при загрузке настроек: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Получает список доступных файлов настроек
        /// </summary>
        /// <returns>Список имен файлов</returns>
        public List<string> GetAvailableSettingsFiles()
        {
            // Passes straight through to SettingsManager, with no security check.
            return SettingsManager.GetAvailableSettingsFiles();
        }

        /// <summary>
        /// Создает новый профиль настроек
        /// </summary>
        /// <param name="profileName">Имя профиля</param>
        /// <returns>Успех операции</returns>
        public bool CreateNewSettingsProfile(string profileName)
        {
            if (!CheckSecurityBlock("Создание профиля настроек"))
                return false;

            // Empty or whitespace names are rejected before anything is saved.
            if (string.IsNullOrWhiteSpace(profileName))
            {
                LogMessage("⚠️ Не указано имя профиля настроек");
                return false;
            }

            // The profile name is used as the file name, and SaveSettings checks the block a
            // second time.
            bool result = SaveSettings(profileName);

            if (result)
            {
                LogMessage($"✅ Создан новый профиль настроек: {profileName}");
            }

            return result;
        }

        /// <summary>
        /// Логирует сообщение
        /// </summary>
        private void LogMessage(string message)
        {
            // Null-conditional invoke: with no subscriber the message is silently dropped.
            OnLogMessage?.Invoke(message);
        }

        /// <summary>
        /// Обновляет статус
        /// </summary>
        private void UpdateStatus(string status)
        {
            // Same pattern as LogMessage: the status text is lost when nothing is subscribed.
            OnStatusUpdate?.Invoke(status);
        }
    }
}
