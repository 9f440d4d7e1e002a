/*
 * Describes the server-side launcher configuration as an object mapped to JSON. FromJson and Load
 * build it from text or a file, and ToJson writes it back. GetBaseUrls merges the single and list
 * URL properties into one ordered, checked list of mirror roots. Every property has a default, so
 * keys missing from the JSON keep those defaults after deserialization. UpdateService reads
 * GetBaseUrls, DeleteExtraneous and ParallelDownloads from it, and raises a ParallelDownloads
 * below 1 to 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater.Core;

/// <summary>
/// Конфиг лаунчера (`launcher-config.json`).
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>Заголовок окна.</summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = "Game Updater";

    /// <summary>Базовый URL, по которому лежат manifest и файлы клиента.</summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    /// <summary>
    /// Несколько равноправных зеркал с одним и тем же manifest/файлами.
    /// </summary>
    [JsonPropertyName("baseUrls")]
    public List<string> BaseUrls { get; set; } = new();

    /// <summary>Полный список доступных игр с лаунчера.</summary>
    [JsonPropertyName("gameStarts")]
    public List<GameStart> GameStarts { get; set; } = new();

    /// <summary>Внешние ссылки в главном окне лаунчера.</summary>
    [JsonPropertyName("links")]
    public LauncherLinks Links { get; set; } = new();

    /// <summary>Кол-во параллельных загрузок файлов.</summary>
    [JsonPropertyName("parallelDownloads")]
    public int ParallelDownloads { get; set; } = 8;

    /// <summary>Версия лаунчера на сервере.</summary>
    [JsonPropertyName("launcherVersion")]
    public int LauncherVersion { get; set; }

    /// <summary>URL нового архива лаунчера.</summary>
    [JsonPropertyName("selfUpdateUrl")]
    public string? SelfUpdateUrl { get; set; }

    /// <summary>
    /// URL фоновой картинки главного окна.
    /// </summary>
    [JsonPropertyName("backgroundUrl")]
    public string? BackgroundUrl { get; set; }

    /// <summary>
    /// URL картинки логотипа.
    /// </summary>
    [JsonPropertyName("logoUrl")]
    public string? LogoUrl { get; set; }

    /// <summary>
    /// Удалять ли с клиента файлы, которых нет в manifest (лишние/устаревшие).
    /// </summary>
    [JsonPropertyName("deleteExtraneous")]
    public bool DeleteExtraneous { get; set; } = true;

    /// <summary>
    /// Адрес сервера новостей.
    /// </summary>
    [JsonPropertyName("newsUrl")]
    public string? NewsUrl { get; set; }

    /// <summary>
    /// Used only by ToJson: output is indented, and null properties such as an unset SelfUpdateUrl
    /// are left out. FromJson deserializes with default options, which still honour the
    /// JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Сериализация в JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Загрузка конфига из JSON-строки.
    /// </summary>
    public static LauncherConfig FromJson(string json) =>
        JsonSerializer.Deserialize<LauncherConfig>(json) ?? new LauncherConfig();

    /// <summary>
    /// Загрузка конфига из файла.
    /// </summary>
    public static LauncherConfig Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// Кандидаты баз URL в порядке приоритета: <see cref="BaseUrls"/>, затем <see cref="BaseUrl"/>,
    /// без дублей, с гарантированным завершающим "/".
    /// </summary>
    public IReadOnlyList<string> GetBaseUrls()
    {
        // Entries from BaseUrls come first in list order and BaseUrl is added last, so the single
        // URL is the lowest priority. The result may be empty when no value passes the checks.
        var result = new List<string>();
        void Add(string? value)
        {
            // Blank or null entries are skipped one by one instead of failing the whole list.
            if (string.IsNullOrWhiteSpace(value)) return;
            var v = value.Trim();
            // Only absolute http or https addresses are kept; a relative path or any other scheme
            // is dropped.
            if (!Uri.TryCreate(v, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            // The slash is appended before the duplicate check, so a mirror written once with and
            // once without the final slash becomes one entry.
            if (!v.EndsWith("/", StringComparison.Ordinal)) v += "/";
            // The check ignores case, so entries that differ only in letter case keep the first
            // spelling seen.
            if (!result.Contains(v, StringComparer.OrdinalIgnoreCase)) result.Add(v);
        }

        // Guards against a null list, which an explicit null for baseUrls in the JSON would
        // produce despite the initializer.
        if (BaseUrls is not null)
            foreach (var u in BaseUrls) Add(u);
        Add(BaseUrl);
        return result;
    }
}

/// <summary>
/// Одна игра из списка лаунчера.
/// </summary>
public sealed class GameStart
{
    /// <summary>Путь к исполняемому файлу относительно папки клиента.</summary>
    [JsonPropertyName("exe")]
    public string Exe { get; set; } = "";

    /// <summary>Аргументы запуска.</summary>
    [JsonPropertyName("args")]
    public string? Args { get; set; }

    /// <summary>Название игры в списке.</summary>
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";
}

/// <summary>
/// Внешние ссылки главного окна лаунчера.
/// </summary>
public sealed class LauncherLinks
{
    /// <summary>
    /// Every link is optional, and ToJson omits the unset ones.
    /// </summary>
    [JsonPropertyName("site")]
    public string? Site { get; set; }

    [JsonPropertyName("forum")]
    public string? Forum { get; set; }

    [JsonPropertyName("register")]
    public string? Register { get; set; }

    [JsonPropertyName("cabinet")]
    public string? Cabinet { get; set; }

    [JsonPropertyName("donate")]
    public string? Donate { get; set; }

    [JsonPropertyName("discord")]
    public string? Discord { get; set; }

    [JsonPropertyName("telegram")]
    public string? Telegram { get; set; }

    [JsonPropertyName("vk")]
    public string? Vk { get; set; }

    [JsonPropertyName("youtube")]
    public string? YouTube { get; set; }
}
