// Заглушка (stand-in) биржи BingX: один счет в USDT, позиции в режиме хеджирования (LONG и SHORT по паре),
// открытые условные ордера. Рыночные ордера исполняются сразу по текущей цене; триггерные, стоп-лосс и
// тейк-профит ждут, пока цена пересечет stopPrice. Реализованный PnL идет в баланс.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BingXExchange;

public class Account
{
    private class Position
    {
        public string Id = "";
        public SymbolSpec Spec = null!;
        public string Side = "";
        public decimal Quantity;
        public decimal EntryPrice;
    }

    private class Order
    {
        public long Id;
        public SymbolSpec Spec = null!;
        public string Side = "", PositionSide = "", Type = "", Status = "NEW";
        public decimal Quantity, StopPrice, AvgPrice;
        public bool ClosePosition, AboveStopAtPlacement;
        public string? StopLoss, TakeProfit;
        public long Time;
    }

    /// <summary>
    /// In this stub leverage is always 10 in every position. On BingX, leverage is set per symbol
    /// through its own endpoint.
    /// </summary>
    private const int Leverage = 10;
    private readonly object _lock = new();
    private readonly Market _market;
    private readonly string _apiKey, _apiSecret;
    private decimal _balance;
    private long _nextId = 1_000_001;
    private readonly List<Position> _positions = new();
    private readonly List<Order> _openOrders = new();
    private readonly List<Order> _filledOrders = new();

    public Account(Market market, string apiKey, string apiSecret, decimal balance)
    {
        _market = market;
        _apiKey = apiKey;
        _apiSecret = apiSecret;
        _balance = balance;
    }

    public static object Error(int code, string msg) => new { code, msg };

    private static object Ok(object data) => new { code = 0, msg = "", data };

    // Проверка ключа и подписи: HMAC-SHA256 строки до последнего "&signature=", как она пришла
    public object? Verify(string? apiKey, string raw)
    {
        if (apiKey != _apiKey)
            return Error(100413, "Incorrect apiKey");
        int at = raw.LastIndexOf("&signature=", StringComparison.Ordinal);
        if (at < 0)
            return Error(100001, "Signature verification failed: signature is missing");
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_apiSecret), Encoding.UTF8.GetBytes(raw[..at]));
        return Convert.ToHexStringLower(hash) == raw[(at + 11)..] ? null : Error(100001, "Signature verification failed");
    }

    // Все действия со счетом идут под одной блокировкой; сначала срабатывают условные ордера, чью цену уже пересекли
    public object Run(long now, Func<object> action)
    {
        lock (_lock)
        {
            foreach (var order in _openOrders.ToList())
            {
                if (!_openOrders.Contains(order))
                    continue;
                var price = _market.PriceAt(order.Spec, now);
                if (price > order.StopPrice == order.AboveStopAtPlacement)
                    continue;
                _openOrders.Remove(order);
                Fill(order, price, now);
            }
            return action();
        }
    }

    /// <summary>
    /// This stub returns only the asset and its balance. BingX's balance response also carries
    /// fields such as equity and available margin.
    /// </summary>
    public object Balance() => Ok(new { balance = new { asset = "USDT", balance = _balance } });

    public object Positions(string? symbol, long now) => Ok(_positions
        .Where(p => symbol == null || p.Spec.Symbol == symbol)
        .Select(p =>
        {
            var mark = _market.PriceAt(p.Spec, now);
            var json = new Dictionary<string, object>
            {
                ["symbol"] = p.Spec.Symbol, ["positionSide"] = p.Side, ["positionAmt"] = p.Quantity,
                ["entryPrice"] = p.EntryPrice, ["avgPrice"] = p.EntryPrice, ["markPrice"] = mark,
                ["unrealizedProfit"] = Math.Round(Pnl(p, mark, p.Quantity), 4), ["positionId"] = p.Id, ["leverage"] = Leverage,
            };
            foreach (var o in ClosingOrders(p))
                json[o.Type == "STOP_MARKET" ? "stopLoss" : "takeProfit"] = o.StopPrice;
            return json;
        }).ToList());

    public object OpenOrders(string? symbol) => Ok(new
    {
        orders = _openOrders.Where(o => symbol == null || o.Spec.Symbol == symbol).Select(o => new
        {
            symbol = o.Spec.Symbol, orderId = o.Id, side = o.Side, positionSide = o.PositionSide, type = o.Type,
            stopPrice = o.StopPrice, price = 0m, origQty = o.Quantity, status = o.Status, time = o.Time,
        }).ToList()
    });

    public object AllOrders(string? symbol) => Ok(_filledOrders.Where(o => o.Spec.Symbol == symbol).Select(o => new
    {
        symbol = o.Spec.Symbol, orderId = o.Id, positionSide = o.PositionSide, status = o.Status, side = o.Side,
        type = o.Type, avgPrice = o.AvgPrice, price = o.AvgPrice, executedQty = o.Quantity,
    }).ToList());

    public object PlaceOrder(Dictionary<string, string> p, long now)
    {
        var spec = Market.Find(p.GetValueOrDefault("symbol"));
        if (spec == null)
            return Error(80014, "symbol not exist");
        var order = new Order
        {
            Id = _nextId++, Spec = spec, Side = p.GetValueOrDefault("side", ""), PositionSide = p.GetValueOrDefault("positionSide", ""),
            Type = p.GetValueOrDefault("type", ""), ClosePosition = p.GetValueOrDefault("closePosition") == "true",
            StopLoss = p.GetValueOrDefault("stopLoss"), TakeProfit = p.GetValueOrDefault("takeProfit"), Time = now,
        };
        if (order.Side is not ("BUY" or "SELL") || order.PositionSide is not ("LONG" or "SHORT"))
            return Error(80014, "side or positionSide is invalid");
        if (!decimal.TryParse(p.GetValueOrDefault("quantity"), NumberStyles.Number, CultureInfo.InvariantCulture, out order.Quantity) || order.Quantity <= 0)
            return Error(80014, "quantity is invalid");
        if (decimal.Round(order.Quantity, spec.QuantityPrecision) != order.Quantity)
            return Error(80014, $"quantity precision is greater than {spec.QuantityPrecision}");

        var price = _market.PriceAt(spec, now);
        if (order.Type == "MARKET")
        {
            Fill(order, price, now);
        }
        else if (order.Type is "TRIGGER_MARKET" or "STOP_MARKET" or "TAKE_PROFIT_MARKET")
        {
            if (!decimal.TryParse(p.GetValueOrDefault("stopPrice"), NumberStyles.Number, CultureInfo.InvariantCulture, out order.StopPrice) || order.StopPrice <= 0)
                return Error(80014, "stopPrice is invalid");
            order.AboveStopAtPlacement = price > order.StopPrice;
            _openOrders.Add(order);
        }
        else
        {
            // This stub rejects LIMIT orders, which BingX accepts. Only MARKET and the three
            // conditional market types get through.
            return Error(80014, $"order type {order.Type} is not supported");
        }

        return Ok(new { order = new { orderId = order.Id, symbol = spec.Symbol, side = order.Side, positionSide = order.PositionSide, type = order.Type } });
    }

    public object CancelOrder(string? symbol, string? orderId)
    {
        var order = _openOrders.FirstOrDefault(o => o.Spec.Symbol == symbol && o.Id.ToString() == orderId);
        if (order == null)
            return Error(80018, "order not exist");
        _openOrders.Remove(order);
        return Ok(new { order = new { orderId = order.Id, symbol, status = "CANCELLED" } });
    }

    public object CancelAll(string? symbol, string? type)
    {
        var cancelled = _openOrders.Where(o => o.Spec.Symbol == symbol && (type == null || o.Type == type)).ToList();
        _openOrders.RemoveAll(cancelled.Contains);
        return Ok(new { success = cancelled.Select(o => new { orderId = o.Id, symbol, status = "CANCELLED" }).ToList(), failed = Array.Empty<object>() });
    }

    public object ClosePosition(string? positionId, long now)
    {
        var position = _positions.FirstOrDefault(p => p.Id == positionId);
        if (position == null)
            return Error(80017, "position not exist");
        var price = _market.PriceAt(position.Spec, now);
        Close(position, position.Quantity, price);
        return Ok(new { positionId, symbol = position.Spec.Symbol });
    }

    // Исполнение ордера по цене: сторона открытия добавляет к позиции, противоположная закрывает ее
    private void Fill(Order order, decimal price, long now)
    {
        var position = _positions.FirstOrDefault(p => p.Spec == order.Spec && p.Side == order.PositionSide);
        bool opens = (order.Side == "BUY") == (order.PositionSide == "LONG");
        if (opens)
        {
            if (position == null)
            {
                position = new Position { Id = (_nextId++).ToString(), Spec = order.Spec, Side = order.PositionSide };
                _positions.Add(position);
            }
            position.EntryPrice = Math.Round((position.EntryPrice * position.Quantity + price * order.Quantity) / (position.Quantity + order.Quantity), order.Spec.PricePrecision + 2);
            position.Quantity += order.Quantity;
            AttachClosingOrder(position, order.StopLoss, now);
            AttachClosingOrder(position, order.TakeProfit, now);
        }
        else if (position != null)
        {
            Close(position, order.ClosePosition ? position.Quantity : Math.Min(order.Quantity, position.Quantity), price);
        }

        order.Status = "FILLED";
        order.AvgPrice = price;
        _filledOrders.Add(order);
    }

    // stopLoss / takeProfit ордера: JSON {"type":"STOP_MARKET","stopPrice":n,...}
    private void AttachClosingOrder(Position position, string? json, long now)
    {
        if (string.IsNullOrEmpty(json))
            return;
        using var doc = JsonDocument.Parse(json);
        var stopPrice = doc.RootElement.GetProperty("stopPrice").GetDecimal();
        _openOrders.Add(new Order
        {
            Id = _nextId++, Spec = position.Spec, Side = position.Side == "LONG" ? "SELL" : "BUY", PositionSide = position.Side,
            Type = doc.RootElement.GetProperty("type").GetString() ?? "", Quantity = position.Quantity, StopPrice = stopPrice,
            ClosePosition = true, AboveStopAtPlacement = _market.PriceAt(position.Spec, now) > stopPrice, Time = now,
        });
    }

    private void Close(Position position, decimal quantity, decimal price)
    {
        // In this stub the balance changes only by realized PnL. BingX also deducts trading fees
        // on fills.
        _balance += Math.Round(Pnl(position, price, quantity), 4);
        position.Quantity -= quantity;
        if (position.Quantity > 0)
            return;
        _positions.Remove(position);
        _openOrders.RemoveAll(o => ClosingOrders(position).Contains(o));
    }

    private IEnumerable<Order> ClosingOrders(Position p) =>
        _openOrders.Where(o => o.ClosePosition && o.Spec == p.Spec && o.PositionSide == p.Side).ToList();

    private static decimal Pnl(Position p, decimal price, decimal quantity) =>
        (p.Side == "LONG" ? price - p.EntryPrice : p.EntryPrice - price) * quantity;
}
