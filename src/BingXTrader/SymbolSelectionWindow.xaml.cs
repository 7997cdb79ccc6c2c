/*
 * Loads the exchange's symbol list once when the window opens, sorts it alphabetically and shows
 * it in a list that is filtered again on each keystroke by a case-insensitive substring match. The
 * OK button and a double click both end in SelectSymbol, which copies the highlighted string into
 * SelectedSymbol and closes the dialog with a true result. If nothing is highlighted, the status
 * line asks for a choice and the window stays open. If loading fails, the list stays empty and the
 * status line shows the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace BingXTrader
{
    /// <summary>
    /// Окно выбора торговой пары
    /// </summary>
    public partial class SymbolSelectionWindow : Window
    {
        private readonly BingXClient _client;
        private List<string> _symbols = new List<string>();

        public string SelectedSymbol { get; private set; }

        public SymbolSelectionWindow(BingXClient client)
        {
            InitializeComponent();
            _client = client;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sorted list is kept as the unfiltered source, so each later filter pass
                // starts from the full set and never from a previous result.
                _symbols = (await _client.GetSymbolsAsync()).OrderBy(s => s).ToList();
                StatusTextBlock.Text = $"Найдено пар: {_symbols.Count}";
                ApplyFilter();
                FilterTextBox.Focus();
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = $"❌ Ошибка загрузки торговых пар: {ex.Message}";
            }
        }

        private void FilterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Surrounding spaces are dropped, and an empty filter matches every symbol because
            // Contains with an empty string is true; typing "eth" keeps ETH-USDT.
            var filter = FilterTextBox.Text.Trim();
            SymbolsListBox.ItemsSource = _symbols
                .Where(s => s.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectSymbol();
        }

        private void SymbolsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectSymbol();
        }

        private void SelectSymbol()
        {
            // A null SelectedItem fails this pattern as well, so nothing is stored unless an
            // actual string row is highlighted.
            if (SymbolsListBox.SelectedItem is not string symbol)
            {
                StatusTextBlock.Text = "Выберите торговую пару из списка";
                return;
            }

            SelectedSymbol = symbol;
            // Setting DialogResult closes a window opened with ShowDialog, which hands control
            // back to the caller with SelectedSymbol already filled in.
            DialogResult = true;
        }
    }
}
