namespace BingXTrader
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    public class MartingaleCycleViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Symbol - Example: BTC-USDT
        /// </summary>
        public string Symbol { get; set; }
        /// <summary>
        /// CurrentSide - BUY or SELL
        /// </summary>
        public string CurrentSide { get; set; }
        /// <summary>
        /// InitialPrice - Price of the first order in this cycle
        /// </summary>
        public decimal InitialPrice { get; set; }
        /// <summary>
        /// CurrentStopLossPrice - Current stop loss price
        /// </summary>
        public decimal CurrentStopLossPrice { get; set; }
        /// <summary>
        /// Level - Level of the order in the cycle
        /// </summary>
        public int Level { get; set; }
        /// <summary>
        /// WorkingTime - Total working time in the format "HH:MM:SS" calculated from StartTime
        /// </summary>
        public string WorkingTime { get; set; }
        /// <summary>
        /// ActiveOrdersCount - Number of active orders
        /// </summary>
        public int ActiveOrdersCount { get; set; }
        /// <summary>
        /// PropertyChanged event for notifying changes in properties
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Constructor that initializes the ViewModel from an AutoTradingService.MartingaleTracker instance
        /// </summary>
        public MartingaleCycleViewModel(AutoTradingService.MartingaleTracker tracker)
        {
            // Every value is copied once here, so WorkingTime and the counts stay fixed until a
            // new instance is built from the tracker.
            this.Symbol = tracker.Symbol;
            this.CurrentSide = tracker.CurrentSide;
            this.InitialPrice = tracker.InitialPrice;
            this.CurrentStopLossPrice = tracker.CurrentStopLossPrice;
            this.Level = tracker.Level;
            // A null ActiveOrderIds list shows as 0 active orders.
            this.ActiveOrdersCount = tracker.ActiveOrderIds?.Count ?? 0;
            // StartTime is subtracted from UtcNow, so it must be a UTC time for the duration to be
            // right.
            var duration = DateTime.UtcNow - tracker.StartTime;
            // Whole hours come from TotalHours and are not wrapped at 24, so 26h 5m 3s shows as
            // "26:05:03".
            this.WorkingTime = $"{(int)duration.TotalHours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}";
        }
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
