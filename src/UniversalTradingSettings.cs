/*
 * Holds one shared set of trading parameters with defaults, checks symbols against exclusion
 * rules, and stamps the parameters onto a new TradePairSettings for a chosen symbol. Every
 * property setter goes through SetProperty, which compares the old and new value, stores the new
 * one and then raises PropertyChanged with the property's name, filled in by CallerMemberName.
 * ToTradePairSettings reads the current values at the moment it is called. IsSymbolExcluded
 * depends on EnableFilters and ExcludedSymbols, so changing either changes later results.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BingXTrader
{
    public class UniversalTradingSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// These first five fields hold scan parameters; ToTradePairSettings copies none of them,
        /// nor the exclusion list or the filter switch, but it copies every other setting below.
        /// </summary>
        private decimal _minPriceMovementPercent = 5.0m;
        private int _scanTimeframeMinutes = 240;
        private int _maxSimultaneousPairs = 5;
        private decimal _minVolume24h = 1000000m;
        private int _scanIntervalMinutes = 5;
        private string _timeframe = "1h";
        private decimal _tradeAmount = 10m;
        private int _atrPeriod = 10;
        private decimal _multiplier = 1.2m;
        private bool _useStopLoss = true;
        private decimal _stopLossPercent = 3.0m;
        private bool _useTakeProfit = true;
        private decimal _takeProfitPercent = 3.0m;
        private bool _useSecondTakeProfit = true;
        private decimal _secondTakeProfitPercent = 5.0m;
        private decimal _triggerPercent = 3.0m;
        private bool _useMartingale = true;
        private decimal _martingaleMultiplier = 2.0m;
        private int _maxMartingaleLevels = 3;
        /// <summary>
        /// The defaults are matched exactly by IsSymbolExcluded, so a symbol in another format,
        /// such as with a dash, will not match these entries.
        /// </summary>
        private List<string> _excludedSymbols = new List<string> { "USDCUSDT", "BTCDOMUSDT", "ETHBTC" };
        private bool _enableFilters = true;

        public decimal MinPriceMovementPercent 
        { 
            get => _minPriceMovementPercent; 
            set => SetProperty(ref _minPriceMovementPercent, value); 
        }
        
        public int ScanTimeframeMinutes 
        { 
            get => _scanTimeframeMinutes; 
            set => SetProperty(ref _scanTimeframeMinutes, value); 
        }
        
        public int MaxSimultaneousPairs 
        { 
            get => _maxSimultaneousPairs; 
            set => SetProperty(ref _maxSimultaneousPairs, value); 
        }
        
        public decimal MinVolume24h 
        { 
            get => _minVolume24h; 
            set => SetProperty(ref _minVolume24h, value); 
        }
        
        public int ScanIntervalMinutes 
        { 
            get => _scanIntervalMinutes; 
            set => SetProperty(ref _scanIntervalMinutes, value); 
        }
        
        public string Timeframe 
        { 
            get => _timeframe; 
            set => SetProperty(ref _timeframe, value); 
        }
        
        public decimal TradeAmount 
        { 
            get => _tradeAmount; 
            set => SetProperty(ref _tradeAmount, value); 
        }
        
        public int AtrPeriod 
        { 
            get => _atrPeriod; 
            set => SetProperty(ref _atrPeriod, value); 
        }
        
        public decimal Multiplier 
        { 
            get => _multiplier; 
            set => SetProperty(ref _multiplier, value); 
        }
        
        public bool UseStopLoss 
        { 
            get => _useStopLoss; 
            set => SetProperty(ref _useStopLoss, value); 
        }
        
        public decimal StopLossPercent 
        { 
            get => _stopLossPercent; 
            set => SetProperty(ref _stopLossPercent, value); 
        }
        
        public bool UseTakeProfit 
        { 
            get => _useTakeProfit; 
            set => SetProperty(ref _useTakeProfit, value); 
        }
        
        public decimal TakeProfitPercent 
        { 
            get => _takeProfitPercent; 
            set => SetProperty(ref _takeProfitPercent, value); 
        }
        
        public bool UseSecondTakeProfit 
        { 
            get => _useSecondTakeProfit; 
            set => SetProperty(ref _useSecondTakeProfit, value); 
        }
        
        public decimal SecondTakeProfitPercent 
        { 
            get => _secondTakeProfitPercent; 
            set => SetProperty(ref _secondTakeProfitPercent, value); 
        }
        
        public decimal TriggerPercent 
        { 
            get => _triggerPercent; 
            set => SetProperty(ref _triggerPercent, value); 
        }
        
        public bool UseMartingale 
        { 
            get => _useMartingale; 
            set => SetProperty(ref _useMartingale, value); 
        }
        
        public decimal MartingaleMultiplier 
        { 
            get => _martingaleMultiplier; 
            set => SetProperty(ref _martingaleMultiplier, value); 
        }
        
        public int MaxMartingaleLevels 
        { 
            get => _maxMartingaleLevels; 
            set => SetProperty(ref _maxMartingaleLevels, value); 
        }
        
        /// <summary>
        /// Only assigning a new list raises PropertyChanged; adding or removing entries on the
        /// existing list changes exclusion results without any notification.
        /// </summary>
        public List<string> ExcludedSymbols 
        { 
            get => _excludedSymbols; 
            set => SetProperty(ref _excludedSymbols, value); 
        }
        
        public bool EnableFilters 
        { 
            get => _enableFilters; 
            set => SetProperty(ref _enableFilters, value); 
        }

        /// <summary>
        /// IsActive is always set to true, whatever the caller's intent, and the symbol is passed
        /// through without checking it against IsSymbolExcluded.
        /// </summary>
        public TradePairSettings ToTradePairSettings(string symbol)
        {
            return new TradePairSettings
            {
                Symbol = symbol,
                IsActive = true,
                Timeframe = Timeframe,
                TradeAmount = TradeAmount,
                AtrPeriod = AtrPeriod,
                Multiplier = Multiplier,
                UseStopLoss = UseStopLoss,
                StopLossPercent = StopLossPercent,
                UseTakeProfit = UseTakeProfit,
                TakeProfitPercent = TakeProfitPercent,
                UseSecondTakeProfit = UseSecondTakeProfit,
                SecondTakeProfitPercent = SecondTakeProfitPercent,
                TriggerPercent = TriggerPercent,
                UseMartingale = UseMartingale,
                MartingaleMultiplier = MartingaleMultiplier,
                MaxMartingaleLevels = MaxMartingaleLevels
            };
        }

        /// <summary>
        /// With filters off this returns false for any symbol, even one listed in ExcludedSymbols.
        /// A null symbol gets past Contains but then throws at the first EndsWith call.
        /// </summary>
        public bool IsSymbolExcluded(string symbol)
        {
            if (!EnableFilters) return false;
            
            // BUSD and PAX are tested against the whole symbol, while DOWN and UP are tested only
            // against the part before the first '-'. For example, "BTCDOWN-USDT" splits to
            // "BTCDOWN" and is excluded. A symbol without a dash is tested whole, so "ETHUSDT"
            // ends with neither suffix and passes unless it is listed.
            return ExcludedSymbols.Contains(symbol) ||
                   symbol.EndsWith("BUSD") ||
                   symbol.EndsWith("PAX") ||
                   symbol.Split('-')[0].EndsWith("DOWN") ||
                   symbol.Split('-')[0].EndsWith("UP");
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// The null-conditional invoke makes raising the event harmless when nothing is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value actually changed. The static Equals compares decimals
        /// by value, so replacing 5.0m with 5.00m raises no event. Lists are compared by reference,
        /// so reassigning the same list instance is ignored. The field is assigned before
        /// notifying, so handlers read the new value.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
