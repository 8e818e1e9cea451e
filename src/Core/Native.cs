using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Recap.Core;

/// <summary>
/// The user32 calls that WPF has no API for. Capture and the screens work in physical pixels,
/// so windows are placed and measured in pixels too.
/// </summary>
public static class Native
{
    private const int ExStyle = -20;
    private const int ToolWindow = 0x80, NoActivate = 0x0800_0000, Transparent = 0x20;
    private const uint ExcludeFromCaptureAffinity = 0x11;
    private const uint NoZOrder = 0x4, NoActivateOnMove = 0x10;

    /// <summary>
    /// Keeps the window out of Alt+Tab and, unless <paramref name="interactive"/>, from ever
    /// taking focus from the app being recorded.
    /// </summary>
    public static void MakeToolWindow(Window window, bool interactive = false) =>
        SetExStyle(window, ToolWindow | (interactive ? 0 : NoActivate), true);

    /// <summary>Leaves the window out of every screen capture, the recording included.</summary>
    public static void ExcludeFromCapture(Window window) =>
        SetWindowDisplayAffinity(Handle(window), ExcludeFromCaptureAffinity);

    /// <summary>Lets mouse input fall through the window to whatever lies beneath.</summary>
    public static void SetClickThrough(Window window, bool enabled) => SetExStyle(window, Transparent, enabled);

    public static void PlaceInPixels(this Window window, Rectangle bounds) =>
        SetWindowPos(Handle(window), 0, bounds.X, bounds.Y, bounds.Width, bounds.Height, NoZOrder | NoActivateOnMove);

    public static Rectangle PixelBounds(Window window) => WindowBounds(Handle(window));

    /// <summary>The window the user works in, for recording a single window.</summary>
    public static nint ForegroundWindow() => GetForegroundWindow();

    public static Rectangle WindowBounds(nint handle)
    {
        GetWindowRect(handle, out var rect);
        return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    private static nint Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();

    private static void SetExStyle(Window window, int bits, bool on)
    {
        var handle = Handle(window);
        var style = GetWindowLong(handle, ExStyle);
        SetWindowLong(handle, ExStyle, on ? style | bits : style & ~bits);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
