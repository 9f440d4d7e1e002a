/*
 * Tests of the server launcher config and the per-user settings file.
 */
namespace Updater.Core.Tests;

public sealed class ConfigTests
{
    [Fact]
    public void FromJsonKeepsDefaultsAndToJsonRoundTrips()
    {
        // The JSON leaves out the parallel download count and stray deletion, so the first two
        // asserts read their defaults, 8 and true.
        var config = LauncherConfig.FromJson("""
            {"title":"T","gameStarts":[{"exe":"bin/game.exe","label":"RU"}],"links":{"site":"https://example.org/"}}
            """);
        Assert.Equal(8, config.ParallelDownloads);
        Assert.True(config.DeleteExtraneous);
        Assert.Equal("bin/game.exe", config.GameStarts.Single().Exe);
        Assert.Equal("https://example.org/", config.Links.Site);

        // Both values are moved away from their defaults before the round trip, so the asserts
        // show that ToJson writes them and the parse doesn't just fall back to the defaults again.
        config.ParallelDownloads = 3;
        config.DeleteExtraneous = false;
        var again = LauncherConfig.FromJson(config.ToJson());
        Assert.Equal(("T", 3, false), (again.Title, again.ParallelDownloads, again.DeleteExtraneous));
        Assert.Equal("RU", again.GameStarts.Single().Label);
        Assert.Equal("https://example.org/", again.Links.Site);
    }

    [Fact]
    public void GetBaseUrlsOrdersChecksAndMergesMirrors()
    {
        // Traced against the expected result: the blank, relative and ftp entries are dropped, the
        // first URL gains a trailing slash, its upper-case copy that already has a slash is
        // dropped as the same mirror, and baseUrl comes after the baseUrls.
        var config = LauncherConfig.FromJson("""
            {"baseUrls":["https://b.example/files"," ","relative/path","ftp://c.example/","HTTPS://B.example/files/"],
             "baseUrl":"http://a.example"}
            """);
        Assert.Equal(["https://b.example/files/", "http://a.example/"], config.GetBaseUrls());
        // A null baseUrls list must not hide the single baseUrl, which already ends in a slash and
        // is kept as it is.
        Assert.Equal(["http://a.example/"],
            LauncherConfig.FromJson("""{"baseUrls":null,"baseUrl":"http://a.example/"}""").GetBaseUrls());
    }

    [Fact]
    public void SettingsSaveLoadAndCorruptFile()
    {
        // The old value is kept so the finally block can restore it for the tests that run after
        // this one in the same process.
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dir = Directory.CreateTempSubdirectory("updater-settings-").FullName;
        // Pointing XDG_DATA_HOME at the temp folder is expected to move the settings file there,
        // which the StartsWith assert checks before anything is read back.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            new LauncherSettings { InstallPath = "/games/client", Language = "ru", UiLanguage = "en" }.Save();
            Assert.StartsWith(dir, LauncherSettings.FilePath);
            var loaded = LauncherSettings.Load();
            Assert.Equal(("/games/client", "ru", "en"), (loaded.InstallPath, loaded.Language, loaded.UiLanguage));

            // A half-written JSON file must load as default settings instead of throwing, so
            // InstallPath comes back null.
            File.WriteAllText(LauncherSettings.FilePath, "{ broken");
            Assert.Null(LauncherSettings.Load().InstallPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(dir, true);
        }
    }
}
