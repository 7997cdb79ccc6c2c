using System;
using System.Diagnostics;
using System.Windows;

namespace BingXTrader
{
    /// <summary>
    /// Окно предупреждения безопасности
    /// </summary>
    public partial class SecurityWarningWindow : Window
    {
        private readonly string _customMessage;
        private readonly string _serverUrl;
        private readonly DateTime _checkTime;
        
        private static string DOWNLOAD_URL => ProtectedUrls.GetWebsiteUrl();

        /// <summary>
        /// Конструктор окна предупреждения
        /// </summary>
        /// <param name="customMessage">Пользовательское сообщение</param>
        /// <param name="serverUrl">Сервер, который вернул статус false</param>
        public SecurityWarningWindow(string customMessage = null, string serverUrl = null)
        {
            InitializeComponent();
            
            _customMessage = customMessage;
            _serverUrl = serverUrl ?? "Не указан"; // обработка null
            _checkTime = DateTime.Now;

            // Настраиваем окно
            InitializeWindow();
        }

        /// <summary>
        /// Инициализация окна предупреждения
        /// </summary>
        private void InitializeWindow()
        {
            try
            {
                // Устанавливаем пользовательское сообщение, если есть
                if (!string.IsNullOrEmpty(_customMessage))
                {
                    MainMessageTextBlock.Text = _customMessage;
                }

                // Обновляем техническую информацию
                CheckTimeTextBlock.Text = $"Время проверки: {_checkTime:yyyy-MM-dd HH:mm:ss}";
                ServerUrlTextBlock.Text = $"Сервер: {_serverUrl}";
                StatusTextBlock.Text = "Статус: 🚨 Блокировка активирована";

                // Делаем окно поверх всех остальных
                Topmost = true; // Окно всегда поверх для важного предупреждения
                
                // Фокусируем на окне
                Focus();
                Activate();

                LogSecurityEvent("SecurityWarningWindow открыто");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Ошибка инициализации окна безопасности: {ex.Message}",
                    "Система безопасности",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Обработчик клика по ссылке сайта (в сообщении)
        /// </summary>
        private void WebsiteLinkButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebsite();
        }

        /// <summary>
        /// Обработчик кнопки "Открыть сайт"
        /// </summary>
        private void OpenWebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebsite();
        }

        /// <summary>
        /// Обработчик кнопки "Закрыть приложение"
        /// </summary>
        private void CloseApplicationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MessageBox.Show(
                    "Вы действительно хотите закрыть приложение?\n\n" +
                    "⚠️ ВНИМАНИЕ: Все торговые операции будут остановлены!\n\n" +
                    "Для возобновления работы загрузите новую версию с официального сайта.",
                    "Подтверждение закрытия",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (result == MessageBoxResult.Yes)
                {
                    LogSecurityEvent("Приложение закрыто через SecurityWarningWindow");
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                LogSecurityEvent($"Ошибка закрытия приложения: {ex.Message}");
                // Принудительное закрытие в случае ошибки
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Открытие сайта в браузере
        /// </summary>
        private void OpenWebsite()
        {
            try
            {
                LogSecurityEvent($"Открытие сайта: {DOWNLOAD_URL}");
                
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = DOWNLOAD_URL,
                    UseShellExecute = true
                };
                
                Process.Start(processStartInfo);

                // Показываем подтверждение после открытия
                MessageBox.Show(
                    "Официальный сайт открыт в браузере.\n\n" +
                    "Скачайте последнюю версию робота и установите обновление.\n\n" +
                    "После обновления данное окно больше не появится.",
                    "Сайт открыт",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

            }
            catch (Exception ex)
            {
                LogSecurityEvent($"Ошибка открытия сайта: {ex.Message}");
                
                MessageBox.Show(
                    $"Не удалось автоматически открыть сайт.\n\n" +
                    $"Скопируйте ссылку вручную:\n{DOWNLOAD_URL}\n\n" +
                    $"Ошибка: {ex.Message}",
                    "Ошибка открытия сайта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Логирование событий безопасности
        /// </summary>
        private void LogSecurityEvent(string message)
        {
            try
            {
                System.Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [БЕЗОПАСНОСТЬ] {message}");
            }
            catch
            {
                // Игнорируем ошибки логирования, чтобы не заблокировать работу
            }
        }

        /// <summary>
        /// Обработчик попытки закрыть окно кнопкой X
        /// </summary>
        private void SecurityWarningWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Блокируем стандартное закрытие окна
            // Пользователь должен использовать кнопки "Открыть сайт" или "Закрыть приложение"
            e.Cancel = true;
            
            MessageBox.Show(
                "Это окно нельзя закрыть.\n\n" +
                "Используйте кнопки 'Открыть сайт' или 'Закрыть приложение'.",
                "Система безопасности",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Программное закрытие окна в обход блокировки закрытия
        /// </summary>
        public void ForceClose()
        {
            try
            {
                // Убираем обработчик Closing чтобы разрешить программное закрытие
                Closing -= SecurityWarningWindow_Closing;
                Close();
            }
            catch
            {
                // Игнорируем ошибки закрытия
            }
        }
    }
}
