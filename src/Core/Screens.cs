using System.Windows.Media;

namespace Recap.Core;

/// <summary>Converts WPF's device-independent units to the pixels that capture works in.</summary>
public static class Screens
{
    /// <summary>The display scale the visual is shown at: 1.5 at 150 %.</summary>
    public static double Scale(this Visual visual) => VisualTreeHelper.GetDpi(visual).DpiScaleX;

    public static System.Drawing.Size ToPixels(this Visual visual, double width, double height)
    {
        var scale = visual.Scale();
        return new System.Drawing.Size((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }
}
