/*
 * Brings a client folder in line with the server manifest. It fetches the manifest through a
 * Downloader built from GetBaseUrls, then checks every listed file in parallel against cached or
 * computed CRC32 values. Next it optionally deletes files that are not in the manifest, and
 * finally it downloads what is missing or different with limited concurrency. Progress goes
 * through one IProgress: the first 5 percent covers the check, and the remaining 95 percent is
 * weighted by compressed bytes. The PauseGate is honoured only inside the per-chunk callback
 * passed to the downloader.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Updater.Core;

/// <summary>
/// Ядро обновления: сверка локальных файлов с манифестом по CRC32, докачка отличающихся и отсутствующих
/// файлов, опциональное удаление лишних, параллельное скачивание.
/// </summary>
public sealed class UpdateService
{
    private readonly LauncherConfig _config;
    private readonly string _clientRoot;

    /// <summary>
    /// Создает сервис обновления для локальной папки клиента.
    /// </summary>
    public UpdateService(LauncherConfig config, string clientRoot)
    {
        _config = config;
        // A full path, so a relative root does not shift if the working directory changes later.
        _clientRoot = Path.GetFullPath(clientRoot);
    }

    /// <summary>
    /// Выполняет полную сверку и обновление.
    /// </summary>
    public async Task RunAsync(IProgress<UpdateProgress> progress, CancellationToken ct,
        PauseGate? pause = null)
    {
        Directory.CreateDirectory(_clientRoot);

        using var downloader = new Downloader(_config.GetBaseUrls());
        progress.Report(new UpdateProgress { Status = Loc.FetchingList, Fraction = 0 });
        var manifestJson = await downloader.GetManifestJsonAsync(ct).ConfigureAwait(false);
        var manifest = Manifest.FromJson(manifestJson);

        progress.Report(new UpdateProgress { Status = Loc.CheckingStart, Fraction = 0 });

        // Кэш CRC из прошлых сверок.
        var cache = HashCache.Load(_clientRoot);

        // 1) Параллельная сверка: отсутствующие и отличающиеся файлы — в общий список скачивания.
        var toDownload = new ConcurrentBag<FileEntry>();
        int verified = 0;
        var totalFiles = manifest.Files.Count;
        // Limited to the processor count. Cancelling ct stops new entries from being scheduled and
        // throws out of RunAsync.
        Parallel.ForEach(manifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct },
            entry =>
            {
                bool needs;
                var localPath = FileScanner.FullPath(_clientRoot, entry.Path);
                if (!File.Exists(localPath))
                    needs = true;
                else
                {
                    // An existing file is compared by checksum, ignoring the case of hex letters;
                    // a missing file was queued above without reading anything.
                    var localCrc = cache.GetOrCompute(_clientRoot, entry.Path);
                    needs = !string.Equals(localCrc, entry.Crc, StringComparison.OrdinalIgnoreCase);
                }

                if (needs) toDownload.Add(entry);
                int v = Interlocked.Increment(ref verified);
                // Reports every 64 files and on the last file. For example, 640 of 1000 gives a
                // Fraction of 0.032, because checking fills only the first 5 percent.
                if (v % 64 == 0 || v == totalFiles)
                {
                    progress.Report(new UpdateProgress
                    {
                        Status = Loc.CheckingFiles(v, totalFiles),
                        Fraction = totalFiles == 0 ? 1.0 : (double)v / totalFiles * 0.05,
                    });
                }
            });
        // Saved before downloading, so checksums computed during the check persist even if the
        // download step fails.
        cache.Save();

        var downloadList = toDownload.ToList();

        // 2) Лишние файлы (опция конфига)
        if (_config.DeleteExtraneous)
            DeleteExtraneousFiles(manifest);

        // Deletion runs before this return, so stray files are removed even when the client is
        // otherwise up to date.
        if (downloadList.Count == 0)
        {
            progress.Report(new UpdateProgress { Status = Loc.UpToDate, Fraction = 1.0 });
            return;
        }

        // 3) Скачивание требуемых файлов
        long totalBytes = Math.Max(1, downloadList.Sum(e => e.CompressedSize > 0 ? e.CompressedSize : e.Size));
        // Progress is counted in compressed bytes; an entry without csize is estimated by its
        // unpacked size. totalBytes is at least 1, so the division in ReportProgress never divides
        // by zero.
        long downloaded = 0L;
        var sw = Stopwatch.StartNew();
        var reportLock = new object();
        long lastReport = 0L;
        int completedFiles = 0;

        void ReportProgress(string status)
        {
            long done = Interlocked.Read(ref downloaded);
            // Elapsed time has a floor of 1 ms so the speed is defined on the first report.
            // Example: totalBytes 1000 and done 500 give a Fraction of 0.05 + 0.5 * 0.95 = 0.525.
            // The share is capped at 1, as the compressed bytes can outgrow an unpacked-size estimate.
            double elapsed = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            progress.Report(new UpdateProgress
            {
                Status = status,
                Fraction = 0.05 + Math.Min(1.0, (double)done / totalBytes) * 0.95,
                BytesPerSecond = done / elapsed,
                DownloadedBytes = done,
                TotalBytes = totalBytes,
            });
        }

        void ReportTick(long bytes)
        {
            // The downloader calls this per chunk. A paused gate blocks the calling worker here,
            // before its bytes are counted.
            pause?.WaitIfPaused(ct); // между буферами воркеры ждут снятия паузы
            Interlocked.Add(ref downloaded, bytes);
            long now = Interlocked.Read(ref downloaded);
            // троттлинг отчётов: не чаще чем раз на 256 КБ
            if (now - Interlocked.Read(ref lastReport) <= 262_144L) return;
            // A double check: the unlocked test above filters most ticks, and the recheck under
            // the lock stops two workers from reporting the same 256 KB step. For example, with
            // lastReport at 0, a total of 300000 triggers a report and becomes the new mark.
            lock (reportLock)
            {
                if (now - lastReport <= 262_144L) return;
                lastReport = now;
                ReportProgress(Loc.Downloading(completedFiles, downloadList.Count));
            }
        }

        ReportProgress(Loc.Downloading(0, downloadList.Count));

        // A ParallelDownloads of zero or below still allows one download at a time.
        int parallel = Math.Max(1, _config.ParallelDownloads);
        using var sem = new SemaphoreSlim(parallel);
        var freshCrc = new ConcurrentBag<KeyValuePair<string, string>>();

        // All tasks start at once and wait on the semaphore, so at most parallel files download at
        // the same time. ToList makes each lambda run exactly once.
        var tasks = downloadList.Select(async entry =>
        {
            await sem.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var localPath = FileScanner.FullPath(_clientRoot, entry.Path);
                await downloader.DownloadFileAsync(entry, localPath, ReportTick, ct).ConfigureAwait(false);
                // Recorded only after the download completes, taking the manifest CRC as the
                // file's new cached checksum.
                freshCrc.Add(new KeyValuePair<string, string>(entry.Path, entry.Crc));
                int n = Interlocked.Increment(ref completedFiles);
                ReportProgress(Loc.Downloading(n, downloadList.Count));
            }
            finally
            {
                sem.Release();
            }
        }).ToList();

        // If any download throws or is cancelled, WhenAll rethrows and the fresh checksums below
        // are never saved.
        await Task.WhenAll(tasks).ConfigureAwait(false);

        // Обновить кэш свежескачанными CRC, чтобы следующая сверка не перечитывала скачанные файлы.
        foreach (var kv in freshCrc)
            cache.Set(_clientRoot, kv.Key, kv.Value);
        cache.Save();

        progress.Report(new UpdateProgress
        {
            Status = Loc.DownloadDone,
            Fraction = 1.0,
            DownloadedBytes = totalBytes,
            TotalBytes = totalBytes,
        });
    }

    private void DeleteExtraneousFiles(Manifest manifest)
    {
        var valid = new HashSet<string>(
            manifest.Files.Select(f => PathUtil.Normalize(f.Path)),
            StringComparer.OrdinalIgnoreCase);

        // The listing is copied before anything is deleted, so the enumeration is not disturbed.
        // Paths are matched in normalized form and without case, the same way as the manifest set.
        foreach (var rel in FileScanner.EnumerateRelative(_clientRoot).ToList())
        {
            if (!valid.Contains(rel))
            {
                // A file that cannot be deleted stays in place, and the pass moves on to the next
                // one.
                try { File.Delete(FileScanner.FullPath(_clientRoot, rel)); }
                catch { /* не трогаем залоченные процессом файлы */ }
            }
        }
    }
}
