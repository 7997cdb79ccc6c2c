/*
 * Plain data holder for one open position, with string identifiers starting empty. Stop-loss and
 * take-profit each come as a flag plus a price, and both stay false and zero until something sets
 * them.
 */
namespace BingXTrader
{
    public class Position
    {
        public string Symbol { get; set; } = string.Empty;
        public string PositionSide { get; set; } = string.Empty;
        public string PositionId { get; set; } = string.Empty;
        public decimal EntryPrice { get; set; }
        public decimal MarkPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal PnL { get; set; }
        public decimal LeverageRatio { get; set; }
        public bool HasStopLoss { get; set; }
        public decimal StopLossPrice { get; set; }
        public bool HasTakeProfit { get; set; }
        public decimal TakeProfitPrice { get; set; }
    }
}
