/*
 * Holds display data for one blocked symbol, exposing its block time as formatted text.
 */
using System;

namespace BingXTrader
{
    public class BlockedPairViewModel
    {
        public string Symbol { get; set; }
        public string BlockReason { get; set; }
        public DateTime BlockTime { get; set; }
        public string RemainingTime { get; set; }
        
        public string BlockTimeDisplay
        {
            // 24-hour clock with no date, so 2:05:09 PM shows as 14:05:09 on any day.
            get { return BlockTime.ToString("HH:mm:ss"); }
        }
    }
}
