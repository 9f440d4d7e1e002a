/*
 * An immutable snapshot that UpdateService sends to the UI on each report, plus FormatSize for
 * showing byte counts.
 */
namespace Updater.Core;

/// <summary>
/// Прогресс/отчет для UI лаунчера.
/// </summary>
public sealed class UpdateProgress
{
    /// <summary>Доля завершения 0..1.</summary>
    public double Fraction { get; init; }

    /// <summary>Статусная строка.</summary>
    public string Status { get; init; } = "";

    /// <summary>Текущая скорость загрузки, байт/с.</summary>
    public double BytesPerSecond { get; init; }

    /// <summary>Загружено байт всего.</summary>
    public long DownloadedBytes { get; init; }

    /// <summary>Общий объем закачки в байтах.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Человекочитаемый размер: 1.2 МБ, 340 КБ.</summary>
    public static string FormatSize(double bytes)
    {
        // Divides by 1024 until the value is below 1024 or the last unit is reached. For example,
        // 1536 gives 1.5 KB, 500 gives 500.0 B, and anything past TB stays in TB. The decimal
        // separator follows the current culture.
        var units = Loc.SizeUnits;
        int u = 0;
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        return $"{bytes:F1} {units[u]}";
    }
}
