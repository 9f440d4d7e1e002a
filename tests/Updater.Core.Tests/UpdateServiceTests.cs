/*
 * End-to-end tests of UpdateService and Downloader against the mirror stand-in on 127.0.0.1.
 */
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Updater.Core.Stubs;

namespace Updater.Core.Tests;

/// <summary>
/// Each test builds its served folders and client folder under its own temp root, and Dispose
/// deletes that root with everything in it.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-e2e-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task UpdatesEmptyFolderThenKeepsItInLine()
    {
        var served = Served();
        // The client folder is not created beforehand, so the first run starts from nothing.
        var client = Path.Combine(_root, "client");
        using var mirror = Mirror(served);
        var config = new LauncherConfig { BaseUrl = mirror.Url };

        // The first run downloads all three served files, and its last report is expected to be
        // the done status at a fraction of exactly one.
        var last = (await Run(config, client)).Last();
        Assert.Equal((Loc.DownloadDone, 1.0), (last.Status, last.Fraction));
        AssertSameFiles(served, client);
        // A second run with nothing changed is expected to end as up to date and to leave the CRC
        // cache file in the client folder.
        Assert.Equal(Loc.UpToDate, (await Run(config, client)).Last().Status);
        Assert.True(File.Exists(Path.Combine(client, HashCache.FileName)));

        // Altering a downloaded file and adding one the manifest lacks must make the third run
        // download again and, with stray deletion on by default, remove stray.log, which
        // AssertSameFiles then checks.
        File.WriteAllText(Path.Combine(client, "readme.txt"), "changed by the user");
        File.WriteAllText(Path.Combine(client, "data", "stray.log"), "not in the manifest");
        Assert.Equal(Loc.DownloadDone, (await Run(config, client)).Last().Status);
        AssertSameFiles(served, client);
    }

    [Fact]
    public async Task StrayFileStaysWhenDeleteExtraneousIsOff()
    {
        var client = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
        File.WriteAllText(Path.Combine(client, "stray.log"), "not in the manifest");
        using var mirror = Mirror(Served());

        // With stray deletion turned off, the file that is not in the manifest is left where it
        // is.
        await Run(new LauncherConfig { BaseUrl = mirror.Url, DeleteExtraneous = false }, client);
        Assert.True(File.Exists(Path.Combine(client, "stray.log")));
    }

    [Fact]
    public async Task RefusingMirrorFallsBackToNext()
    {
        var served = Served();
        var client = Path.Combine(_root, "client");
        using var mirror = Mirror(served);

        // The first root is a port nothing listens on, so its connection fails and Downloader
        // moves on to the real mirror.
        await Run(new LauncherConfig { BaseUrls = [$"http://127.0.0.1:{FreePort()}/", mirror.Url] }, client);
        AssertSameFiles(served, client);
    }

    [Fact]
    public async Task BadCopyIsTakenFromNextMirror()
    {
        var good = Directory.CreateDirectory(Path.Combine(_root, "good")).FullName;
        var bad = Directory.CreateDirectory(Path.Combine(_root, "bad")).FullName;
        File.WriteAllText(Path.Combine(good, "a.txt"), "right");
        File.WriteAllText(Path.Combine(bad, "a.txt"), "wrong");
        using var badMirror = Mirror(bad);
        using var goodMirror = Mirror(good);
        using var goodOnly = new Downloader([goodMirror.Url]);
        // The entry is taken from the good mirror alone, so its CRC is the CRC of "right" and not
        // of the bad copy.
        var entry = Manifest.FromJson(await goodOnly.GetManifestJsonAsync(CancellationToken.None)).Files.Single();

        // The bad mirror is tried first: its file fails the CRC check, the mismatch is caught
        // inside the mirror loop, and the file is fetched again from the good mirror, whose
        // download overwrites the bad bytes.
        using var downloader = new Downloader([badMirror.Url, goodMirror.Url]);

        var local = Path.Combine(_root, "client", "a.txt");
        await downloader.DownloadFileAsync(entry, local, _ => { }, CancellationToken.None);
        Assert.Equal("right", File.ReadAllText(local));
    }

    [Fact]
    public async Task ProgressWithoutCompressedSizesStaysWithinOne()
    {
        var served = Directory.CreateDirectory(Path.Combine(_root, "served")).FullName;
        File.WriteAllText(Path.Combine(served, "a.txt"), "right");
        using var mirror = Mirror(served);
        // Манифест без необязательного csize; сам файл берётся со следующего зеркала.
        var crc = Crc32.HashToUInt32("right"u8).ToString("x8");
        using var manifestOnly = ManifestOnly($$"""{"files":[{"path":"a.txt","size":5,"crc":"{{crc}}"}]}""");

        var reports = await Run(new LauncherConfig { BaseUrls = [manifestOnly.Prefixes.Single(), mirror.Url] },
            Path.Combine(_root, "client"));
        // Without compressed sizes the progress must still stay between 0 and 1, and the total is
        // expected to be the manifest's 5 uncompressed bytes.
        Assert.All(reports, r => Assert.InRange(r.Fraction, 0, 1));
        Assert.Equal(5, reports.Last().TotalBytes);
    }

    [Fact]
    public async Task ConfigWithoutMirrorGivesClearError()
    {
        // A config with no mirror at all is expected to fail with the InvalidOperationException
        // Downloader throws for an empty mirror list, whose message names baseUrl.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Run(new LauncherConfig(), Path.Combine(_root, "client")));
        Assert.Contains("baseUrl", error.Message);
    }

    [Fact]
    public async Task PausedUpdateWaitsForResume()
    {
        using var mirror = Mirror(Served());
        var gate = new PauseGate();
        // The gate is paused before the run even starts.
        gate.Pause();

        var run = Run(new LauncherConfig { BaseUrl = mirror.Url }, Path.Combine(_root, "client"), gate);
        // Half a second later the run must not have finished; after Resume it carries on and ends
        // with the done status.
        Assert.NotSame(run, await Task.WhenAny(run, Task.Delay(500)));
        gate.Resume();
        Assert.Equal(Loc.DownloadDone, (await run).Last().Status);
    }

    /// <summary>Папка из трёх файлов: в подпапке, с пробелом и кириллицей в имени.</summary>
    private string Served()
    {
        // Creating served/data also creates served, and Parent gives back that outer folder.
        var dir = Directory.CreateDirectory(Path.Combine(_root, "served", "data")).Parent!.FullName;
        File.WriteAllText(Path.Combine(dir, "readme.txt"), "client readme");
        File.WriteAllText(Path.Combine(dir, "data", "level 1.dat"), "level data");
        // Each byte is i × 7 cut to a byte, so the content repeats every 256 bytes; at 300,000
        // bytes the file takes several 81920-byte reads to unpack, and its Cyrillic name, like the
        // space in the other name, has to be escaped in the URL and unescaped by the mirror.
        File.WriteAllBytes(Path.Combine(dir, "игра.bin"), Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray());
        return dir;
    }

    /// <summary>
    /// Runs one update and returns every progress report in the order Report received them.
    /// </summary>
    private static async Task<List<UpdateProgress>> Run(LauncherConfig config, string client, PauseGate? pause = null)
    {
        var reports = new Reports();
        await new UpdateService(config, client).RunAsync(reports, CancellationToken.None, pause);
        return reports;
    }

    /// <summary>Зеркало, которое отдаёт только данный manifest.json, а на всё остальное — 404.</summary>
    private static HttpListener ManifestOnly(string json)
    {
        // Each listener gets a port of its own, so mirrors in the same test don't clash.
        var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{FreePort()}/" } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Disposing the response closes it, which sends the JSON body or the 404 to the
                // client.
                using var response = context.Response;
                if (context.Request.Url!.AbsolutePath == "/manifest.json")
                    response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
                else
                    response.StatusCode = 404;
            }
        });
        return listener;
    }

    private static MirrorServer Mirror(string folder) => new(folder, FreePort());

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back and then released so the
        // mirror can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void AssertSameFiles(string expected, string actual)
    {
        // Relative paths are sorted so the listings compare regardless of enumeration order; only
        // a cache file at the top of the folder is left out.
        string[] List(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dir, f)).Where(f => f != HashCache.FileName).Order().ToArray();
        Assert.Equal(List(expected), List(actual));
        // Matching names are not enough: the bytes of every file must match too.
        foreach (var rel in List(expected))
            Assert.Equal(File.ReadAllBytes(Path.Combine(expected, rel)), File.ReadAllBytes(Path.Combine(actual, rel)));
    }

    /// <summary>Отчёты о прогрессе в порядке их отправки.</summary>
    private sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            // The lock keeps Add consistent if reports come in from several threads at once.
            lock (this) Add(value);
        }
    }
}
