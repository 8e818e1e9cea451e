/*
 * Declares enums for recording settings and the actions that shortcuts can trigger.
 */
namespace Recap.Core;

/// <summary>
/// Each value equals a common video frame height in pixels.
/// </summary>
public enum VideoQuality { Low = 480, Medium = 720, High = 1080 }

public enum CaptureArea { FullScreen, Window, CustomArea }

public enum RecordingMode { ScreenAndCamera, ScreenOnly, CameraOnly }

public enum BubbleSize { Small, Medium, Large }

public enum ShortcutAction { StartStop, PauseResume, Restart, Cancel }
