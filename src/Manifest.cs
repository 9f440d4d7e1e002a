/*
 * Models the server file list. FromJson builds it, and each FileEntry holds a relative path, the
 * unpacked size, the CRC32 text and the compressed size. PathUtil.Normalize puts paths into one
 * form so manifest entries and local files can be compared. UpdateService compares each entry's
 * Crc with a local checksum, sums CompressedSize (or Size where csize is absent) for the download
 * total and uses the normalized paths to find stray files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater.Core;

/// <summary>
/// Манифест клиента — список файлов с размером и CRC32.
/// </summary>
public sealed class Manifest
{
    /// <summary>Версия манифеста (произвольный идентификатор обновления).</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0";

    /// <summary>Файлы клиента.</summary>
    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; set; } = new();

    /// <summary>
    /// Gives ToJson compact output. Deserialization uses default options and relies on the
    /// JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Сериализация в JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Десериализация из JSON-строки.
    /// </summary>
    public static Manifest FromJson(string json) =>
        JsonSerializer.Deserialize<Manifest>(json) ?? new Manifest();

    /// <summary>
    /// Индекс файлов по нормализованному пути для быстрого поиска.
    /// </summary>
    public Dictionary<string, FileEntry> ToLookup()
    {
        // Keys are normalized and compared without case, so a backslash path and a slash path with
        // different casing share one slot. A later duplicate overwrites the earlier entry.
        var map = new Dictionary<string, FileEntry>(Files.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
            map[PathUtil.Normalize(f.Path)] = f;
        return map;
    }
}

/// <summary>
/// Запись файла в манифесте: path, size, crc + опц. csize.
/// </summary>
public sealed class FileEntry
{
    /// <summary>Относительный путь от корня клиента с разделителем "/".</summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>Размер распакованного файла в байтах.</summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>CRC32 распакованного файла.</summary>
    [JsonPropertyName("crc")]
    public string Crc { get; set; } = "";

    /// <summary>Размер сжатого файла на сервере (для оценки объёма загрузки).</summary>
    [JsonPropertyName("csize")]
    public long CompressedSize { get; set; }
}

/// <summary>
/// Утилиты нормализации пути.
/// </summary>
public static class PathUtil
{
    /// <summary>
    /// Приведение пути к виду "папка/подпапка/файл.ext": разделитель "/", без ведущих и хвостовых слешей.
    /// </summary>
    public static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
}
