/*
 * Supplies every user-visible launcher string in Russian or English, chosen by one static switch,
 * Lang. Each property and method checks Lang when it is read, so a change of Lang affects text
 * fetched afterwards but not strings already shown. Any value other than Ru gives English. Counted
 * messages take their numbers from the caller. SizeUnits builds a new five-entry array on each
 * read, ordered in steps of 1024 as UpdateProgress.FormatSize expects.
 */
namespace Updater.Core;

/// <summary>Язык интерфейса лаунчера.</summary>
public enum AppLang
{
    /// <summary>
    /// The values are explicit, so a stored or cast number keeps mapping to the same language.
    /// </summary>
    Ru = 0,
    En = 1,
}

/// <summary>
/// Строки интерфейса и обновления (RU по умолчанию; EN).
/// </summary>
public static class Loc
{
    /// <summary>Текущий язык лаунчера.</summary>
    public static AppLang Lang { get; set; } = AppLang.Ru;

    /// <summary>
    /// All strings below read the shared Lang, which starts as Ru, so text stays Russian until
    /// something assigns En.
    /// </summary>
    public static string FetchingList => Lang == AppLang.Ru ? "Получение списка файлов..." : "Fetching file list...";
    public static string CheckingStart => Lang == AppLang.Ru ? "Проверка файлов..." : "Checking files...";
    /// <summary>
    /// Prints done/total as given, for example 128/1000. UpdateService calls it every 64 checked
    /// files and once more for the last file.
    /// </summary>
    public static string CheckingFiles(int done, int total) =>
        Lang == AppLang.Ru ? $"Проверка файлов... {done}/{total}" : $"Checking files... {done}/{total}";
    public static string UpToDate => Lang == AppLang.Ru ? "Клиент актуален. Готово." : "Client is up to date.";
    /// <summary>
    /// done counts finished files, not bytes: Downloading(3, 10) shows 3/10 in the current
    /// language.
    /// </summary>
    public static string Downloading(int done, int total) =>
        Lang == AppLang.Ru ? $"Загрузка обновлений ({done}/{total})..." : $"Downloading updates ({done}/{total})...";
    public static string DownloadDone => Lang == AppLang.Ru ? "Обновление завершено. Готово к игре." : "Update complete. Ready to play.";
    public static string Init => Lang == AppLang.Ru ? "Инициализация..." : "Initializing...";
    public static string Paused => Lang == AppLang.Ru ? "Приостановлено" : "Paused";
    public static string DownloadingShort => Lang == AppLang.Ru ? "Загрузка обновлений..." : "Downloading updates...";
    /// <summary>
    /// Ends with a space so an error message can be appended directly.
    /// </summary>
    public static string ErrorPrefix => Lang == AppLang.Ru ? "Ошибка: " : "Error: ";

    // подпись под кнопками интернет-ссылок
    public static string LinkSite => Lang == AppLang.Ru ? "Сайт" : "Website";
    public static string LinkRegister => Lang == AppLang.Ru ? "Регистрация" : "Register";
    public static string LinkDonate => Lang == AppLang.Ru ? "Пожертвования" : "Donate";
    public static string HowTo => Lang == AppLang.Ru ? "❓ Как установить?" : "❓ How to install?";
    public static string Welcome => Lang == AppLang.Ru ? "ДОБРО ПОЖАЛОВАТЬ В" : "WELCOME TO";
    public static string GameLanguage => Lang == AppLang.Ru ? "ЯЗЫК ИГРЫ" : "GAME LANGUAGE";
    public static string Play => Lang == AppLang.Ru ? "ИГРАТЬ" : "PLAY";
    public static string Pause => Lang == AppLang.Ru ? "❚❚ Пауза" : "❚❚ Pause";
    public static string Resume => Lang == AppLang.Ru ? "▶ Продолжить" : "▶ Resume";
    public static string Verify => Lang == AppLang.Ru ? "↻ Проверить файлы" : "↻ Verify files";
    public static string InstallFolder => Lang == AppLang.Ru ? "Папка установки" : "Install folder";
    /// <summary>
    /// Appended after a formatted size to show a speed, for example a FormatSize result followed by
    /// this suffix.
    /// </summary>
    public static string SpeedSuffix => Lang == AppLang.Ru ? "/с" : "/s";
    public static string HelpTitle => Lang == AppLang.Ru ? "КАК УСТАНОВИТЬ И ИГРАТЬ" : "HOW TO INSTALL & PLAY";
    public static string HelpOk => Lang == AppLang.Ru ? "Понятно" : "Got it";
    public static string Step1Head => Lang == AppLang.Ru ? "Выберите папку установки" : "Choose the install folder";
    public static string Step1Body => Lang == AppLang.Ru
        ? "Нажмите «📁 Папка установки» внизу окна и укажите, куда поставить клиент. Можно выбрать пустую папку — клиент скачается туда, или уже существующую папку с игрой."
        : "Click “📁 Install folder” at the bottom and choose where to put the client. Pick an empty folder — the client downloads there — or an existing game folder.";
    public static string Step2Head => Lang == AppLang.Ru ? "Один клиент для RU и EU" : "One client for RU and EU";
    public static string Step2Body => Lang == AppLang.Ru
        ? "Выберите «Играть RU» или «Играть EU». Перед запуском лаунчер применит языковые файлы. Все окна игры должны быть закрыты."
        : "Choose “Play RU” or “Play EU”. The launcher applies the language files before starting. Close all game windows first.";
    public static string Step3Head => Lang == AppLang.Ru ? "Дождитесь обновления" : "Wait for the update";
    /// <summary>
    /// This text repeats the captions of Pause, Resume and Verify. If those captions change, this
    /// text must be changed by hand to match.
    /// </summary>
    public static string Step3Body => Lang == AppLang.Ru
        ? "Лаунчер проверит файлы и докачает недостающие. Загрузку можно поставить на «❚❚ Паузу» и затем «Продолжить», а «↻ Проверить файлы» перезапустит сверку клиента."
        : "The launcher checks files and downloads the missing ones. You can “❚❚ Pause” then “Resume”, and “↻ Verify files” restarts the client check.";
    public static string Step4Head => Lang == AppLang.Ru ? "Нажмите «Играть»" : "Press “Play”";
    public static string Step4Body => Lang == AppLang.Ru
        ? "После обновления выберите язык кнопкой «Играть RU» или «Играть EU»."
        : "After the update, choose your language with “Play RU” or “Play EU”.";

    public static string ErrorTitle => Lang == AppLang.Ru ? "Ошибка" : "Error";
    public static string GameExeNotFound => Lang == AppLang.Ru ? "Не найден файл запуска игры:" : "Game executable not found:";
    /// <summary>
    /// Ends with a space, like ErrorPrefix, so appended text stays separated; GameExeNotFound
    /// instead ends with a colon.
    /// </summary>
    public static string LaunchFailed => Lang == AppLang.Ru ? "Не удалось запустить игру: " : "Failed to launch the game: ";
    public static string ChooseFolderDesc =>
        Lang == AppLang.Ru ? "Выберите папку установки клиента игры" : "Select the game client install folder";

    /// <summary>Суффиксы единиц размера файла (UpdateProgress.FormatSize возвращает "F1" + суффикс).</summary>
    public static string[] SizeUnits => Lang == AppLang.Ru
        ? new[] { "Б", "КБ", "МБ", "ГБ", "ТБ" }
        : new[] { "B", "KB", "MB", "GB", "TB" };
}
