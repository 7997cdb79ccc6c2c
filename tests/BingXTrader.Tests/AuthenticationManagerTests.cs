using BingXTrader;
using Xunit;

// Файлы состояния лежат рядом с программой: тесты, которые их трогают, идут по очереди
[CollectionDefinition("Файлы рядом с программой", DisableParallelization = true)]
public class ProgramFilesCollection { }

[Collection("Файлы рядом с программой")]
public class AuthenticationManagerTests : IDisposable
{
    public AuthenticationManagerTests() => Dispose();

    public void Dispose()
    {
        foreach (var name in new[] { "user_config.json", "auth_state.json", "licenses.json" })
            File.Delete(Path.Combine(AppContext.BaseDirectory, name));
    }

    [Fact]
    public async Task ValidateUid_StartsTrialOncePerComputer()
    {
        var auth = new AuthenticationManager();

        var bad = await Assert.ThrowsAsync<Exception>(() => auth.ValidateUidAsync("12ab"));
        Assert.Equal("UID должен содержать 8-10 цифр", bad.Message);

        Assert.True(await auth.ValidateUidAsync("12345678"));
        var used = await Assert.ThrowsAsync<Exception>(() => auth.ValidateUidAsync("87654321"));
        Assert.Contains("Триальный период уже был использован на этом компьютере", used.Message);

        var other = new AuthenticationManager();
        Assert.True(await other.ValidateUidSilentAsync("12345678"));
        Assert.False(await other.ValidateUidSilentAsync("87654321"));
    }
}
