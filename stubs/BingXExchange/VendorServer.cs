// Заглушка (stand-in) сервера разработчика программы: список лицензий и проверка блокировки.
// Это заглушка сервера лицензий: она всегда отказывает, в списке никогда нет ни одной лицензии.
// Программа обращается сюда, когда BINGXTRADER_SERVER_URL указывает на этот адрес (ProtectedUrls).
namespace BingXExchange;

public static class VendorServer
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/licenses.json", () => new { licenses = Array.Empty<object>() });

        // Программа не заблокирована: проверка безопасности проходит
        app.MapGet("/security/status", () => "true");
    }
}
