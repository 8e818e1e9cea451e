using System.Diagnostics;
using Microsoft.Win32;

namespace Recap.Core;

/// <summary>What Recap asks of Windows itself: its URL scheme and the shell.</summary>
public static class SystemIntegration
{
    /// <summary>
    /// Registers recap: links for the current user, so a browser hands them to this exe. Written
    /// on every start, so the command follows the exe when an update moves it.
    /// </summary>
    public static void RegisterUrlScheme()
    {
        using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\recap");
        scheme.SetValue("", "URL:Recap");
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
    }

    /// <summary>Opens a URL in the browser, or a file in its app.</summary>
    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
