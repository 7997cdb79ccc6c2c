/*
 * Holds one trading pair's settings, with their defaults in the field initializers, and raises
 * PropertyChanged whenever a property actually changes so that bound views refresh. Every setter
 * goes through SetProperty, which compares the old and new values with object.Equals and does
 * nothing when they are equal, so assigning the same value again raises no event. The property
 * name comes from CallerMemberName, so the setters never pass it themselves.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BingXTrader
{
    public class TradePairSettings : INotifyPropertyChanged
    {
        private string _symbol = string.Empty;
        private bool _isActive = false;
        private string _timeframe = "1h";
        /// <summary>
        /// The defaults satisfy the settings window's checks: amount 10, ATR period 10 and
        /// multiplier 1.2 are all positive.
        /// </summary>
        private decimal _tradeAmount = 10m;
        private int _atrPeriod = 10;
        private decimal _multiplier = 1.2m;
        private bool _useStopLoss = true;
        private decimal _stopLossPercent = 3.0m;
        private bool _useTakeProfit = true;
        private decimal _takeProfitPercent = 3.0m;
        private bool _useSecondTakeProfit = true;
        private decimal _secondTakeProfitPercent = 5.0m;
        /// <summary>
        /// TradePairSettingsWindow neither shows nor writes TriggerPercent, so editing there leaves
        /// it as it was.
        /// </summary>
        private decimal _triggerPercent = 3.0m;
        private bool _useMartingale = true;
        /// <summary>
        /// The default multiplier of 2.0 meets the window's rule that it must exceed 1 when
        /// martingale is on, and 3 levels meets the positive-levels rule.
        /// </summary>
        private decimal _martingaleMultiplier = 2.0m;
        private int _maxMartingaleLevels = 3;

        public string Symbol 
        { 
            get => _symbol; 
            set => SetProperty(ref _symbol, value); 
        }
        
        public bool IsActive 
        { 
            get => _isActive; 
            set => SetProperty(ref _isActive, value); 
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

        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Virtual, so a subclass can react to changes or raise extra notifications. A null handler
        /// list is skipped by the ?. call.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns whether a change happened. For example, setting Timeframe to "1h" while it is
        /// already "1h" returns false and raises nothing, while "4h" stores the value and raises
        /// PropertyChanged with the name "Timeframe".
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Static object.Equals treats two nulls as equal and compares boxed values by value.
            // Decimal equality ignores scale, so changing 1.0m to 1.00m counts as no change and
            // the old value stays.
            if (Equals(field, value)) return false;
            field = value;
            // The field is stored before the event fires, so handlers that read the property see
            // the new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
