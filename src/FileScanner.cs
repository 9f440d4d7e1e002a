/*
 * Maps manifest paths to files of the client folder and back. FullPath turns a manifest path into
 * a local path, and EnumerateRelative lists the files below the client root in the normalized
 * manifest form, leaving out the hash cache's own file so the stray-file pass never deletes it.
 */
namespace Updater.Core;

/// <summary>
/// Пути файлов клиента: из манифеста в локальные и обратно.
/// </summary>
public static class FileScanner
{
    /// <summary>
    /// Локальный путь файла манифеста внутри папки клиента.
    /// </summary>
    public static string FullPath(string root, string relativePath) =>
        Path.Combine(root, PathUtil.Normalize(relativePath).Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Все файлы папки клиента с подпапками в виде нормализованных относительных путей (кроме файла кэша CRC).
    /// </summary>
    public static IEnumerable<string> EnumerateRelative(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => PathUtil.Normalize(Path.GetRelativePath(root, file)))
            .Where(rel => !string.Equals(rel, HashCache.FileName, StringComparison.OrdinalIgnoreCase));
}
