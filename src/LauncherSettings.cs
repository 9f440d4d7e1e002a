/*
 * Keeps per-user choices across restarts. Load reads them from a JSON file under the local
 * application data folder, and Save writes them back after creating the folder. Both directions
 * swallow every exception, so a missing, unreadable or corrupt file gives empty settings and a
 * failed write loses only that one save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater.Core;

/// <summary>
/// Пользовательские настройки лаунчера, сохраняются между запусками в
/// %LOCALAPPDATA%\BelneTra\settings.json. Не путать с launcher-config.json (серверный конфиг).
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>Папка клиента игры, выбранная пользователем (null — ещё не выбирал).</summary>
    [JsonPropertyName("installPath")]
    public string? InstallPath { get; set; }

    /// <summary>
    /// Выбранный игровой язык. null — ещё не выбирал.
    /// </summary>
    [JsonPropertyName("language")]
    public string? Language { get; set; }

    /// <summary>
    /// Язык интерфейса лаунчера. null — ещё не выбирал.
    /// </summary>
    [JsonPropertyName("uiLanguage")]
    public string? UiLanguage { get; set; }

    /// <summary>
    /// Save writes indented output and omits null settings, and Load reads those absent keys back
    /// as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Полный путь к файлу настроек.</summary>
    public static string FilePath
    {
        get
        {
            // The path is rebuilt on every read from the current user's local application data
            // folder.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelneTra");
            return Path.Combine(dir, "settings.json");
        }
    }

    /// <summary>Загрузка настроек; при любой ошибке/отсутствии файла возвращает пустые настройки.</summary>
    public static LauncherSettings Load()
    {
        try
        {
            var path = FilePath;
            // A file that holds the JSON literal null deserializes to null, which is also replaced
            // by empty settings.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new LauncherSettings();
        }
        catch
        {
            // повреждённый файл настроек не должен ронять запуск
        }

        return new LauncherSettings();
    }

    /// <summary>Сохранение настроек. Ошибки записи игнорируются — настройки не критичны для запуска.</summary>
    public void Save()
    {
        try
        {
            var path = FilePath;
            // The folder is created here because Load can run before it exists and never creates
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch
        {
            // нет прав/места — настройки просто не запомнятся в этот раз
        }
    }
}
