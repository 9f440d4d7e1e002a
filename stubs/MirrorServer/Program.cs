/*
 * STAND-IN for the launcher's update mirror: serves a folder until stopped.
 * dotnet run --project stubs/MirrorServer -- <folder> [port, default 8080]
 */
namespace Updater.Core.Stubs;

/// <summary>Точка входа заглушки зеркала.</summary>
public static class Program
{
    /// <summary>Раздаёт папку из аргументов, пока процесс не остановят.</summary>
    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: MirrorServer <folder> [port, default 8080]");
            Environment.Exit(2);
        }

        using var server = new MirrorServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8080);
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on {server.Url} (Ctrl+C stops)");
        Thread.Sleep(Timeout.Infinite);
    }
}
