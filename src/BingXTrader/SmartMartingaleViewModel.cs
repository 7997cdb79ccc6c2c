/*
 * Copies a martingale tracker's fields into a display snapshot when constructed; nothing updates
 * them later, so WorkingTime stays fixed until a new instance is built.
 */
using System;

namespace BingXTrader
{
    public class SmartMartingaleViewModel
    {
        public string Symbol { get; set; }
        public string CurrentSide { get; set; }
        public decimal InitialPrice { get; set; }
        public decimal CurrentStopLossPrice { get; set; }
        public int Level { get; set; }
        public string WorkingTime { get; set; }

        public SmartMartingaleViewModel(AutoTradingService.MartingaleTracker tracker)
        {
            Symbol = tracker.Symbol;
            CurrentSide = tracker.CurrentSide;
            InitialPrice = tracker.InitialPrice;
            CurrentStopLossPrice = tracker.CurrentStopLossPrice;
            Level = tracker.Level;
            
            var timeSpan = DateTime.UtcNow - tracker.StartTime;
            // Total hours are not capped at 24, so 26 h 5 min 7 s gives "26:05:07". StartTime is
            // subtracted from UtcNow, so it must be UTC for the result to be right.
            WorkingTime = $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
        }
    }
}
