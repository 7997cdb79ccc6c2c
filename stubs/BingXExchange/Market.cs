// Заглушка (stand-in) биржи BingX: рынок. Цены каждой пары идут по случайному блужданию во времени
// с заданным зерном (сумма случайных шагов на нескольких масштабах времени), поэтому свечи, тикер,
// цена, исполнение ордеров и PnL согласованы между собой.
namespace BingXExchange;

public record SymbolSpec(string Symbol, double BasePrice, int PricePrecision, int QuantityPrecision, double QuoteVolumePerMinute);

public class Market
{
    public static readonly SymbolSpec[] Symbols =
    {
        new("BTC-USDT", 65000, 1, 4, 2_000_000),
        new("ETH-USDT", 3200, 2, 3, 900_000),
        new("SOL-USDT", 150, 3, 2, 300_000),
        new("XRP-USDT", 0.6, 4, 1, 150_000),
        new("DOGE-USDT", 0.15, 5, 0, 100_000),
    };

    public static readonly Dictionary<string, long> Intervals = new()
    {
        ["1m"] = 60_000, ["3m"] = 180_000, ["5m"] = 300_000, ["15m"] = 900_000, ["30m"] = 1_800_000,
        ["1h"] = 3_600_000, ["2h"] = 7_200_000, ["4h"] = 14_400_000, ["6h"] = 21_600_000,
        ["8h"] = 28_800_000, ["12h"] = 43_200_000, ["1d"] = 86_400_000,
    };

    private readonly ulong _seed;

    public Market(int seed) => _seed = (ulong)seed;

    public static SymbolSpec? Find(string? symbol) => Symbols.FirstOrDefault(s => s.Symbol == symbol);

    public decimal PriceAt(SymbolSpec spec, long timeMs) => (decimal)Math.Round(RawPrice(spec, timeMs), spec.PricePrecision);

    // Логарифм цены: на каждом масштабе (1 мин, 4 мин, 16 мин, ...) случайные шаги, сглаженные между узлами
    private double RawPrice(SymbolSpec spec, long timeMs)
    {
        double logPrice = Math.Log(spec.BasePrice);
        double minutes = timeMs / 60_000.0;
        for (int scale = 0; scale < 10; scale++)
        {
            double period = Math.Pow(4, scale);
            double x = minutes / period;
            long node = (long)Math.Floor(x);
            double f = x - node;
            f = f * f * (3 - 2 * f);
            double a = Noise(spec.Symbol, scale, node), b = Noise(spec.Symbol, scale, node + 1);
            logPrice += 0.0006 * Math.Sqrt(period) * (a + (b - a) * f);
        }
        return Math.Exp(logPrice);
    }

    // Случайное число в [-1, 1], одно и то же для одних и тех же аргументов
    private double Noise(string symbol, int scale, long index)
    {
        ulong h = _seed ^ 0x9E3779B97F4A7C15UL;
        foreach (char c in symbol) h = (h ^ c) * 0x100000001B3UL;
        h ^= (ulong)scale * 0xBF58476D1CE4E5B9UL ^ (ulong)index * 0x94D049BB133111EBUL;
        h ^= h >> 31; h *= 0x7FB5D6A5B5A3A8E5UL; h ^= h >> 29; h *= 0xBF58476D1CE4E5B9UL; h ^= h >> 32;
        return (h >> 11) / (double)(1UL << 53) * 2 - 1;
    }

    // Свеча: открытие и закрытие по блужданию, максимум и минимум по точкам внутри свечи; текущая свеча еще формируется
    public (decimal Open, decimal High, decimal Low, decimal Close, decimal Volume) Candle(SymbolSpec spec, long openTime, long intervalMs, long now)
    {
        long end = Math.Min(openTime + intervalMs - 1, now);
        var prices = Enumerable.Range(0, 17).Select(i => PriceAt(spec, openTime + (end - openTime) * i / 16)).ToList();
        double volume = spec.QuoteVolumePerMinute * (end - openTime) / 60_000.0 / (double)prices[0]
                        * (1 + 0.5 * Noise(spec.Symbol, 100, openTime / intervalMs + intervalMs));
        return (prices[0], prices.Max(), prices.Min(), prices[^1], (decimal)Math.Round(volume, spec.QuantityPrecision));
    }

    // Свечи от новой к старой, открытые не позже endTime (и не позже текущего момента)
    public List<object> Klines(SymbolSpec spec, long intervalMs, int limit, long? endTime, long now)
    {
        long lastOpen = Math.Min(endTime ?? now, now) / intervalMs * intervalMs;
        var result = new List<object>();
        for (int i = 0; i < limit; i++)
        {
            long openTime = lastOpen - i * intervalMs;
            var c = Candle(spec, openTime, intervalMs, now);
            result.Add(new { openTime, open = c.Open, high = c.High, low = c.Low, close = c.Close, volume = c.Volume, closeTime = openTime + intervalMs - 1 });
        }
        return result;
    }

    // Тикер за 24 часа: сумма часовых свечей
    public object Ticker(SymbolSpec spec, long now)
    {
        const long hour = 3_600_000;
        var candles = Enumerable.Range(0, 24).Select(i => Candle(spec, (now / hour - i) * hour, hour, now)).ToList();
        return new
        {
            symbol = spec.Symbol,
            lastPrice = PriceAt(spec, now),
            volume = candles.Sum(c => c.Volume),
            quoteVolume = Math.Round(candles.Sum(c => c.Volume * c.Close), 2),
        };
    }
}
