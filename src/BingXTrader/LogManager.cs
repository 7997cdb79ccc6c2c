using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BingXTrader
{
    /// <summary>
    /// Управление логами с автоматической очисткой старых записей
    /// </summary>
    public class LogManager
    {
        public class LogEntry
        {
            public DateTime Timestamp { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        private readonly TextBox _logTextBox;
        private readonly ScrollViewer _scrollViewer;
        private readonly List<LogEntry> _logEntries = new();
        private readonly DispatcherTimer _cleanupTimer;
        private TimeSpan _maxLogAge = TimeSpan.Zero; // Без автоочистки

        public LogManager(TextBox logTextBox, ScrollViewer? scrollViewer = null)
        {
            _logTextBox = logTextBox;
            _scrollViewer = scrollViewer!;

            // Таймер для автоматической очистки старых логов (каждую минуту)
            _cleanupTimer = new DispatcherTimer();
            _cleanupTimer.Interval = TimeSpan.FromMinutes(1);
            _cleanupTimer.Tick += CleanupTimer_Tick;
            _cleanupTimer.Start();
        }

        /// <summary>
        /// Установить время жизни логов
        /// </summary>
        public void SetMaxLogAge(TimeSpan maxAge)
        {
            _maxLogAge = maxAge;
            // Сразу очищаем старые логи
            CleanOldLogs();
        }

        /// <summary>
        /// Добавить лог с текущим временем
        /// </summary>
        public void AddLog(string message)
        {
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Message = message
            };

            _logEntries.Add(entry);

            // Добавляем в TextBox
            _logTextBox.AppendText($"[{entry.Timestamp:HH:mm:ss}] {message}\n");

            // Автоскролл
            _scrollViewer?.ScrollToEnd();
        }

        /// <summary>
        /// Очистить все логи
        /// </summary>
        public void ClearAll()
        {
            _logEntries.Clear();
            _logTextBox.Clear();
        }

        /// <summary>
        /// Очистить логи старше указанного времени
        /// </summary>
        private void CleanOldLogs()
        {
            if (_maxLogAge == TimeSpan.Zero)
                return; // Без очистки

            var cutoffTime = DateTime.Now - _maxLogAge;
            var initialCount = _logEntries.Count;

            // Удаляем старые записи
            _logEntries.RemoveAll(e => e.Timestamp < cutoffTime);

            // Если были удалены записи, перестраиваем TextBox
            if (_logEntries.Count < initialCount)
            {
                RebuildLogText();
            }
        }

        /// <summary>
        /// Перестроить текст в TextBox из оставшихся записей
        /// </summary>
        private void RebuildLogText()
        {
            _logTextBox.Clear();
            foreach (var entry in _logEntries)
            {
                _logTextBox.AppendText($"[{entry.Timestamp:HH:mm:ss}] {entry.Message}\n");
            }
            _scrollViewer?.ScrollToEnd();
        }

        private void CleanupTimer_Tick(object? sender, EventArgs e)
        {
            CleanOldLogs();
        }

        /// <summary>
        /// Остановить менеджер логов
        /// </summary>
        public void Stop()
        {
            _cleanupTimer.Stop();
        }

        /// <summary>
        /// Получить количество логов
        /// </summary>
        public int LogCount => _logEntries.Count;
    }

    /// <summary>
    /// Настройки отображения логов
    /// </summary>
    public class LogCleanupOption
    {
        public string DisplayName { get; set; } = string.Empty;
        public TimeSpan TimeSpan { get; set; }

        public static List<LogCleanupOption> GetOptions()
        {
            return new List<LogCleanupOption>
            {
                new LogCleanupOption { DisplayName = "Без автоочистки", TimeSpan = TimeSpan.Zero },
                new LogCleanupOption { DisplayName = "Очистка через 5 минут", TimeSpan = TimeSpan.FromMinutes(5) },
                new LogCleanupOption { DisplayName = "Очистка через 15 минут", TimeSpan = TimeSpan.FromMinutes(15) },
                new LogCleanupOption { DisplayName = "Очистка через 1 час", TimeSpan = TimeSpan.FromHours(1) },
                new LogCleanupOption { DisplayName = "Очистка через 3 часа", TimeSpan = TimeSpan.FromHours(3) }
            };
        }
    }
}
