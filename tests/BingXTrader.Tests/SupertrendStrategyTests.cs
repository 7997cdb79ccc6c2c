/*
 * Feeds SupertrendStrategy.Analyze sixty closed hourly candles of a steady decline and checks the
 * signal for two different final closes.
 */
using BingXTrader;
using Xunit;

public class SupertrendStrategyTests
{
    // Часовые свечи, все закрыты и в прошлом: цена снижается, последняя свеча ведет себя по-разному
    private static List<Candle> DowntrendCandles(decimal lastClose)
    {
        const long hourMs = 60 * 60 * 1000;
        // Floors the current time to the hour and steps back two hours, so the last candle has
        // already closed: at 14:37 it opens at 12:00 and closes at 12:59:59.999.
        var lastOpen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / hourMs * hourMs - 2 * hourMs;
        var candles = new List<Candle>();
        for (int i = 0; i < 60; i++)
        {
            var open = 200m - i;
            // Prices fall by one per candle: i=0 opens at 200 and closes at 199, and i=59 opens at
            // 141; a last close of 250 jumps far above that, while 140 keeps falling.
            var close = i == 59 ? lastClose : open - 1;
            candles.Add(new Candle
            {
                OpenTime = lastOpen - (59 - i) * hourMs,
                CloseTime = lastOpen - (59 - i) * hourMs + hourMs - 1,
                Open = open,
                High = Math.Max(open, close) + 0.5m,
                Low = Math.Min(open, close) - 0.5m,
                Close = close,
                Volume = 100
            });
        }
        return candles;
    }

    [Fact]
    public void Analyze_GivesBuyOnCrossUpAndNoneWithoutCross()
    {
        // Reset before each call so that state left by an earlier Analyze call doesn't affect this
        // one.
        SupertrendStrategy.ResetProcessedCandles();
        Assert.Equal(TradingSignal.Buy, SupertrendStrategy.Analyze(DowntrendCandles(250m), 10, 3m, "1h", null, null, null, "BTC-USDT"));

        SupertrendStrategy.ResetProcessedCandles();
        Assert.Equal(TradingSignal.None, SupertrendStrategy.Analyze(DowntrendCandles(140m), 10, 3m, "1h", null, null, null, "BTC-USDT"));
    }
}
