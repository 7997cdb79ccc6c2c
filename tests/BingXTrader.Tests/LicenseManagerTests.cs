using System.Net;
using System.Net.Sockets;
using BingXTrader;
using Xunit;

[Collection("Файлы рядом с программой")]
public class LicenseManagerTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so licenses.json next to the test binaries is
    /// deleted before every test.
    /// </summary>
    public LicenseManagerTests() => File.Delete(Path.Combine(AppContext.BaseDirectory, "licenses.json"));

    [Fact]
    public async Task ValidateLicense_StandInServerNeverListsLicense()
    {
        await using var server = await StandIn.StartAsync();
        Environment.SetEnvironmentVariable("BINGXTRADER_SERVER_URL", server.Urls.First());

        var result = await new LicenseManager().ValidateLicenseAsync("ABCD-EFGH-IJKL", "12345678");

        Assert.False(result.IsValid);
        Assert.StartsWith("Лицензия не найдена", result.ErrorMessage);
    }

    [Fact]
    public async Task ValidateLicense_ServerUnreachable_GivesConnectionError()
    {
        // Binding port 0 makes the OS pick a free port; stopping the listener leaves that port
        // closed, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("BINGXTRADER_SERVER_URL", $"http://127.0.0.1:{closedPort}");

        var result = await new LicenseManager().ValidateLicenseAsync("ABCD-EFGH-IJKL", "12345678");

        Assert.False(result.IsValid);
        Assert.StartsWith("Ошибка подключения к серверу", result.ErrorMessage);
    }

    [Fact]
    public async Task LicenseInfo_WithoutLicenseFile_SaysNotActivated()
    {
        Assert.Equal("Лицензия не активирована", await new LicenseManager().GetLicenseInfoAsync());
    }
}
