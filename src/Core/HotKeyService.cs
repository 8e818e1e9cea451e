using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Recap.Core;

/// <summary>
/// System-wide shortcuts through Win32 RegisterHotKey. The keys belong to a hidden message
/// window made on the UI thread, so WM_HOTKEY, and with it every action, runs on that thread.
/// </summary>
public sealed class HotKeyService : IDisposable
{
    private const int WmHotKey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    /// <summary>HWND_MESSAGE: a window that only receives messages.</summary>
    private static readonly nint MessageOnly = -3;

    private readonly HwndSource window = new(new HwndSourceParameters("Recap hotkeys") { ParentWindow = MessageOnly });
    private readonly Dictionary<int, Action> actions = [];
    private int nextId;

    public HotKeyService() => window.AddHook(OnMessage);

    /// <summary>Binds the shortcut. A combination another program holds is skipped.</summary>
    public void Register(Shortcut shortcut, Action action)
    {
        var id = ++nextId;
        // WPF's ModifierKeys share their values with Win32's MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.
        if (RegisterHotKey(window.Handle, id, (uint)shortcut.Modifiers | ModNoRepeat,
                (uint)KeyInterop.VirtualKeyFromKey(shortcut.Key)))
            actions[id] = action;
    }

    public void UnregisterAll()
    {
        foreach (var id in actions.Keys) UnregisterHotKey(window.Handle, id);
        actions.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        window.Dispose();
    }

    private nint OnMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotKey && actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            action();
        }
        return 0;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
}
