/*
 * Scans the exchange's trading pairs for ones whose price has swung far enough, up or down, within
 * a configured window and returns them ranked by size of move. ScanForCandidatesAsync refreshes
 * the cached symbol list, keeps USDT pairs the settings do not exclude, and passes them one at a
 * time through AnalyzeSymbolAsync with a pause between requests. Each analysis first filters on
 * 24-hour volume from the ticker, then picks a candle interval and count from the window length,
 * fetches that history and measures the largest excursion from the first open. Progress and
 * rejections are reported through the OnLogMessage event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BingXTrader
{
    /// <summary>
    /// Result record for one symbol that passed both the volume and the movement filters in a
    /// single scan.
    /// </summary>
    public class TradingCandidate
    {
        public string Symbol { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal MaxPrice { get; set; }
        public decimal MinPrice { get; set; }
        public decimal PriceMovementPercent { get; set; }
        public decimal Volume24h { get; set; }
        public DateTime ScanTime { get; set; }
        public TimeSpan TimeframeCovered { get; set; }

        /// <summary>
        /// Holds the arrow emoji chosen in AnalyzeSymbolAsync; it is also the prefix of
        /// MovementDescription.
        /// </summary>
        public string MovementDirection { get; set; }

        /// <summary>
        /// Shows magnitude only, since the sign is carried by MovementDirection; a move of -8 over
        /// a 240-minute window renders as the down arrow, 8.00% and 4.0 hours.
        /// </summary>
        public string MovementDescription => $"{MovementDirection} {Math.Abs(PriceMovementPercent):F2}% за {TimeframeCovered.TotalHours:F1}ч";
    }

    public class CurrencyScanner
    {
        private readonly BingXClient _client;
        /// <summary>
        /// Symbol cache shared across scans; it is replaced wholesale on refresh, never merged.
        /// </summary>
        private List<string> _allSymbols = new List<string>();
        /// <summary>
        /// MinValue makes the first scan always fetch symbols, because the 30-minute staleness test
        /// is then true.
        /// </summary>
        private DateTime _lastSymbolsUpdate = DateTime.MinValue;

        public delegate void LogMessageDelegate(string message);
        public event LogMessageDelegate? OnLogMessage;

        public CurrencyScanner(BingXClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }
        /// <summary>
        /// Does not throw to the caller: a per-symbol failure is logged and skipped, and a failure
        /// outside the loop yields an empty list even if candidates were already found.
        /// </summary>
        public async Task<List<TradingCandidate>> ScanForCandidatesAsync(UniversalTradingSettings settings)
        {
            var candidates = new List<TradingCandidate>();

            try
            {
                LogMessage("🔍 НАЧАЛО СКАНИРОВАНИЯ ВАЛЮТ");
                LogMessage($"   📊 Параметры поиска:");
                LogMessage($"   📈 Минимальное движение: ±{settings.MinPriceMovementPercent}% (ВВЕРХ ИЛИ ВНИЗ)");
                LogMessage($"   ⏱️ Период анализа: {settings.ScanTimeframeMinutes} минут");
                LogMessage($"   💰 Минимальный объем: {settings.MinVolume24h:N0} USDT");

                // Обновляем список символов если нужно
                await UpdateSymbolsListIfNeeded();

                // Фильтруем символы согласно настройкам
                var filteredSymbols = FilterSymbols(settings);
                // At this point the cache has been refreshed if it was older than 30 minutes, and
                // the count compares the USDT, non-excluded subset with the whole cached list.
                LogMessage($"   🎯 К анализу отобрано: {filteredSymbols.Count} символов из {_allSymbols.Count}");

                int processed = 0;
                // Symbols are analysed one after another, each followed by a 100 ms pause whether
                // it succeeded, was rejected or threw, so 300 pairs spend at least 30 seconds in
                // pauses alone.
                foreach (var symbol in filteredSymbols)
                {
                    try
                    {
                        var candidate = await AnalyzeSymbolAsync(symbol, settings);
                        if (candidate != null)
                        {
                            candidates.Add(candidate);
                            LogMessage($"✅ НАЙДЕН КАНДИДАТ: {candidate.Symbol} - {candidate.MovementDescription}");
                        }

                        // Reached only when analysis returns without throwing, so a symbol handled
                        // by the catch below is not counted; a progress line is logged at every
                        // 20th.
                        processed++;
                        if (processed % 20 == 0)
                        {
                            LogMessage($"   📊 Обработано: {processed}/{filteredSymbols.Count} символов");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"⚠️ Ошибка анализа {symbol}: {ex.Message}");
                    }

                    // Пауза между запросами
                    await Task.Delay(100);
                }

                // Сортируем по размеру движения в процентах (по модулю)
                candidates = candidates.OrderByDescending(c => Math.Abs(c.PriceMovementPercent)).ToList();

                // Candidates are now ordered by absolute movement, so a -8% drop ranks above a +6%
                // rise.
                LogMessage($"🎯 СКАНИРОВАНИЕ ЗАВЕРШЕНО:");
                LogMessage($"   📊 Обработано символов: {processed}");
                LogMessage($"   ✅ Найдено кандидатов: {candidates.Count}");

                if (candidates.Any())
                {
                    LogMessage($"   🏆 ТОП-3 кандидата:");
                    for (int i = 0; i < Math.Min(3, candidates.Count); i++)
                    {
                        var c = candidates[i];
                        LogMessage($"   {i + 1}. {c.Symbol}: {c.MovementDescription}");
                    }
                }

                return candidates;
            }
            catch (Exception ex)
            {
                // Returning a fresh list here means a late failure discards every candidate found
                // earlier in the scan.
                LogMessage($"❌ Критическая ошибка сканирования: {ex.Message}");
                return new List<TradingCandidate>();
            }
        }
        /// <summary>
        /// Returns a candidate or null; every rejection and error, including exceptions from the
        /// client calls, ends in a logged null rather than an exception.
        /// </summary>
        private async Task<TradingCandidate?> AnalyzeSymbolAsync(string symbol, UniversalTradingSettings settings)
        {
            try
            {
                // Получаем тикер с объемом 24ч
                decimal price = 0, volume24hUSDT = 0;


                // The ticker is fetched first so low-volume symbols are dropped before the candle
                // request; a ticker failure also drops the symbol, and a MinVolume24h of 0 or less
                // disables the volume filter.
                try
                {
                    (price, volume24hUSDT) = await _client.GetTickerWithVolume24hAsync(symbol);
                    LogMessage($"💰 {symbol}: объем 24ч = {volume24hUSDT:N0} USDT, цена = {price:F5}");

                    // ПРОВЕРКА ФИЛЬТРА ПО ОБЪЕМУ (только если установлен MinVolume24h > 0)
                    if (settings.MinVolume24h > 0 && volume24hUSDT < settings.MinVolume24h)
                    {
                        LogMessage($"❌ {symbol}: объем {volume24hUSDT:N0} < {settings.MinVolume24h:N0} USDT (пропускаем)");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"⚠️ {symbol}: не удалось получить тикер ({ex.Message}), пропускаем");
                    return null; // Пропускаем символы без данных по объему
                }

                // Определяем подходящий интервал для получения данных
                string interval;
                // Interval and count both follow the window length so the history spans about the
                // window: 30 minutes gives 30 one-minute candles, 180 gives 36 five-minute, 600
                // gives 40 fifteen-minute, 1440 gives 24 hourly and 2880 gives 12 four-hour
                // candles.
                int candlesNeeded = settings.ScanTimeframeMinutes;

                if (settings.ScanTimeframeMinutes <= 60)
                    interval = "1m";
                else if (settings.ScanTimeframeMinutes <= 240)
                    interval = "5m";
                else if (settings.ScanTimeframeMinutes <= 720)
                    interval = "15m";
                else if (settings.ScanTimeframeMinutes <= 1440)
                    interval = "1h";
                else
                    interval = "4h";

                // Рассчитываем количество свечей
                if (settings.ScanTimeframeMinutes <= 60) // До 1 часа
                    candlesNeeded = settings.ScanTimeframeMinutes;
                else if (settings.ScanTimeframeMinutes <= 240) // До 4 часов
                    candlesNeeded = settings.ScanTimeframeMinutes / 5;
                else if (settings.ScanTimeframeMinutes <= 720) // До 12 часов
                    candlesNeeded = settings.ScanTimeframeMinutes / 15;
                else if (settings.ScanTimeframeMinutes <= 1440) // До 1 дня
                    candlesNeeded = settings.ScanTimeframeMinutes / 60;
                else
                    candlesNeeded = settings.ScanTimeframeMinutes / (4 * 60);

                // Short windows are padded to 10 candles, so a 5-minute window fetches 10
                // one-minute candles and measures over 10 minutes rather than 5.
                candlesNeeded = Math.Max(candlesNeeded, 10); // Минимум 10 свечей

                LogMessage($"🔍 Анализ {symbol}: {candlesNeeded} свечей {interval}");

                var historicalData = await _client.GetHistoricalCandlesAsync(symbol, interval, candlesNeeded);
                // Because candlesNeeded is at least 10, Math.Min always resolves to 5, so any
                // history of five or more candles is accepted even when far fewer came back than
                // were requested.
                if (historicalData == null || historicalData.Count < Math.Min(candlesNeeded / 2, 5))
                {
                    LogMessage($"⚠️ {symbol}: недостаточно данных ({historicalData?.Count ?? 0} свечей)");
                    return null;
                }

                // Анализ движения цены
                var firstPrice = historicalData.First().Open;
                // The first element's open is taken as the starting price and the last element's
                // close as the latest, so the measurement depends on the list being oldest first.
                var currentPriceFromHist = historicalData.Last().Close;
                var maxPrice = historicalData.Max(c => c.High);
                var minPrice = historicalData.Min(c => c.Low);

                // Рассчитываем процент движения в обе стороны
                var priceMovementPercent = ((currentPriceFromHist - firstPrice) / firstPrice) * 100;
                // Both excursions are measured from the starting open, in percent; a zero starting
                // price makes decimal division throw, which the outer catch turns into null.
                var maxMovementPercent = ((maxPrice - firstPrice) / firstPrice) * 100;
                var minMovementPercent = ((firstPrice - minPrice) / firstPrice) * 100;

                // Выбираем максимальное движение (вверх ИЛИ вниз)
                decimal finalMovementPercent;
                string movementDirection;

                // The larger excursion wins, ties going up: with start 100, high 106 and low 97
                // the result is +6 with an up arrow; with high 102 and low 92 the downward 8 wins
                // and is stored as -8. If both are zero the up branch runs but shows the down
                // arrow.
                if (Math.Abs(maxMovementPercent) >= Math.Abs(minMovementPercent))
                {
                    finalMovementPercent = maxMovementPercent;
                    movementDirection = maxMovementPercent > 0 ? "📈" : "📉";
                }
                else
                {
                    finalMovementPercent = -minMovementPercent;
                    movementDirection = "📉";
                }

                LogMessage($"📊 {symbol}: первая={firstPrice:F5}, текущая={currentPriceFromHist:F5}, макс={maxPrice:F5}, мин={minPrice:F5}");
                LogMessage($"📊 {symbol}: движение вверх={maxMovementPercent:F2}%, вниз={minMovementPercent:F2}%, итоговое={finalMovementPercent:F2}%");

                // Проверяем, достаточно ли движения (модуль)
                if (Math.Abs(finalMovementPercent) < settings.MinPriceMovementPercent)
                {
                    // The threshold compares magnitude, so it applies equally to rises and drops.
                    LogMessage($"❌ {symbol}: движение {Math.Abs(finalMovementPercent):F2}% < {settings.MinPriceMovementPercent}%");
                    return null;
                }

                LogMessage($"✅ {symbol}: объем = {volume24hUSDT:N0} USDT, движение = {Math.Abs(finalMovementPercent):F2}%");

                // A positive ticker price is preferred; the last candle close is used only when
                // the ticker returned zero or less.
                var candidate = new TradingCandidate
                {
                    Symbol = symbol,
                    CurrentPrice = price > 0 ? price : currentPriceFromHist,
                    MaxPrice = maxPrice,
                    MinPrice = minPrice,
                    PriceMovementPercent = finalMovementPercent, // Сохраняем с учетом направления
                    Volume24h = volume24hUSDT, // Объем в USDT
                    ScanTime = DateTime.UtcNow,
                    TimeframeCovered = TimeSpan.FromMinutes(settings.ScanTimeframeMinutes),
                    MovementDirection = movementDirection
                };

                LogMessage($"✅ КАНДИДАТ НАЙДЕН: {symbol} - {movementDirection} {Math.Abs(finalMovementPercent):F2}%, объем {volume24hUSDT:N0} USDT");
                return candidate;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка анализа {symbol}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Estimates traded quote volume from candles by trying four formulas in turn and returning
        /// the first result above its threshold, 1000 for the first three and 100 for the last; 0
        /// comes back when none passes.
        /// </summary>
        private decimal CalculateVolumeMultipleWays(List<Candle> candles, string symbol)
        {
            try
            {
                decimal volume = 0;

                // Метод 1: Через Volume * AvgPrice (стандартный)
                try
                {
                    // Values each candle's base volume at the mean of its open, high, low and
                    // close: volume 50 at a mean of 30 contributes 1500.
                    volume = candles.Sum(c => c.Volume * ((c.High + c.Low + c.Open + c.Close) / 4));
                    if (volume > 1000) // Если объем разумный
                    {
                        LogMessage($"💰 {symbol}: объем метод 1 (Volume*AvgPrice) = {volume:N0} USDT");
                        return volume;
                    }
                }
                catch { /* Игнорируем ошибки этого метода */ }

                // Метод 2: Если Volume уже в USDT
                try
                {
                    // Raw volume sum, taken as already in quote units when the priced sum stayed
                    // at 1000 or below.
                    volume = candles.Sum(c => c.Volume);
                    if (volume > 1000)
                    {
                        LogMessage($"💰 {symbol}: объем метод 2 (BaseVolume) = {volume:N0}");
                        return volume;
                    }
                }
                catch { /* Игнорируем ошибки этого метода */ }

                // Метод 3: Попытка найти свойства объема в Candle объекте
                try
                {
                    // Looked up by name at runtime; the cast unboxes, so a non-decimal property
                    // value throws and this step is skipped by its catch.
                    var volumeProperty = typeof(Candle).GetProperty("QuoteVolume");
                    if (volumeProperty != null)
                    {
                        volume = candles.Sum(c => (decimal)(volumeProperty.GetValue(c) ?? 0));
                        if (volume > 1000)
                        {
                            LogMessage($"💰 {symbol}: объем метод 3 (QuoteVolume) = {volume:N0} USDT");
                            return volume;
                        }
                    }
                }
                catch { /* Игнорируем ошибки этого метода */ }

                // Метод 4: Расчет объема через разность цен (аппроксимация)
                try
                {
                    // Multiplies total volume by the average of per-candle means; on an empty list
                    // Average throws, the catch swallows it, and the method falls through to 0.
                    var avgPrice = candles.Average(c => (c.High + c.Low + c.Open + c.Close) / 4);
                    volume = candles.Sum(c => c.Volume) * avgPrice;
                    if (volume > 100)
                    {
                        LogMessage($"💰 {symbol}: объем метод 4 (расчетный) = {volume:N0} USDT");
                        return volume;
                    }
                }
                catch { /* Игнорируем ошибки этого метода */ }

                LogMessage($"💰 {symbol}: объем = 0 (все методы не дали результата)");
                return 0;
            }
            catch (Exception ex)
            {
                LogMessage($"⚠️ {symbol}: критическая ошибка расчета объема: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Refreshes at most once per 30 minutes of successful fetches: on failure the timestamp is
        /// left unchanged, so the next scan retries, and any list already loaded is kept.
        /// </summary>
        private async Task UpdateSymbolsListIfNeeded()
        {
            if (DateTime.UtcNow - _lastSymbolsUpdate > TimeSpan.FromMinutes(30))
            {
                try
                {
                    LogMessage("🔄 Обновление списка торговых пар...");
                    _allSymbols = await _client.GetSymbolsAsync();
                    _lastSymbolsUpdate = DateTime.UtcNow;
                    LogMessage($"✅ Загружено {_allSymbols.Count} торговых пар");
                }
                catch (Exception ex)
                {
                    // The default symbols are used only when no list was ever loaded; they end in
                    // USDT and so still pass FilterSymbols.
                    LogMessage($"❌ Ошибка получения символов: {ex.Message}");
                    // Если список пуст, используем базовый список
                    if (!_allSymbols.Any())
                    {
                        _allSymbols = GetDefaultSymbols();
                        LogMessage($"📋 Используется базовый список: {_allSymbols.Count} символов");
                    }
                }
            }
        }

        /// <summary>
        /// Keeps pairs whose name ends with USDT and that the settings do not exclude, preserving
        /// the cache order, which sets the order of analysis.
        /// </summary>
        private List<string> FilterSymbols(UniversalTradingSettings settings)
        {
            return _allSymbols.Where(symbol =>
                symbol.EndsWith("USDT") &&
                !settings.IsSymbolExcluded(symbol)).ToList();
        }

        private List<string> GetDefaultSymbols()
        {
            // Базовый список популярных пар
            return new List<string>
            {
                "BTC-USDT", "ETH-USDT", "BNB-USDT", "ADA-USDT", "XRP-USDT",
                "DOT-USDT", "DOGE-USDT", "UNI-USDT", "LTC-USDT", "LINK-USDT",
                "BCH-USDT", "XLM-USDT", "SOL-USDT", "MATIC-USDT", "AVAX-USDT",
                "ATOM-USDT", "ALGO-USDT", "VET-USDT", "FIL-USDT", "TRX-USDT"
            };
        }

        /// <summary>
        /// Null-conditional invoke, so logging with no subscribers does nothing.
        /// </summary>
        private void LogMessage(string message)
        {
            OnLogMessage?.Invoke(message);
        }
    }
}
