/*
 * Tests of the strings, size formatting, manifest lookup and pause gate. Loc.Lang is shared by
 * every test, so the assembly runs its tests one at a time.
 */
using System.Globalization;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Core.Tests;

public sealed class CoreTests
{
    [Fact]
    public void LangSwitchChangesTextReadAfterwards()
    {
        // The finally block sets Russian again, since the other tests expect it as the starting
        // language.
        try
        {
            Loc.Lang = AppLang.En;
            Assert.Equal("Downloading updates (3/10)...", Loc.Downloading(3, 10));
            Loc.Lang = AppLang.Ru;
            Assert.Equal("Загрузка обновлений (3/10)...", Loc.Downloading(3, 10));
        }
        finally
        {
            Loc.Lang = AppLang.Ru;
        }
    }

    [Fact]
    public void FormatSizeUsesLanguageUnitsAndStopsAtTerabytes()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture makes the decimal separator a dot, so the expected strings don't
        // depend on the machine's culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 1536 bytes is 1536 / 1024 = 1.5 of the next unit, and the Russian unit is expected
            // because Russian is the language in force at this point.
            Assert.Equal("1.5 КБ", UpdateProgress.FormatSize(1536));
            Loc.Lang = AppLang.En;
            Assert.Equal("1.5 KB", UpdateProgress.FormatSize(1536));
            // 2 × 1024^5 bytes is past terabytes, yet it is shown as 2048.0 TB, so the units stop
            // growing at TB.
            Assert.Equal("2048.0 TB", UpdateProgress.FormatSize(2 * Math.Pow(1024, 5)));
        }
        finally
        {
            Loc.Lang = AppLang.Ru;
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ManifestLookupFindsBackslashPathInAnyCase()
    {
        // The stored path has backslashes, a leading separator and mixed case, yet the lookup
        // finds it under a lower-case key with forward slashes and no leading one.
        var manifest = Manifest.FromJson("""
            {"version":"7","files":[{"path":"\\Data\\Maps\\Town.dat","size":3,"crc":"0000abcd","csize":2}]}
            """);
        Assert.Equal("0000abcd", manifest.ToLookup()["data/maps/town.dat"].Crc);
    }

    [Fact]
    public async Task PauseGateBlocksOnlyWhilePaused()
    {
        var gate = new PauseGate();
        // With the gate open the wait returns at once; the ten-second limit only keeps a gate that
        // blocks by mistake from hanging the test run.
        await Task.Run(() => gate.WaitIfPaused(CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(10));
        gate.Pause();
        // A token that is already cancelled must make a paused wait throw instead of blocking.
        Assert.Throws<OperationCanceledException>(() => gate.WaitIfPaused(new CancellationToken(true)));

        var waiter = Task.Run(() => gate.WaitIfPaused(CancellationToken.None));
        // After 200 ms the waiter must still be blocked, and the Resume that follows has to let it
        // finish.
        Assert.NotSame(waiter, await Task.WhenAny(waiter, Task.Delay(200)));
        gate.Resume();
        await waiter.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
