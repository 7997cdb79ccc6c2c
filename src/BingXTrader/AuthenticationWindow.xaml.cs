/*
 * Gates the program on a UID check and API credentials, and hands the accepted values back through
 * the ApiKey, ApiSecret and Uid properties. On load it shows the trial status, then loads the
 * saved config through AuthenticationManager. A saved config that needs no revalidation closes the
 * window at once; otherwise the user enters a UID. A validated UID swaps the UID panel for the API
 * panel, and Connect saves all three values and closes. The _isAuthenticationSuccessful flag is
 * set only on those two success paths, and OnClosing uses it to decide whether closing shuts the
 * application down.
 */
using System;
using System.Windows;
using System.Threading.Tasks;

namespace BingXTrader
{
    public partial class AuthenticationWindow : Window
    {
        private readonly AuthenticationManager _authManager;
        /// <summary>
        /// Ticks once a minute during a rate-limit cooldown. It is started from the "maximum
        /// exceeded" error path and stopped when the remaining count reaches zero.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _cooldownTimer;
        /// <summary>
        /// Minutes left in the cooldown, parsed from the manager's error text and decremented on
        /// each tick.
        /// </summary>
        private int _remainingCooldownMinutes = 0;
        /// <summary>
        /// Set only after a saved config is accepted or after credentials are saved. OnClosing
        /// reads it, so any other close ends the application.
        /// </summary>
        private bool _isAuthenticationSuccessful = false;
        /// <summary>
        /// Clear mode skips loading and prefilling the saved config and suppresses the trial
        /// message.
        /// </summary>
        private readonly bool _clearMode;

        public string ApiKey { get; private set; }
        public string ApiSecret { get; private set; }
        public string Uid { get; private set; }

        public AuthenticationWindow(bool clearMode = false)
        {
            InitializeComponent();
            _authManager = new AuthenticationManager();
            _clearMode = clearMode;

            _cooldownTimer = new System.Windows.Threading.DispatcherTimer();
            _cooldownTimer.Interval = TimeSpan.FromMinutes(1);
            _cooldownTimer.Tick += CooldownTimer_Tick;

            // Credentials cannot be entered until a UID validates, because this panel only becomes
            // visible in AuthenticateButton_Click.
            ApiPanel.Visibility = Visibility.Collapsed;

            if (_clearMode)
            {
                InitializeClearMode();
            }
            else
            {
                // Only the normal mode hooks Loaded, so in clear mode a saved config can never
                // auto-close the window.
                Loaded += AuthenticationWindow_Loaded;
            }
        }

        /// <summary>
        /// Runs without being awaited from the constructor. In clear mode UpdateTrialStatusDisplay
        /// writes no status text, because it checks _clearMode itself.
        /// </summary>
        private async void InitializeClearMode()
        {
            await UpdateTrialStatusDisplay();
        }

        private async void AuthenticationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Показываем статус триального периода
                await UpdateTrialStatusDisplay();

                if (_clearMode) return;

                // A null config means nothing is saved, so the window stays open waiting for a
                // UID.
                var config = await _authManager.LoadConfigAsync();

                if (config != null)
                {
                    // Проверяем нужна ли перевалидация UID
                    if (_authManager.NeedsRevalidation())
                    {
                        // Prefills the stored UID so the user only has to confirm it.
                        UidTextBox.Text = config.Uid;
                        StatusTextBlock.Text = "Требуется подтверждение UID";
                    }
                    else
                    {
                        // Конфигурация валидна и не требует перепроверки
                        Uid = config.Uid;
                        ApiKey = config.ApiKey;
                        ApiSecret = config.ApiSecret;
                        _isAuthenticationSuccessful = true;

                        // The flag is set before Close, so OnClosing lets the application keep
                        // running.
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке конфигурации: {ex.Message}", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task UpdateTrialStatusDisplay()
        {
            try
            {
                string trialMessage = await _authManager.GetTrialStatusMessageAsync();

                // An empty message leaves the current status text unchanged.
                if (!string.IsNullOrEmpty(trialMessage) && !_clearMode)
                {
                    StatusTextBlock.Text = trialMessage;
                }
            }
            catch
            {
                // Игнорируем ошибки отображения статуса
            }
        }

        private void CooldownTimer_Tick(object sender, EventArgs e)
        {
            // For example, a cooldown of 3 shows 2, then 1, and on the third tick reaches 0 and
            // re-enables input, three minutes after the timer started.
            _remainingCooldownMinutes--;

            if (_remainingCooldownMinutes <= 0)
            {
                _cooldownTimer.Stop();
                AuthenticateButton.IsEnabled = true;
                UidTextBox.IsEnabled = true;
                StatusTextBlock.Text = "Введите ваш UID";
            }
            else
            {
                StatusTextBlock.Text = $"Повторите через {_remainingCooldownMinutes} минут или обратитесь к разработчику (https://vendor.example/)";
            }
        }

        private async void AuthenticateButton_Click(object sender, RoutedEventArgs e)
        {
            // Only emptiness is checked here. The format is checked by the manager, and its "UID
            // должен содержать" error is shown in the catch block below.
            string uid = UidTextBox.Text.Trim();

            if (string.IsNullOrEmpty(uid))
            {
                StatusTextBlock.Text = "Введите UID (8-10 цифр)";
                return;
            }

            // Input stays locked while the validation is awaited, which stops a second request
            // from starting.
            AuthenticateButton.IsEnabled = false;
            UidTextBox.IsEnabled = false;
            StatusTextBlock.Text = "Проверка авторизации...";

            try
            {
                bool isValid = await _authManager.ValidateUidAsync(uid);

                if (isValid)
                {
                    StatusTextBlock.Text = "UID подтвержден. Введите API ключи";
                    Uid = uid;
                    ApiPanel.Visibility = Visibility.Visible;
                    UidPanel.Visibility = Visibility.Collapsed;

                    if (!_clearMode)
                    {
                        var config = await _authManager.LoadConfigAsync();
                        // Saved keys are prefilled only when they belong to the same UID that was
                        // just validated.
                        if (config != null && config.Uid == uid)
                        {
                            ApiKeyTextBox.Text = config.ApiKey;
                            ApiSecretTextBox.Text = config.ApiSecret;
                        }
                    }
                    else
                    {
                        ApiKeyTextBox.Clear();
                        ApiSecretTextBox.Clear();
                        ApiKeyTextBox.Focus();
                    }
                }
                else
                {
                    // An invalid UID goes to the license dialog, which either resets the input or
                    // shuts the application down.
                    ShowLicenseErrorWindow();
                }
            }
            catch (Exception ex)
            {
                // Проверяем специфичные ошибки
                if (ex.Message.Contains("Триальный период уже был использован"))
                {
                    ShowLicenseErrorWindow("Триальный период уже был использован на этом компьютере.");
                    return;
                }
                else if (ex.Message.Contains("Превышено максимальное количество"))
                {
                    // Takes the first word after "через ". For example, "... через 5 минут" splits
                    // to "5 минут", then to "5", so the cooldown is 5 minutes. Input stays
                    // disabled until the timer re-enables it.
                    if (int.TryParse(ex.Message.Split("через ", StringSplitOptions.None)[1].Split(" ", StringSplitOptions.None)[0], out _remainingCooldownMinutes))
                    {
                        _cooldownTimer.Start();
                        StatusTextBlock.Text = ex.Message;
                        return;
                    }
                }
                else if (ex.Message.Contains("UID должен содержать"))
                {
                    StatusTextBlock.Text = ex.Message;
                    UidTextBox.IsEnabled = true;
                    AuthenticateButton.IsEnabled = true;
                    return;
                }
                else
                {
                    StatusTextBlock.Text = $"Ошибка: {ex.Message}";
                    UidTextBox.IsEnabled = true;
                    AuthenticateButton.IsEnabled = true;
                }
            }
        }

        private void ShowLicenseErrorWindow(string customMessage = null)
        {
            try
            {
                var licenseWindow = new LicenseErrorWindow(this, customMessage);
                // ShowDialog blocks until the dialog closes. Only true means retry; false or null
                // shuts down.
                bool? retry = licenseWindow.ShowDialog();

                if (retry == true)
                {
                    UidTextBox.Clear();
                    UidTextBox.IsEnabled = true;
                    AuthenticateButton.IsEnabled = true;
                    StatusTextBlock.Text = "Введите действительный UID";
                    UidTextBox.Focus();
                }
                else
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка отображения окна лицензии: {ex.Message}", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                // If the dialog cannot be shown, the application is shut down as well.
                Application.Current.Shutdown();
            }
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            string apiKey = ApiKeyTextBox.Text.Trim();
            string apiSecret = ApiSecretTextBox.Text.Trim();

            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiSecret))
            {
                ApiStatusTextBlock.Text = "Введите оба API ключа";
                return;
            }

            ConnectButton.IsEnabled = false;
            ApiStatusTextBlock.Text = "Подключение...";

            try
            {
                // The config is saved before the properties and the flag are assigned. If saving
                // throws, the window stays open and Connect is enabled again.
                await _authManager.SaveConfigAsync(Uid, apiKey, apiSecret);
                ApiKey = apiKey;
                ApiSecret = apiSecret;
                _isAuthenticationSuccessful = true;

                ApiStatusTextBlock.Text = "Подключение успешно";
                // The one-second pause keeps the success text visible before the window closes.
                await Task.Delay(1000);
                Close();
            }
            catch (Exception ex)
            {
                ApiStatusTextBlock.Text = $"Ошибка: {ex.Message}";
                ConnectButton.IsEnabled = true;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close without success, including the user closing the window, shuts the
            // application down, and the base handler still runs.
            if (!_isAuthenticationSuccessful)
            {
                Application.Current.Shutdown();
            }

            base.OnClosing(e);
        }
    }
}
