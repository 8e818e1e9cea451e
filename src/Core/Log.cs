using System.Windows;

namespace Recap.Core;

/// <summary>
/// Keeps a record of crashes in recap.log under <see cref="AppSettings.Folder"/>, since a tray
/// app has no console to print them to.
/// </summary>
public static class Log
{
    private static readonly string FilePath = Path.Combine(AppSettings.Folder, "recap.log");

    public static void InstallCrashHandlers(Application app)
    {
        app.DispatcherUnhandledException += (_, e) => Write(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => Write(e.Exception);
    }

    private static void Write(object error)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {error}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // A log that can't be written must not throw from inside a crash handler.
        }
    }
}
