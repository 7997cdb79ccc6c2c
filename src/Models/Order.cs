/*
 * Plain data holder for one order: its string fields start empty rather than null, and price,
 * quantity and creation time keep their type defaults until set.
 */
using System;

namespace BingXTrader
{
    public class Order
    {
        public string Symbol { get; set; } = string.Empty;
        public string OrderId { get; set; } = string.Empty;
        public string Side { get; set; } = string.Empty;
        public string PositionSide { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime CreateTime { get; set; }
    }
}
