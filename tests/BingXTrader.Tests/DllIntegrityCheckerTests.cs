/*
 * Checks that DllIntegrityChecker reports a changed last-write time on the test assembly. The
 * change is caught by the running checker and by a new one created afterwards.
 */
using BingXTrader;
using Xunit;

public class DllIntegrityCheckerTests
{
    [Fact]
    public void ChangedLastWriteTime_RaisesViolation()
    {
        var path = typeof(DllIntegrityChecker).Assembly.Location;
        // The test deletes the .integrity file beside the assembly so that the first check starts
        // from the file's current state.
        File.Delete(Path.Combine(Path.GetDirectoryName(path), ".integrity"));
        var original = File.GetLastWriteTimeUtc(path);
        var reasons = new List<string>();
        using var checker = new DllIntegrityChecker();
        checker.OnIntegrityViolation += (reason, details) => reasons.Add(reason);

        checker.ForceIntegrityCheck();
        Assert.Empty(reasons);

        try
        {
            File.SetLastWriteTimeUtc(path, original.AddMinutes(-5));
            checker.ForceIntegrityCheck();
            Assert.Contains("Изменение времени модификации", reasons);

            // Следующий запуск сверяет с прежним эталоном, а не принимает измененный файл за новый
            reasons.Clear();
            using var nextStart = new DllIntegrityChecker();
            nextStart.OnIntegrityViolation += (reason, details) => reasons.Add(reason);
            nextStart.ForceIntegrityCheck();
            Assert.Contains("Изменение времени модификации", reasons);
        }
        finally
        {
            // Restores the original time even if an assertion fails, so later runs start from the
            // real value.
            File.SetLastWriteTimeUtc(path, original);
        }
    }
}
