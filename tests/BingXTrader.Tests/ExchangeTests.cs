/*
 * Runs BingXClient end to end against a local exchange server started by StandIn.StartAsync. Each
 * test gets a fresh server, so it begins with 1000 USDT and no positions or orders. The tests
 * cover symbols and prices, market orders in both directions, conditional orders and their
 * cancellation, closing a position and the effect on the balance, paging back through candles, the
 * currency scanner, and the error path for a wrong API secret.
 */
using BingXTrader;
using Microsoft.AspNetCore.Builder;
using Xunit;

// Каждый тест - свой экземпляр заглушки биржи (stubs/BingXExchange) на 127.0.0.1; BINGX_API_URL указывает на него
public class ExchangeTests : IAsyncLifetime
{
    private WebApplication _exchange;
    private BingXClient _client;

    public async Task InitializeAsync()
    {
        _exchange = await StandIn.StartAsync();
        // The variable is set to this test's own server address before BingXClient is created.
        Environment.SetEnvironmentVariable("BINGX_API_URL", _exchange.Urls.First());
        _client = new BingXClient(StandIn.ApiKey, StandIn.ApiSecret);
    }

    public async Task DisposeAsync() => await _exchange.DisposeAsync();

    [Fact]
    public async Task SymbolsAndLastPrice()
    {
        Assert.Contains("BTC-USDT", await _client.GetSymbolsAsync());
        Assert.True(await _client.GetLastPriceAsync("BTC-USDT") > 0);
    }

    [Fact]
    public async Task Balance()
    {
        Assert.Equal(1000m, await _client.GetUsdtBalanceAsync());
    }

    [Fact]
    public async Task MarketBuyAndSell_OpenLongAndShortPositions()
    {
        // У DOGE-USDT количество в целых монетах: биржа отклоняет более точное
        var price = await _client.GetLastPriceAsync("DOGE-USDT");
        // The 100m is a USDT amount: the assertions below compare quantity × entry price with 100.
        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.PlaceMarketOrderAsync("DOGE-USDT", "BUY", 100m)));
        // The SELL opens a SHORT position next to the LONG one instead of reducing it, so both are
        // expected below.
        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.PlaceMarketOrderAsync("DOGE-USDT", "SELL", 50m)));

        var positions = await _client.GetOpenPositionsAsync();
        var longPosition = Assert.Single(positions, p => p.Symbol == "DOGE-USDT" && p.PositionSide == "LONG");
        var shortPosition = Assert.Single(positions, p => p.Symbol == "DOGE-USDT" && p.PositionSide == "SHORT");
        // The price can move between reading it and filling, hence the ±1% range.
        Assert.InRange(longPosition.EntryPrice, price * 0.99m, price * 1.01m);
        // DOGE quantity is in whole coins. At about 0.15 per coin, 100 USDT is about 667 coins,
        // and one coin of rounding is about 0.15 USDT, well inside 99–101.
        Assert.InRange(longPosition.Quantity * longPosition.EntryPrice, 99m, 101m);
        Assert.InRange(shortPosition.Quantity * shortPosition.EntryPrice, 49.5m, 50.5m);
    }

    [Fact]
    public async Task StopLossTakeProfitAndTrigger_ListedThenCancelled()
    {
        await _client.PlaceMarketOrderAsync("ETH-USDT", "BUY", 100m);
        // Only ETH-USDT has been traded, so exactly one position exists.
        var entry = (await _client.GetOpenPositionsAsync()).Single().EntryPrice;

        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.PlaceStopLossOrderAsync("ETH-USDT", "LONG", entry * 0.9m)));
        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.PlaceTakeProfitOrderAsync("ETH-USDT", "LONG", entry * 1.1m)));
        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.PlaceTriggerOrderWithSlTpAsync("ETH-USDT", "BUY", "LONG", entry * 1.05m, 50m, 3m, 3m)));

        var orders = await _client.GetOpenOrdersBySymbolAsync("ETH-USDT");
        // The types are sorted so the check does not depend on listing order.
        Assert.Equal(new[] { "STOP_MARKET", "TAKE_PROFIT_MARKET", "TRIGGER_MARKET" }, orders.Select(o => o.Type).OrderBy(t => t));
        var stopLoss = orders.Single(o => o.Type == "STOP_MARKET");
        // ETH-USDT prices carry two decimals. Example: entry 3200 gives a stop of 2880.00.
        Assert.Equal(Math.Round(entry * 0.9m, 2), stopLoss.Price);
        Assert.True((await _client.GetOpenPositionsAsync()).Single().HasStopLoss);

        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.CancelOrderAsync("ETH-USDT", stopLoss.OrderId)));
        // After the stop loss is cancelled, the take profit and the trigger order remain.
        Assert.Equal(2, (await _client.GetOpenOrdersAsync()).Count);
        await _client.CancelAllOrdersBySymbolAsync("ETH-USDT");
        Assert.Empty(await _client.GetOpenOrdersAsync());
    }

    [Fact]
    public async Task ClosePosition_RemovesItAndMovesBalanceByItsPnl()
    {
        await _client.PlaceMarketOrderAsync("SOL-USDT", "BUY", 200m);
        var position = (await _client.GetOpenPositionsAsync()).Single();
        string closedSymbol = null;
        // The handler is attached after opening, so only the close can set closedSymbol.
        _client.OnPositionClosed += symbol => closedSymbol = symbol;

        Assert.Equal("Успешно", _client.FormatOrderResult(await _client.ClosePositionAsync(position)));
        // The price is read after the close, so it can differ a little from the fill price. The
        // ±0.2 tolerance on the balance absorbs that difference.
        var closePrice = await _client.GetLastPriceAsync("SOL-USDT");

        Assert.Equal("SOL-USDT", closedSymbol);
        Assert.Empty(await _client.GetOpenPositionsAsync());
        var expectedPnl = (closePrice - position.EntryPrice) * position.Quantity;
        Assert.InRange(await _client.GetUsdtBalanceAsync() - 1000m, expectedPnl - 0.2m, expectedPnl + 0.2m);
    }

    [Fact]
    public async Task HistoricalCandles_PageBackWithoutGapsOrRepeats()
    {
        // 700 one-minute candles are requested. Consecutive OpenTimes must differ by exactly 60
        // 000 ms, so a gap or repeated candle at a page boundary fails.
        var candles = await _client.GetHistoricalCandlesAsync("BTC-USDT", "1m", 700);

        Assert.Equal(700, candles.Count);
        Assert.All(candles.Zip(candles.Skip(1)), pair => Assert.Equal(60_000, pair.Second.OpenTime - pair.First.OpenTime));
    }

    [Fact]
    public async Task CurrencyScanner_FindsCandidatesAmongExchangeSymbols()
    {
        // A 0.01% movement threshold is low enough that the scanner should find candidates.
        var settings = new UniversalTradingSettings { MinPriceMovementPercent = 0.01m };
        var candidates = await new CurrencyScanner(_client).ScanForCandidatesAsync(settings);

        Assert.NotEmpty(candidates);
        Assert.All(candidates, c => Assert.Contains(c.Symbol, new[] { "BTC-USDT", "ETH-USDT", "SOL-USDT", "XRP-USDT", "DOGE-USDT" }));
    }

    [Fact]
    public async Task WrongApiSecret_GivesErrorResult()
    {
        var client = new BingXClient(StandIn.ApiKey, "wrong-secret");

        // The server's error message comes back after the "Ошибка: " prefix.
        Assert.Equal("Ошибка: Signature verification failed", client.FormatOrderResult(await client.PlaceMarketOrderAsync("BTC-USDT", "BUY", 100m)));
        // Ордера не получены: отмена и обновление SL/TP не выдают это за успех
        Assert.Contains("\"success\": false", await client.CancelAllOrdersBySymbolAsync("ETH-USDT"));
        Assert.Contains("\"success\": false", await client.UpdateStopLossTakeProfitAsync("ETH-USDT", "LONG", 3000m, 3m, 3m));
    }
}
