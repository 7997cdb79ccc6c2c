using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace BingXTrader
{
    /// <summary>
    /// Supertrend стратегия
    /// </summary>
    public static class SupertrendStrategy
    {
        /// <summary>
        /// Below this count Analyze still runs, but logs a warning and may stop at the hard floor.
        /// </summary>
        private const int MIN_CANDLES_FOR_STABLE_ANALYSIS = 500;
        private const int MIN_CANDLES_FOR_GOOD_ANALYSIS = 200;
        private const int MIN_CANDLES_FOR_BASIC_ANALYSIS = 50;
        /// <summary>
        /// Grace period past the computed candle close, in milliseconds, before a candle is treated
        /// as overdue.
        /// </summary>
        private const long FORCE_ANALYSIS_TIMEOUT_MS = 10000;
        /// <summary>
        /// Delay past the computed close for the buffered closed check in IsLastCandleClosed.
        /// </summary>
        private const long SIGNAL_GENERATION_BUFFER_MS = 2000;

        // Глобальный словарь для предотвращения дублирования сигналов по свечам
        private static readonly Dictionary<string, long> _lastProcessedCandleTime = new Dictionary<string, long>();
        
        // Глобальный словарь для блокировки стратегии по парам
        private static readonly Dictionary<string, bool> _blockedStrategies = new Dictionary<string, bool>();
        
        /// <summary>
        /// Блокирует стратегию для конкретной пары до завершения цикла
        /// </summary>
        public static void BlockStrategy(string symbol)
        {
            _blockedStrategies[symbol] = true;
        }
        
        /// <summary>
        /// Разблокирует стратегию для конкретной пары
        /// </summary>
        public static void UnblockStrategy(string symbol)
        {
            if (_blockedStrategies.ContainsKey(symbol))
            {
                _blockedStrategies.Remove(symbol);
            }
        }
        
        /// <summary>
        /// Проверяет, заблокирована ли стратегия для пары
        /// </summary>
        public static bool IsStrategyBlocked(string symbol)
        {
            // A symbol counts as blocked only when present with value true. UnblockStrategy
            // removes the entry instead of storing false.
            return _blockedStrategies.ContainsKey(symbol) && _blockedStrategies[symbol];
        }

        /// <summary>
        /// Анализирует свечи согласно настоящей стратегии пересечений Supertrend
        /// КРИТИЧЕСКИ ВАЖНО: Только пересечения линии на ПОСЛЕДНЕЙ ЗАКРЫТОЙ СВЕЧЕ генерируют BUY/SELL сигналы!
        /// Свеча ДОЛЖНА закрепиться в нужном направлении для подтверждения сигнала!
        /// Поддерживает все таймфреймы: 1m, 3m, 5m, 15m, 30m, 1h, 2h, 4h, 6h, 8h, 12h, 1d
        /// </summary>
        /// <param name="candles">Список свечей для анализа</param>
        /// <param name="atrPeriod">Период расчета ATR (для настоящей стратегии)</param>
        /// <param name="multiplier">Множитель волатильности (для настоящей стратегии)</param>
        /// <param name="timeframe">Таймфрейм данных (для логирования)</param>
        /// <param name="logAction">Действие для записи логов</param>
        /// <param name="currentPrice">Текущая цена для сравнения со Supertrend (опционально)</param>
        /// <param name="direction">Направление торговли (LONG/SHORT) для логирования</param>
        /// <returns>Торговый сигнал (BUY/SELL/NONE) на основе пересечений</returns>
        public static TradingSignal Analyze(List<Candle> candles, int atrPeriod, decimal multiplier, string timeframe = null, Action<string> logAction = null, decimal? currentPrice = null, string direction = null, string symbol = null)
        {
            // КРИТИЧЕСКАЯ ПРОВЕРКА: Блокированность стратегии для пары
            if (!string.IsNullOrEmpty(symbol) && IsStrategyBlocked(symbol))
            {
                logAction?.Invoke($"[{timeframe}] 🔒 СТРАТЕГИЯ ЗАБЛОКИРОВАНА для {symbol} - ожидание завершения цикла");
                return TradingSignal.None;
            }
            
            if (candles == null || candles.Count == 0)
            {
                logAction?.Invoke($"[{timeframe}] Нет свечей для анализа");
                return TradingSignal.None;
            }
            
            // КРИТИЧЕСКАЯ ПРОВЕРКА: Минимальное количество свечей для стабильной работы
            if (candles.Count < MIN_CANDLES_FOR_STABLE_ANALYSIS)
            {
                logAction?.Invoke($"[{timeframe}] ⚠️ ПРЕДУПРЕЖДЕНИЕ: Недостаточно свечей для стабильной работы Supertrend");
                logAction?.Invoke($"[{timeframe}] 📊 Требуется минимум {MIN_CANDLES_FOR_STABLE_ANALYSIS} свечей, получено {candles.Count}");
                logAction?.Invoke($"[{timeframe}] 🔄 Рекомендуется увеличить период загрузки исторических данных");
                
                // Если свечей критически мало, возвращаем нейтральный сигнал
                if (candles.Count < Math.Max(atrPeriod * 3, 3))
                {
                    logAction?.Invoke($"[{timeframe}] ❌ Критически мало данных для любого анализа");
                    return TradingSignal.None;
                }
                
                logAction?.Invoke($"[{timeframe}] ⚠️ Продолжаем с ограниченной точностью (получено {candles.Count} свечей)");
            }
            else
            {
                // Достаточное количество свечей для стабильной работы
                logAction?.Invoke($"[{timeframe}] ✅ Достаточно данных для стабильной работы Supertrend ({candles.Count} свечей)");
            }
            
            // Requiring atrPeriod+2 candles puts prevIndex at or past atrPeriod. Both compared
            // points are then computed values, not warm-up zeros. Example: atrPeriod 10 needs 12
            // candles, giving lastIndex 11 and prevIndex 10.
            if (candles.Count <= atrPeriod + 1)
            {
                logAction?.Invoke($"[{timeframe}] ❌ Недостаточно свечей для анализа пересечений. Требуется минимум {atrPeriod + 2}, получено {candles.Count}");
                return TradingSignal.None;
            }
            
            // Рассчитываем Supertrend для всех свечей
            var supertrendData = CalculateSupertrend(candles, atrPeriod, (double)multiplier);
            
            // CalculateSupertrend returns one entry per candle, so this only trips when there are
            // fewer than 3 candles.
            if (supertrendData.Count < 3)
            {
                logAction?.Invoke($"[{timeframe}] ❌ Недостаточно данных Supertrend для анализа пересечений.");
                return TradingSignal.None;
            }
            
            // Получаем ПОСЛЕДНЮЮ свечу (самую новую)
            var lastCandle = candles[candles.Count - 1];
            var lastIndex = candles.Count - 1;
            var prevIndex = lastIndex - 1;
            
            // Получаем закрытые цены
            var lastClose = lastCandle.Close;
            var prevClose = candles[prevIndex].Close;
            
            // Получаем значения Supertrend
            var currentSupertrend = supertrendData[lastIndex];
            var previousSupertrend = supertrendData[prevIndex];
            
            // КРИТИЧЕСКАЯ ПРОВЕРКА: Определяем позицию цены относительно Supertrend
            logAction?.Invoke($"[{timeframe}] ===== ТЕКУЩЕЕ СОСТОЯНИЕ ИНДИКАТОРОВ =====");
            logAction?.Invoke($"[{timeframe}] 📊 Количество свечей для анализа: {candles.Count}");
            logAction?.Invoke($"[{timeframe}] 🕐 Время открытия свечи: {DateTimeOffset.FromUnixTimeMilliseconds(lastCandle.OpenTime):HH:mm:ss}");
            logAction?.Invoke($"[{timeframe}] 💰 Цена закрытия текущей свечи: {lastClose:F5}");
            logAction?.Invoke($"[{timeframe}] 💰 Цена закрытия предыдущей свечи: {prevClose:F5}");
            logAction?.Invoke($"[{timeframe}] 📈 Текущий Supertrend: {currentSupertrend.Value:F5}");
            logAction?.Invoke($"[{timeframe}] 📉 Предыдущий Supertrend: {previousSupertrend.Value:F5}");
            
            // Проверяем, находится ли цена выше или ниже Supertrend
            var priceAboveSupertrend = lastClose > currentSupertrend.Value;
            logAction?.Invoke($"[{timeframe}] 📊 Цена закрытия {(priceAboveSupertrend ? "ВЫШЕ" : "НИЖЕ")} Supertrend");
            
            // Проверяем, что свеча не слишком далеко от Supertrend (избегаем ложных сигналов)
            var distanceFromST = Math.Abs((lastClose - currentSupertrend.Value) / currentSupertrend.Value * 100);
            logAction?.Invoke($"[{timeframe}] 📊 Разность с Supertrend: {distanceFromST:F3}%");
            
            // КРИТИЧЕСКАЯ ПРОВЕРКА: Убеждаемся, что у нас достаточно свечей для стабильной работы
            if (candles.Count >= MIN_CANDLES_FOR_STABLE_ANALYSIS)
            {
                logAction?.Invoke($"[{timeframe}] 🎯 Качество анализа: ВЫСОКОЕ (≥{MIN_CANDLES_FOR_STABLE_ANALYSIS} свечей)");
            }
            else if (candles.Count >= atrPeriod * 10)
            {
                logAction?.Invoke($"[{timeframe}] ⚠️ Качество анализа: СРЕДНЕЕ ({candles.Count} свечей)");
            }
            else
            {
                logAction?.Invoke($"[{timeframe}] ❌ Качество анализа: НИЗКОЕ ({candles.Count} свечей) - сигналы могут быть неточными");
            }
            // КРИТИЧЕСКАЯ ПРОВЕРКА: Последняя свеча должна быть ЗАКРЫТА (С ПРИНУДИТЕЛЬНЫМ АНАЛИЗОМ)
            // Если свеча не закрыта, выводим предварительную оценку и сигнал не формируем
            var currentTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The timeframe is matched after ToUpper, so "1m" and "1M" both mean one minute. A
            // null or unknown timeframe falls back to one minute too.
            var candleIntervalMs = GetCandleIntervalMs(timeframe);
            var isLastCandleClosed = IsLastCandleClosed(lastCandle, candleIntervalMs, currentTimeMs);
            var candleCloseTime = lastCandle.OpenTime + candleIntervalMs;
            
            // ПРИНУДИТЕЛЬНЫЙ АНАЛИЗ: Если свеча должна была закрыться, но не была обработана, все равно генерируем сигнал
            var isCandleOverdue = (currentTimeMs - candleCloseTime) > FORCE_ANALYSIS_TIMEOUT_MS;
            
            if (!isLastCandleClosed && !isCandleOverdue)
            {
                logAction?.Invoke($"[{timeframe}] ⏳ ОЖИДАНИЕ: Последняя свеча еще не закрыта. Сигнал будет сформирован после закрытия.");
                logAction?.Invoke($"[{timeframe}] 📊 Ожидаемое время закрытия: {DateTimeOffset.FromUnixTimeMilliseconds(lastCandle.OpenTime + candleIntervalMs):HH:mm:ss}");
                logAction?.Invoke($"[{timeframe}] 📊 Текущее время: {DateTimeOffset.FromUnixTimeMilliseconds(currentTimeMs):HH:mm:ss}");
                // Integer division truncates to whole seconds. Math.Max keeps the value at zero
                // inside the 3-second window, where the close time may already have passed.
                logAction?.Invoke($"[{timeframe}] ⏰ Осталось до закрытия: {Math.Max(0, (lastCandle.OpenTime + candleIntervalMs - currentTimeMs) / 1000)} секунд");
                
                // ПРЕДВАРИТЕЛЬНАЯ ОЦЕНКА: Проверяем условия для потенциального сигнала
                var potentialBuy = CheckBullishCrossover(candles, supertrendData, lastIndex, null, timeframe) && priceAboveSupertrend;
                // A bullish and a bearish crossover cannot both hold: the previous close cannot be
                // both below and above the previous line.
                var potentialSell = CheckBearishCrossover(candles, supertrendData, lastIndex, null, timeframe) && !priceAboveSupertrend;
                
                if (potentialBuy)
                {
                    logAction?.Invoke($"[{timeframe}] 🔮 ПРЕДВАРИТЕЛЬНАЯ ОЦЕНКА: Потенциальный BUY сигнал при закрытии свечи");
                }
                else if (potentialSell)
                {
                    logAction?.Invoke($"[{timeframe}] 🔮 ПРЕДВАРИТЕЛЬНАЯ ОЦЕНКА: Потенциальный SELL сигнал при закрытии свечи");
                }
                else
                {
                    logAction?.Invoke($"[{timeframe}] 🔮 ПРЕДВАРИТЕЛЬНАЯ ОЦЕНКА: Сигнал маловероятен при текущих условиях");
                }
                
                return TradingSignal.None;
            }
            
            // ПРИНУДИТЕЛЬНЫЙ АНАЛИЗ: Если свеча просрочена, выполняем анализ принудительно на текущих данных
            if (isCandleOverdue)
            {
                logAction?.Invoke($"[{timeframe}] ⚠️ ПРИНУДИТЕЛЬНЫЙ АНАЛИЗ: Свеча просрочена на {(currentTimeMs - candleCloseTime) / 1000} секунд");
                logAction?.Invoke($"[{timeframe}] 🔄 Выполняем анализ несмотря на возможную неточность времени");
            }
            else
            {
                logAction?.Invoke($"[{timeframe}] ✅ Свеча закрыта, переходим к анализу сигналов");
            }
            
            // КРИТИЧЕСКАЯ ЗАЩИТА: Проверяем, не была ли уже обработана эта свеча для данного направления
            // Разные пары требуют разных таймфреймов для торговли, поэтому ключ должен включать символ
            var candleKey = $"{symbol ?? "UNKNOWN"}_{timeframe}_{direction ?? "COMMON"}";
            // The duplicate guard keys on the candle's own CloseTime, while the closed/overdue
            // checks use OpenTime plus the interval. The two need not agree.
            var lastProcessedTime = lastCandle.CloseTime;
            
            if (_lastProcessedCandleTime.TryGetValue(candleKey, out long lastTime) && lastTime == lastProcessedTime)
            {
                logAction?.Invoke($"[{timeframe}] 🛡️ ЗАЩИТА: Свеча уже была обработана для {direction ?? "COMMON"} (закрытие: {DateTimeOffset.FromUnixTimeMilliseconds(lastProcessedTime):HH:mm:ss})");
                logAction?.Invoke($"[{timeframe}] ⚠️ ПРЕДОТВРАЩЕНИЕ ДУБЛИРОВАНИЯ: Сигнал уже был сгенерирован для этой свечи");
                return TradingSignal.None;
            }
            
            logAction?.Invoke($"[{timeframe}] ✅ Последняя свеча закрыта. Анализ {candles.Count} свечей с ATR период {atrPeriod}, множитель {multiplier}");
            logAction?.Invoke($"[{timeframe}] 🔐 ПРОВЕРКА: Свеча еще не обработана для {direction ?? "COMMON"} (закрытие: {DateTimeOffset.FromUnixTimeMilliseconds(lastProcessedTime):HH:mm:ss})");
            
            // Проверяем пересечения только для закрытой последней свечи
            logAction?.Invoke($"[{timeframe}] ===== АНАЛИЗ ПЕРЕСЕЧЕНИЯ SUPERTREND =====");
            logAction?.Invoke($"[{timeframe}] 🕐 Время закрытия свечи: {DateTimeOffset.FromUnixTimeMilliseconds(lastCandle.CloseTime):HH:mm:ss}");
            
            // Бычье пересечение: цена была НИЖЕ ST на предыдущей свече, стала ВЫШЕ на текущей + закрепилась выше
            var bullishCrossover = CheckBullishCrossover(candles, supertrendData, lastIndex, logAction, timeframe);
            var bearishCrossover = CheckBearishCrossover(candles, supertrendData, lastIndex, logAction, timeframe);
            
            var signal = TradingSignal.None;
            
            // КРИТИЧЕСКИ ВАЖНО: Для BUY сигнала свеча ДОЛЖНА закрепиться ВЫШЕ ST
            if (bullishCrossover && priceAboveSupertrend)
            {
                logAction?.Invoke($"[{timeframe}] 🟢 СИГНАЛ: BUY");
                logAction?.Invoke($"[{timeframe}] ✅ ПЕРЕСЕЧЕНИЕ: Цена пересекла Supertrend снизу вверх");
                logAction?.Invoke($"[{timeframe}] ✅ ЗАКРЕПЛЕНИЕ: Свеча закрылась выше Supertrend ({lastClose:F5} > {currentSupertrend.Value:F5})");
                logAction?.Invoke($"[{timeframe}] 🎯 ПОДТВЕРЖДЕНИЕ: Все условия выполнены, сигнал валиден!");
                signal = TradingSignal.Buy;
            }
            // КРИТИЧЕСКИ ВАЖНО: Для SELL сигнала свеча ДОЛЖНА закрепиться НИЖЕ ST
            else if (bearishCrossover && !priceAboveSupertrend)
            {
                logAction?.Invoke($"[{timeframe}] 🔴 СИГНАЛ: SELL");
                logAction?.Invoke($"[{timeframe}] ✅ ПЕРЕСЕЧЕНИЕ: Цена пересекла Supertrend сверху вниз");
                logAction?.Invoke($"[{timeframe}] ✅ ЗАКРЕПЛЕНИЕ: Свеча закрылась ниже Supertrend ({lastClose:F5} < {currentSupertrend.Value:F5})");
                logAction?.Invoke($"[{timeframe}] 🎯 ПОДТВЕРЖДЕНИЕ: Все условия выполнены, сигнал валиден!");
                signal = TradingSignal.Sell;
            }
            // Если пересечение есть, но свеча не закрепилась - это НЕ сигнал
            else
            {
                if (bullishCrossover && !priceAboveSupertrend)
                {
                    logAction?.Invoke($"[{timeframe}] ⚠️ НЕЗАВЕРШЕННЫЙ BUY: Пересечение есть, но свеча закрылась НИЖЕ Supertrend");
                    logAction?.Invoke($"[{timeframe}] ❌ ОТКЛОНЕНО: Недостаточное закрепление цены");
                }
                
                if (bearishCrossover && priceAboveSupertrend)
                {
                    logAction?.Invoke($"[{timeframe}] ⚠️ НЕЗАВЕРШЕННЫЙ SELL: Пересечение есть, но свеча закрылась ВЫШЕ Supertrend");
                    logAction?.Invoke($"[{timeframe}] ❌ ОТКЛОНЕНО: Недостаточное закрепление цены");
                }
                
                if (!bullishCrossover && !bearishCrossover)
                {
                    logAction?.Invoke($"[{timeframe}] ℹ️ НЕТ ПЕРЕСЕЧЕНИЯ: Цена не пересекала линию Supertrend на данной свече");
                }
                
                logAction?.Invoke($"[{timeframe}] ⚪ СИГНАЛ: NONE (нет пересечения или недостаточного закрепления)");
                signal = TradingSignal.None;
            }
            
            // КРИТИЧЕСКАЯ ЗАЩИТА: Если сигнал сгенерирован, отмечаем свечу как обработанную
            if (signal != TradingSignal.None)
            {
                // Only a BUY or SELL records the candle. A NONE result leaves it unrecorded, so
                // the same candle is re-evaluated on every call.
                _lastProcessedCandleTime[candleKey] = lastProcessedTime;
                logAction?.Invoke($"[{timeframe}] 🔒 ЗАЩИТА: Свеча помечена как обработанная для {direction ?? "COMMON"} (время: {DateTimeOffset.FromUnixTimeMilliseconds(lastProcessedTime):HH:mm:ss})");
                
                // КРИТИЧЕСКАЯ ОПТИМИЗАЦИЯ: Блокируем стратегию для пары до завершения цикла
                if (!string.IsNullOrEmpty(symbol))
                {
                    // Once set, the block stays until UnblockStrategy or ResetProcessedCandles.
                    // Analyze never clears it. While it is set, every timeframe and direction for
                    // this symbol returns NONE.
                    BlockStrategy(symbol);
                    logAction?.Invoke($"[{timeframe}] 🔒 СТРАТЕГИЯ ЗАБЛОКИРОВАНА для {symbol} до завершения цикла");
                }
            }
            return signal;
        }

        /// <summary>
        /// Оценивает качество данных и предоставляет рекомендации
        /// </summary>
        /// <param name="candles">Список свечей</param>
        /// <param name="atrPeriod">Период ATR</param>
        /// <param name="logAction">Действие для записи логов</param>
        /// <returns>Кортеж (пригодность, уровень качества, рекомендация)</returns>
        public static (bool IsGood, string QualityLevel, string Recommendation) EvaluateDataQuality(List<Candle> candles, int atrPeriod, Action<string> logAction = null)
        {
            if (candles == null || candles.Count == 0)
            {
                return (false, "Нет данных", "Загрузите исторические данные");
            }
            
            var candleCount = candles.Count;
            // Tiers are tested top-down, so some never fire. Example: atrPeriod 10 gives 30, so
            // 30–199 is "satisfactory" and the 50 tier is unreachable. With atrPeriod 100 (300),
            // 200–499 is "good" and 50–199 is "poor".
            var minForBasic = atrPeriod * 3;
            
            if (candleCount >= MIN_CANDLES_FOR_STABLE_ANALYSIS)
            {
                logAction?.Invoke($"🎯 Качество данных: ОТЛИЧНОЕ ({candleCount} свечей ≥ {MIN_CANDLES_FOR_STABLE_ANALYSIS})");
                return (true, "Отличное", "Высокая точность сигналов гарантирована");
            }
            else if (candleCount >= MIN_CANDLES_FOR_GOOD_ANALYSIS)
            {
                logAction?.Invoke($"✅ Качество данных: ХОРОШЕЕ ({candleCount} свечей ≥ {MIN_CANDLES_FOR_GOOD_ANALYSIS})");
                return (true, "Хорошее", "Хорошая точность сигналов");
            }
            else if (candleCount >= minForBasic)
            {
                logAction?.Invoke($"⚠️ Качество данных: УДОВЛЕТВОРИТЕЛЬНОЕ ({candleCount} свечей ≥ {minForBasic})");
                return (true, "Удовлетворительное", "Ограниченная точность, рекомендуется загрузить больше данных");
            }
            else if (candleCount >= MIN_CANDLES_FOR_BASIC_ANALYSIS)
            {
                logAction?.Invoke($"❌ Качество данных: ПЛОХОЕ ({candleCount} свечей < {minForBasic})");
                return (false, "Плохое", "Недостаточно данных для надежного анализа");
            }
            else
            {
                logAction?.Invoke($"❌ Качество данных: КРИТИЧЕСКИ ПЛОХОЕ ({candleCount} свечей < {MIN_CANDLES_FOR_BASIC_ANALYSIS})");
                return (false, "Критически плохое", "Крайне мало данных, анализ невозможен");
            }
        }



        /// <summary>
        /// Диагностический метод для анализа текущего рыночного состояния
        /// </summary>
        /// <param name="candles">Список свечей для анализа</param>
        /// <param name="atrPeriod">Период ATR</param>
        /// <param name="multiplier">Множитель</param>
        /// <param name="timeframe">Таймфрейм</param>
        /// <param name="logAction">Действие для записи логов</param>
        public static void AnalyzeMarketState(List<Candle> candles, int atrPeriod, decimal multiplier, string timeframe, Action<string> logAction, string symbol = null)
        {
            // Returns without logging when there are not enough candles to reach a computed point.
            if (candles == null || candles.Count <= atrPeriod + 1)
            {
                return;
            }
            
            var supertrendData = CalculateSupertrend(candles, atrPeriod, (double)multiplier);
            
            if (supertrendData.Count < 3)
            {
                return;
            }
            
            var lastCandle = candles[candles.Count - 1];
            var lastIndex = candles.Count - 1;
            var currentSupertrend = supertrendData[lastIndex];
            var lastClose = lastCandle.Close;
            
            logAction?.Invoke($"[{timeframe}] ===== АНАЛИЗ РЫНОЧНОГО СОСТОЯНИЯ =====");
            logAction?.Invoke($"[{symbol}] 📊 Последние 5 свечей:");
            
            // Shows up to the last five candles, fewer when the list is shorter.
            for (int i = Math.Max(0, lastIndex - 4); i <= lastIndex; i++)
            {
                var candle = candles[i];
                var st = supertrendData[i];
                var position = candle.Close > st.Value ? "⬆️" : "⬇️";
                var trend = st.IsUpTrend ? "↗️" : "↘️";
                
                logAction?.Invoke($"[{symbol}] {DateTimeOffset.FromUnixTimeMilliseconds(candle.CloseTime):HH:mm:ss} " +
                                 $"Close: {candle.Close:F5} | ST: {st.Value:F5} {trend} | Позиция: {position}");
            }
            
            var distance = Math.Abs(lastClose - currentSupertrend.Value);
            // Same percentage as in Analyze, measured from the current line value.
            var distancePercent = (distance / currentSupertrend.Value) * 100;
            
            logAction?.Invoke($"[{symbol}] 📏 Расстояние до Supertrend: {distance:F5} ({distancePercent:F3}%)");
            logAction?.Invoke($"[{symbol}] 🎯 Направление Supertrend: {(currentSupertrend.IsUpTrend ? "ВОСХОДЯЩИЙ ↗️" : "НИСХОДЯЩИЙ ↘️")}");
        }
        
        /// <summary>
        /// Сбрасывает кэш обработанных свечей (для принудительной повторной обработки)
        /// </summary>
        public static void ResetProcessedCandles()
        {
            // Clears both the duplicate guard and every symbol block at once. After this, the next
            // closed candle of any key can signal again.
            _lastProcessedCandleTime.Clear();
            _blockedStrategies.Clear();
        }

        private class SupertrendData
        {
            public decimal Value { get; set; }
            public bool IsUpTrend { get; set; }
            public decimal UpperBand { get; set; }
            public decimal LowerBand { get; set; }
        }

        /// <summary>
        /// Проверяет бычье пересечение: цена была НИЖЕ ST на предыдущей свече, стала ВЫШЕ на текущей
        /// </summary>
        private static bool CheckBullishCrossover(List<Candle> candles, List<SupertrendData> supertrendData, int currentIndex, Action<string> logAction, string timeframe)
        {
            // Index 0 has no previous candle to compare with.
            if (currentIndex < 1) return false;
            
            var prevIndex = currentIndex - 1;
            var currentClose = candles[currentIndex].Close;
            var prevClose = candles[prevIndex].Close;
            var currentST = supertrendData[currentIndex].Value;
            var prevST = supertrendData[prevIndex].Value;
            
            // Бычье пересечение: предыдущая цена НИЖЕ ST, текущая цена ВЫШЕ ST
            var prevBelow = prevClose < prevST;
            var currentAbove = currentClose > currentST;
            var bullishCrossover = prevBelow && currentAbove;
            
            // ДЕБАГ: Логируем состояние для отладки
            var stChanged = Math.Abs(currentST - prevST) > 0.00001m;
            var directionChanged = supertrendData[currentIndex].IsUpTrend != supertrendData[prevIndex].IsUpTrend;
            
            logAction?.Invoke($"[{timeframe}] 🔍 ПРОВЕРКА БЫЧЬЕГО ПЕРЕСЕЧЕНИЯ:");
            logAction?.Invoke($"[{timeframe}]    Предыдущая свеча: {prevClose:F5} vs ST {prevST:F5} = {(prevBelow ? "НИЖЕ" : "ВЫШЕ")}");
            logAction?.Invoke($"[{timeframe}]    Текущая свеча: {currentClose:F5} vs ST {currentST:F5} = {(currentAbove ? "ВЫШЕ" : "НИЖЕ")}");
            logAction?.Invoke($"[{timeframe}]    Supertrend изменился: {(stChanged ? "ДА" : "НЕТ")}");
            logAction?.Invoke($"[{timeframe}]    Направление Supertrend изменилось: {(directionChanged ? "ДА" : "НЕТ")}");
            logAction?.Invoke($"[{timeframe}]    Пересечение снизу вверх: {(bullishCrossover ? "✅ ДА" : "❌ НЕТ")}");
            
            return bullishCrossover;
        }

        /// <summary>
        /// Проверяет медвежье пересечение: цена была ВЫШЕ ST на предыдущей свече, стала НИЖЕ на текущей
        /// </summary>
        private static bool CheckBearishCrossover(List<Candle> candles, List<SupertrendData> supertrendData, int currentIndex, Action<string> logAction, string timeframe)
        {
            if (currentIndex < 1) return false;
            
            var prevIndex = currentIndex - 1;
            var currentClose = candles[currentIndex].Close;
            var prevClose = candles[prevIndex].Close;
            var currentST = supertrendData[currentIndex].Value;
            var prevST = supertrendData[prevIndex].Value;
            
            // Медвежье пересечение: предыдущая цена ВЫШЕ ST, текущая цена НИЖЕ ST
            var prevAbove = prevClose > prevST;
            var currentBelow = currentClose < currentST;
            var bearishCrossover = prevAbove && currentBelow;
            
            // ДЕБАГ: Логируем состояние для отладки
            var stChanged = Math.Abs(currentST - prevST) > 0.00001m;
            var directionChanged = supertrendData[currentIndex].IsUpTrend != supertrendData[prevIndex].IsUpTrend;
            
            logAction?.Invoke($"[{timeframe}] 🔍 ПРОВЕРКА МЕДВЕЖЬЕГО ПЕРЕСЕЧЕНИЯ:");
            logAction?.Invoke($"[{timeframe}]    Предыдущая свеча: {prevClose:F5} vs ST {prevST:F5} = {(prevAbove ? "ВЫШЕ" : "НИЖЕ")}");
            logAction?.Invoke($"[{timeframe}]    Текущая свеча: {currentClose:F5} vs ST {currentST:F5} = {(currentBelow ? "НИЖЕ" : "ВЫШЕ")}");
            logAction?.Invoke($"[{timeframe}]    Supertrend изменился: {(stChanged ? "ДА" : "НЕТ")}");
            logAction?.Invoke($"[{timeframe}]    Направление Supertrend изменилось: {(directionChanged ? "ДА" : "НЕТ")}");
            logAction?.Invoke($"[{timeframe}]    Пересечение сверху вниз: {(bearishCrossover ? "✅ ДА" : "❌ НЕТ")}");
            
            return bearishCrossover;
        }

        /// <summary>
        /// Возвращает интервал свечи в миллисекундах для указанного таймфрейма
        /// </summary>
        private static long GetCandleIntervalMs(string timeframe)
        {
            // Values are int products that fit in int; the largest, 1D, is 86 400 000.
            return timeframe?.ToUpper() switch
            {
                "1M" => 60 * 1000,
                "3M" => 3 * 60 * 1000,
                "5M" => 5 * 60 * 1000,
                "15M" => 15 * 60 * 1000,
                "30M" => 30 * 60 * 1000,
                "1H" => 60 * 60 * 1000,
                "2H" => 2 * 60 * 60 * 1000,
                "4H" => 4 * 60 * 60 * 1000,
                "6H" => 6 * 60 * 60 * 1000,
                "8H" => 8 * 60 * 60 * 1000,
                "12H" => 12 * 60 * 60 * 1000,
                "1D" => 24 * 60 * 60 * 1000,
                _ => 60 * 1000 // По умолчанию 1 минута
            };
        }

        /// <summary>
        /// Проверяет, закрылась ли данная свеча (с поддержкой всех таймфреймов и расширенной логикой)
        /// </summary>
        private static bool IsLastCandleClosed(Candle lastCandle, long candleIntervalMs, long currentTimeMs)
        {
            var candleCloseTime = lastCandle.OpenTime + candleIntervalMs;
            
            // Свеча закрыта если текущее время больше чем время открытия + интервал + буфер (небольшая буферная зона для учета задержек сети)
            var isClosed = currentTimeMs >= (candleCloseTime + SIGNAL_GENERATION_BUFFER_MS);
            
            // Дополнительная проверка: если до закрытия свечи осталось не более 3 секунд (или она уже закрылась),
            // считаем её закрытой для обработки сигнала
            var isRecentlyFinished = (candleCloseTime - currentTimeMs) <= 3000;
            
            // Because of the 3-second window, a candle counts as closed from 3 s before its
            // computed close. Example: a 1m candle opened at 0 closes at 60000 and is treated as
            // closed from 57000. The buffered check alone would wait until 62000.
            return isClosed || isRecentlyFinished;
        }
        
        /// <summary>
        /// Расчет Supertrend
        /// </summary>
        private static List<SupertrendData> CalculateSupertrend(List<Candle> candles, int atrPeriod, double multiplier)
        {
            var result = new List<SupertrendData>();
            var count = candles.Count;
            
            // With no room past the ATR warm-up, every point is a zero line marked up-trend. This
            // keeps the result the same length as candles.
            if (count <= atrPeriod)
            {
                for (int i = 0; i < count; i++)
                {
                    result.Add(new SupertrendData { Value = 0, IsUpTrend = true });
                }
                return result;
            }
            
            // Расчет ATR
            var atrs = CalculateATR(candles, atrPeriod);
            
            // Расчет Supertrend
            var upperBand = new List<double>();
            var lowerBand = new List<double>();
            var supertrend = new List<double>();
            var trend = new List<bool>();
            
            // Инициализация первых atrPeriod значений
            for (int i = 0; i < atrPeriod; i++)
            {
                upperBand.Add(0);
                lowerBand.Add(0);
                supertrend.Add(0);
                trend.Add(true);
                result.Add(new SupertrendData { Value = 0, IsUpTrend = true });
            }
            
            for (int i = atrPeriod; i < count; i++)
            {
                // Bands sit multiplier·ATR around the bar midpoint. Example: High 105, Low 95, ATR
                // 2, multiplier 3 gives mid 100, upper 106, lower 94.
                var mid = ((double)candles[i].High + (double)candles[i].Low) / 2;
                var basicUpper = mid + multiplier * atrs[i];
                var basicLower = mid - multiplier * atrs[i];
                
                // Расчет верхней полосы
                var currentUpper = (basicUpper < upperBand[i - 1] || (double)candles[i - 1].Close > upperBand[i - 1])
                    ? basicUpper
                    : upperBand[i - 1];
                
                // Расчет нижней полосы
                var currentLower = (basicLower > lowerBand[i - 1] || (double)candles[i - 1].Close < lowerBand[i - 1])
                    ? basicLower
                    : lowerBand[i - 1];
                
                upperBand.Add(currentUpper);
                lowerBand.Add(currentLower);
                
                // Определение тренда
                bool currentTrend;
                double currentSt;
                
                // Trend is inferred by comparing the previous line with the previous upper band,
                // within 0.0001. At the first computed step both are the warm-up zeros, so the
                // walk always starts on the "was down" branch. Close prices must not equal the
                // lower band within that tolerance, or an uptrend reads as a downtrend.
                if (Math.Abs(supertrend[i - 1] - upperBand[i - 1]) < 0.0001) // был в тренде вниз (красный)
                {
                    if ((double)candles[i].Close > currentUpper)
                    {
                        currentSt = currentLower;
                        currentTrend = true; // вверх
                    }
                    else
                    {
                        currentSt = currentUpper;
                        currentTrend = false; // вниз
                    }
                }
                else // был в тренде вверх (зелёный)
                {
                    if ((double)candles[i].Close < currentLower)
                    {
                        currentSt = currentUpper;
                        currentTrend = false; // вниз
                    }
                    else
                    {
                        currentSt = currentLower;
                        currentTrend = true; // вверх
                    }
                }
                
                supertrend.Add(currentSt);
                trend.Add(currentTrend);
                
                result.Add(new SupertrendData
                {
                    Value = (decimal)currentSt,
                    IsUpTrend = currentTrend,
                    UpperBand = (decimal)currentUpper,
                    LowerBand = (decimal)currentLower
                });
            }
            
            return result;
        }

        /// <summary>
        /// Расчет ATR
        /// </summary>
        private static List<double> CalculateATR(List<Candle> candles, int period)
        {
            var count = candles.Count;
            var tr = new List<double>();
            var atr = new List<double>();
            
            // Расчет True Range
            tr.Add((double)(candles[0].High - candles[0].Low));
            atr.Add(tr[0]);
            
            for (int i = 1; i < count; i++)
            {
                var tr1 = (double)(candles[i].High - candles[i].Low);
                var tr2 = Math.Abs((double)(candles[i].High - candles[i - 1].Close));
                var tr3 = Math.Abs((double)(candles[i].Low - candles[i - 1].Close));
                
                var currentTr = Math.Max(tr1, Math.Max(tr2, tr3));
                tr.Add(currentTr);
                
                // ATR: среднее TR до периода, далее сглаживание по Уайлдеру
                if (i < period)
                {
                    var sum = 0.0;
                    for (int j = 0; j <= i; j++)
                    {
                        sum += tr[j];
                    }
                    atr.Add(sum / (i + 1));
                }
                else
                {
                    // Wilder smoothing from index period onward. Example: period 10, previous ATR
                    // 2.0, TR 3.0 gives (2.0*9 + 3.0)/10 = 2.1.
                    atr.Add((atr[i - 1] * (period - 1) + tr[i]) / period);
                }
            }
            
            return atr;
        }
    }
}
