using System;

namespace BingXTrader
{
    public static class StringProtector
    {
        /// <summary>
        /// Маскирует адрес для лога: хост скрыт, остается только схема и путь
        /// </summary>
        public static string MaskUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? $"{uri.Scheme}://***{uri.AbsolutePath}"
                : "***";
        }
    }
}
