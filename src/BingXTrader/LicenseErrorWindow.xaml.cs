/*
 * Reports a failed license check, optionally with a caller-supplied message, and offers support
 * links plus a choice between retrying and closing. The choice comes back through
 * ShouldOpenNewAuthWindow and DialogResult, so the owner opens this window with ShowDialog and
 * reads the flag afterwards. A true flag asks for a fresh activation window, and false means the
 * user chose to close.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace BingXTrader
{
    /// <summary>
    /// Окно ошибки проверки лицензии
    /// </summary>
    public partial class LicenseErrorWindow : Window
    {
        /// <summary>
        /// Флаг для открытия нового окна авторизации
        /// </summary>
        public bool ShouldOpenNewAuthWindow { get; private set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public LicenseErrorWindow(Window owner, string customMessage = null)
        {
            InitializeComponent();
            // Assigning Owner ties this window to the caller's window, so it stays in front of it.
            Owner = owner;

            // Если передано кастомное сообщение, используем его
            if (!string.IsNullOrEmpty(customMessage))
            {
                // A null or empty message keeps the default text from the markup. Otherwise the
                // given text replaces it, followed by a fixed hint about entering a correct UID.
                ErrorMessageTextBlock.Text = $"{customMessage}\n\nПожалуйста, введите правильный UID или обратитесь к разработчику для получения лицензии.";
            }
        }

        /// <summary>
        /// Переход на сайт
        /// </summary>
        private void WebsiteLink_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The URL is opened through the shell so the default browser handles it. A failure
                // only shows a warning and leaves this window open.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://botvendor.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Не удалось открыть ссылку: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Переход в Telegram
        /// </summary>
        private void TelegramLink_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://t.me/ExampleSupport",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The Telegram link uses the same failure handling as the website link: the dialog
                // stays up and the user can still retry or close.
                MessageBox.Show($"Не удалось открыть Telegram: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Попробовать снова
        /// </summary>
        private void TryAgainButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before DialogResult because setting DialogResult closes the window
            // and returns control to the caller, who then reads the flag.
            ShouldOpenNewAuthWindow = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Закрыть программу
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // These values match what a caller sees when the window is closed any other way, since
            // the flag defaults to false and ShowDialog then returns false.
            ShouldOpenNewAuthWindow = false;
            DialogResult = false;
            Close();
        }
    }
}
