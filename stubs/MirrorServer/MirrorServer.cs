/*
 * STAND-IN for the launcher's update mirror, which can't be had here. It serves one folder of
 * client files on http://127.0.0.1:<port>/ with HttpListener: GET /manifest.json returns a
 * Manifest built from the folder at the time of the request, and GET /<path>.gz returns that file
 * gzip-compressed. Anything else is a 404.
 */
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Text;

namespace Updater.Core.Stubs;

/// <summary>
/// Заглушка зеркала обновлений: раздаёт папку файлов клиента по HTTP.
/// </summary>
public sealed class MirrorServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    /// <summary>Адрес зеркала, оканчивается на "/".</summary>
    public string Url { get; }

    /// <summary>
    /// Начинает раздавать <paramref name="folder"/> на 127.0.0.1:<paramref name="port"/>.
    /// </summary>
    public MirrorServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>Останавливает сервер.</summary>
    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        var file = path.EndsWith(".gz", StringComparison.Ordinal) ? FileScanner.FullPath(_folder, path[..^3]) : null;
        byte[] body;
        if (path == "manifest.json")
            body = Encoding.UTF8.GetBytes(BuildManifest().ToJson());
        else if (file is not null && File.Exists(file))
            body = Gzip(File.ReadAllBytes(file));
        else
        {
            response.StatusCode = 404;
            return;
        }

        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private Manifest BuildManifest() => new()
    {
        Files = FileScanner.EnumerateRelative(_folder).Select(rel =>
        {
            var data = File.ReadAllBytes(FileScanner.FullPath(_folder, rel));
            return new FileEntry
            {
                Path = rel,
                Size = data.Length,
                Crc = Crc32.HashToUInt32(data).ToString("x8"),
                CompressedSize = Gzip(data).Length,
            };
        }).ToList(),
    };

    private static byte[] Gzip(byte[] data)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal))
            gzip.Write(data);
        return packed.ToArray();
    }
}
