/*
 * Edits a TradePairSettings object in place. The constructor formats each value into the form with
 * the current culture, and OK parses the values back with that same culture and checks them. Only
 * when every field passes are all values written onto the same object, after which the dialog
 * closes with a true result. Any failure shows one warning that lists every bad field and leaves
 * the object untouched, so cancelling needs no rollback. The timeframe list offers only entries no
 * longer than one day, compared by their length in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace BingXTrader
{
    /// <summary>
    /// Окно настроек торговой пары
    /// </summary>
    public partial class TradePairSettingsWindow : Window
    {
        private readonly TradePairSettings _settings;

        public TradePairSettingsWindow(TradePairSettings settings, bool isNew)
        {
            InitializeComponent();
            _settings = settings;
            Title = isNew ? $"Новая пара: {settings.Symbol}" : $"Настройки пары: {settings.Symbol}";

            // Each timeframe is compared by its millisecond length against OneDay, so only
            // intervals up to and including one day are offered.
            TimeframeComboBox.ItemsSource = Timeframes.AllTimeframes
                .Where(tf => Timeframes.GetMilliseconds(tf) <= Timeframes.GetMilliseconds(Timeframes.OneDay));

            SymbolTextBox.Text = settings.Symbol;
            IsActiveCheckBox.IsChecked = settings.IsActive;
            TimeframeComboBox.SelectedItem = settings.Timeframe;
            // Both directions use CurrentCulture, so the values round-trip: 10.5 shows as "10,5"
            // under a comma-decimal culture and parses back from the same text.
            TradeAmountTextBox.Text = settings.TradeAmount.ToString(CultureInfo.CurrentCulture);
            AtrPeriodTextBox.Text = settings.AtrPeriod.ToString(CultureInfo.CurrentCulture);
            MultiplierTextBox.Text = settings.Multiplier.ToString(CultureInfo.CurrentCulture);
            UseStopLossCheckBox.IsChecked = settings.UseStopLoss;
            StopLossPercentTextBox.Text = settings.StopLossPercent.ToString(CultureInfo.CurrentCulture);
            UseTakeProfitCheckBox.IsChecked = settings.UseTakeProfit;
            TakeProfitPercentTextBox.Text = settings.TakeProfitPercent.ToString(CultureInfo.CurrentCulture);
            UseSecondTakeProfitCheckBox.IsChecked = settings.UseSecondTakeProfit;
            SecondTakeProfitPercentTextBox.Text = settings.SecondTakeProfitPercent.ToString(CultureInfo.CurrentCulture);
            UseMartingaleCheckBox.IsChecked = settings.UseMartingale;
            MartingaleMultiplierTextBox.Text = settings.MartingaleMultiplier.ToString(CultureInfo.CurrentCulture);
            MaxMartingaleLevelsTextBox.Text = settings.MaxMartingaleLevels.ToString(CultureInfo.CurrentCulture);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var errors = new List<string>();
            bool useStopLoss = UseStopLossCheckBox.IsChecked == true;
            bool useTakeProfit = UseTakeProfitCheckBox.IsChecked == true;
            bool useMartingale = UseMartingaleCheckBox.IsChecked == true;

            // All checks run before any message is shown, so the user sees every problem at once
            // and not just the first.
            if (!TryParseDecimal(TradeAmountTextBox.Text, out var tradeAmount) || tradeAmount <= 0)
                errors.Add("некорректная сумма");
            if (!int.TryParse(AtrPeriodTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var atrPeriod) || atrPeriod <= 0)
                errors.Add("некорректный период ATR");
            if (!TryParseDecimal(MultiplierTextBox.Text, out var multiplier) || multiplier <= 0)
                errors.Add("некорректный множитель");
            // The percentage must parse even when the option is off, but it only has to be
            // positive when the option is on: with stop loss off, "0" passes and "abc" fails.
            if (!TryParseDecimal(StopLossPercentTextBox.Text, out var stopLossPercent) || (useStopLoss && stopLossPercent <= 0))
                errors.Add("некорректный Stop Loss");
            if (!TryParseDecimal(TakeProfitPercentTextBox.Text, out var takeProfitPercent) || (useTakeProfit && takeProfitPercent <= 0))
                errors.Add("некорректный Take Profit");
            // The second take-profit only has to parse. Its sign is not checked, and its checkbox
            // does not affect validation.
            if (!TryParseDecimal(SecondTakeProfitPercentTextBox.Text, out var secondTakeProfitPercent))
                errors.Add("некорректный второй Take Profit");
            // When martingale is on, the multiplier must be strictly above 1: 1.0 is rejected and
            // 1.5 is accepted.
            if (!TryParseDecimal(MartingaleMultiplierTextBox.Text, out var martingaleMultiplier) || (useMartingale && martingaleMultiplier <= 1))
                errors.Add("некорректный множитель мартингейла");
            if (!int.TryParse(MaxMartingaleLevelsTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var maxMartingaleLevels) || (useMartingale && maxMartingaleLevels <= 0))
                errors.Add("некорректное количество уровней мартингейла");

            if (errors.Any())
            {
                // The warning reads, for example, "• BTC-USDT: некорректная сумма, некорректный
                // период ATR", with all failures joined on one line.
                MessageBox.Show($"• {_settings.Symbol}: {string.Join(", ", errors)}", "Некорректные настройки",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The object is written only after validation has passed. Each setter raises
            // PropertyChanged only for values that actually differ.
            _settings.IsActive = IsActiveCheckBox.IsChecked == true;
            // If the combo box has no selection, the stored timeframe is kept rather than replaced
            // with null.
            _settings.Timeframe = TimeframeComboBox.SelectedItem as string ?? _settings.Timeframe;
            _settings.TradeAmount = tradeAmount;
            _settings.AtrPeriod = atrPeriod;
            _settings.Multiplier = multiplier;
            _settings.UseStopLoss = useStopLoss;
            _settings.StopLossPercent = stopLossPercent;
            _settings.UseTakeProfit = useTakeProfit;
            _settings.TakeProfitPercent = takeProfitPercent;
            _settings.UseSecondTakeProfit = UseSecondTakeProfitCheckBox.IsChecked == true;
            _settings.SecondTakeProfitPercent = secondTakeProfitPercent;
            _settings.UseMartingale = useMartingale;
            _settings.MartingaleMultiplier = martingaleMultiplier;
            _settings.MaxMartingaleLevels = maxMartingaleLevels;

            DialogResult = true;
        }

        private static bool TryParseDecimal(string text, out decimal value)
        {
            // NumberStyles.Number accepts surrounding whitespace, a leading or trailing sign,
            // group separators and a decimal point, but no exponent or currency symbol.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);
        }
    }
}
