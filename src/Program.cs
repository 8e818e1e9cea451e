using Recap.Core;

namespace Recap;

/// <summary>
/// Entry point. Forwards the arguments to an already running copy, if there is one,
/// before WPF ever runs.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Must be the very first thing that runs — Velopack arrives as command-line hooks on
        // install, update and uninstall, and has to answer before the app does anything else.
        Velopack.VelopackApp.Build().Run();

        // Only the first process runs the app. Later launches hand their arguments over and exit
        // before WPF starts.
        using var instance = new SingleInstance();
        if (!instance.IsFirst)
        {
            SingleInstance.Forward(args);
            return;
        }

        var app = new App(instance, args);
        // This applies App.xaml, including OnExplicitShutdown.
        app.InitializeComponent();
        app.Run();
    }
}
