/*
 * Tests of the CRC cache: when a recorded CRC is trusted and when the file is read again.
 */
namespace Updater.Core.Tests;

public sealed class HashCacheTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-cache-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ChangedFileIsReadAgainWhileUnchangedKeepsRecordedCrc()
    {
        var file = Path.Combine(_root, "a.txt");
        File.WriteAllText(file, "hello");
        var cache = HashCache.Load(_root);
        // A made-up CRC is recorded with the file's real length and write time; getting it back
        // from a freshly loaded cache shows the file was not read.
        cache.Set(_root, "a.txt", "00000001");
        cache.Save();
        Assert.Equal("00000001", HashCache.Load(_root).GetOrCompute(_root, "a.txt"));

        // Only the write time moves, ten seconds back, and that alone makes GetOrCompute read the
        // file again and return its real CRC.
        var time = File.GetLastWriteTimeUtc(file).AddSeconds(-10);
        File.SetLastWriteTimeUtc(file, time);
        Assert.Equal("3610a686", cache.GetOrCompute(_root, "a.txt"));

        // Appending one byte changes the length from 5 to 6 while the write time is set back to
        // the recorded one, so the length alone forces a new read.
        cache.Set(_root, "a.txt", "00000001");
        File.AppendAllText(file, "!");
        File.SetLastWriteTimeUtc(file, time);
        Assert.Equal("9a86c960", cache.GetOrCompute(_root, "a.txt"));
    }

    [Fact]
    public void CorruptCacheFileLoadsEmpty()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(_root, HashCache.FileName), "{ broken");
        // The broken cache file loads as an empty cache, so the CRC is computed from the file
        // itself.
        Assert.Equal("3610a686", HashCache.Load(_root).GetOrCompute(_root, "a.txt"));
    }
}
