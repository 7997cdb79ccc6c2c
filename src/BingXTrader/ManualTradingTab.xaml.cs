/*
 * Hosts a manual futures-trading panel that talks to the exchange only through the injected
 * BingXClient. A 10-second DispatcherTimer and the refresh button both run UpdateData, which
 * fetches the balance, the last price of the selected pair, and the open positions and orders in
 * that order. The order buttons size a market order in USDT, optionally from a percentage of the
 * cached balance. After a successful fill, stop-loss and take-profit orders are derived from the
 * cached price. Every order, close and cancel path first asks CheckSecurityBlock, so
 * SetSecurityBlocked can halt trading and the auto-refresh together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;

namespace BingXTrader
{
    public partial class ManualTradingTab : UserControl
    {
        /// <summary>
        /// Every exchange call in the tab goes through this client; the constructor rejects null.
        /// </summary>
        private readonly BingXClient _client;
        /// <summary>
        /// Created and started in InitializeTimer, stopped by SetSecurityBlocked(true) and Dispose,
        /// and restarted by SetSecurityBlocked(false).
        /// </summary>
        private DispatcherTimer _dataUpdateTimer;
        /// <summary>
        /// Stays 0 until the first successful UpdateData; while it is 0 the percentage and
        /// quick-amount helpers leave the amount box untouched.
        /// </summary>
        private decimal _currentBalance;
        /// <summary>
        /// Empty means no pair is chosen yet: UpdateData then skips the price fetch and
        /// ExecuteTradeOrder refuses to trade. Only the pair combo box handler sets it.
        /// </summary>
        private string _selectedSymbol = "";
        /// <summary>
        /// Last price fetched for the selected pair; it is the reference price for the stop-loss
        /// and take-profit levels, not the fill price.
        /// </summary>
        private decimal _currentPrice;
        /// <summary>
        /// Read by CheckSecurityBlock; an operation that has already passed the check is not
        /// interrupted when this changes.
        /// </summary>
        private bool _isSecurityBlocked = false;

        public ManualTradingTab(BingXClient client)
        {
            InitializeComponent();
            
            // Runs after InitializeComponent, so a null client fails construction after the
            // controls exist but before the timer starts.
            _client = client ?? throw new ArgumentNullException(nameof(client));
            
            // The timer starts before the first load; InitializeInterface is async void, so the
            // constructor returns before symbols and data arrive.
            InitializeTimer();
            InitializeInterface();

            LogMessage("🎯 Ручная торговля инициализирована и готова к работе");
        }

        /// <summary>
        /// Блокировка ручной торговли системой безопасности
        /// </summary>
        public void SetSecurityBlocked(bool isBlocked)
        {
            // The flag is set before the timer and buttons change, so ExecuteTradeOrder,
            // ClosePosition and CancelOrder refuse from this point on.
            _isSecurityBlocked = isBlocked;

            if (isBlocked)
            {
                _dataUpdateTimer?.Stop();
                LogMessage("🚨 РУЧНАЯ ТОРГОВЛЯ PRO ЗАБЛОКИРОВАНА СИСТЕМОЙ БЕЗОПАСНОСТИ");
            }
            else
            {
                _dataUpdateTimer?.Start();
                LogMessage("🔓 Блокировка системы безопасности снята для ручной торговли PRO");
            }

            // Invoke runs the toggle on the UI thread and waits for it, so this method can be
            // called from a non-UI thread. Unblocking enables all six buttons whether or not a
            // grid row is selected.
            Dispatcher.Invoke(() =>
            {
                foreach (var button in new[] { BuyButton, SellButton, CloseSelectedPositionButton, CloseAllPositionsButton, CancelSelectedOrderButton, CancelAllOrdersButton })
                {
                    button.IsEnabled = !isBlocked;
                }
            });
        }

        /// <summary>
        /// Returns false and logs the refused operation name; every caller simply returns on false
        /// without showing a dialog.
        /// </summary>
        private bool CheckSecurityBlock(string operationName)
        {
            if (_isSecurityBlocked)
            {
                LogMessage($"🚨 Операция '{operationName}' заблокирована системой безопасности");
                return false;
            }

            return true;
        }

        private void InitializeTimer()
        {
            // DispatcherTimer raises Tick on the dispatcher thread, so UpdateData can set control
            // properties directly.
            _dataUpdateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _dataUpdateTimer.Tick += DataUpdateTimer_Tick;
            _dataUpdateTimer.Start();
        }

        /// <summary>
        /// Symbols load first, because selecting index 0 sets _selectedSymbol, which lets the
        /// following UpdateData fetch a price. Both callees catch their own exceptions.
        /// </summary>
        private async void InitializeInterface()
        {
            await LoadSymbols();
            await UpdateData();
        }

        /// <summary>
        /// Only a second line of defence, since UpdateData already catches and reports its own
        /// errors.
        /// </summary>
        private async void DataUpdateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                await UpdateData();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка автообновления: {ex.Message}");
            }
        }

        /// <summary>
        /// A failure fetching the balance or the price skips everything after it and paints the
        /// status red. Failures inside UpdatePositionsAndOrders are only logged there, so the
        /// status can still turn green.
        /// </summary>
        private async Task UpdateData()
        {
            try
            {
                // Обновляем баланс
                _currentBalance = await _client.GetUsdtBalanceAsync();
                BalanceTextBlock.Text = $"{_currentBalance:F2} USDT";

                // Обновляем данные по выбранному символу
                if (!string.IsNullOrEmpty(_selectedSymbol))
                {
                    // F5 keeps five decimals for low-priced pairs, whereas the balance uses F2.
                    _currentPrice = await _client.GetLastPriceAsync(_selectedSymbol);
                    CurrentPriceTextBlock.Text = _currentPrice.ToString("F5");
                }

                // Обновляем позиции и ордера
                await UpdatePositionsAndOrders();

                LastUpdateTextBlock.Text = $"Обновлено: {DateTime.Now:HH:mm:ss}";
                StatusTextBlock.Text = "✅ Данные обновлены";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = $"❌ Ошибка обновления: {ex.Message}";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                LogMessage($"❌ Ошибка обновления данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Positions are bound before orders are requested, so if the order fetch throws, the
        /// positions grid already shows fresh data while the orders grid keeps the old list.
        /// </summary>
        private async Task UpdatePositionsAndOrders()
        {
            try
            {
                // Обновляем позиции
                var positions = await _client.GetOpenPositionsAsync();
                // The close-all handler casts ItemsSource back to List<Position>; any other
                // collection type is treated there as having no positions.
                PositionsDataGrid.ItemsSource = positions;
                OpenPositionsCountTextBlock.Text = positions.Count.ToString();

                // Обновляем ордера
                var orders = await _client.GetOpenOrdersAsync();
                OrdersDataGrid.ItemsSource = orders;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка обновления позиций/ордеров: {ex.Message}");
            }
        }

        /// <summary>
        /// Replacing ItemsSource and setting SelectedIndex to 0 raises
        /// PairComboBox_SelectionChanged, which is what actually selects the first pair. An empty
        /// list leaves the previous _selectedSymbol unchanged.
        /// </summary>
        private async Task LoadSymbols()
        {
            try
            {
                StatusTextBlock.Text = "🔄 Загружаем список символов...";
                var symbols = await _client.GetSymbolsAsync();
                
                PairComboBox.ItemsSource = symbols;
                if (symbols.Any())
                {
                    PairComboBox.SelectedIndex = 0;
                }
                
                LogMessage($"✅ Загружено {symbols.Count} торговых пар");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка загрузки символов: {ex.Message}");
            }
        }

        private async void PairComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only string items are handled; a cleared selection (null) leaves _selectedSymbol as
            // it was.
            if (PairComboBox.SelectedItem is string symbol)
            {
                // The symbol is stored before the price request, so it stays selected for later
                // refreshes and trades even if that request fails, and _currentPrice then keeps
                // the previous pair's value.
                _selectedSymbol = symbol;
                CurrentPairTextBlock.Text = symbol;

                try
                {
                    _currentPrice = await _client.GetLastPriceAsync(symbol);
                    CurrentPriceTextBlock.Text = _currentPrice.ToString("F5");
                    PairInfoTextBlock.Text = $"Последняя цена: {_currentPrice:F5}";
                    LogMessage($"📊 Выбрана пара: {symbol}, цена: {_currentPrice:F5}");
                }
                catch (Exception ex)
                {
                    LogMessage($"❌ Ошибка получения цены для {symbol}: {ex.Message}");
                }
            }
        }

        private async void UpdateSymbolsButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadSymbols();
        }

        private async void RefreshDataButton_Click(object sender, RoutedEventArgs e)
        {
            await UpdateData();
        }

        private void UsePercentageCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateAmountFromPercentage();
        }

        /// <summary>
        /// The null check skips notifications raised before the text block has been created, for
        /// example while InitializeComponent applies the slider's initial value.
        /// </summary>
        private void PercentageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (PercentageValueTextBlock != null)
            {
                PercentageValueTextBlock.Text = $"{e.NewValue:F0}%";
                UpdateAmountFromPercentage();
            }
        }

        /// <summary>
        /// Example: balance 250 and slider at 40 give 250 × 0.40 = 100.00 in the amount box.
        /// Unchecking the box never clears the amount.
        /// </summary>
        private void UpdateAmountFromPercentage()
        {
            if (UsePercentageCheckBox?.IsChecked == true && _currentBalance > 0)
            {
                var percentage = (decimal)PercentageSlider.Value;
                var amount = _currentBalance * (percentage / 100m);
                AmountTextBox.Text = amount.ToString("F2");
            }
        }

        private void QuickAmountButton_Click(object sender, RoutedEventArgs e)
        {
            // The percentage comes from the button's Tag, e.g. "25" with a balance of 200 gives
            // 50.00. The value is parsed with the current culture, and a Tag that is not a number
            // does nothing.
            if (sender is Button button && button.Tag is string tagValue)
            {
                if (decimal.TryParse(tagValue, out decimal percentage) && _currentBalance > 0)
                {
                    var amount = _currentBalance * (percentage / 100m);
                    AmountTextBox.Text = amount.ToString("F2");
                    // Moving the slider and checking the box raise their own handlers, which
                    // recompute the same amount from the same percentage.
                    PercentageSlider.Value = (double)percentage;
                    UsePercentageCheckBox.IsChecked = true;
                    LogMessage($"💰 Установлена сумма: {amount:F2} USDT ({percentage}% от баланса)");
                }
            }
        }

        private async void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteTradeOrder("BUY");
        }

        private async void SellButton_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteTradeOrder("SELL");
        }

        /// <summary>
        /// Checks run in this order: security block, then selected pair, then an amount greater
        /// than zero. The amount is a USDT figure passed unchanged as the order size.
        /// </summary>
        private async Task ExecuteTradeOrder(string side)
        {
            if (!CheckSecurityBlock($"{side} ордер"))
                return;

            if (string.IsNullOrEmpty(_selectedSymbol))
            {
                ShowError("Выберите торговую пару");
                return;
            }

            if (!decimal.TryParse(AmountTextBox.Text, out decimal amount) || amount <= 0)
            {
                ShowError("Введите корректную сумму");
                return;
            }

            try
            {
                StatusTextBlock.Text = $"🔄 Выполняется {side} ордер...";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Orange);

                LogMessage($"🚀 РАЗМЕЩЕНИЕ ОРДЕРА:");
                LogMessage($"   - Пара: {_selectedSymbol}");
                LogMessage($"   - Направление: {side}");
                LogMessage($"   - Сумма: {amount} USDT");
                LogMessage($"   - Цена: {_currentPrice:F5}");

                // Пара и цена ордера: за время ожидания пользователь может выбрать другую пару
                string symbol = _selectedSymbol;
                decimal price = _currentPrice;

                // Размещаем рыночный ордер
                var orderResult = await _client.PlaceMarketOrderAsync(symbol, side, amount);
                var formattedResult = _client.FormatOrderResult(orderResult);

                // Success is recognised only by this substring in the formatted result; any other
                // text counts as a failed order.
                if (formattedResult.Contains("Успешно"))
                {
                    StatusTextBlock.Text = $"✅ {side} ордер выполнен успешно";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                    LogMessage($"✅ Ордер {side} успешно выполнен для {symbol}");

                    // Размещаем стоп-лосс и тейк-профит если нужно
                    await Task.Delay(2000);
                    await SetupRiskManagement(side, symbol, price);
                }
                else
                {
                    StatusTextBlock.Text = "❌ Ошибка выполнения ордера";
                    StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                    LogMessage($"❌ Ошибка ордера {side}: {formattedResult}");
                }

                // Обновляем данные
                await UpdateData();
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = $"❌ Ошибка: {ex.Message}";
                StatusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                LogMessage($"❌ Ошибка выполнения ордера {side}: {ex.Message}");
            }
        }

        /// <summary>
        /// Example for a long at 100: SL 2% gives 100 × 0.98 = 98 and TP 5% gives 105. For a short,
        /// the same inputs give SL 102 and TP 95. Each order is placed independently, so a failed
        /// stop-loss does not prevent the take-profit.
        /// </summary>
        private async Task SetupRiskManagement(string side, string symbol, decimal price)
        {
            try
            {
                // Any side other than "BUY" is treated as SHORT.
                bool isLong = side == "BUY";
                string positionSide = isLong ? "LONG" : "SHORT";

                // Stop Loss
                if (UseStopLossCheckBox.IsChecked == true)
                {
                    // An unparsable, zero or negative percentage silently skips the stop-loss; the
                    // same applies to take-profit below.
                    if (decimal.TryParse(StopLossTextBox.Text, out decimal slPercent) && slPercent > 0)
                    {
                        decimal slPrice;
                        if (isLong)
                        {
                            slPrice = price * (1 - slPercent / 100);
                        }
                        else
                        {
                            slPrice = price * (1 + slPercent / 100);
                        }

                        try
                        {
                            await _client.PlaceStopLossOrderAsync(symbol, positionSide, slPrice);
                            LogMessage($"🛡️ Stop Loss установлен: {slPrice:F5} ({slPercent}%)");
                        }
                        catch (Exception slEx)
                        {
                            LogMessage($"❌ Ошибка установки SL: {slEx.Message}");
                        }
                    }
                }

                // Take Profit
                if (UseTakeProfitCheckBox.IsChecked == true)
                {
                    if (decimal.TryParse(TakeProfitTextBox.Text, out decimal tpPercent) && tpPercent > 0)
                    {
                        decimal tpPrice;
                        if (isLong)
                        {
                            tpPrice = price * (1 + tpPercent / 100);
                        }
                        else
                        {
                            tpPrice = price * (1 - tpPercent / 100);
                        }

                        try
                        {
                            await _client.PlaceTakeProfitOrderAsync(symbol, positionSide, tpPrice);
                            LogMessage($"🎯 Take Profit установлен: {tpPrice:F5} ({tpPercent}%)");
                        }
                        catch (Exception tpEx)
                        {
                            LogMessage($"❌ Ошибка установки TP: {tpEx.Message}");
                        }
                    }
                }

                // Trailing Stop (только информируем - это клиентская реализация)
                if (UseTrailingStopCheckBox.IsChecked == true)
                {
                    LogMessage($"🔄 Trailing Stop активирован (клиентская реализация)");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка настройки управления рисками: {ex.Message}");
            }
        }

        private async void CloseSelectedPositionButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is otherwise enabled only while a row is selected, but unblocking enables
            // it unconditionally, so the empty case is still handled here.
            if (PositionsDataGrid.SelectedItem is Position position)
            {
                await ClosePosition(position);
            }
            else
            {
                ShowError("Выберите позицию для закрытия");
            }
        }

        private async void CloseAllPositionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the list currently bound to the grid, which UpdatePositionsAndOrders replaces
            // after every refresh.
            var positions = PositionsDataGrid.ItemsSource as List<Position>;
            if (positions == null || !positions.Any())
            {
                ShowInfo("Нет открытых позиций для закрытия");
                return;
            }

            var result = MessageBox.Show(
                $"Закрыть все открытые позиции ({positions.Count} шт.)?",
                "Подтверждение",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Iterates a snapshot because each ClosePosition rebinds the grid. If trading is
                // blocked mid-loop, each remaining close is refused and logged individually.
                foreach (var position in positions.ToList())
                {
                    await ClosePosition(position);
                    await Task.Delay(500); // Небольшая задержка между закрытиями
                }
            }
        }

        /// <summary>
        /// Closes via the client with the position object as shown in the grid; only the positions
        /// and orders are refreshed afterwards, not the balance.
        /// </summary>
        private async Task ClosePosition(Position position)
        {
            if (!CheckSecurityBlock("Закрытие позиции"))
                return;

            try
            {
                LogMessage($"🔄 Закрытие позиции {position.Symbol} {position.PositionSide}...");
                
                var result = await _client.ClosePositionAsync(position);
                var formattedResult = _client.FormatOrderResult(result);

                // Same substring test as for new orders; a rejection is logged but still followed
                // by the refresh.
                if (formattedResult.Contains("Успешно"))
                {
                    LogMessage($"✅ Позиция {position.Symbol} успешно закрыта");
                }
                else
                {
                    LogMessage($"❌ Ошибка закрытия позиции {position.Symbol}: {formattedResult}");
                }

                await UpdatePositionsAndOrders();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка закрытия позиции {position.Symbol}: {ex.Message}");
            }
        }

        private async void CancelSelectedOrderButton_Click(object sender, RoutedEventArgs e)
        {
            if (OrdersDataGrid.SelectedItem is Order order)
            {
                await CancelOrder(order);
            }
            else
            {
                ShowError("Выберите ордер для отмены");
            }
        }

        private async void CancelAllOrdersButton_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the close-all flow: a null, non-List or empty source shows an info box and
            // stops.
            var orders = OrdersDataGrid.ItemsSource as List<Order>;
            if (orders == null || !orders.Any())
            {
                ShowInfo("Нет активных ордеров для отмены");
                return;
            }

            var result = MessageBox.Show(
                $"Отменить все активные ордера ({orders.Count} шт.)?",
                "Подтверждение",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Snapshot for the same reason as in close-all; cancellations run one at a time
                // with a pause between them.
                foreach (var order in orders.ToList())
                {
                    await CancelOrder(order);
                    await Task.Delay(300); // Небольшая задержка между отменами
                }
            }
        }

        /// <summary>
        /// Cancels by symbol and order id; the refresh afterwards rebinds the orders grid that the
        /// cancel-all loop is not iterating.
        /// </summary>
        private async Task CancelOrder(Order order)
        {
            if (!CheckSecurityBlock("Отмена ордера"))
                return;

            try
            {
                LogMessage($"🔄 Отмена ордера {order.OrderId} для {order.Symbol}...");
                
                var result = await _client.CancelOrderAsync(order.Symbol, order.OrderId);
                var formattedResult = _client.FormatOrderResult(result);

                if (formattedResult.Contains("Успешно"))
                {
                    LogMessage($"✅ Ордер {order.OrderId} успешно отменен");
                }
                else
                {
                    LogMessage($"❌ Ошибка отмены ордера {order.OrderId}: {formattedResult}");
                }

                await UpdatePositionsAndOrders();
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка отмены ордера {order.OrderId}: {ex.Message}");
            }
        }

        private void PositionsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the close button tied to the selection; rebinding ItemsSource can clear the
            // selection and disable it again.
            CloseSelectedPositionButton.IsEnabled = PositionsDataGrid.SelectedItem != null;
        }

        private void OrdersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CancelSelectedOrderButton.IsEnabled = OrdersDataGrid.SelectedItem != null;
        }

        private void ClearLogsButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation is written after clearing, so the log never ends up fully empty.
            LogTextBox.Clear();
            LogMessage("🗑️ Логи очищены");
        }

        private void LogMessage(string message)
        {
            try
            {
                // Invoke lets any thread log, and entries are written one at a time in call order.
                // Auto-scroll follows the checkbox state at the moment each line is appended.
                Dispatcher.Invoke(() =>
                {
                    LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n");
                    if (AutoScrollLogsCheckBox?.IsChecked == true)
                    {
                        LogTextBox.ScrollToEnd();
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed log write goes to the console only, so logging never throws into its
                // callers.
                Console.WriteLine($"Ошибка логирования: {ex.Message}");
            }
        }

        private void ShowError(string message)
        {
            // The modal box blocks the calling handler until it is dismissed; only after that is
            // the message logged.
            MessageBox.Show(message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            LogMessage($"❌ {message}");
        }

        private void ShowInfo(string message)
        {
            MessageBox.Show(message, "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
            LogMessage($"ℹ️ {message}");
        }

        public void Dispose()
        {
            // Stopping the timer ends automatic refreshes, but a later SetSecurityBlocked(false)
            // would start it again.
            _dataUpdateTimer?.Stop();
            LogMessage("👋 Ручная торговля завершает работу");
        }
    }
}
