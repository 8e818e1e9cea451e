namespace Recap.Core;

/// <summary>
/// What the enums in Constants.cs mean for the windows and the capture.
/// </summary>
public static class Extensions
{
    /// <summary>The camera circle's diameter in DIPs.</summary>
    public static double Diameter(this BubbleSize size) => size switch
    {
        BubbleSize.Small => 160,
        BubbleSize.Large => 320,
        _ => 240,
    };

    /// <summary>Camera-only records the bubble's window, every other mode records the screen.</summary>
    public static bool UsesScreen(this RecordingMode mode) => mode != RecordingMode.CameraOnly;
}
