/*
 * Wraps the exchange's perpetual-swap REST API for a trading app. Public market-data calls
 * (contracts, klines, price, ticker) are sent unsigned. Account and trading calls add a
 * millisecond timestamp, sign the exact parameter text with HMAC-SHA256 in Sign, and send the API
 * key in the X-BX-APIKEY header. ThrottleRequest is awaited throughout and keeps a static
 * semaphore and last-request time shared by all instances, so throttled request starts are spaced
 * at least 200 ms apart across the process. Success is judged by the body's "code" being "0", not
 * by HTTP status. Query methods mostly throw, while order methods retry only on "try again" text
 * and return JSON strings that FormatOrderResult can summarise; composite methods chain listing,
 * cancelling and placing with fixed pauses.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BingXTrader
{
    /// <summary>
    /// Each instance holds its own credentials and HttpClient, but the throttle fields below are
    /// static, so every instance in the process shares one request schedule.
    /// </summary>
    public class BingXClient
    {
        // Глобальный статический семафор для гарантированной синхронизации всех запросов
        private static readonly SemaphoreSlim _throttleSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static and shared by every instance; it is read and written only while
        /// _throttleSemaphore is held, which keeps the spacing consistent across threads.
        /// DateTime.MinValue lets the first request pass with no delay.
        /// </summary>
        private static DateTime _lastRequestTime = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between throttled request starts, giving at most five starts per second
        /// process-wide. Retry delays and fixed pauses in other methods are added on top of this
        /// gap, not counted against it.
        /// </summary>
        private static readonly TimeSpan _minRequestInterval = TimeSpan.FromMilliseconds(200); // 5 запросов/секунду
        
        // Информация о символе для правильного округления
        public class SymbolInfo
        {
            public string Symbol { get; set; } = string.Empty;
            /// <summary>
            /// Both precisions are numbers of decimal places passed to Math.Round; 8 is also the
            /// value GetSymbolsInfoAsync uses when a contract omits the field.
            /// </summary>
            public int PricePrecision { get; set; } = 8;
            public int QuantityPrecision { get; set; } = 8;
        }
        
        /// <summary>
        /// Not readonly because UpdateApiCredentials replaces the key and secret. The key goes into
        /// the X-BX-APIKEY header of each signed request, and Sign reads the secret when it runs,
        /// so a change applies to requests built after it.
        /// </summary>
        private string _apiKey;
        private string _apiSecret;
        /// <summary>
        /// One HttpClient per instance, reused for every call. The 30-second timeout ends a stalled
        /// call with a cancellation exception. Order methods turn that exception into an error JSON
        /// string, and query methods wrap it or let it propagate.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read once per instance from an environment variable, falling back to the public host.
        /// Every path below starts with a slash, so TrimEnd('/') keeps a configured base that ends
        /// in "/" from producing a double slash.
        /// </summary>
        private readonly string baseUrl = (Environment.GetEnvironmentVariable("BINGX_API_URL") ?? "https://open-api.bingx.com").TrimEnd('/');

        /// <summary>
        /// Handlers receive the same text that LogMessage also writes to the console.
        /// </summary>
        public delegate void LogMessageDelegate(string message);
        /// <summary>
        /// Raised with the closed position's symbol, and only from ClosePositionAsync.
        /// </summary>
        public delegate void PositionClosedDelegate(string symbol);

        /// <summary>
        /// Raised synchronously from LogMessage on whatever thread runs the calling method, so a
        /// slow or throwing handler delays or breaks that API operation. Several methods log only
        /// through Console.WriteLine and never raise it.
        /// </summary>
        public event LogMessageDelegate? OnLogMessage;
        /// <summary>
        /// Fired only after a close request whose response code is "0". Nothing in this class
        /// reports positions that end on the exchange side, for example through SL/TP orders.
        /// </summary>
        public event PositionClosedDelegate? OnPositionClosed;

        /// <summary>
        /// Only stores the credentials and creates the HttpClient; no network call happens until a
        /// method runs.
        /// </summary>
        public BingXClient(string apiKey, string apiSecret)
        {
            _apiKey = apiKey;
            _apiSecret = apiSecret;
            // Only the timeout is configured and no default headers are set, so each signed
            // request adds the key header itself.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        // Добавляем конструктор без параметров для совместимости с App.xaml.cs
        public BingXClient() : this("", "")
        {
        }

        // Метод для обновления API-ключей
        public void UpdateApiCredentials(string apiKey, string apiSecret)
        {
            // Plain field writes with no locking. A request already being built may use the old
            // key or secret, while calls started afterwards use the new pair.
            _apiKey = apiKey;
            _apiSecret = apiSecret;
        }

        // Метод для ограничения частоты запросов
        private async Task ThrottleRequest()
        {
            // The semaphore stays held during Task.Delay, so concurrent callers queue and each
            // waits out its own remaining gap in turn. The HTTP call runs after the semaphore is
            // released, so requests can still overlap in flight; only their start times are
            // spaced.
            await _throttleSemaphore.WaitAsync();
            try
            {
                var timeSinceLastRequest = DateTime.UtcNow - _lastRequestTime;
                // Example: the previous start was at T and this call arrives at T+50 ms, so it
                // waits 150 ms. A call at T+250 ms passes at once.
                if (timeSinceLastRequest < _minRequestInterval)
                {
                    var delayTime = _minRequestInterval - timeSinceLastRequest;
                    await Task.Delay(delayTime);
                }
                // Stamped after any delay and while the semaphore is still held, so the next
                // caller measures from when this request was let through, not from when it asked.
                _lastRequestTime = DateTime.UtcNow;
            }
            finally
            {
                // Released in finally so that a faulted or cancelled delay never leaves the shared
                // gate closed for every other instance.
                _throttleSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the non-empty "symbol" values of the public contract list in the order the
        /// server gives them; a missing or non-array "data" yields an empty list. The request and
        /// body read sit outside the try, so transport errors propagate unwrapped, while API errors
        /// and parse failures are rethrown with the raw body appended.
        /// </summary>
        public async Task<List<string>> GetSymbolsAsync()
        {
            await ThrottleRequest();
            
            // Unsigned GET; no key header or timestamp is needed for public quote endpoints.
            var response = await _httpClient.GetAsync($"{baseUrl}/openApi/swap/v2/quote/contracts");
            var content = await response.Content.ReadAsStringAsync();

            try
            {
                var json = JObject.Parse(content);
                
                // Errors are reported in the body, so only code "0" counts as success whatever the
                // HTTP status. A body without "code" is also treated as an error.
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }
                
                var symbols = new List<string>();
                var data = json["data"] as JArray;
                
                if (data != null)
                {
                    foreach (var item in data)
                    {
                        // Entries without a symbol, or with an empty one, are skipped rather than
                        // reported.
                        string symbol = item["symbol"]?.ToString();
                        if (!string.IsNullOrEmpty(symbol))
                        {
                            symbols.Add(symbol);
                        }
                    }
                }

                return symbols;
            }
            catch (Exception ex)
            {
                // The API-error exception thrown above is caught here as well, so its final
                // message reads "Error parsing symbols: API Error: <msg>. Response: <body>".
                throw new Exception($"Error parsing symbols: {ex.Message}. Response: {content}");
            }
        }

        // Получить исторические свечи с пагинацией для получения большего количества баров
        public async Task<List<Candle>> GetHistoricalCandlesAsync(string symbol, string interval, int requiredBars)
        {
            // Pages backwards from the newest candles until requiredBars are collected or the
            // server runs out. Example with requiredBars 1200: three pages of 500 arrive, the loop
            // stops at 1500 collected, and TakeLast keeps the 1200 entries nearest the newest end.
            // A requiredBars of zero or less skips the loop and returns an empty list.
            var allCandles = new List<Candle>();
            // Page-size cap. The limit sent is the smaller of this and requiredBars, and the same
            // limit is used for every page; the short-page check below compares against it.
            const int maxCandlesPerRequest = 500; // Максимальное количество свечей за один запрос
            // Example: requiredBars 120 gives a single request for 120 candles; requiredBars 2000
            // gives requests of 500 each.
            int currentLimit = Math.Min(requiredBars, maxCandlesPerRequest);
            
            // endTime используется для пагинации назад во времени.
            // Изначально null, чтобы получить самые свежие данные.
            long? endTime = null; 

            // The loop also ends on an empty page, a page shorter than the limit, or any
            // exception, so callers can get fewer than requiredBars candles.
            while (allCandles.Count < requiredBars)
            {
                try
                {
                    await ThrottleRequest();

                    // Mark-price klines are public, so no timestamp or signature is added.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "interval", interval },
                        { "limit", currentLimit.ToString() }
                    };
                    // Only later pages carry endTime. The first request omits it so that the
                    // server returns its most recent candles.
                    if (endTime.HasValue)
                    {
                        parameters.Add("endTime", endTime.Value.ToString());
                    }

                    // Values are URL-escaped for transport. Nothing here is signed, so there is no
                    // signature text to keep in step with the URL.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/openApi/swap/v1/market/markPriceKlines?{queryString}");
                    
                    var response = await _httpClient.SendAsync(request);
                    var content = await response.Content.ReadAsStringAsync();
                    // A non-JSON body throws here and is wrapped by the catch below, which
                    // discards any pages already collected.
                    var json = JObject.Parse(content);

                    if (json["code"]?.ToString() != "0")
                    {
                        string error = json["msg"]?.ToString() ?? "Unknown error";
                        throw new Exception($"API Error: {error}");
                    }

                    var data = json["data"];
                    // An empty array or a non-array data value ends paging without an error,
                    // keeping whatever earlier pages returned.
                    if (data == null || data.Type != JTokenType.Array || !((JArray)data).Any())
                    {
                        // Нет больше свечей или данных нет совсем, выходим
                        break; 
                    }

                    var candlesArray = (JArray)data;
                    var currentBatch = new List<Candle>();

                    foreach (var item in candlesArray)
                    {
                        // Missing times become 0, and SafeParseDecimal turns missing or unparsable
                        // price and volume fields into 0, so malformed rows are kept rather than
                        // rejected.
                        var candle = new Candle
                        {
                            OpenTime = item["openTime"]?.Value<long>() ?? 0,
                            Open = SafeParseDecimal(item["open"]),
                            High = SafeParseDecimal(item["high"]),
                            Low = SafeParseDecimal(item["low"]),
                            Close = SafeParseDecimal(item["close"]),
                            Volume = SafeParseDecimal(item["volume"]),
                            CloseTime = item["closeTime"]?.Value<long>() ?? 0
                        };
                        currentBatch.Add(candle);
                    }

                    if (currentBatch.Count == 0)
                    {
                        break; // Если не пришло новых свечей, выходим
                    }

                    // Устанавливаем endTime для следующей, более старой порции
                    // Берем самое старое время открытия из полученной порции и вычитаем 1 мс
                    endTime = currentBatch.Min(c => c.OpenTime) - 1; 
                    
                    // Разворачиваем порцию и добавляем ее в начало общего списка
                    currentBatch.Reverse(); 
                    // Before this, endTime was set one millisecond below the oldest openTime in
                    // the page, taken with Min so the server's row order does not matter; for
                    // example, an oldest openTime of 1000000 gives 999999, which excludes that
                    // candle from the next page. The page is reversed and then prepended, so older
                    // pages sit ahead of newer ones.
                    allCandles.InsertRange(0, currentBatch);

                    // если получили меньше свечей, чем запросили (limit), значит, это последняя доступная порция
                    if (currentBatch.Count < currentLimit) 
                    {
                        // A short page means the server has no older candles. Example: asking for
                        // 500 and receiving 320 ends paging with those 320 already added.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Обернем ошибку для лучшей диагностики в UI
                    throw new Exception($"Ошибка при получении исторических Klines: {ex.Message}");
                }
            }
            // Возвращаем только запрошенное количество баров с конца списка
            return allCandles.TakeLast(requiredBars).ToList(); 
        }
        
        // Получить исторические свечи
        public async Task<List<Candle>> GetMarkPriceKlinesAsync(string symbol, string interval, int limit = 500)
        {
            // Single-request version of the kline fetch: one throttled GET with the given limit
            // and no endTime, returning rows in the server's order. A missing or non-array data
            // value gives an empty list. API errors and parse failures are rethrown, wrapped with
            // only the inner message and no response body.
            var candles = new List<Candle>();
            
            try
            {
                await ThrottleRequest();
                var parameters = new Dictionary<string, string>
                {
                    { "symbol", symbol },
                    { "interval", interval },
                    { "limit", limit.ToString() }
                };

                // Same parameter encoding as the paged method, but without endTime, so the server
                // picks the most recent window.
                var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/openApi/swap/v1/market/markPriceKlines?{queryString}");
                
                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(content);

                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }

                var data = json["data"];
                // Unlike the paged method, an empty array needs no special case here; the loop
                // simply adds nothing.
                if (data == null || data.Type != JTokenType.Array)
                {
                    return candles;
                }

                var candlesArray = (JArray)data;

                foreach (var item in candlesArray)
                {
                    var candle = new Candle
                    {
                        OpenTime = item["openTime"]?.Value<long>() ?? 0,
                        Open = SafeParseDecimal(item["open"]),
                        High = SafeParseDecimal(item["high"]),
                        Low = SafeParseDecimal(item["low"]),
                        Close = SafeParseDecimal(item["close"]),
                        Volume = SafeParseDecimal(item["volume"]),
                        CloseTime = item["closeTime"]?.Value<long>() ?? 0
                    };
                    candles.Add(candle);
                }

                return candles;
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка при получении Klines: {ex.Message}");
            }
        }
        
        // Вспомогательный метод для безопасного парсинга decimal из JToken
        private decimal SafeParseDecimal(JToken? token)
        {
            // Returns 0 for a missing token, a JSON null, or text that does not parse, so callers
            // cannot tell a real zero from bad data. NumberStyles.Any with the invariant culture
            // accepts "1,234.5" as 1234.5 (comma as thousands separator) and "1e-3" as 0.001. The
            // decimal point is always '.', whatever the machine's locale.
            if (token == null || token.Type == JTokenType.Null) return 0;
            
            // Converted to text first so that numbers sent as JSON strings and as JSON numbers go
            // through the same parse.
            string value = token.ToString();
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Any, 
                                System.Globalization.CultureInfo.InvariantCulture, out decimal result))
            {
                return result;
            }
            return 0;
        }

        // Вспомогательный метод для логирования сообщений
        private void LogMessage(string message)
        {
            // Every message goes both to the console and to OnLogMessage subscribers, on the
            // caller's thread.
            Console.WriteLine(message);
            OnLogMessage?.Invoke(message);
        }

        /// <summary>
        /// Signed GET whose only parameter is the timestamp, so the signature covers just
        /// "timestamp=&lt;ms&gt;". Returns data.balance.balance, or 0 when that path is missing.
        /// Transport errors propagate unwrapped because the request comes before the try, while API
        /// and parse errors are rethrown with the body attached.
        /// </summary>
        public async Task<decimal> GetUsdtBalanceAsync()
        {
            await ThrottleRequest();
            // Taken after the throttle wait, so the wait does not age the timestamp before it is
            // signed.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string queryString = $"timestamp={timestamp}";
            // Signed over exactly the text appended to the URL. Changing the order or encoding of
            // one without the other breaks the signature.
            string signature = Sign(queryString);

            var request = new HttpRequestMessage(HttpMethod.Get, 
                $"{baseUrl}/openApi/swap/v2/user/balance?{queryString}&signature={signature}");
            // Signed requests identify the account through this header; the signature alone does
            // not carry the key.
            request.Headers.Add("X-BX-APIKEY", _apiKey);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            
            try
            {
                var json = JObject.Parse(content);
                
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }
                
                // Nested lookups with ?. so that a missing data or balance object yields 0 instead
                // of throwing; a non-numeric balance still throws and is wrapped below.
                return json["data"]?["balance"]?["balance"]?.Value<decimal>() ?? 0;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting balance: {ex.Message}. Response: {content}");
            }
        }

        // Метод для размещения рыночного ордера
        public async Task<string> PlaceMarketOrderAsync(string symbol, string side, decimal usdtAmount, 
            int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Places a market order sized in USDT. Each attempt reads the last price and the
            // contract precision, converts the amount to a quantity and posts it. It retries only
            // when the message contains "try again", waiting retryDelayMs first; any other failure
            // returns at once. Success returns the raw API body and failure returns a {"error",
            // "success": false} string, so callers inspect text instead of catching.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    // Taken before the price and precision lookups, so the signed timestamp
                    // predates the POST by however long those throttled calls take.
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Has its own retry loop (three attempts). When it gives up it throws, and the
                    // catch below retries that only if the exception text contains "try again".
                    decimal currentPrice = await GetLastPriceAsync(symbol, maxRetries: 3);
                    
                    if (currentPrice <= 0)
                    {
                        throw new Exception("Цена актива не получена.");
                    }

                    // Количество округляется до точности пары (по умолчанию 6 знаков)
                    var symbolsInfo = await GetSymbolsInfoAsync();
                    // Falls back to 6 decimals when the symbol is absent, including when
                    // GetSymbolsInfoAsync failed and returned an empty map; the other order
                    // methods fall back to 8.
                    int quantityPrecision = symbolsInfo.TryGetValue(symbol, out var symbolInfo) ? symbolInfo.QuantityPrecision : 6;
                    // Math.Round uses banker's rounding by default. Example: 100 USDT at price 3
                    // with precision 2 gives 33.333… → 33.33. At price 300000 with precision 3 it
                    // gives 0.000333… → 0.000, which the check below rejects.
                    decimal quantity = Math.Round(usdtAmount / currentPrice, quantityPrecision);
                    if (quantity <= 0)
                    {
                        throw new Exception("Количество ордера получилось нулевым.");
                    }

                    // Определяем позицию (LONG для BUY, SHORT для SELL)
                    string positionSide = side == "BUY" ? "LONG" : "SHORT";

                    // Any side other than "BUY" opens a SHORT positionSide. Quantity uses
                    // invariant formatting so that the signed text always has '.' as the decimal
                    // point.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "side", side },
                        { "positionSide", positionSide },
                        { "type", "MARKET" },
                        { "quantity", quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "timestamp", timestamp.ToString() }
                    };

                    // Built without URL escaping. The signature is computed over this same string,
                    // which is then sent as the form body with the signature appended.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + kv.Value));
                    var signature = Sign(queryString);
                    // Parameters travel in a form-encoded POST body, not in the URL.
                    var content = new StringContent($"{queryString}&signature={signature}", Encoding.UTF8, "application/x-www-form-urlencoded");
                    var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v2/trade/order")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    // Throttled again right before the POST, because the price and precision
                    // lookups used the throttle for their own requests.
                    await ThrottleRequest();
                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // A non-JSON body makes Parse throw, which ends in the exception branch below.
                    var json = JObject.Parse(responseContent);

                    // Only a body code of "0" counts as placed; the HTTP status is not consulted.
                    if (json["code"]?.ToString() != "0")
                    {
                        string error = json["msg"]?.ToString() ?? "Unknown error";
                        // Retry on rate limit errors
                        if (attempts < maxRetries && error.Contains("try again"))
                        {
                            // Progress of this method goes to the console only, not to
                            // OnLogMessage.
                            Console.WriteLine($"Попытка {attempts} размещения ордера для {symbol} не удалась: {error}. Повторная попытка через {retryDelayMs}мс...");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        // JsonConvert.ToString produces a quoted, escaped JSON string, so the
                        // API's message cannot break the returned object.
                        return $"{{\"error\": {JsonConvert.ToString(error)}, \"success\": false}}";
                    }

                    return responseContent;
                }
                catch (Exception ex)
                {
                    // Exceptions (network, parse, zero price or quantity) follow the same "try
                    // again" rule. The messages thrown above for zero price and zero quantity do
                    // not contain that text, so those cases return at once.
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        Console.WriteLine($"Исключение при попытке {attempts} размещения ордера для {symbol}: {ex.Message}. Повторная попытка через {retryDelayMs}мс...");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    // Quotes are backslash-escaped and line breaks flattened so the result stays a
                    // one-line JSON object that FormatOrderResult can parse.
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false}}";
                }
            }
            
            // Reached only when maxRetries is 0 or less: continue requires attempts < maxRetries,
            // so the final attempt always returns inside the loop.
            return $"{{\"error\": \"Не удалось разместить ордер после {maxRetries} попыток\", \"success\": false}}";
        }

        // Метод для размещения ордера с триггером и автоматическими SL/TP
        public async Task<string> PlaceTriggerOrderWithSlTpAsync(string symbol, string side, string positionSide, decimal triggerPrice, decimal orderSize,
            decimal? stopLossPercent = null, decimal? takeProfitPercent = null, int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Places a TRIGGER_MARKET entry that fires when the mark price reaches triggerPrice,
            // with optional stopLoss and takeProfit objects attached to the same request. Quantity
            // is orderSize USDT divided by the trigger price, not by the current price. Success
            // and final API failure both return the raw API body, so callers must read its "code";
            // exceptions return a wrapper with code "EXCEPTION".
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    // An attempt passes the throttle here and again inside GetLastPriceAsync and
                    // GetSymbolsInfoAsync. The POST below follows the last lookup without a
                    // further wait.
                    await ThrottleRequest();

                    // Проверяем, что текущая цена актива доступна
                    var currentPrice = await GetLastPriceAsync(symbol, maxRetries: 3);
                    // The current price only decides whether the attempt goes ahead. Sizing and
                    // the SL/TP prices are derived from triggerPrice.
                    if (currentPrice <= 0)
                    {
                        throw new Exception("Не удалось получить текущую цену актива");
                    }

                    // Получаем информацию о символе для правильного округления
                    var symbolsInfo = await GetSymbolsInfoAsync();
                    // Defaults of 8 decimals apply when the contract list lacks the symbol or
                    // could not be fetched.
                    var pricePrecision = 8; // По умолчанию
                    var quantityPrecision = 8; // По умолчанию
                    
                    if (symbolsInfo.TryGetValue(symbol, out var symbolInfo))
                    {
                        pricePrecision = symbolInfo.PricePrecision;
                        quantityPrecision = symbolInfo.QuantityPrecision;
                    }

                    // Рассчитываем размер позиции на основе суммы в USDT и триггерной цены
                    decimal quantity = Math.Round(orderSize / triggerPrice, quantityPrecision);
                    
                    // Правильно округляем триггерную цену согласно точности символа
                    decimal roundedTriggerPrice = Math.Round(triggerPrice, pricePrecision);

                    // Получаем текущий timestamp (обязательный параметр)
                    var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // GTC keeps the trigger order open until it fires or is cancelled, and
                    // MARK_PRICE makes the trigger compare against the mark price. A triggerPrice
                    // of 0 makes the quantity division above throw, which ends in the EXCEPTION
                    // wrapper.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "side", side }, // BUY или SELL - направление сделки
                        { "positionSide", positionSide }, // LONG или SHORT - сторона позиции  
                        { "type", "TRIGGER_MARKET" }, // Формат триггерного ордера
                        { "quantity", quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "stopPrice", roundedTriggerPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) }, // Триггерная цена
                        { "workingType", "MARK_PRICE" }, // Триггер по маркированной цене
                        { "timeInForce", "GTC" }, // Good Till Cancel
                        { "timestamp", ts.ToString() }
                    };

                    // Добавляем SL/TP в основной триггерный ордер
                    if (stopLossPercent.HasValue && stopLossPercent.Value > 0)
                    {
                        // Computed from the unrounded triggerPrice and rounded afterwards.
                        // Example: LONG with trigger 50000 and 2% gives 50000 × 0.98 = 49000;
                        // SHORT gives 51000. Any positionSide other than "LONG" takes the SHORT
                        // branch.
                        decimal stopPrice;
                        if (positionSide == "LONG")
                        {
                            // Для LONG: SL ниже триггерной цены
                            stopPrice = triggerPrice * (1 - stopLossPercent.Value / 100);
                        }
                        else // SHORT
                        {
                            // Для SHORT: SL выше триггерной цены
                            stopPrice = triggerPrice * (1 + stopLossPercent.Value / 100);
                        }
                        stopPrice = Math.Round(stopPrice, pricePrecision);
                        // The attached stop is a JSON object passed as one parameter value, with
                        // stopPrice written as a bare invariant number. It is URL-escaped later
                        // together with the other values.
                        var slOrder = "{\"type\":\"STOP_MARKET\",\"stopPrice\":" + stopPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"workingType\":\"MARK_PRICE\"}";
                        parameters.Add("stopLoss", slOrder);
                        // The F5 format only affects the log text; the value sent keeps
                        // pricePrecision decimals.
                        LogMessage($"🛡️ Добавлен автоматический SL к триггеру: {stopPrice:F5} ({stopLossPercent.Value}%)");
                    }
                    if (takeProfitPercent.HasValue && takeProfitPercent.Value > 0)
                    {
                        decimal takeProfitPrice;
                        // Example: LONG with trigger 50000 and 5% gives 52500; SHORT gives 47500.
                        // An absent, zero or negative percentage attaches nothing.
                        if (positionSide == "LONG")
                        {
                            // Для LONG: TP выше триггерной цены
                            takeProfitPrice = triggerPrice * (1 + takeProfitPercent.Value / 100);
                        }
                        else // SHORT
                        {
                            // Для SHORT: TP ниже триггерной цены
                            takeProfitPrice = triggerPrice * (1 - takeProfitPercent.Value / 100);
                        }
                        takeProfitPrice = Math.Round(takeProfitPrice, pricePrecision);
                        // Same shape as the stop-loss object with type TAKE_PROFIT_MARKET. Both
                        // objects use the mark price as their working price.
                        var tpOrder = "{\"type\":\"TAKE_PROFIT_MARKET\",\"stopPrice\":" + takeProfitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"workingType\":\"MARK_PRICE\"}";
                        parameters.Add("takeProfit", tpOrder);
                        LogMessage($"🎯 Добавлен автоматический TP к триггеру: {takeProfitPrice:F5} ({takeProfitPercent.Value}%)");
                    }

                    // Подробное логирование переданных параметров
                    LogMessage($"🎯 Создание улучшенного триггерного ордера для {symbol}:");
                    LogMessage($"   - side: {side}");
                    LogMessage($"   - positionSide: {positionSide}");
                    LogMessage($"   - type: TRIGGER_MARKET");
                    LogMessage($"   - quantity: {quantity}");
                    LogMessage($"   - triggerPrice: {roundedTriggerPrice}");
                    LogMessage($"   - orderSize: {orderSize} USDT");
                    LogMessage($"   - stopLoss: {(stopLossPercent.HasValue ? $"{stopLossPercent.Value}%" : "нет")}");
                    LogMessage($"   - takeProfit: {(takeProfitPercent.HasValue ? $"{takeProfitPercent.Value}%" : "нет")}");

                    // Values are URL-escaped before signing, so the signature covers the escaped
                    // text that is actually sent. Escaping matters here because the SL/TP values
                    // contain braces, quotes and colons.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    var signature = Sign(queryString);
                    var signedQueryString = $"{queryString}&signature={signature}";

                    // The signed query text doubles as the form body; body and signature must come
                    // from the same string.
                    var content = new StringContent(signedQueryString, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v2/trade/order")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    // No throttle call sits directly before this POST.
                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // Расширенное логирование ответа API БЕЗ сокращений
                    LogMessage($"📥 Ответ триггерного ордера с SL/TP API: {responseContent}");

                    // A non-JSON body throws here and is handled by the catch below.
                    var json = JObject.Parse(responseContent);
                    string code = json["code"]?.ToString() ?? "";
                    string message = json["msg"]?.ToString() ?? "";
                    
                    // code defaults to "" when the body has none, so such a body counts as a
                    // failure.
                    if (code != "0")
                    {
                        if (attempts < maxRetries && message.Contains("try again"))
                        {
                            LogMessage($"⚠️ Попытка {attempts} триггерного ордера с SL/TP не удалась: Код {code}, {message}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        LogMessage($"❌ Финальная ошибка триггерного ордера с SL/TP: Код {code}, {message}");
                        // Final API failures come back as the raw body, so callers see the
                        // exchange's own code and msg instead of the success:false wrapper used by
                        // the market-order methods.
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                    else
                    {
                        LogMessage($"✅ Триггерный ордер с SL/TP успешно создан для {symbol} {positionSide}: код {code}");
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are retried under the same "try again" text rule as API messages.
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"⚠️ Исключение при попытке {attempts} триггерного ордера с SL/TP: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    LogMessage($"❌ Критическое исключение триггерного ордера с SL/TP: {ex.Message}");
                    // The extra "code" field lets callers tell local exceptions apart from API
                    // rejections, which carry the exchange's own code.
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false, \"code\": \"EXCEPTION\"}}";
                }
            }

            // As in the other retry loops, only a maxRetries of 0 or less reaches this line.
            return $"{{\"error\": \"Не удалось установить триггерный ордер с SL/TP после {maxRetries} попыток\", \"success\": false, \"code\": \"MAX_RETRIES_EXCEEDED\"}}";
        }

        // Метод для размещения ордера с триггером (БАЗОВЫЙ - без автоматического SL/TP)
        public async Task<string> PlaceTriggerOrderAsync(string symbol, string side, string positionSide, decimal triggerPrice, decimal orderSize,
            int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Same flow, sizing and return contract as PlaceTriggerOrderWithSlTpAsync, but without
            // the attached stopLoss and takeProfit parameters. Sizing, rounding and retry changes
            // usually need to be made in both.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    await ThrottleRequest();

                    // Проверяем, что текущая цена актива доступна
                    var currentPrice = await GetLastPriceAsync(symbol, maxRetries: 3);
                    if (currentPrice <= 0)
                    {
                        throw new Exception("Не удалось получить текущую цену актива");
                    }

                    // Получаем информацию о символе для правильного округления
                    var symbolsInfo = await GetSymbolsInfoAsync();
                    var pricePrecision = 8; // По умолчанию
                    var quantityPrecision = 8; // По умолчанию
                    
                    if (symbolsInfo.TryGetValue(symbol, out var symbolInfo))
                    {
                        pricePrecision = symbolInfo.PricePrecision;
                        quantityPrecision = symbolInfo.QuantityPrecision;
                    }

                    // Рассчитываем размер позиции на основе суммы в USDT и триггерной цены
                    decimal quantity = Math.Round(orderSize / triggerPrice, quantityPrecision);
                    
                    // Правильно округляем триггерную цену согласно точности символа
                    decimal roundedTriggerPrice = Math.Round(triggerPrice, pricePrecision);

                    // Получаем текущий timestamp (обязательный параметр)
                    var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // Matches the SL/TP variant key for key except for the two optional keys, so
                    // the signed string differs only by their absence.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "side", side }, // BUY или SELL - направление сделки
                        { "positionSide", positionSide }, // LONG или SHORT - сторона позиции  
                        { "type", "TRIGGER_MARKET" }, // Формат триггерного ордера
                        { "quantity", quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "stopPrice", roundedTriggerPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) }, // Триггерная цена
                        { "workingType", "MARK_PRICE" }, // Триггер по маркированной цене
                        { "timeInForce", "GTC" }, // Good Till Cancel
                        { "timestamp", ts.ToString() }
                    };

                    // Подробное логирование переданных параметров
                    LogMessage($"🎯 Создание триггерного ордера для {symbol}:");
                    LogMessage($"   - side: {side}");
                    LogMessage($"   - positionSide: {positionSide}");
                    LogMessage($"   - type: TRIGGER_MARKET");
                    LogMessage($"   - quantity: {quantity}");
                    LogMessage($"   - triggerPrice: {roundedTriggerPrice}");
                    LogMessage($"   - orderSize: {orderSize} USDT");

                    // Escaped and then signed, as in the SL/TP variant, so the body and the signed
                    // text are identical.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    var signature = Sign(queryString);
                    var signedQueryString = $"{queryString}&signature={signature}";

                    var content = new StringContent(signedQueryString, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v2/trade/order")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    // Not throttled immediately before sending; the throttle waits happened during
                    // this attempt's lookups.
                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // Расширенное логирование ответа API
                    LogMessage($"📥 Ответ триггерного ордера API: {responseContent}");

                    var json = JObject.Parse(responseContent);
                    string code = json["code"]?.ToString() ?? "";
                    string message = json["msg"]?.ToString() ?? "";
                    
                    // Only messages containing "try again" are repeated, after retryDelayMs; every
                    // other code returns the body at once.
                    if (code != "0")
                    {
                        if (attempts < maxRetries && message.Contains("try again"))
                        {
                            LogMessage($"⚠️ Попытка {attempts} триггерного ордера не удалась: Код {code}, {message}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        LogMessage($"❌ Финальная ошибка триггерного ордера: Код {code}, {message}");
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                    else
                    {
                        LogMessage($"✅ Триггерный ордер успешно создан для {symbol} {positionSide}: код {code}");
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                }
                catch (Exception ex)
                {
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"⚠️ Исключение при попытке {attempts} триггерного ордера: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    LogMessage($"❌ Критическое исключение триггерного ордера: {ex.Message}");
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false, \"code\": \"EXCEPTION\"}}";
                }
            }

            return $"{{\"error\": \"Не удалось установить триггерный ордер после {maxRetries} попыток\", \"success\": false, \"code\": \"MAX_RETRIES_EXCEEDED\"}}";
        }

        // Получить все активные ордера по символу
        public async Task<List<Order>> GetOpenOrdersBySymbolAsync(string symbol)
        {
            // Lists the open orders for one symbol through a signed GET and maps each entry of
            // data.orders to an Order. A missing data object or orders array yields an empty list.
            // Entries that fail to convert are logged and skipped. API errors and transport
            // failures are logged and rethrown to the caller.
            try
            {
                await ThrottleRequest();
                
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The symbol appears unescaped in both the signed text and the URL, so the two
                // match character for character.
                string body = $"symbol={symbol}&timestamp={timestamp}";
                string signature = Sign(body);
                
                var request = new HttpRequestMessage(HttpMethod.Get, 
                    $"{baseUrl}/openApi/swap/v2/trade/openOrders?{body}&signature={signature}");
                request.Headers.Add("X-BX-APIKEY", _apiKey);
                
                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                // The full response is logged on every call, which can be long for symbols with
                // many orders.
                LogMessage($"🔍 Ответ openOrders для {symbol}: {responseContent}");
                
                var orders = new List<Order>();
                var json = JObject.Parse(responseContent);
                
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    LogMessage($"❌ Ошибка получения ордеров для {symbol}: {error}");
                    throw new Exception($"API Error: {error}");
                }
                
                // This endpoint nests the list under data.orders rather than returning an array in
                // data.
                var data = json["data"] as JObject;
                if (data == null)
                {
                    LogMessage($"⚠️ API вернул null данные для ордеров {symbol}");
                    return orders;
                }
                
                var ordersArray = data["orders"] as JArray;
                if (ordersArray == null)
                {
                    LogMessage($"⚠️ API не содержит массив orders для {symbol}");
                    return orders;
                }
                
                // This count is before conversion; entries that fail below are not included in the
                // final count.
                LogMessage($"📊 API вернул {ordersArray.Count} ордеров для {symbol}");
                
                foreach (var item in ordersArray)
                {
                    try
                    {
                        // Правильная обработка времени (BingX может возвращать updateTime вместо time)
                        long timeValue = item["time"]?.Value<long>() ?? 
                                       item["updateTime"]?.Value<long>() ?? 
                                       DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Time falls back from "time" to "updateTime" to the current moment, so
                        // orders with neither appear as created now.
                        // FromUnixTimeMilliseconds(...).DateTime gives the UTC clock value with an
                        // unspecified Kind, not local time.
                        DateTime orderTime = DateTimeOffset.FromUnixTimeMilliseconds(timeValue).DateTime;
                        
                        // Правильное определение цены ордера (сначала stopPrice для условных ордеров, потом price)
                        decimal price = 0;
                        // Conditional orders are priced by a positive stopPrice and plain orders
                        // by a positive price; an order with neither stays at 0. Example:
                        // stopPrice 0 and price 25.5 give 25.5.
                        if (item["stopPrice"] != null && 
                            item["stopPrice"].Type != JTokenType.Null && 
                            item["stopPrice"].Value<decimal>() > 0)
                        {
                            price = item["stopPrice"].Value<decimal>();
                        }
                        else if (item["price"] != null && 
                                item["price"].Type != JTokenType.Null && 
                                item["price"].Value<decimal>() > 0)
                        {
                            price = item["price"].Value<decimal>();
                        }
                        
                        // Quantity comes from origQty, and Side and PositionSide are kept as the
                        // API's text, which GetStopLossTakeProfitOrdersAsync later compares
                        // exactly.
                        var order = new Order
                        {
                            Symbol = item["symbol"]?.ToString() ?? string.Empty,
                            OrderId = item["orderId"]?.ToString() ?? string.Empty,
                            Side = item["side"]?.ToString() ?? string.Empty,
                            PositionSide = item["positionSide"]?.ToString() ?? string.Empty,
                            Type = item["type"]?.ToString() ?? string.Empty,
                            Price = price,
                            Quantity = item["origQty"]?.Value<decimal>() ?? 0,
                            Status = item["status"]?.ToString() ?? string.Empty,
                            CreateTime = orderTime
                        };
                        orders.Add(order);
                    }
                    catch (Exception ex)
                    {
                        // A malformed entry drops only that order; the rest of the list is still
                        // returned.
                        LogMessage($"❌ Ошибка обработки ордера для {symbol}: {ex.Message}");
                    }
                }
                
                LogMessage($"✅ Обработано {orders.Count} ордеров для {symbol}");
                return orders;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка при получении ордеров для {symbol}: {ex.Message}");
                // Rethrown after logging, so CancelAllOrdersBySymbolAsync's outer catch turns a
                // listing failure into success:false.
                throw;
            }
        }
        
        // Отменить все ордера по символу
        public async Task<string> CancelAllOrdersBySymbolAsync(string symbol)
        {
            // Cancels open orders one at a time by id instead of using the bulk endpoint, so each
            // cancellation is retried and logged on its own. Returns success:true whenever the
            // listing worked, even if every cancellation failed; the counts carry the outcome.
            // Example: 4 orders with 3 cancelled and 1 rejected give canceledCount 3 and
            // errorCount 1.
            try
            {
                LogMessage($"🗑️ Начало отмены всех ордеров для {symbol}");
                
                // 1. Получаем все активные ордера по символу
                var orders = await GetOpenOrdersBySymbolAsync(symbol);
                
                // No open orders is reported as success with canceledCount 0, not as an error.
                if (!orders.Any())
                {
                    LogMessage($"ℹ️ Нет ордеров для отмены для {symbol}");
                    return "{\"success\": true, \"message\": \"Нет ордеров для отмены\", \"canceledCount\": 0}";
                }
                
                LogMessage($"📋 Найдено {orders.Count} ордеров для отмены для {symbol}");
                
                // Counters for the summary; an order goes to errorCount on a non-"0" code or on an
                // exception.
                int canceledCount = 0;
                int errorCount = 0;
                
                // 2. Отменяем каждый ордер по отдельности с задержкой
                foreach (var order in orders)
                {
                    try
                    {
                        LogMessage($"❌ Отмена ордера {order.OrderId} типа {order.Type} для {symbol}");
                        
                        // CancelOrderAsync does not throw for API rejections. It returns either
                        // the raw body with code "0" or a wrapper whose code is the exchange's or
                        // absent, which the check below counts as an error.
                        var cancelResult = await CancelOrderAsync(symbol, order.OrderId);
                        var cancelJson = JObject.Parse(cancelResult);
                        
                        // Only the exact string "0" counts; a wrapper without a code field gives
                        // null and is counted as an error.
                        if (cancelJson["code"]?.ToString() == "0")
                        {
                            canceledCount++;
                            LogMessage($"✅ Ордер {order.OrderId} успешно отменен");
                        }
                        else
                        {
                            errorCount++;
                            string error = cancelJson["msg"]?.ToString() ?? "Unknown error";
                            LogMessage($"❌ Ошибка отмены ордера {order.OrderId}: {error}");
                        }
                        
                        // Пауза между отменами для избежания rate limit
                        await Task.Delay(300);
                    }
                    catch (Exception ex)
                    {
                        // An exception skips the 300 ms pause placed after each parsed result, so
                        // the next cancel waits only for the throttle gap.
                        errorCount++;
                        LogMessage($"❌ Исключение при отмене ордера {order.OrderId}: {ex.Message}");
                    }
                }
                
                // Summary text shown in the log and embedded in the returned JSON.
                string result = $"Отменено {canceledCount} из {orders.Count} ордеров для {symbol}. Ошибок: {errorCount}";
                LogMessage($"📊 {result}");
                
                return $"{{\"success\": true, \"message\": \"{result}\", \"canceledCount\": {canceledCount}, \"errorCount\": {errorCount}}}";
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Критическая ошибка при отмене ордеров для {symbol}: {ex.Message}");
                return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"")}\", \"success\": false}}";
            }
        }
        
        // Метод для размещения стоп-лосса для позиции
        public async Task<string> PlaceStopLossOrderAsync(string symbol, string positionSide, decimal stopPrice, 
            int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Places a STOP_MARKET close order for an existing position. It looks up the live
            // position, sizes the order to the position's full absolute quantity and sets
            // closePosition=true. A missing or zero position returns POSITION_NOT_FOUND at once,
            // without retrying. Success and final API failure both return the raw body, so callers
            // such as UpdateStopLossTakeProfitAsync parse its code.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    await ThrottleRequest();

                    // 1. Получаем информацию о текущей позиции
                    var position = await GetPositionDetailsAsync(symbol, positionSide);
                    // GetPositionDetailsAsync returns null when no non-zero position matches
                    // symbol and side. It throws on API errors, and the catch below retries those
                    // only for "try again" text.
                    if (position == null || position.Quantity == 0)
                    {
                        LogMessage($"❌ Позиция {positionSide} для {symbol} не найдена или имеет нулевой размер");
                        return $"{{\"error\": \"Позиция не найдена или имеет нулевой размер\", \"success\": false, \"code\": \"POSITION_NOT_FOUND\"}}";
                    }
                    
                    // 1.5. Получаем информацию о символе для правильного округления
                    var symbolsInfo = await GetSymbolsInfoAsync();
                    // Defaults of 8 decimals apply when the symbol is missing from the contract
                    // list or the list could not be fetched.
                    var pricePrecision = 8; // По умолчанию
                    var quantityPrecision = 8; // По умолчанию
                    
                    if (symbolsInfo.TryGetValue(symbol, out var symbolInfo))
                    {
                        pricePrecision = symbolInfo.PricePrecision;
                        quantityPrecision = symbolInfo.QuantityPrecision;
                    }
                    
                    // Правильно округляем значения
                    stopPrice = Math.Round(stopPrice, pricePrecision);
                    // Example: a position of 0.123456789 at precision 4 gives 0.1235. The stop
                    // price above is rounded the same way with pricePrecision.
                    decimal quantity = Math.Round(Math.Abs(position.Quantity), quantityPrecision);
                    
                    // 2. Создаем стоп-лосс ордер
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // Для LONG позиции используем SELL, для SHORT позиции - BUY
                    string orderSide = positionSide == "LONG" ? "SELL" : "BUY";
                    
                    // The closing side is the opposite of the position: LONG closes with SELL,
                    // anything else with BUY. positionSide stays the position's own side so the
                    // order applies to that position.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "side", orderSide },
                        { "positionSide", positionSide },
                        { "type", "STOP_MARKET" },
                        { "quantity", quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "stopPrice", stopPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "workingType", "MARK_PRICE" },
                        { "timeInForce", "GTC" },
                        { "closePosition", "true" },
                        { "timestamp", timestamp.ToString() }
                    };
                    
                    // Подробное логирование параметров для диагностики
                    LogMessage($"📤 Параметры SL ордера для {symbol} {positionSide}:");
                    LogMessage($"   - symbol: {symbol}");
                    LogMessage($"   - side: {orderSide}");
                    LogMessage($"   - positionSide: {positionSide}");
                    LogMessage($"   - type: STOP_MARKET");
                    LogMessage($"   - quantity: {quantity}");
                    LogMessage($"   - stopPrice: {stopPrice}");
                    LogMessage($"   - closePosition: true");
                    
                    // Escaped and signed the same way as the trigger orders. The query logged
                    // below leaves out the signature.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    var signature = Sign(queryString);
                    
                    LogMessage($"🔍 Запрос SL ордера: {queryString}");
                    
                    // The signature is appended after the signed text, so it is not part of what
                    // it signs.
                    var content = new StringContent(queryString + "&signature=" + signature, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v2/trade/order")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // Полное логирование ответа API для диагностики
                    LogMessage($"📥 Полный ответ SL API: {responseContent}");

                    var json = JObject.Parse(responseContent);
                    string code = json["code"]?.ToString() ?? "";
                    string message = json["msg"]?.ToString() ?? "";
                    
                    if (code != "0")
                    {
                        if (attempts < maxRetries && message.Contains("try again"))
                        {
                            LogMessage($"⚠️ Попытка {attempts} SL ордера не удалась: Код {code}, {message}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        LogMessage($"❌ Финальная ошибка SL ордера: Код {code}, {message}");
                        // The raw body is returned for callers to parse. The POSITION_NOT_FOUND
                        // and EXCEPTION wrappers carry codes other than "0", so a caller that
                        // checks code == "0" treats them as failures too.
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                    else
                    {
                        LogMessage($"✅ SL ордер успешно создан для {symbol} {positionSide}: код {code}");
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                }
                catch (Exception ex)
                {
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"⚠️ Исключение при попытке {attempts} SL ордера: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    LogMessage($"❌ Критическое исключение SL ордера: {ex.Message}");
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false, \"code\": \"EXCEPTION\"}}";
                }
            }
            
            // Reached only when maxRetries is 0 or less.
            return $"{{\"error\": \"Не удалось установить стоп-лосс после {maxRetries} попыток\", \"success\": false, \"code\": \"MAX_RETRIES_EXCEEDED\"}}";
        }
        
        // Метод для размещения тейк-профита для позиции
        public async Task<string> PlaceTakeProfitOrderAsync(string symbol, string positionSide, decimal takeProfitPrice, 
            int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Mirror of PlaceStopLossOrderAsync with type TAKE_PROFIT_MARKET. The closing side,
            // full-position quantity, closePosition flag, retries and return contract are the
            // same, so changes to one usually belong in both.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    await ThrottleRequest();

                    // 1. Получаем информацию о текущей позиции
                    var position = await GetPositionDetailsAsync(symbol, positionSide);
                    // As for the stop-loss, a missing or empty position ends the call with
                    // POSITION_NOT_FOUND and no retry.
                    if (position == null || position.Quantity == 0)
                    {
                        LogMessage($"❌ Позиция {positionSide} для {symbol} не найдена или имеет нулевой размер");
                        return $"{{\"error\": \"Позиция не найдена или имеет нулевой размер\", \"success\": false, \"code\": \"POSITION_NOT_FOUND\"}}";
                    }
                    
                    // 1.5. Получаем информацию о символе для правильного округления
                    var symbolsInfo = await GetSymbolsInfoAsync();
                    var pricePrecision = 8; // По умолчанию
                    var quantityPrecision = 8; // По умолчанию
                    
                    if (symbolsInfo.TryGetValue(symbol, out var symbolInfo))
                    {
                        pricePrecision = symbolInfo.PricePrecision;
                        quantityPrecision = symbolInfo.QuantityPrecision;
                    }
                    
                    // Правильно округляем значения
                    takeProfitPrice = Math.Round(takeProfitPrice, pricePrecision);
                    // Uses the live position's size at the moment of placing, not any size the
                    // caller may have in mind.
                    decimal quantity = Math.Round(Math.Abs(position.Quantity), quantityPrecision);
                    
                    // 2. Создаем тейк-профит ордер
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // Для LONG позиции используем SELL, для SHORT позиции - BUY
                    string orderSide = positionSide == "LONG" ? "SELL" : "BUY";
                    
                    // Differs from the stop-loss request only in the type value and in which price
                    // is sent as stopPrice.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "side", orderSide },
                        { "positionSide", positionSide },
                        { "type", "TAKE_PROFIT_MARKET" },
                        { "quantity", quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "stopPrice", takeProfitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "workingType", "MARK_PRICE" },
                        { "timeInForce", "GTC" },
                        { "closePosition", "true" },
                        { "timestamp", timestamp.ToString() }
                    };
                    
                    // Подробное логирование параметров для диагностики
                    LogMessage($"📤 Параметры TP ордера для {symbol} {positionSide}:");
                    LogMessage($"   - symbol: {symbol}");
                    LogMessage($"   - side: {orderSide}");
                    LogMessage($"   - positionSide: {positionSide}");
                    LogMessage($"   - type: TAKE_PROFIT_MARKET");
                    LogMessage($"   - quantity: {quantity}");
                    LogMessage($"   - stopPrice: {takeProfitPrice}");
                    LogMessage($"   - closePosition: true");
                    
                    // Escaping before signing keeps the body and the signed text identical.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    var signature = Sign(queryString);
                    
                    LogMessage($"🔍 Запрос TP ордера: {queryString}");
                    
                    var content = new StringContent(queryString + "&signature=" + signature, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v2/trade/order")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // Полное логирование ответа API для диагностики
                    LogMessage($"📥 Полный ответ TP API: {responseContent}");

                    var json = JObject.Parse(responseContent);
                    string code = json["code"]?.ToString() ?? "";
                    string message = json["msg"]?.ToString() ?? "";
                    
                    if (code != "0")
                    {
                        if (attempts < maxRetries && message.Contains("try again"))
                        {
                            LogMessage($"⚠️ Попытка {attempts} TP ордера не удалась: Код {code}, {message}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        LogMessage($"❌ Финальная ошибка TP ордера: Код {code}, {message}");
                        // Raw body returned as-is; UpdateStopLossTakeProfitAsync reads its code
                        // and data.order.orderId.
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                    else
                    {
                        LogMessage($"✅ TP ордер успешно создан для {symbol} {positionSide}: код {code}");
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                }
                catch (Exception ex)
                {
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"⚠️ Исключение при попытке {attempts} TP ордера: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    LogMessage($"❌ Критическое исключение TP ордера: {ex.Message}");
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false, \"code\": \"EXCEPTION\"}}";
                }
            }
            
            return $"{{\"error\": \"Не удалось установить тейк-профит после {maxRetries} попыток\", \"success\": false, \"code\": \"MAX_RETRIES_EXCEEDED\"}}";
        }
        
        // Метод отмены ордера с подробным логированием
        public async Task<string> CancelOrderAsync(string symbol, string orderId, int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Cancels one order by id with a signed DELETE whose parameters and signature travel
            // in the URL. Success returns the raw body with code "0". An API rejection returns a
            // wrapper carrying the exchange's msg and code, and an exception returns a wrapper
            // without a code. Both bulk helpers rely on that code field to count outcomes.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    // Every attempt, including retries, passes the throttle before its timestamp
                    // is taken.
                    await ThrottleRequest();

                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // Формируем параметры запроса
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "orderId", orderId },
                        { "timestamp", timestamp.ToString() }
                    };
                    
                    // No URL escaping: symbol and order id are placed in the URL exactly as they
                    // are signed, so URL and signature agree.
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + kv.Value));
                    var signature = Sign(queryString);
                    
                    // Добавляем signature в конец строки запроса
                    var deleteUrl = $"{baseUrl}/openApi/swap/v2/trade/order?{queryString}&signature={signature}";
                    
                    // The logged line includes the full signed query as sent.
                    LogMessage($"🔍 Запрос отмены ордера {orderId}: {queryString}&signature={signature}");
                    
                    // DELETE with no body; everything the server needs is in the query string
                    // built above.
                    var request = new HttpRequestMessage(HttpMethod.Delete, deleteUrl);
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // ПОЛНОЕ ЛОГИРОВАНИЕ ОТВЕТА API
                    LogMessage($"🔍 Полный ответ отмены ордера {orderId}: {responseContent}");
                    
                    var json = JObject.Parse(responseContent);
                    
                    // ПРОВЕРКА КОДА ОТВЕТА API
                    string code = json["code"]?.ToString() ?? "unknown";
                    // Missing fields default to "unknown" and "No message", so a body without a
                    // code counts as a failure and is not retried.
                    string message = json["msg"]?.ToString() ?? "No message";
                    
                    LogMessage($"🔍 Детализация ответа отмены {orderId}: код='{code}', сообщение='{message}'");
                    
                    if (code != "0")
                    {
                        if (attempts < maxRetries && message.Contains("try again"))
                        {
                            LogMessage($"⚠️ Попытка {attempts} отмены ордера {orderId} не удалась: Код {code}, {message}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        LogMessage($"❌ Финальная ошибка отмены ордера {orderId}: Код {code}, {message}");
                        // The wrapper keeps the API code so callers can log it, and
                        // JsonConvert.ToString escapes the message.
                        return $"{{\"error\": {JsonConvert.ToString(message)}, \"success\": false, \"code\": \"{code}\"}}";
                    }
                    else
                    {
                        LogMessage($"✅ Ордер {orderId} ({symbol}) успешно отменен - код ответа: {code}");
                        // Only the success path returns the exchange's body untouched.
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                }
                catch (Exception ex)
                {
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"⚠️ Исключение при попытке {attempts} отмены ордера {orderId}: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    LogMessage($"❌ Критическое исключение при отмене ордера {orderId}: {ex.Message}");
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false}}";
                }
            }
            
            return $"{{\"error\": \"Не удалось отменить ордер {orderId} после {maxRetries} попыток\", \"success\": false}}";
        }

        
        // Метод для получения всех активных ордеров для стоп-лосса и тейк-профита для конкретного символа
        public async Task<List<Order>> GetStopLossTakeProfitOrdersAsync(string symbol, string positionSide)
        {
            // Fetches the open orders of every symbol (GetOpenOrdersAsync takes no symbol) and
            // filters them locally by symbol, positionSide and type. Any type containing "STOP" or
            // "PROFIT" matches, which already covers the four exact names listed; TRIGGER_MARKET
            // entries do not match. Errors are logged and rethrown.
            try
            {
                LogMessage($"🔍 Поиск SL/TP ордеров для {symbol} {positionSide}");
                
                // Получаем все открытые ордера
                var openOrders = await GetOpenOrdersAsync();
                // Every order on the account is logged, one line each, on every call.
                LogMessage($"📊 Всего получено открытых ордеров: {openOrders.Count}");
                
                // Логируем все ордера для диагностики
                foreach (var order in openOrders)
                {
                    LogMessage($"   📋 Ордер: {order.Symbol} {order.PositionSide} {order.Type} {order.Side} Price:{order.Price} Status:{order.Status}");
                }
                
                // Фильтруем ордера по символу, стороне позиции и типу
                var slTpOrders = openOrders
                    .Where(o => o.Symbol == symbol && 
                                o.PositionSide == positionSide && 
                                (o.Type == "STOP_MARKET" || o.Type == "TAKE_PROFIT_MARKET" ||
                                 o.Type == "STOP" || o.Type == "TAKE_PROFIT" || o.Type.Contains("STOP") || o.Type.Contains("PROFIT")))
                    .ToList();
                
                LogMessage($"📋 Найдено {slTpOrders.Count} SL/TP ордеров для {symbol} {positionSide}:");
                foreach (var order in slTpOrders)
                {
                    LogMessage($"   ✅ SL/TP ордер: OrderId={order.OrderId}, Type={order.Type}, Price={order.Price}, Status={order.Status}, Side={order.Side}");
                }

                // Returned in the server's order; UpdateStopLossTakeProfitAsync cancels them in
                // that order.
                return slTpOrders;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка получения SL/TP ордеров для {symbol} {positionSide}: {ex.Message}");
                throw;
            }
        }

        // Метод для массовой отмены ордеров по типу или символу
        public async Task<string> CancelAllOrdersAsync(string symbol, string? orderType = null,
            int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Bulk cancel through the allOpenOrders endpoint, sent as a DELETE with a form body
            // and optionally narrowed by order type. It retries on "try again". Success returns
            // the raw body and failures return a success:false wrapper.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    await ThrottleRequest();

                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // Symbol and timestamp are required; the type filter below is optional.
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "timestamp", timestamp.ToString() }
                    };
                    
                    // Добавляем тип ордера, если указан
                    if (!string.IsNullOrEmpty(orderType))
                    {
                        // With no type given, all open orders for the symbol fall under the
                        // request.
                        parameters.Add("type", orderType);
                    }
                    
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    var signature = Sign(queryString);
                    
                    LogMessage($"🔍 Запрос массовой отмены ордеров для {symbol}: {queryString}");
                    
                    // Сигнатура передается в теле запроса вместе с параметрами
                    var content = new StringContent(queryString + "&signature=" + signature, Encoding.UTF8, "application/x-www-form-urlencoded");
                    
                    // DELETE with a body: parameters and signature travel in the form body rather
                    // than the URL, unlike CancelOrderAsync.
                    var request = new HttpRequestMessage(HttpMethod.Delete, $"{baseUrl}/openApi/swap/v2/trade/allOpenOrders")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    // ПОЛНОЕ ЛОГИРОВАНИЕ ОТВЕТА API
                    LogMessage($"🔍 Полный ответ массовой отмены ордеров: {responseContent}");

                    // A non-JSON body throws here and falls to the exception branch, where only
                    // "try again" text is retried.
                    var json = JObject.Parse(responseContent);
                    
                    // ПРОВЕРКА КОДА ОТВЕТА API
                    if (json["code"]?.ToString() != "0")
                    {
                        string error = json["msg"]?.ToString() ?? "Unknown error";
                        if (attempts < maxRetries && error.Contains("try again"))
                        {
                            LogMessage($"⚠️ Попытка {attempts} массовой отмены не удалась: {error}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        
                        LogMessage($"❌ Финальная ошибка массовой отмены ордеров: {error}");
                        // The error text is escaped by JsonConvert.ToString; the exchange's code
                        // is not included in this wrapper.
                        return $"{{\"error\": {JsonConvert.ToString(error)}, \"success\": false}}";
                    }
                    else
                    {
                        LogMessage($"✅ Массовая отмена ордеров для {symbol} успешна - код ответа: 0");
                        return responseContent; // Возвращаем полный ответ API без обертки
                    }
                }
                catch (Exception ex)
                {
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"⚠️ Исключение при попытке {attempts} массовой отмены: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    LogMessage($"❌ Критическое исключение при массовой отмене: {ex.Message}");
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false}}";
                }
            }
            
            return $"{{\"error\": \"Не удалось выполнить массовую отмену после {maxRetries} попыток\", \"success\": false}}";
        }
        
        // Метод для обновления SL/TP с отменой существующих ордеров
        public async Task<string> UpdateStopLossTakeProfitAsync(string symbol, string positionSide,
            decimal newAveragePrice, decimal? stopLossPercent = null, decimal? takeProfitPercent = null)
        {
            // Re-anchors protective orders to a new average entry price. It cancels every matching
            // SL/TP order, waits, places a new stop-loss and take-profit from newAveragePrice,
            // waits again, and then lists what is active. Failed cancels or placements are logged
            // rather than returned; the result is success:true with counts unless an exception
            // escapes. The fixed pauses add 3 s, plus 0.5 s per order found, 5 s when any existed,
            // and 2 s when a stop-loss is attempted.
            try
            {
                LogMessage($"🔄 Начало обновления SL/TP для {symbol} {positionSide} от новой средней цены {newAveragePrice:F5}");
                LogMessage($"📋 Входные параметры:");
                LogMessage($"   - stopLossPercent: {(stopLossPercent.HasValue ? stopLossPercent.Value.ToString() : "null")}");
                LogMessage($"   - takeProfitPercent: {(takeProfitPercent.HasValue ? takeProfitPercent.Value.ToString() : "null")}");
                
                // 1. Получаем существующие SL/TP ордера
                LogMessage($"📊 Шаг 1: Поиск существующих SL/TP ордеров...");
                // Matches any stop or take-profit style order on this symbol and side, not only
                // orders this class created.
                var existingOrders = await GetStopLossTakeProfitOrdersAsync(symbol, positionSide);
                
                // With nothing to cancel, both the per-order pauses and the 5-second wait are
                // skipped.
                if (existingOrders.Any())
                {
                    LogMessage($"📋 Найдено {existingOrders.Count} существующих SL/TP ордеров для отмены");
                    
                    // Отменяем все существующие SL/TP ордера с подробным логированием
                    int canceledCount = 0;
                    foreach (var order in existingOrders)
                    {
                        LogMessage($"❌ Отмена {order.Type} ордера {order.OrderId} по цене {order.Price}");
                        // CancelOrderAsync handles its own retries and does not throw for API
                        // errors, so this loop carries on through failures.
                        var cancelResult = await CancelOrderAsync(symbol, order.OrderId);
                        
                        // Проверяем каждый результат отмены
                        try
                        {
                            // A rejected cancel is only logged, and the method still goes on to
                            // place new orders.
                            var cancelJson = JObject.Parse(cancelResult);
                            string code = cancelJson["code"]?.ToString() ?? "";
                            string message = cancelJson["msg"]?.ToString() ?? "";
                            
                            LogMessage($"🔍 Код ответа отмены {order.OrderId}: {code}, сообщение: {message}");
                            
                            if (code == "0")
                            {
                                canceledCount++;
                                LogMessage($"✅ Ордер {order.OrderId} успешно отменен");
                            }
                            else
                            {
                                LogMessage($"❌ ОШИБКА отмены ордера {order.OrderId}: Код {code}, {message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"❌ Ошибка парсинга ответа отмены {order.OrderId}: {ex.Message}");
                            LogMessage($"📋 Полный ответ: {cancelResult}");
                        }
                        
                        // Half-second pause after each cancel, on top of the throttle gap.
                        await Task.Delay(500); // Пауза между отменами
                    }
                    
                    LogMessage($"📊 Результат отмены: {canceledCount} из {existingOrders.Count} ордеров отменено");
                    
                    // Пауза после отмены ордеров для обработки API
                    LogMessage($"⏳ Ожидание 5 секунд перед созданием новых ордеров...");
                    // Five-second wait, only when something was cancelled, before new orders are
                    // placed, so the cancellations can take effect before the new orders and the
                    // final count.
                    await Task.Delay(5000);
                }
                else
                {
                    LogMessage($"ℹ️ Не найдено существующих SL/TP ордеров для {symbol} {positionSide}");
                }
                
                // 2. Создаем новые SL/TP по новой средней цене
                LogMessage($"📊 Шаг 2: Создание новых SL/TP ордеров...");
                // Any positionSide other than "LONG" is priced as SHORT below.
                bool isLong = positionSide == "LONG";
                int newOrdersCreated = 0;
                
                // Создаем стоп-лосс по новой цене с подробным логированием
                LogMessage($"🔍 Проверка условий создания SL ордера:");
                LogMessage($"   - stopLossPercent.HasValue: {stopLossPercent.HasValue}");
                LogMessage($"   - stopLossPercent.Value > 0: {(stopLossPercent.HasValue ? (stopLossPercent.Value > 0).ToString() : "N/A")}");
                
                // An absent, zero or negative percentage skips the stop-loss, along with its
                // 2-second pause.
                if (stopLossPercent.HasValue && stopLossPercent.Value > 0)
                {
                    LogMessage($"✅ Условия для создания SL ордера выполнены");
                    
                    // Example: LONG with average 2.00 and 3% gives 1.94; SHORT gives 2.06. The
                    // price is passed unrounded, and PlaceStopLossOrderAsync rounds it to the
                    // symbol's precision.
                    var newStopLossPrice = isLong 
                        ? newAveragePrice * (1 - stopLossPercent.Value / 100)
                        : newAveragePrice * (1 + stopLossPercent.Value / 100);
                    
                    LogMessage($"📉 Создание нового SL ордера по цене {newStopLossPrice:F5} (средняя: {newAveragePrice:F5}, процент: {stopLossPercent.Value}%)");
                    
                    LogMessage($"🔍 Вызываем PlaceStopLossOrderAsync...");
                    try
                    {
                        // PlaceStopLossOrderAsync reads the live position and sizes the order to
                        // all of it, so the size comes from the exchange, not from this method.
                        var slResult = await PlaceStopLossOrderAsync(symbol, positionSide, newStopLossPrice);
                        LogMessage($"📤 PlaceStopLossOrderAsync завершен, результат: {slResult}");
                        
                        // Подробная проверка результата создания SL
                        try
                        {
                            var slJson = JObject.Parse(slResult);
                            string code = slJson["code"]?.ToString() ?? "";
                            string message = slJson["msg"]?.ToString() ?? "";
                            
                            LogMessage($"🔍 Код ответа создания SL: {code}, сообщение: {message}");
                            
                            // Only code "0" counts as created. The wrappers with codes
                            // "POSITION_NOT_FOUND" and "EXCEPTION" are logged as errors.
                            if (code == "0")
                            {
                                newOrdersCreated++;
                                // The new order's id is read from data.order.orderId for logging
                                // only, and is "N/A" when that path is missing.
                                string orderId = slJson["data"]?["order"]?["orderId"]?.ToString() ?? "N/A";
                                LogMessage($"✅ SL ордер создан успешно: ID {orderId}, цена {newStopLossPrice:F5}");
                            }
                            else
                            {
                                LogMessage($"❌ ОШИБКА создания SL ордера: Код {code}, {message}");
                                LogMessage($"📋 Полный ответ SL: {slResult}");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"❌ Ошибка парсинга ответа создания SL: {ex.Message}");
                            LogMessage($"📋 Полный ответ SL: {slResult}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ КРИТИЧЕСКАЯ ОШИБКА в PlaceStopLossOrderAsync: {ex.Message}");
                        LogMessage($"📋 Стек ошибки: {ex.StackTrace}");
                    }
                    
                    // Pause before the take-profit, taken only when a stop-loss was attempted.
                    await Task.Delay(2000); // Пауза перед созданием TP
                }
                else
                {
                    LogMessage($"⚠️ Условия для создания SL ордера НЕ выполнены");
                    LogMessage($"   - stopLossPercent: {(stopLossPercent.HasValue ? stopLossPercent.Value.ToString() : "null")}");
                }
                
                // Создаем тейк-профит по новой цене с подробным логированием
                LogMessage($"🔍 Проверка условий создания TP ордера:");
                LogMessage($"   - takeProfitPercent.HasValue: {takeProfitPercent.HasValue}");
                LogMessage($"   - takeProfitPercent.Value > 0: {(takeProfitPercent.HasValue ? (takeProfitPercent.Value > 0).ToString() : "N/A")}");
                
                // Same rule as for the stop-loss: a missing or non-positive percentage skips
                // creation.
                if (takeProfitPercent.HasValue && takeProfitPercent.Value > 0)
                {
                    LogMessage($"✅ Условия для создания TP ордера выполнены");
                    
                    // Example: LONG with average 2.00 and 4% gives 2.08; SHORT gives 1.92.
                    var newTakeProfitPrice = isLong 
                        ? newAveragePrice * (1 + takeProfitPercent.Value / 100)
                        : newAveragePrice * (1 - takeProfitPercent.Value / 100);
                    
                    LogMessage($"📈 Создание нового TP ордера по цене {newTakeProfitPrice:F5} (средняя: {newAveragePrice:F5}, процент: {takeProfitPercent.Value}%)");
                    
                    LogMessage($"🔍 Вызываем PlaceTakeProfitOrderAsync...");
                    try
                    {
                        // The call and its result parsing are guarded separately, so a parse
                        // failure is logged as such and not as a placement failure.
                        var tpResult = await PlaceTakeProfitOrderAsync(symbol, positionSide, newTakeProfitPrice);
                        LogMessage($"📤 PlaceTakeProfitOrderAsync завершен, результат: {tpResult}");
                        
                        // Подробная проверка результата создания TP
                        try
                        {
                            var tpJson = JObject.Parse(tpResult);
                            string code = tpJson["code"]?.ToString() ?? "";
                            string message = tpJson["msg"]?.ToString() ?? "";
                            
                            LogMessage($"🔍 Код ответа создания TP: {code}, сообщение: {message}");
                            
                            if (code == "0")
                            {
                                newOrdersCreated++;
                                string orderId = tpJson["data"]?["order"]?["orderId"]?.ToString() ?? "N/A";
                                LogMessage($"✅ TP ордер создан успешно: ID {orderId}, цена {newTakeProfitPrice:F5}");
                            }
                            else
                            {
                                LogMessage($"❌ ОШИБКА создания TP ордера: Код {code}, {message}");
                                LogMessage($"📋 Полный ответ TP: {tpResult}");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"❌ Ошибка парсинга ответа создания TP: {ex.Message}");
                            LogMessage($"📋 Полный ответ TP: {tpResult}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ КРИТИЧЕСКАЯ ОШИБКА в PlaceTakeProfitOrderAsync: {ex.Message}");
                        LogMessage($"📋 Стек ошибки: {ex.StackTrace}");
                    }
                }
                else
                {
                    LogMessage($"⚠️ Условия для создания TP ордера НЕ выполнены");
                    LogMessage($"   - takeProfitPercent: {(takeProfitPercent.HasValue ? takeProfitPercent.Value.ToString() : "null")}");
                }
                
                // Counts only placements that returned code "0".
                LogMessage($"📊 Итоги создания ордеров: создано {newOrdersCreated} новых ордеров");
                
                // 3. Финальная проверка созданных ордеров
                LogMessage($"📊 Шаг 3: Финальная проверка результата...");
                // Wait before listing again so that the count reflects the new orders.
                await Task.Delay(3000); // Даем API время на обработку
                
                // An exception here falls to the outer catch and makes the whole result
                // success:false, even though orders may already have been replaced.
                var finalOrders = await GetStopLossTakeProfitOrdersAsync(symbol, positionSide);
                LogMessage($"🔍 Финальная проверка: найдено {finalOrders.Count} активных SL/TP ордеров");
                
                foreach (var finalOrder in finalOrders)
                {
                    LogMessage($"   ✅ Активный ордер: ID {finalOrder.OrderId}, тип {finalOrder.Type}, цена {finalOrder.Price}, статус {finalOrder.Status}");
                }

                // Uses the number of orders found for "cancelled", not canceledCount from the
                // cancel loop.
                string result = $"SL/TP обновлены для {symbol} {positionSide}: отменено {existingOrders.Count} старых, создано {newOrdersCreated} новых ордеров от средней цены {newAveragePrice:F5}. Итого активных: {finalOrders.Count}";
                LogMessage($"🎯 {result}");
                
                // success:true is returned once all steps have run, whatever number of orders was
                // created.
                return $"{{\"success\": true, \"message\": \"{result}\"}}";
            }
            catch (Exception ex)
            {
                string error = $"Ошибка обновления SL/TP для {symbol} {positionSide}: {ex.Message}";
                LogMessage($"❌ {error}");
                LogMessage($"📋 Стек ошибки: {ex.StackTrace}");
                // Only quotes are escaped in this wrapper.
                return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"")}\", \"success\": false}}";
            }
        }

        // Метод для форматирования результата размещения ордера
        public string FormatOrderResult(string result)
        {
            // Turns a JSON string returned by this class into a short message: code "0" gives the
            // success text, otherwise msg, then error, then a default. Text that cannot be parsed
            // as a JSON object goes to the substring checks in the catch. Example: {"error": "x",
            // "success": false} parses, has no code, and gives "Ошибка: x".
            try
            {
                // Если результат пустой, возвращаем соответствующее сообщение
                if (string.IsNullOrEmpty(result))
                    return "Пустой ответ";
                    
                // Пытаемся разобрать результат
                var json = JObject.Parse(result);
                
                // Если есть код 0, это успешный результат
                if (json["code"]?.ToString() == "0")
                {
                    return "Успешно";
                }
                else
                {
                    // Иначе возвращаем сообщение об ошибке
                    string error = json["msg"]?.ToString() ?? json["error"]?.ToString() ?? "Unknown error";
                    // msg comes first because raw API bodies use it, and error is for wrappers
                    // built in this class.
                    return $"Ошибка: {error}";
                }
            }
            catch (Exception ex)
            {
                // Если это простой false или что-то подобное
                if (result.Contains("\"success\": true"))
                    return "Успешно";
                // Fallback for text that JObject cannot parse: a "success": true substring wins;
                // otherwise a "success": false one is searched for its error text, and anything
                // else reports the parse exception.
                if (result.Contains("\"success\": false"))
                {
                    // Пытаемся извлечь сообщение об ошибке
                    int errorIndex = result.IndexOf("\"error\":");
                    if (errorIndex > 0)
                    {
                        // Starts after the 8 characters of "error": and takes the next quoted run.
                        // Example: in {"error": "timeout", ...} the first quote after the key
                        // opens "timeout" and the next one closes it.
                        int startQuote = result.IndexOf("\"", errorIndex + 8) + 1;
                        int endQuote = result.IndexOf("\"", startQuote);
                        if (endQuote > startQuote)
                        {
                            // Returns only the text between the two quotes, without any escape
                            // handling.
                            return $"Ошибка: {result.Substring(startQuote, endQuote - startQuote)}";
                        }
                    }
                    
                    // Упрощение сообщения об ошибке
                    return $"Ошибка: неизвестная причина";
                }
                // Neither success marker was found, so the parse exception itself is logged and
                // returned.
                LogMessage($"Ошибка парсинга результата: {ex.Message}, ответ: {result}");
                return $"Ошибка обработки: {ex.Message}";
            }
        }
        
        // Метод для размещения рыночного ордера с установкой стоп-лосса
        public async Task<string> PlaceMarketOrderWithTPSLAsync(string symbol, string side, decimal usdtAmount,
            decimal stopLossPercent, int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Places a market order sized in USDT at the current last price, with an optional
            // stopLoss object computed from that same price. No take-profit parameter is built. It
            // retries on "try again" like the other order methods; success returns the raw body
            // and failures return a success:false wrapper.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    // Each attempt passes the throttle here and again inside the price and
                    // precision lookups.
                    await ThrottleRequest();
                    
                    // Получаем текущую цену актива
                    decimal price = await GetLastPriceAsync(symbol, maxRetries: 3);
                    
                    // A zero price from a code-"0" response without data.price also ends up here.
                    if (price <= 0)
                    {
                        throw new Exception("Цена актива не получена");
                    }
                    
                    // Получаем информацию о символе для расчета
                    var symbolsInfo = await GetSymbolsInfoAsync();
                    var pricePrecision = 8; // По умолчанию
                    var quantityPrecision = 8; // По умолчанию
                    
                    if (symbolsInfo.TryGetValue(symbol, out var symbolInfo))
                    {
                        pricePrecision = symbolInfo.PricePrecision;
                        quantityPrecision = symbolInfo.QuantityPrecision;
                    }
                    
                    // Рассчитываем количество актива
                    var quantity = Math.Round(usdtAmount / price, quantityPrecision);
                    
                    // Example: 50 USDT at price 0.2 with precision 0 gives 250. At price 200 it
                    // gives 0.25 → 0, which throws here and returns an error wrapper without
                    // retrying.
                    if (quantity <= 0)
                    {
                        throw new Exception("Количество ордера получилось нулевым");
                    }
                    
                    // Определяем позицию (LONG для BUY, SHORT для SELL)
                    string positionSide = side == "BUY" ? "LONG" : "SHORT";
                    
                    // Рассчитываем цену стоп-лосса
                    decimal stopLossPrice = 0;
                    // Example: BUY at 100 with 2% gives 98, and SELL gives 102. Any side other
                    // than "BUY" takes the SELL branch. A percentage of 0 or less leaves
                    // stopLossPrice at 0, so no stopLoss parameter is added.
                    if (stopLossPercent > 0)
                    {
                        // Для BUY: SL ниже цены входа
                        // Для SELL: SL выше цены входа
                        if (side == "BUY")
                        {
                            // The entry price used here is the last price read above, not the fill
                            // price.
                            stopLossPrice = price * (1 - stopLossPercent / 100);
                        }
                        else
                        {
                            stopLossPrice = price * (1 + stopLossPercent / 100);
                        }
                        
                        // Округляем цену стоп-лосса по точности символа
                        stopLossPrice = Math.Round(stopLossPrice, pricePrecision);
                        
                        // Логируем рассчитанную цену SL
                        LogMessage($"Расчет SL для {symbol}: Цена = {price}, SL% = {stopLossPercent}%, " +
                                  $"SL цена = {stopLossPrice}, Знаков = {pricePrecision}");
                    }
                    
                    // Получаем текущий timestamp
                    var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    
                    // Базовые параметры ордера
                    var parameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol },
                        { "side", side },
                        { "positionSide", positionSide },
                        { "type", "MARKET" },
                        { "quantity", quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "timestamp", ts.ToString() }
                    };
                    
                    // Добавляем параметры стоп-лосса
                    if (stopLossPrice > 0)
                    {
                        // Стоп-лосс передается в формате JSON-объекта
                        string stopLossJson = "{\"type\":\"STOP_MARKET\",\"stopPrice\":" + 
                            stopLossPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) + 
                            ",\"workingType\":\"MARK_PRICE\"}";
                        
                        // Added only for a positive price, so a BUY with a stop-loss percentage of
                        // 100 or more (price ≤ 0) sends a plain market order.
                        parameters.Add("stopLoss", stopLossJson);
                    }

                    // Подготавливаем и подписываем запрос
                    var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                    // Signed over the URL-escaped text that is also sent, as in the trigger
                    // methods; escaping is needed for the JSON stopLoss value.
                    var signature = Sign(queryString);
                    var content = new StringContent($"{queryString}&signature={signature}", Encoding.UTF8, "application/x-www-form-urlencoded");

                    // Формируем запрос
                    var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v2/trade/order")
                    {
                        Content = content
                    };
                    request.Headers.Add("X-BX-APIKEY", _apiKey);

                    // Not throttled immediately before sending; the earlier throttle and lookup
                    // calls in this attempt did the waiting.
                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    var json = JObject.Parse(responseContent);

                    if (json["code"]?.ToString() != "0")
                    {
                        string error = json["msg"]?.ToString() ?? "Unknown error";
                        
                        // Перезапрос при ошибках лимита запросов
                        if (attempts < maxRetries && error.Contains("try again"))
                        {
                            LogMessage($"Попытка {attempts} размещения ордера {symbol} не удалась: {error}. Повторная попытка через {retryDelayMs}мс");
                            await Task.Delay(retryDelayMs);
                            continue;
                        }
                        
                        LogMessage($"Ошибка размещения ордера: {error}");
                        // JsonConvert.ToString escapes the exchange's message for the wrapper.
                        return $"{{\"error\": {JsonConvert.ToString(error)}, \"success\": false}}";
                    }
                    
                    LogMessage($"Ордер успешно размещен для {symbol}, сторона: {side}, " +
                              $"количество: {quantity}, цена: {price}" +
                              (stopLossPrice > 0 ? $", стоп-лосс: {stopLossPrice}" : ""));

                    // Raw body on success; callers parse its code or pass it to FormatOrderResult.
                    return responseContent;
                }
                catch (Exception ex)
                {
                    if (attempts < maxRetries && ex.Message.Contains("try again"))
                    {
                        LogMessage($"Исключение при попытке {attempts} для {symbol}: {ex.Message}. Повторная попытка через {retryDelayMs}мс");
                        await Task.Delay(retryDelayMs);
                        continue;
                    }
                    
                    LogMessage($"Исключение при размещении ордера: {ex.Message}");
                    return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false}}";
                }
            }
            
            // Reached only when maxRetries is 0 or less.
            return $"{{\"error\": \"Не удалось разместить ордер со стоп-лоссом после {maxRetries} попыток\", \"success\": false}}";
        }

        // Метод для определения точности цены ордера на основе символа и текущей цены
        private int GetPriceDecimals(string symbol, decimal currentPrice)
        {
            // Estimates decimals for a price: any symbol containing "BTC" gets 1 and any
            // containing "ETH" gets 2, checked before the price. Other symbols get more decimals
            // the lower the price. Example: price 0.05 gives 6, price 250 gives 2, and 0 or a
            // negative price gives 8.
            if (symbol.Contains("BTC"))
            {
                return 1;
            }
            
            if (symbol.Contains("ETH"))
            {
                return 2;
            }
            
            // Для других символов используем обобщенные правила на основе цены
            if (currentPrice >= 1000) return 1;
            // Thresholds are checked from high to low, so the first one met decides; price 100
            // exactly gives 2.
            if (currentPrice >= 100) return 2;
            if (currentPrice >= 10) return 3;
            if (currentPrice >= 1) return 4;
            if (currentPrice >= 0.1m) return 5;
            if (currentPrice >= 0.01m) return 6;
            if (currentPrice >= 0.001m) return 7;
            
            return 8;
        }
        
        // Метод для получения информации о символах (включая точность округления)
        public async Task<Dictionary<string, SymbolInfo>> GetSymbolsInfoAsync()
        {
            // Downloads the full contract list on every call, with no caching, and maps each
            // symbol to its price and quantity precision, defaulting each to 8. It never throws:
            // any failure, including an API error code, is written to the console and gives an
            // empty map, so callers fall back to their default precisions.
            try
            {
                await ThrottleRequest();
                
                // Same public endpoint as GetSymbolsAsync; each order attempt that needs precision
                // pays for this full download.
                var response = await _httpClient.GetAsync($"{baseUrl}/openApi/swap/v2/quote/contracts");
                var content = await response.Content.ReadAsStringAsync();
                
                var symbolsInfo = new Dictionary<string, SymbolInfo>();
                
                var json = JObject.Parse(content);
                
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }
                
                var data = json["data"] as JArray;
                
                if (data != null)
                {
                    foreach (var item in data)
                    {
                        string symbol = item["symbol"]?.ToString();
                        if (!string.IsNullOrEmpty(symbol))
                        {
                            // A missing precision field gives 8; a non-numeric one throws and,
                            // through the outer catch, empties the whole result.
                            var info = new SymbolInfo
                            {
                                Symbol = symbol,
                                PricePrecision = item["pricePrecision"]?.Value<int>() ?? 8,
                                QuantityPrecision = item["quantityPrecision"]?.Value<int>() ?? 8,
                            };
                            // Indexer assignment, so a duplicated symbol keeps its last entry
                            // instead of throwing.
                            symbolsInfo[symbol] = info;
                        }
                    }
                }

                return symbolsInfo;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при получении информации о символах: {ex.Message}");
                // The failure is written only to the console, not to OnLogMessage.
                return new Dictionary<string, SymbolInfo>();
            }
        }

        // Метод для закрытия позиции
        public async Task<string> ClosePositionAsync(Position position)
        {
            // Closes one position by its PositionId through a signed POST and returns the raw
            // body. Any exception, including a missing id, comes back as a success:false wrapper.
            // OnPositionClosed fires only for code "0".
            try
            {
                // The throttle wait comes before validation, so even an invalid call uses a
                // throttle slot.
                await ThrottleRequest();
                
                if (position == null || string.IsNullOrEmpty(position.PositionId))
                {
                    throw new Exception("Требуется действительный ID позиции для закрытия");
                }
                
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                
                // Only the position id and timestamp are sent; symbol and side are not part of the
                // request.
                var parameters = new Dictionary<string, string>
                {
                    { "positionId", position.PositionId },
                    { "timestamp", timestamp.ToString() }
                };

                var queryString = string.Join("&", parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
                var signature = Sign(queryString);
                var content = new StringContent($"{queryString}&signature={signature}", Encoding.UTF8, "application/x-www-form-urlencoded");
                // This close endpoint is under the v1 path, unlike the v2 order endpoints.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/openApi/swap/v1/trade/closePosition")
                {
                    Content = content
                };
                request.Headers.Add("X-BX-APIKEY", _apiKey);

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Запрос на закрытие позиции: {queryString}");
                Console.WriteLine($"Ответ API: {responseContent}");

                var json = JObject.Parse(responseContent);
                // The event is raised synchronously before returning. A throwing handler lands in
                // the catch, and the caller then gets an error wrapper even though the close
                // succeeded.
                if (json["code"]?.ToString() == "0")
                {
                    // Отправляем событие о закрытии позиции только при успешном закрытии
                    OnPositionClosed?.Invoke(position.Symbol);
                }

                return responseContent; // Возвращаем полный ответ API без обертки
            }
            catch (Exception ex)
            {
                // Transport, parse and validation exceptions all end here as a one-line wrapper.
                return $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "")}\", \"success\": false}}";
            }
        }

        /// <summary>
        /// Signed GET of all positions, mapped to Position objects with absolute quantities;
        /// zero-amount entries are skipped. Entry price is the first non-null of entryPrice,
        /// avgPrice, breakEvenPrice and avgCost, and if that is 0 it is rebuilt from filled order
        /// history. Per-position failures are logged and skipped. An API error or unparsable body
        /// is rethrown with the raw response, and transport errors propagate unwrapped. Logging
        /// goes to the console only.
        /// </summary>
        public async Task<List<Position>> GetOpenPositionsAsync()
        {
            await ThrottleRequest();
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string queryString = $"timestamp={timestamp}";
            string signature = Sign(queryString);

            var request = new HttpRequestMessage(HttpMethod.Get, 
                $"{baseUrl}/openApi/swap/v2/user/positions?{queryString}&signature={signature}");
            request.Headers.Add("X-BX-APIKEY", _apiKey);

            // Sent outside the try below, so a network failure or timeout reaches the caller as
            // the original exception.
            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            
            Console.WriteLine($"📊 API v2/user/positions ответ: {content}");
            
            try
            {
                var positions = new List<Position>();
                var json = JObject.Parse(content);
                
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }
                
                // A missing data array or one of another type returns an empty list rather than an
                // error.
                var data = json["data"] as JArray;
                if (data == null) 
                {
                    Console.WriteLine("⚠️ API вернул null данные для позиций");
                    return positions;
                }
                
                // Each entry is handled in its own try, so a single bad entry does not abort the
                // list.
                foreach (var pos in data)
                {
                    try
                    {
                        // Безопасный парсинг количества позиции
                        decimal quantity = pos["positionAmt"]?.Value<decimal>() ?? 0;
                        string symbol = pos["symbol"]?.ToString() ?? string.Empty;
                        
                        Console.WriteLine($"🔍 Обработка позиции {symbol}: количество={quantity}");
                        
                        // Пропускаем пустые позиции
                        if (quantity == 0) 
                        {
                            Console.WriteLine($"🔄 Пропущена пустая позиция для {symbol}");
                            continue;
                        }
                        
                        // Определяем сторону позиции (LONG/SHORT) напрямую из API или по знаку quantity
                        string positionSide = pos["positionSide"]?.ToString() ?? (quantity > 0 ? "LONG" : "SHORT");
                        
                        // Извлекаем дополнительные данные позиции из API v2
                        decimal markPrice = pos["markPrice"]?.Value<decimal>() ?? 0;
                        
                        // Правильно извлекаем цену входа
                        decimal entryPrice = 0;
                        // A present value wins even when it is 0: entryPrice "0" stops the chain
                        // here, and the order-history fallback below then supplies the price.
                        // Above, positionSide falls back to the sign of the amount (positive gives
                        // LONG) only when the key is missing.
                        if (pos["entryPrice"] != null && pos["entryPrice"].Type != JTokenType.Null)
                        {
                            entryPrice = pos["entryPrice"].Value<decimal>();
                        }
                        else if (pos["avgPrice"] != null && pos["avgPrice"].Type != JTokenType.Null)
                        {
                            entryPrice = pos["avgPrice"].Value<decimal>();
                        }
                        else if (pos["breakEvenPrice"] != null && pos["breakEvenPrice"].Type != JTokenType.Null)
                        {
                            entryPrice = pos["breakEvenPrice"].Value<decimal>();
                        }
                        else if (pos["avgCost"] != null && pos["avgCost"].Type != JTokenType.Null)
                        {
                            entryPrice = pos["avgCost"].Value<decimal>();
                        }
                        
                        Console.WriteLine($"📋 Детали позиции {symbol}:");
                        Console.WriteLine($"   - PositionSide: {positionSide}");
                        Console.WriteLine($"   - EntryPrice: {entryPrice}");
                        Console.WriteLine($"   - MarkPrice: {markPrice}");
                        Console.WriteLine($"   - Quantity: {Math.Abs(quantity)}");
                        // Dumps the whole raw position entry for every non-zero position on each
                        // call.
                        Console.WriteLine($"   - Полные данные: {pos.ToString()}");
                        
                        // Если цена входа = 0, пытаемся получить ее через историю ордеров
                        if (entryPrice == 0)
                        {
                            Console.WriteLine($"⚠️ Цена входа = 0, пробуем получить через историю ордеров для {symbol}");
                            // One extra signed, throttled request per position lacking an entry
                            // price; if it fails the price stays 0 instead of raising an error.
                            entryPrice = await GetPositionEntryPriceFromOrders(symbol, positionSide, Math.Abs(quantity));
                        }
                        
                        // Проверяем на наличие SL и TP
                        bool hasSL = pos["stopLoss"] != null && 
                                    pos["stopLoss"].Type != JTokenType.Null && 
                                    pos["stopLoss"].Value<decimal>() > 0;
                                    
                        // The SL/TP flags come from numeric stopLoss/takeProfit fields on the
                        // position; a positive value sets the flag and is reused as the price. A
                        // value that is not numeric makes Value<decimal>() throw, and the catch
                        // below then drops the whole position.
                        bool hasTP = pos["takeProfit"] != null && 
                                    pos["takeProfit"].Type != JTokenType.Null && 
                                    pos["takeProfit"].Value<decimal>() > 0;
                        
                        // Quantity is stored as an absolute value, so direction is carried only by
                        // PositionSide.
                        var position = new Position
                        {
                            Symbol = symbol,
                            PositionSide = positionSide,
                            EntryPrice = entryPrice,
                            MarkPrice = markPrice,
                            Quantity = Math.Abs(quantity),
                            PnL = pos["unrealizedProfit"]?.Value<decimal>() ?? 0,
                            PositionId = pos["positionId"]?.ToString() ?? string.Empty,
                            // API v2 может использовать "leverage" вместо "leverageRatio"
                            LeverageRatio = pos["leverage"]?.Value<decimal>() ?? 0,
                            HasStopLoss = hasSL,
                            StopLossPrice = hasSL ? pos["stopLoss"].Value<decimal>() : 0,
                            HasTakeProfit = hasTP,
                            TakeProfitPrice = hasTP ? pos["takeProfit"].Value<decimal>() : 0
                        };
                        
                        if (position.EntryPrice == 0)
                        {
                            Console.WriteLine($"⚠️ ВНИМАНИЕ: Не удалось получить цену входа для позиции {symbol}!");
                        }
                        else
                        {
                            Console.WriteLine($"✅ Цена входа для {symbol}: {position.EntryPrice}");
                        }
                        
                        positions.Add(position);
                    }
                    catch (Exception ex)
                    {
                        // A failed entry is logged with its raw JSON and skipped, so the list can
                        // be shorter than the number of non-zero positions.
                        Console.WriteLine($"❌ Ошибка при обработке позиции: {ex.Message}");
                        Console.WriteLine($"📋 Данные позиции: {pos.ToString()}");
                        
                        // Продолжаем обработку других позиций, не останавливаясь из-за ошибки
                        // в одной позиции
                    }
                }
                
                Console.WriteLine($"✅ Всего найдено активных позиций: {positions.Count}");
                return positions;
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка при получении позиций: {ex.Message}. Ответ API: {content}");
            }
        }
        
        // Метод для получения цены входа из истории ордеров
        private async Task<decimal> GetPositionEntryPriceFromOrders(string symbol, string positionSide, decimal positionQuantity)
        {
            // Rebuilds an average entry price from the symbol's order history. It walks the
            // returned list from its last entry backwards and keeps FILLED orders on the same
            // positionSide whose side opens it (BUY for LONG, SELL otherwise), taking quantity
            // until positionQuantity is covered. Example: position 3, visited fills 2 @ 10 then 2
            // @ 12 → (2×10 + 1×12) / 3 ≈ 10.667. Returns 0 on any error, a non-"0" code, or no
            // match.
            try
            {
                await ThrottleRequest();
                
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string queryString = $"symbol={symbol}&timestamp={timestamp}";
                string signature = Sign(queryString);
                
                var request = new HttpRequestMessage(HttpMethod.Get, 
                    $"{baseUrl}/openApi/swap/v2/trade/allOrders?{queryString}&signature={signature}");
                request.Headers.Add("X-BX-APIKEY", _apiKey);

                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                
                Console.WriteLine($"🔍 История ордеров для {symbol}: {content}");
                
                var json = JObject.Parse(content);
                if (json["code"]?.ToString() != "0")
                {
                    Console.WriteLine($"⚠️ Ошибка при получении истории ордеров: {json["msg"]}");
                    return 0;
                }
                
                // A missing or non-array data value gives 0, the same result as finding no
                // matching fills.
                var orders = json["data"] as JArray;
                if (orders == null) return 0;
                
                // Ищем исполненные ордера, соответствующие текущей позиции
                decimal totalPrice = 0;
                // totalPrice holds the sum of price × quantity and totalQty the covered quantity;
                // their ratio is the result.
                decimal totalQty = 0;
                
                // Перебираем ордера в обратном порядке (от новых к старым), пока не наберем объем позиции
                foreach (var order in orders.Reverse())
                {
                    try
                    {
                        // Missing fields become "" and so never match the required side, status or
                        // positionSide.
                        string orderPositionSide = order["positionSide"]?.ToString() ?? "";
                        string orderStatus = order["status"]?.ToString() ?? "";
                        string orderSide = order["side"]?.ToString() ?? "";
                        
                        // Проверяем, соответствует ли ордер нашей позиции, открывает ли ее и исполнен ли он
                        if (orderPositionSide == positionSide && orderStatus == "FILLED" && orderSide == (positionSide == "LONG" ? "BUY" : "SELL"))
                        {
                            // avgPrice is used whenever the key exists, even with value 0; price
                            // serves only when avgPrice is missing. A resulting 0 skips the order.
                            decimal price = order["avgPrice"]?.Value<decimal>() ?? order["price"]?.Value<decimal>() ?? 0;
                            // Caps each fill at the quantity still uncovered. Once
                            // positionQuantity is reached, later fills add 0 and are skipped,
                            // though the loop still visits them.
                            decimal qty = Math.Min(order["executedQty"]?.Value<decimal>() ?? 0, positionQuantity - totalQty);
                            
                            // Both conditions are needed: a priced fill with no remaining
                            // quantity, or a zero-priced fill, would otherwise skew the weighted
                            // average.
                            if (price > 0 && qty > 0)
                            {
                                totalPrice += price * qty;
                                totalQty += qty;
                                Console.WriteLine($"📊 Найден исполненный ордер {symbol}: цена={price}, количество={qty}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"⚠️ Ошибка при обработке ордера: {ex.Message}");
                    }
                }
                
                // Рассчитываем среднюю цену
                if (totalQty > 0)
                {
                    // Quantity-weighted average. If history runs out before positionQuantity is
                    // covered, the average reflects only the fills that matched.
                    decimal avgPrice = totalPrice / totalQty;
                    Console.WriteLine($"✅ Рассчитана средняя цена входа для {symbol}: {avgPrice}");
                    return avgPrice;
                }
                
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка при получении цены входа через ордеры: {ex.Message}");
                // All failures collapse to 0, which callers treat the same as "entry price
                // unknown".
                return 0;
            }
        }
        
        // Метод для получения деталей конкретной позиции
        public async Task<Position?> GetPositionDetailsAsync(string symbol, string positionSide)
        {
            // Signed GET of positions for one symbol. Returns the first entry whose symbol and
            // positionSide match exactly and whose amount is non-zero, or null when none does.
            // Entry price comes from entryPrice, or from order history when that is 0 or missing;
            // SL/TP fields are not read. Any failure is logged to the console and rethrown.
            try
            {
                await ThrottleRequest();

                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string queryString = $"symbol={symbol}&timestamp={timestamp}";
                string signature = Sign(queryString);

                var request = new HttpRequestMessage(HttpMethod.Get, 
                    $"{baseUrl}/openApi/swap/v2/user/positions?{queryString}&signature={signature}");
                request.Headers.Add("X-BX-APIKEY", _apiKey);

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                var json = JObject.Parse(responseContent);
                if (json["code"]?.ToString() != "0")
                {
                    throw new Exception($"API Error: {json["msg"]}");
                }
                
                // A missing or non-array data value falls through to the null return.
                var positions = json["data"] as JArray;
                if (positions != null)
                {
                    foreach (var position in positions)
                    {
                        string posSymbol = position["symbol"]?.ToString() ?? "";
                        string posPositionSide = position["positionSide"]?.ToString() ?? "";
                        decimal quantity = position["positionAmt"]?.Value<decimal>() ?? 0;
                        
                        // positionSide must match exactly, for example "LONG"; an entry without it
                        // gets "" and never matches.
                        if (posSymbol == symbol && posPositionSide == positionSide && quantity != 0)
                        {
                            // Безопасный парсинг цены входа
                            decimal entryPrice = position["entryPrice"]?.Value<decimal>() ?? 0;
                            
                            // Если цена входа = 0, пытаемся получить ее через историю ордеров
                            if (entryPrice == 0)
                            {
                                // Adds one more throttled, signed request; a failure there gives
                                // 0, not an exception.
                                entryPrice = await GetPositionEntryPriceFromOrders(symbol, positionSide, Math.Abs(quantity));
                            }
                            
                            // Quantity is stored absolute, which is what the SL/TP methods size
                            // their orders from.
                            return new Position
                            {
                                Symbol = symbol,
                                PositionSide = positionSide,
                                EntryPrice = entryPrice, // Используем полученную цену входа
                                MarkPrice = position["markPrice"]?.Value<decimal>() ?? 0,
                                Quantity = Math.Abs(quantity),
                                PnL = position["unrealizedProfit"]?.Value<decimal>() ?? 0,
                                PositionId = position["positionId"]?.ToString() ?? string.Empty,
                                LeverageRatio = position["leverage"]?.Value<decimal>() ?? 0
                            };
                        }
                    }
                }
                
                // Если позиция не найдена, возвращаем null
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка при получении деталей позиции: {ex.Message}");
                // throw; keeps the original exception, so the SL/TP methods can check its text for
                // "try again" when deciding whether to retry.
                throw;
            }
        }

        /// <summary>
        /// Same mapping as GetOpenOrdersBySymbolAsync but unfiltered: the signed GET carries only
        /// the timestamp, so every open order on the account comes back. Parsing errors are
        /// rethrown with the raw body. The request sits outside the try, so transport errors
        /// propagate unwrapped. Each created order is logged, one line per order.
        /// </summary>
        public async Task<List<Order>> GetOpenOrdersAsync()
        {
            await ThrottleRequest();
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string queryString = $"timestamp={timestamp}";
            string signature = Sign(queryString);

            var request = new HttpRequestMessage(HttpMethod.Get, 
                $"{baseUrl}/openApi/swap/v2/trade/openOrders?{queryString}&signature={signature}");
            request.Headers.Add("X-BX-APIKEY", _apiKey);

            // Not inside the try, so network failures and timeouts reach the caller as the
            // original exception.
            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            
            LogMessage($"🔍 Полный ответ openOrders API: {content}");
            
            try
            {
                var orders = new List<Order>();
                var json = JObject.Parse(content);
                
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }
                
                // Для v2/trade/openOrders данные находятся в data.orders
                var data = json["data"] as JObject;
                // The list sits under data.orders; a missing data object gives an empty list
                // without error.
                if (data == null)
                {
                    LogMessage("⚠️ API вернул null данные для ордеров");
                    return orders;
                }
                
                var ordersArray = data["orders"] as JArray;
                if (ordersArray == null)
                {
                    LogMessage("⚠️ API не содержит массив orders");
                    return orders;
                }
                
                LogMessage($"📊 API вернул {ordersArray.Count} ордеров для обработки");
                
                foreach (var item in ordersArray)
                {
                    try
                    {
                        // Правильная обработка времени (BingX может возвращать updateTime вместо time)
                        long timeValue = item["time"]?.Value<long>() ?? 
                                       item["updateTime"]?.Value<long>() ?? 
                                       DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        DateTime orderTime = DateTimeOffset.FromUnixTimeMilliseconds(timeValue).DateTime;
                        
                        // Правильное определение цены ордера (сначала stopPrice для условных ордеров, потом price)
                        decimal price = 0;
                        if (item["stopPrice"] != null && 
                            item["stopPrice"].Type != JTokenType.Null && 
                            item["stopPrice"].Value<decimal>() > 0)
                        {
                            price = item["stopPrice"].Value<decimal>();
                        }
                        else if (item["price"] != null && 
                                item["price"].Type != JTokenType.Null && 
                                item["price"].Value<decimal>() > 0)
                        {
                            price = item["price"].Value<decimal>();
                        }
                        
                        var order = new Order
                        {
                            Symbol = item["symbol"]?.ToString() ?? string.Empty,
                            OrderId = item["orderId"]?.ToString() ?? string.Empty,
                            Side = item["side"]?.ToString() ?? string.Empty,
                            PositionSide = item["positionSide"]?.ToString() ?? string.Empty,
                            Type = item["type"]?.ToString() ?? string.Empty,
                            Price = price,
                            Quantity = item["origQty"]?.Value<decimal>() ?? 0,
                            Status = item["status"]?.ToString() ?? string.Empty,
                            CreateTime = orderTime
                        };
                        
                        LogMessage($"✅ Создан объект ордера: {order.Symbol} {order.PositionSide} {order.Type} {order.Side} Price:{order.Price}");
                        orders.Add(order);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"❌ Ошибка обработки ордера: {ex.Message}");
                        LogMessage($"📋 Данные ордера: {item.ToString()}");
                    }
                }
                
                LogMessage($"✅ Всего обработано ордеров: {orders.Count}");
                return orders;
            }
            catch (Exception ex)
            {
                // The API-error exception thrown above is also caught here, so the caller's
                // message includes both the API text and the full body.
                throw new Exception($"Ошибка при получении ордеров: {ex.Message}. Ответ API: {content}");
            }
        }

        // Метод для получения последней цены актива
        public async Task<decimal> GetLastPriceAsync(string symbol, int maxRetries = 3, int retryDelayMs = 1000)
        {
            // Unsigned price lookup with its own retry loop that, unlike the order methods,
            // retries any failure and not just "try again" text. Code "0" returns data.price, or 0
            // when that path is missing, so callers check for a non-positive price. Example with
            // maxRetries 3: the first two failures each wait retryDelayMs, and the third throws.
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    attempts++;
                    await ThrottleRequest();

                    // The symbol is put into the query unescaped; no signature is involved.
                    var response = await _httpClient.GetAsync($"{baseUrl}/openApi/swap/v2/quote/price?symbol={symbol}");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    
                    var json = JObject.Parse(responseContent);
                    
                    // Returns on the first success without waiting, so the retry delay applies
                    // only after failures.
                    if (json["code"]?.ToString() == "0")
                    {
                        return json["data"]?["price"]?.Value<decimal>() ?? 0;
                    }

                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    // On the last attempt the API error is thrown inside the try and caught just
                    // below, so the caller sees "Ошибка при получении цены после N попыток: API
                    // Error: <msg>".
                    if (attempts >= maxRetries)
                    {
                        throw new Exception($"API Error: {error}");
                    }
                    
                    Console.WriteLine($"Попытка {attempts} получения цены для {symbol} не удалась: {error}. Повторная попытка через {retryDelayMs}мс...");
                    await Task.Delay(retryDelayMs);
                }
                catch (Exception ex)
                {
                    // Every exception counts as retryable until the attempt budget is used up.
                    if (attempts >= maxRetries)
                    {
                        throw new Exception($"Ошибка при получении цены после {maxRetries} попыток: {ex.Message}");
                    }
                    
                    Console.WriteLine($"Исключение при попытке {attempts} получения цены для {symbol}: {ex.Message}. Повторная попытка через {retryDelayMs}мс...");
                    await Task.Delay(retryDelayMs);
                }
            }
            
            // Reached only when maxRetries is 0 or less.
            throw new Exception($"Не удалось получить цену для {symbol} после {maxRetries} попыток");
        }

        // Метод для получения объема торгов за 24ч и последней цены через /openApi/swap/v2/quote/ticker
        public async Task<(decimal lastPrice, decimal quoteVolume)> GetTickerWithVolume24hAsync(string symbol)
        {
            // Unsigned 24-hour ticker lookup that returns the last price and the volume in USDT.
            // An API error, missing data or any exception is rethrown, wrapped with the symbol.
            try
            {
                await ThrottleRequest();
                
                var response = await _httpClient.GetAsync($"{baseUrl}/openApi/swap/v2/quote/ticker?symbol={symbol}");
                var responseContent = await response.Content.ReadAsStringAsync();
                
                var json = JObject.Parse(responseContent);
                
                if (json["code"]?.ToString() != "0")
                {
                    string error = json["msg"]?.ToString() ?? "Unknown error";
                    throw new Exception($"API Error: {error}");
                }
                
                var data = json["data"];
                if (data == null)
                {
                    throw new Exception($"Нет данных для символа {symbol}");
                }
                
                // Missing fields become 0, so a partial ticker still returns instead of throwing.
                decimal lastPrice = data["lastPrice"]?.Value<decimal>() ?? 0;
                decimal baseVolume = data["volume"]?.Value<decimal>() ?? 0;
                // Example: quoteVolume 0, volume 1500 and lastPrice 2 give 3000; a positive
                // quoteVolume is returned as it is.
                decimal quoteVolume = data["quoteVolume"]?.Value<decimal>() ?? 0;
                
                // quoteVolume содержит объем в котировочной валюте (USDT)
                // Если квотный объем 0, то вычисляем как baseVolume * последняя цена
                decimal volumeInUsdt = quoteVolume > 0 ? quoteVolume : baseVolume * lastPrice;
                
                // The tuple names match the method's declared return shape, so callers can use
                // .lastPrice and .quoteVolume.
                return (lastPrice, volumeInUsdt);
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка получения тикера для {symbol}: {ex.Message}");
            }
        }

        // Приватный метод для подписи запросов
        private string Sign(string message)
        {
            // HMAC-SHA256 of the UTF-8 message, keyed with the UTF-8 secret, returned as 64
            // lowercase hex characters. The message must be exactly the parameter text sent before
            // "&signature", in the same order and escaping. Callers build that string once and use
            // it for both the request and the signature.
            UTF8Encoding encoding = new UTF8Encoding();

            // The secret is read on each call, so UpdateApiCredentials takes effect with the next
            // signature.
            byte[] keyByte = encoding.GetBytes(_apiSecret);
            byte[] messageBytes = encoding.GetBytes(message);

            // The HMAC instance is disposed after a single hash, so concurrent calls never share
            // one.
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
                // BitConverter gives dash-separated pairs such as "AB-CD-…"; removing the dashes
                // and lowercasing gives plain lowercase hex.
                return BitConverter.ToString(hashmessage).Replace("-", string.Empty).ToLower();
            }
        }
    }
}
