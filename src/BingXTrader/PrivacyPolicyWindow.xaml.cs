/*
 * Privacy policy dialog whose accept button sets IsAccepted and DialogResult to true and then
 * closes it; closing the window any other way leaves IsAccepted false.
 */
using System.Windows;

namespace BingXTrader
{
    public partial class PrivacyPolicyWindow : Window
    {
        public bool IsAccepted { get; private set; } = false;

        public PrivacyPolicyWindow()
        {
            InitializeComponent();
            
            // Убираем topmost чтобы окно не перекрывало главное приложение
            this.Topmost = false;
            
            // Фокус на кнопку принятия
            this.Loaded += (s, e) => AcceptButton.Focus();
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            IsAccepted = true;
            // Under ShowDialog, this makes the call return true, so callers can check either this
            // value or IsAccepted.
            this.DialogResult = true;
            this.Close();
        }
    }
}
