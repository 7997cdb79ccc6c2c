/*
 * Tests AuthenticationManager against its real files in the test output directory. Each test
 * starts and ends with user_config.json, auth_state.json and licenses.json deleted. The collection
 * turns off parallel runs so no two tests touch those files at once. The tests cover format
 * rejection, binding the trial to one UID, expiry after an hour, the five-failure lockout, and the
 * config save/load round trip with the revalidation flag.
 */
using System.Text.Json.Nodes;
using BingXTrader;
using Xunit;

// Файлы состояния лежат рядом с программой: тесты, которые их трогают, идут по очереди
[CollectionDefinition("Файлы рядом с программой", DisableParallelization = true)]
public class ProgramFilesCollection { }

[Collection("Файлы рядом с программой")]
public class AuthenticationManagerTests : IDisposable
{
    /// <summary>
    /// The constructor deletes files left over from an earlier run. File.Delete does not throw when
    /// the file is missing.
    /// </summary>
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

        // "12ab" fails the format check. That adds one failure, well short of the lockout.
        var bad = await Assert.ThrowsAsync<Exception>(() => auth.ValidateUidAsync("12ab"));
        Assert.Equal("UID должен содержать 8-10 цифр", bad.Message);

        Assert.True(await auth.ValidateUidAsync("12345678"));
        // The first valid UID started the trial, so a second UID is refused.
        var used = await Assert.ThrowsAsync<Exception>(() => auth.ValidateUidAsync("87654321"));
        Assert.Contains("Триальный период уже был использован на этом компьютере", used.Message);

        // A new instance still sees the trial, because the state lives in the shared file and not
        // in the object.
        var other = new AuthenticationManager();
        Assert.True(await other.ValidateUidSilentAsync("12345678"));
        Assert.False(await other.ValidateUidSilentAsync("87654321"));
    }

    [Fact]
    public async Task ValidateUid_TrialOverAfterOneHour()
    {
        var auth = new AuthenticationManager();
        Assert.True(await auth.ValidateUidAsync("12345678"));

        var statePath = Path.Combine(AppContext.BaseDirectory, "auth_state.json");
        var state = JsonNode.Parse(File.ReadAllText(statePath));
        // Backdating the start by 61 minutes puts the trial past its hour without waiting.
        state["TrialStartTime"] = DateTime.Now.AddMinutes(-61);
        File.WriteAllText(statePath, state.ToJsonString());

        // This UID's own expired trial gives false, not an exception.
        Assert.False(await auth.ValidateUidAsync("12345678"));
        Assert.False(await auth.ValidateUidSilentAsync("12345678"));
    }

    [Fact]
    public async Task ValidateUid_FiveFailedTriesLockOut()
    {
        var auth = new AuthenticationManager();
        for (int i = 0; i < 5; i++)
            await Assert.ThrowsAsync<Exception>(() => auth.ValidateUidAsync("123"));

        // The lockout check comes before the format check, so even a valid UID is blocked. Just
        // under 15 minutes remain, which rounds up to 15.
        var locked = await Assert.ThrowsAsync<Exception>(() => auth.ValidateUidAsync("12345678"));
        Assert.StartsWith("Превышено максимальное количество попыток. Повторите через ", locked.Message);
        // AuthenticationWindow читает число минут после "через "
        Assert.True(int.TryParse(locked.Message.Split("через ")[1].Split(" ")[0], out var minutes) && minutes > 0);
    }

    [Fact]
    public async Task Config_SavedLoadedAndRevalidatedAfterUpdate()
    {
        var auth = new AuthenticationManager();
        await auth.SaveConfigAsync("12345678", "key", "secret");

        var config = await new AuthenticationManager().LoadConfigAsync();
        Assert.Equal(("12345678", "key", "secret"), (config.Uid, config.ApiKey, config.ApiSecret));
        // Saving through the public overload leaves the validation date null.
        Assert.True(auth.NeedsRevalidation());

        await auth.UpdateValidationDateAsync();
        Assert.False(auth.NeedsRevalidation());
    }
}
