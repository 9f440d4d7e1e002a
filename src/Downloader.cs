/*
 * Talks to the update mirrors over HTTP. The manifest and every file are asked of the mirrors in
 * priority order, and the first mirror that answers well wins; a network error, a non-success
 * status or a file whose CRC32 differs from the manifest moves on to the next one. Files lie on the
 * mirrors gzip-compressed as "<path>.gz" and are unpacked while they stream to disk. The progress
 * callback receives the compressed bytes of each buffer read from the network, and UpdateService's
 * PauseGate blocks inside it. Cancellation passes straight through.
 */
using System.IO.Compression;
using System.IO.Hashing;

namespace Updater.Core;

/// <summary>
/// Загрузка manifest и файлов клиента с зеркал по очереди.
/// </summary>
public sealed class Downloader : IDisposable
{
    private readonly IReadOnlyList<string> _baseUrls;
    private readonly HttpClient _http = new();

    /// <summary>
    /// Создает загрузчик для корней зеркал в порядке приоритета (каждый оканчивается на "/").
    /// </summary>
    public Downloader(IReadOnlyList<string> baseUrls)
    {
        _baseUrls = baseUrls;
    }

    /// <summary>
    /// Текст manifest.json с первого ответившего зеркала.
    /// </summary>
    public async Task<string> GetManifestJsonAsync(CancellationToken ct)
    {
        var json = "";
        await FromMirrorsAsync(async root =>
            json = await _http.GetStringAsync(root + "manifest.json", ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        return json;
    }

    /// <summary>
    /// Скачивает "&lt;path&gt;.gz" и распаковывает его в <paramref name="localPath"/>, сверяя CRC32 с манифестом.
    /// <paramref name="onBytes"/> получает число сжатых байт каждого буфера из сети.
    /// </summary>
    public Task DownloadFileAsync(FileEntry entry, string localPath, Action<long> onBytes, CancellationToken ct)
    {
        var url = string.Join("/", PathUtil.Normalize(entry.Path).Split('/').Select(Uri.EscapeDataString)) + ".gz";
        return FromMirrorsAsync(async root =>
        {
            using var response = await _http.GetAsync(root + url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            var crc = new Crc32();
            var network = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var gzip = new GZipStream(new CountingStream(network, onBytes), CompressionMode.Decompress))
            await using (var file = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None,
                             81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await gzip.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    crc.Append(buffer.AsSpan(0, read));
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }

            var actual = crc.GetCurrentHashAsUInt32().ToString("x8");
            if (!string.Equals(actual, entry.Crc, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"CRC mismatch for {entry.Path} from {root}: {actual} instead of {entry.Crc}");
        }, ct);
    }

    /// <summary>Освобождает HTTP-клиент.</summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Пробует действие на каждом зеркале по очереди до первого успеха.
    /// </summary>
    private async Task FromMirrorsAsync(Func<string, Task> attempt, CancellationToken ct)
    {
        if (_baseUrls.Count == 0)
            throw new InvalidOperationException(
                "No update mirror: the launcher config has no http(s) baseUrl or baseUrls.");

        Exception? last = null;
        foreach (var root in _baseUrls)
        {
            try
            {
                await attempt(root).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A timeout is an OperationCanceledException too, but only a cancelled ct ends the
                // whole attempt; anything else tries the next mirror.
                last = ex;
            }
        }

        throw new IOException($"All update mirrors failed: {last!.Message}", last);
    }

    /// <summary>
    /// Поток-обёртка над ответом сети, сообщающая размер каждого прочитанного буфера.
    /// </summary>
    private sealed class CountingStream(Stream inner, Action<long> onBytes) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count) => Counted(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Counted(await inner.ReadAsync(buffer, ct).ConfigureAwait(false));

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }

        private int Counted(int read)
        {
            if (read > 0) onBytes(read);
            return read;
        }
    }
}
