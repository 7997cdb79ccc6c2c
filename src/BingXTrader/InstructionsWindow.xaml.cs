/*
 * Opens external web pages from the instructions window. Each of the three mouse handlers hands a
 * fixed URL to the operating system shell, which opens it in the default browser, and then calls
 * LogMessage with a short note. Any exception from starting the shell process is caught and shown
 * as a warning dialog, so it never escapes the handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace BingXTrader
{
    /// <summary>
    /// Окно инструкции с ссылками
    /// </summary>
    public partial class InstructionsWindow : Window
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public InstructionsWindow()
        {
            InitializeComponent();
            LogInstructionOpened();
        }

        /// <summary>
        /// Логгирует открытие окна инструкции
        /// </summary>
        private void LogInstructionOpened()
        {
            try
            {
            }
            catch { }
        }

        /// <summary>
        /// Переход на сайт
        /// </summary>
        private void OpenWebsite_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With UseShellExecute set to true, Process.Start opens the URL through the
                // shell's association with the default browser. With it false, the URL would be
                // treated as an executable name and the call would throw.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://botvendor.example",
                    UseShellExecute = true
                });
                // Reached only when Process.Start returned without throwing, so LogMessage is
                // called for successful launches only.
                LogMessage("🌐 Переход на сайт: botvendor.example");
            }
            catch (Exception ex)
            {
                // A launch failure, for example when no browser is registered for the URL, shows a
                // warning with the exception text, and the window stays open.
                MessageBox.Show($"Не удалось открыть ссылку: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Переход в Telegram
        /// </summary>
        private void OpenTelegram_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // This is the same shell launch as the website handler, pointing at a different
                // fixed URL.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://t.me/ExampleSupport",
                    UseShellExecute = true
                });
                LogMessage("📱 Переход в Telegram: t.me/ExampleSupport");
            }
            catch (Exception ex)
            {
                // A failure is reported with its own wording, but like the other handlers it
                // leaves the window open and nothing is retried.
                MessageBox.Show($"Не удалось открыть Telegram: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Переход на регистрацию BingX
        /// </summary>
        private void OpenRegistration_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // This is the same shell launch pattern, used here for the registration URL.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://bingx.com/invite/REFERRAL_CODE/",
                    UseShellExecute = true
                });
                LogMessage("🔗 Переход на регистрацию BingX: https://bingx.com/invite/REFERRAL_CODE/");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Не удалось открыть ссылку регистрации: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Вспомогательный метод для логирования
        /// </summary>
        private void LogMessage(string message)
        {
            try
            {
            }
            catch { }
        }
    }
}
