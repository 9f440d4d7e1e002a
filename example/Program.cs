/*
 * A short example of the library in use, doing the launcher window's part in a console: it loads
 * the launcher config, takes the client folder and interface language from the arguments or the
 * saved settings, and runs UpdateService with a PauseGate, printing each progress report on its
 * own line. Enter toggles the pause and Ctrl+C cancels.
 */
namespace Updater.Core.Example;

/// <summary>
/// Пример консольного лаунчера: обновление папки клиента по конфигу.
/// </summary>
public static class Program
{
    /// <summary>
    /// dotnet run --project example -- &lt;launcher-config.json&gt; [папка клиента] [ru|en]
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var settings = LauncherSettings.Load();
        if (args.Length > 1) settings.InstallPath = Path.GetFullPath(args[1]);
        if (args.Length > 2) settings.UiLanguage = args[2];
        if (args.Length == 0 || string.IsNullOrWhiteSpace(settings.InstallPath))
        {
            Console.Error.WriteLine("usage: example <launcher-config.json> [client folder] [ru|en]");
            return 2;
        }

        Loc.Lang = settings.UiLanguage == "en" ? AppLang.En : AppLang.Ru;
        settings.Save();

        var pause = new PauseGate();
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };
        _ = Task.Run(() =>
        {
            while (Console.ReadLine() is not null)
            {
                if (pause.IsPaused) pause.Resume();
                else pause.Pause();
                Console.WriteLine(pause.IsPaused ? Loc.Paused : Loc.DownloadingShort);
            }
        });

        try
        {
            var config = LauncherConfig.Load(args[0]);
            Console.WriteLine(config.Title);
            await new UpdateService(config, settings.InstallPath)
                .RunAsync(new ConsoleProgress(), cts.Token, pause).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(Loc.ErrorPrefix + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Печатает каждый отчёт сразу, в том порядке, в каком его прислали.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            var speed = value.BytesPerSecond > 0
                ? "  " + UpdateProgress.FormatSize(value.BytesPerSecond) + Loc.SpeedSuffix
                : "";
            Console.WriteLine($"{value.Fraction * 100,5:F1}% {value.Status}{speed}");
        }
    }
}
