/*
 * Collects a license key and a UID, enables the activate button only while both meet minimum
 * lengths and the agreement box is ticked, and sends them to LicenseManager for validation.
 * ValidateInput is the shared check and also refreshes the colored length hints. SetUIEnabled
 * applies the same rule again when controls are unlocked after a failed attempt. On a valid result
 * the license is saved, IsActivated and ActivatedLicense are set, and the dialog closes with
 * DialogResult true. On failure or exception the user gets an explanatory message and the form is
 * re-enabled for another try.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace BingXTrader
{
    /// <summary>
    /// Окно активации лицензии
    /// </summary>
    public partial class LicenseActivationWindow : Window
    {
        /// <summary>
        /// Created once per window in the constructor and used for both validation and saving, so
        /// it must exist before any click handler runs.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        /// <summary>
        /// Флаг успешной активации
        /// </summary>
        public bool IsActivated { get; private set; }

        /// <summary>
        /// Данные активированной лицензии
        /// </summary>
        public LicenseData ActivatedLicense { get; private set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public LicenseActivationWindow()
        {
            InitializeComponent();
            // ValidateInput is then called with null sender and args, which it never reads, so the
            // button state and hints match the initial field contents before the window is shown.
            _licenseManager = new LicenseManager();

            // Фокус на поле лицензионного ключа
            Loaded += (s, e) => LicenseKeyTextBox.Focus();

            // Проверяем валидность начального состояния кнопки активации
            ValidateInput(null, null);
        }

        /// <summary>
        /// Валидация ввода данных
        /// </summary>
        private void ValidateInput(object sender, EventArgs e)
        {
            // Включаем кнопку активации только если все поля заполнены И согласие отмечено
            var isValid = !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text) &&
                         !string.IsNullOrWhiteSpace(UidTextBox.Text) &&
                         LicenseKeyTextBox.Text.Length >= 10 &&
                         UidTextBox.Text.Length >= 5 &&
                         AgreementCheckBox.IsChecked == true;

            // With the box ticked, a 9-character key and a 5-character UID leave the button
            // disabled, while a 10-character key enables it. Lengths are measured on the untrimmed
            // text, whereas ActivateButton_Click trims before sending.
            ActivateButton.IsEnabled = isValid;

            // Показываем подсказки
            UpdateHints();
        }

        /// <summary>
        /// Обновление подсказок
        /// </summary>
        private void UpdateHints()
        {
            // Подсказка для лицензионного ключа
            if (LicenseKeyTextBox.Text.Length < 10 && LicenseKeyTextBox.Text.Length > 0)
            {
                // Each field has three hint states. A partly filled field shows the remaining
                // count in red, e.g. 7 characters gives 10 - 7 = 3 remaining. At or above the
                // minimum the hint turns green, and an empty field shows the neutral gray minimum
                // hint.
                LicenseKeyHint.Text = $"Еще {10 - LicenseKeyTextBox.Text.Length} символов";
                LicenseKeyHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(231, 76, 60));
            }
            else if (LicenseKeyTextBox.Text.Length >= 10)
            {
                LicenseKeyHint.Text = "Длина подходит";
                LicenseKeyHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(39, 174, 96));
            }
            else
            {
                LicenseKeyHint.Text = "Минимум 10 символов";
                LicenseKeyHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(149, 165, 166));
            }

            // Подсказка для UID
            if (UidTextBox.Text.Length < 5 && UidTextBox.Text.Length > 0)
            {
                // The UID uses the same three-state scheme with a minimum of 5, so 2 characters
                // shows 5 - 2 = 3 remaining.
                UidHint.Text = $"Еще {5 - UidTextBox.Text.Length} символов";
                UidHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(231, 76, 60));
            }
            else if (UidTextBox.Text.Length >= 5)
            {
                UidHint.Text = "Длина подходит";
                UidHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(39, 174, 96));
            }
            else
            {
                UidHint.Text = "Минимум 5 символов";
                UidHint.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(149, 165, 166));
            }
        }

        /// <summary>
        /// Открытие окна политики конфиденциальности
        /// </summary>
        private void PrivacyPolicyLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ShowDialog blocks this handler until the policy window closes, and setting Owner
                // keeps that window in front of this one.
                var privacyWindow = new PrivacyPolicyWindow();
                privacyWindow.Owner = this;
                var result = privacyWindow.ShowDialog();

                // Only an explicit acceptance ticks the box. Declining or closing the policy
                // window leaves the current state, so a ticked box is never cleared here.
                if (result == true && privacyWindow.IsAccepted)
                {
                    // Если пользователь нажал "Принимаю", отмечаем чекбокс
                    AgreementCheckBox.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия окна политики: {ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Активация лицензии
        /// </summary>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем согласие
            if (AgreementCheckBox.IsChecked != true)
            {
                // The agreement is checked again at click time. When it is missing the user is
                // warned and nothing is sent to the license manager.
                MessageBox.Show(
                    "Для активации лицензии необходимо согласиться с политикой конфиденциальности и рисками.\n\n" +
                    "Пожалуйста, установите галочку согласия.",
                    "Требуется согласие",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The trimmed values are the ones that get validated and saved.
            var licenseKey = LicenseKeyTextBox.Text.Trim();
            var uid = UidTextBox.Text.Trim();

            // Блокируем UI
            SetUIEnabled(false);
            // Controls are disabled before the first await, so a second click cannot start a
            // parallel validation while this one is in flight.
            ShowStatus("Подключение к серверу лицензий...", true);

            // Every awaited step sits inside this try, so network or save failures reach the catch
            // block, which re-enables the form.
            try
            {
                // Небольшая задержка для демонстрации процесса
                await Task.Delay(500);

                ShowStatus("Проверка лицензии (это может занять до 90 секунд)...", true);

                // Валидируем лицензию
                var result = await _licenseManager.ValidateLicenseAsync(licenseKey, uid);

                // Both conditions are required. A result marked valid but without LicenseData goes
                // to the failure branch, where ErrorMessage is shown.
                if (result.IsValid && result.LicenseData != null)
                {
                    // Сохраняем лицензию
                    await _licenseManager.SaveLicenseAsync(result.LicenseData);

                    ShowStatus("Лицензия успешно активирована!", false);
                    // The one-second pause keeps the green success status visible before the modal
                    // message box covers the window.
                    await Task.Delay(1000);

                    // These properties are set before DialogResult, so a caller reading them after
                    // ShowDialog returns sees the activated license.
                    IsActivated = true;
                    ActivatedLicense = result.LicenseData;

                    MessageBox.Show(
                        $"Лицензия успешно активирована!\n\n" +
                        $"Лицензия: {result.LicenseData.LicenseKey}\n" +
                        $"UID: {result.LicenseData.BingxUID}\n" +
                        $"Действует до: {result.LicenseData.ExpiryDate:dd.MM.yyyy}\n\n" +
                        $"Добро пожаловать в SuperTrend CryptoHunter Pro!",
                        "Успешная активация",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // DialogResult can only be set on a window opened with ShowDialog. Setting it
                    // ends the modal loop and becomes the caller's return value.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowStatus($"Ошибка: {result.ErrorMessage}", false);

                    // Детальное сообщение об ошибке
                    var detailMsg = $"Ошибка активации лицензии\n\n" +
                                  $"{result.ErrorMessage}\n\n";

                    // Добавляем подсказку для таймаутов
                    if (result.ErrorMessage.Contains("таймаут") || result.ErrorMessage.Contains("timeout") ||
                        result.ErrorMessage.Contains("Не удалось подключиться"))
                    {
                        // The retry tip is added when ErrorMessage contains the lowercase English
                        // or Russian word for timeout, or the connection-failure phrase. The match
                        // is case-sensitive.
                        detailMsg += "💡 СОВЕТ: Попробуйте еще раз.\n" +
                                   "Первое подключение может занять больше времени.\n" +
                                   "Повторная попытка обычно проходит быстрее.\n\n";
                    }

                    detailMsg += "Если вы уверены, что данные введены правильно, " +
                               "обратитесь в службу поддержки:\n\n" +
                               "https://support-site.example\n" +
                               "@ExampleSupport";

                    // Only the failure paths re-enable the form. SetUIEnabled(true) recomputes the
                    // activate button from the current field contents rather than turning it on
                    // unconditionally.
                    MessageBox.Show(detailMsg, "Ошибка активации", MessageBoxButton.OK, MessageBoxImage.Error);

                    // Разблокируем UI при неудачной активации
                    SetUIEnabled(true);
                    // Hiding the status clears the red error line shown earlier, so the form
                    // returns to its idle look once the message box is dismissed.
                    HideStatus();
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"Ошибка: {ex.Message}", false);

                var errorMsg = $"Критическая ошибка при активации:\n\n" +
                             $"{ex.Message}\n\n" +
                             $"Возможные причины:\n" +
                             $"- Отсутствует интернет-соединение\n" +
                             $"- Серверы недоступны\n" +
                             $"- Проблемы с сетевыми настройками\n\n";

                // Exception messages are matched on "timeout" and "Timeout" only.
                if (ex.Message.Contains("timeout") || ex.Message.Contains("Timeout"))
                {
                    errorMsg += "💡 СОВЕТ: Первое подключение может занять больше времени.\n" +
                               "Попробуйте еще раз - повторная попытка обычно проходит быстрее.\n\n";
                }

                errorMsg += "Попробуйте позже или обратитесь в поддержку.";

                MessageBox.Show(errorMsg, "Критическая ошибка", MessageBoxButton.OK, MessageBoxImage.Error);

                // Разблокируем UI при ошибке
                SetUIEnabled(true);
                HideStatus();
            }
        }

        /// <summary>
        /// Отмена активации
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // No is passed as the default result, so pressing Enter keeps the window open.
            var result = MessageBox.Show(
                "Вы действительно хотите отменить активацию?\n\n" +
                "Без активной лицензии программа не сможет работать.",
                "Подтверждение отмены",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (result == MessageBoxResult.Yes)
            {
                // The flag is reset before closing, so the caller's check after ShowDialog agrees
                // with the false DialogResult.
                IsActivated = false;
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Блокировка/разблокировка элементов управления
        /// </summary>
        private void SetUIEnabled(bool enabled)
        {
            // Passing false disables every input and both buttons. Passing true re-enables the
            // inputs and Cancel, but enables Activate only if the ValidateInput rule holds, e.g. a
            // 4-character UID keeps it disabled. The hints are not refreshed here.
            LicenseKeyTextBox.IsEnabled = enabled;
            UidTextBox.IsEnabled = enabled;
            AgreementCheckBox.IsEnabled = enabled;
            // Кнопка активации активна только если все поля заполнены И согласие отмечено
            ActivateButton.IsEnabled = enabled &&
                                      !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text) &&
                                      !string.IsNullOrWhiteSpace(UidTextBox.Text) &&
                                      LicenseKeyTextBox.Text.Length >= 10 &&
                                      UidTextBox.Text.Length >= 5 &&
                                      AgreementCheckBox.IsChecked == true;
            CancelButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Показ статуса
        /// </summary>
        private void ShowStatus(string message, bool showProgress)
        {
            // The color is picked by substring: a message containing "успешно" turns green,
            // otherwise one containing "Ошибка" turns red, otherwise blue. The status texts in
            // ActivateButton_Click are worded to hit these branches.
            StatusBorder.Visibility = Visibility.Visible;
            StatusTextBlock.Text = message;
            // The progress bar appears only for the waiting messages, which pass true.
            LoadingProgressBar.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;

            // Меняем цвет в зависимости от типа сообщения
            if (message.Contains("успешно"))
            {
                StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(39, 174, 96));
            }
            else if (message.Contains("Ошибка"))
            {
                StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(231, 76, 60));
            }
            else
            {
                StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(52, 152, 219));
            }
        }

        /// <summary>
        /// Скрытие статуса
        /// </summary>
        private void HideStatus()
        {
            // Collapsed removes the status area from layout instead of leaving an empty gap, as
            // Hidden would.
            StatusBorder.Visibility = Visibility.Collapsed;
            LoadingProgressBar.Visibility = Visibility.Collapsed;
        }
    }
}
