using System;

namespace BingXTrader
{
    /// <summary>
    /// Адреса сервера разработчика (лицензии, проверка блокировки, сайт).
    /// Переменная окружения BINGXTRADER_SERVER_URL задает другой базовый адрес сервера.
    /// </summary>
    public static class ProtectedUrls
    {
        private const string DefaultServerUrl = "https://belvovel.example/";

        private static string ServerUrl
        {
            get
            {
                // The variable is read on every call, so changing it at run time takes effect at
                // once.
                var url = Environment.GetEnvironmentVariable("BINGXTRADER_SERVER_URL");
                return string.IsNullOrWhiteSpace(url) ? DefaultServerUrl : url.TrimEnd('/') + "/";
            }
        }

        public static string GetBlockCheckUrl() => ServerUrl + "security/status";

        public static string GetWebsiteUrl() => ServerUrl;

        public static string GetLicenseServerUrl() => ServerUrl + "licenses.json";
    }
}
