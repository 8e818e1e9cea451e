// Stand-in for ScreenRecorderLib, the screen-recording engine (Windows.Graphics.Capture, Media
// Foundation encoders, WASAPI audio). The engine is a device and encoder and is not rebuilt here:
// this holds only the types and members that Recap's ScreenCapture and DeviceCatalog use. Record
// creates an empty output file, Stop completes the recording with that file, and no audio device
// is ever listed.
namespace ScreenRecorderLib;

public sealed class Recorder : IDisposable
{
    private string? filePath;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;

    /// <summary>Raised by the real engine when encoding or the source fails; the stand-in never fails.</summary>
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed { add { } remove { } }

    /// <summary>
    /// The options are ignored here. The real CreateRecorder builds its capture sources, encoder
    /// and audio from them.
    /// </summary>
    public static Recorder CreateRecorder(RecorderOptions options) => new();

    public static List<AudioDevice> GetSystemAudioCaptureDevices() => [];

    public void Record(string path)
    {
        filePath = path;
        File.Create(path).Dispose();
    }

    /// <summary>
    /// Pause and Resume do nothing in this stub. The real engine halts frame capture and then
    /// continues it.
    /// </summary>
    public void Pause() { }

    public void Resume() { }

    public void Stop()
    {
        // The completion event fires on the calling thread before Stop returns. The real engine
        // raises it later, once the file is finalized.
        if (filePath is { } path) OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path));
        filePath = null;
    }

    public void Dispose() => filePath = null;
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed record AudioDevice(string DeviceName, string FriendlyName);

public sealed record ScreenRect(int Left, int Top, int Width, int Height);

public sealed record ScreenSize(int Width, int Height);

public enum RecorderApi { WindowsGraphicsCapture }

public enum RecorderMode { Video }

public enum StretchMode { Uniform }

public enum AudioBitrate { bitrate_160kbps }

public enum AudioChannels { Stereo }

public enum H264BitrateControlMode { CBR }

public enum H264Profile { High }

public enum MouseDetectionMode { Hook }

public abstract class RecordingSourceBase
{
    public bool IsCursorCaptureEnabled { get; set; }
    public bool IsBorderRequired { get; set; }
}

public sealed class DisplayRecordingSource(string? deviceName) : RecordingSourceBase
{
    public string? DeviceName { get; } = deviceName;
    public RecorderApi RecorderApi { get; set; }
    public ScreenRect? SourceRect { get; set; }
}

public sealed class WindowRecordingSource(nint handle) : RecordingSourceBase
{
    public nint Handle { get; } = handle;
}

public abstract class AudioSourceBase;

public sealed class CaptureAudioSource(string deviceName) : AudioSourceBase
{
    public string DeviceName { get; } = deviceName;
}

public sealed class LoopbackAudioSource : AudioSourceBase;

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = [];
}

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public ScreenSize? OutputFrameSize { get; set; }
    public StretchMode Stretch { get; set; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public List<AudioSourceBase> AudioSources { get; set; } = [];
    public AudioBitrate Bitrate { get; set; }
    public AudioChannels Channels { get; set; }
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }
    public int Bitrate { get; set; }
    public int Framerate { get; set; }
    public bool IsFixedFramerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
    public bool IsMouseClicksDetected { get; set; }
    public string? MouseLeftClickDetectionColor { get; set; }
    public string? MouseRightClickDetectionColor { get; set; }
    public int MouseClickDetectionRadius { get; set; }
    public int MouseClickDetectionDuration { get; set; }
    public MouseDetectionMode MouseClickDetectionMode { get; set; }
}
