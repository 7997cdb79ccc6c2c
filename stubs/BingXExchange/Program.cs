// Заглушка (stand-in) REST API биржи BingX (бессрочные фьючерсы USDT) для запуска и тестов на этой машине.
// Обслуживает ровно то, что вызывает BingXClient (см. shared/bingx-api.md).
// Запуск: dotnet run --project stubs/BingXExchange -- --urls http://127.0.0.1:5080 [--ApiKey ... --ApiSecret ... --Balance ... --Seed ...]
// (те же настройки читаются и из переменных окружения ApiKey, ApiSecret, Balance, Seed).
namespace BingXExchange;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var app = builder.Build();
        var config = app.Configuration;
        var market = new Market(config.GetValue("Seed", 42));
        var account = new Account(market, config["ApiKey"] ?? "stand-in-api-key", config["ApiSecret"] ?? "stand-in-api-secret",
            config.GetValue("Balance", 1000m));
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // In this stub each contract carries only its symbol and the two precisions, whereas the
        // real BingX contracts endpoint also returns fields such as asset, currency and fee rates.
        app.MapGet("/openApi/swap/v2/quote/contracts", () => new
        {
            code = 0, msg = "",
            data = Market.Symbols.Select(s => new { symbol = s.Symbol, pricePrecision = s.PricePrecision, quantityPrecision = s.QuantityPrecision }),
        });

        app.MapGet("/openApi/swap/v1/market/markPriceKlines", (string? symbol, string? interval, int? limit, long? endTime) =>
        {
            var spec = Market.Find(symbol);
            if (spec == null || interval == null || !Market.Intervals.TryGetValue(interval, out var intervalMs))
                return Account.Error(109400, "symbol or interval is invalid");
            return new { code = 0, msg = "", data = market.Klines(spec, intervalMs, Math.Clamp(limit ?? 500, 1, 1440), endTime, Now()) };
        });

        app.MapGet("/openApi/swap/v2/quote/price", (string? symbol) => Market.Find(symbol) is { } spec
            ? new { code = 0, msg = "", data = (object)new { symbol, price = market.PriceAt(spec, Now()) } }
            : Account.Error(109400, "symbol is invalid"));

        // In this stub the 24-hour ticker holds only symbol, last price, volume and quote volume,
        // while BingX's ticker also reports fields such as price change, open, high and low
        // prices.
        app.MapGet("/openApi/swap/v2/quote/ticker", (string? symbol) => Market.Find(symbol) is { } spec
            ? new { code = 0, msg = "", data = market.Ticker(spec, Now()) }
            : Account.Error(109400, "symbol is invalid"));

        // Подписанные запросы: параметры в строке запроса или в теле формы, подпись последней
        async Task Signed(HttpContext context, bool inBody, Func<Dictionary<string, string>, object> action)
        {
            var raw = inBody ? await new StreamReader(context.Request.Body).ReadToEndAsync() : context.Request.QueryString.Value?.TrimStart('?') ?? "";
            var parameters = raw.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(kv => kv.Split('=', 2))
                .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : ""));
            var result = account.Verify(context.Request.Headers["X-BX-APIKEY"], raw) ?? account.Run(Now(), () => action(parameters));
            await context.Response.WriteAsJsonAsync(result);
        }

        app.MapGet("/openApi/swap/v2/user/balance", (HttpContext c) => Signed(c, false, p => account.Balance()));
        app.MapGet("/openApi/swap/v2/user/positions", (HttpContext c) => Signed(c, false, p => account.Positions(p.GetValueOrDefault("symbol"), Now())));
        app.MapGet("/openApi/swap/v2/trade/allOrders", (HttpContext c) => Signed(c, false, p => account.AllOrders(p.GetValueOrDefault("symbol"))));
        app.MapGet("/openApi/swap/v2/trade/openOrders", (HttpContext c) => Signed(c, false, p => account.OpenOrders(p.GetValueOrDefault("symbol"))));
        app.MapPost("/openApi/swap/v2/trade/order", (HttpContext c) => Signed(c, true, p => account.PlaceOrder(p, Now())));
        app.MapDelete("/openApi/swap/v2/trade/order", (HttpContext c) => Signed(c, false, p => account.CancelOrder(p.GetValueOrDefault("symbol"), p.GetValueOrDefault("orderId"))));
        app.MapDelete("/openApi/swap/v2/trade/allOpenOrders", (HttpContext c) => Signed(c, true, p => account.CancelAll(p.GetValueOrDefault("symbol"), p.GetValueOrDefault("type"))));
        app.MapPost("/openApi/swap/v1/trade/closePosition", (HttpContext c) => Signed(c, true, p => account.ClosePosition(p.GetValueOrDefault("positionId"), Now())));

        VendorServer.Map(app);
        return app;
    }
}
