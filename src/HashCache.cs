/*
 * Remembers the CRC32 of client files between checks, in one JSON file inside the client folder.
 * A record is keyed by the normalized path, case ignored, and holds the file's length and last
 * write time. While both still match the file, its recorded CRC is used without reading it. Load
 * and Save swallow every exception, like LauncherSettings: a missing or corrupt file gives an empty
 * cache, and a failed write loses only the cache.
 */
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater.Core;

/// <summary>
/// Кэш CRC32 файлов клиента из прошлых сверок (потокобезопасный).
/// </summary>
public sealed class HashCache
{
    /// <summary>Имя файла кэша в корне папки клиента.</summary>
    internal const string FileName = ".crc-cache.json";

    private readonly string _file;
    private readonly ConcurrentDictionary<string, Record> _records;

    private HashCache(string file, IDictionary<string, Record> records)
    {
        _file = file;
        _records = new ConcurrentDictionary<string, Record>(records, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Загрузка кэша папки клиента; при отсутствии или повреждении файла — пустой кэш.
    /// </summary>
    public static HashCache Load(string root)
    {
        var file = Path.Combine(root, FileName);
        try
        {
            if (File.Exists(file))
                return new HashCache(file,
                    JsonSerializer.Deserialize<Dictionary<string, Record>>(File.ReadAllText(file)) ?? new());
        }
        catch
        {
            // повреждённый кэш просто пересчитывается
        }

        return new HashCache(file, new Dictionary<string, Record>());
    }

    /// <summary>
    /// CRC32 файла (8 hex-цифр): из кэша, если длина и время записи не менялись, иначе считается заново.
    /// </summary>
    public string GetOrCompute(string root, string path)
    {
        var key = PathUtil.Normalize(path);
        var info = new FileInfo(FileScanner.FullPath(root, path));
        // Length and time are taken before reading, so a write during the read makes the next
        // check read the file again.
        long length = info.Length;
        var written = info.LastWriteTimeUtc;
        if (_records.TryGetValue(key, out var known) && known.Length == length && known.WriteTimeUtc == written)
            return known.Crc;

        var crc = new Crc32();
        using (var stream = info.OpenRead())
            crc.Append(stream);
        var value = crc.GetCurrentHashAsUInt32().ToString("x8");
        _records[key] = new Record(length, written, value);
        return value;
    }

    /// <summary>
    /// Записать известный CRC файла с его текущими длиной и временем записи.
    /// </summary>
    public void Set(string root, string path, string crc)
    {
        var info = new FileInfo(FileScanner.FullPath(root, path));
        _records[PathUtil.Normalize(path)] = new Record(info.Length, info.LastWriteTimeUtc, crc);
    }

    /// <summary>Сохранение кэша. Ошибки записи игнорируются — кэш лишь ускоряет сверку.</summary>
    public void Save()
    {
        try
        {
            File.WriteAllText(_file, JsonSerializer.Serialize(_records));
        }
        catch
        {
            // нет прав/места — в следующий раз файлы будут перечитаны
        }
    }

    /// <summary>Запись кэша: длина, время записи (UTC) и CRC файла.</summary>
    private sealed record Record(
        [property: JsonPropertyName("length")] long Length,
        [property: JsonPropertyName("writeTimeUtc")] DateTime WriteTimeUtc,
        [property: JsonPropertyName("crc")] string Crc);
}
