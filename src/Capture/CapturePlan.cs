using System.Drawing;

namespace Recap.Capture;

/// <summary>
/// An immutable description of a capture target.
/// </summary>
/// <param name="DisplayDeviceName">The device name of the display to capture from, or <see langword="null"/> when none is set.</param>
/// <param name="DisplayBounds">The bounds of the display.</param>
/// <param name="SourceRect">The rectangle to capture, or <see langword="null"/> when none is set.</param>
/// <param name="WindowHandle">The window handle to capture, or <see cref="nint.Zero"/> when the target isn't tied to a specific window.</param>
public sealed record CapturePlan(
    string? DisplayDeviceName,
    Rectangle DisplayBounds,
    Rectangle? SourceRect,
    nint WindowHandle);
