namespace BingXTrader
{
    /// <summary>
    /// Trading signals for buy/sell actions
    /// </summary>
    public enum TradingSignal
    {
        None,
        Buy,
        Sell
    }
}
