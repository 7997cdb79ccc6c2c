using Microsoft.AspNetCore.Builder;

// Запускает заглушку биржи и сервера разработчика (stubs/BingXExchange) внутри процесса тестов на свободном порту 127.0.0.1
static class StandIn
{
    public const string ApiKey = "test-key", ApiSecret = "test-secret";

    public static async Task<WebApplication> StartAsync()
    {
        // Port 0 lets the OS pick a free port; clients must sign with these same key constants.
        var app = BingXExchange.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--ApiKey", ApiKey, "--ApiSecret", ApiSecret,
            "--Balance", "1000", "--Logging:LogLevel:Default", "Warning" });
        await app.StartAsync();
        return app;
    }
}
