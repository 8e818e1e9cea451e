using System.Drawing;
using ScreenRecorderLib;

namespace Recap.Capture;

/// <summary>
/// Drives a single recording through ScreenRecorderLib, which uses Windows.Graphics.Capture for video
/// and WASAPI for audio.
///
/// The library works through completion callbacks; we wrap Stop in a <see cref="Task{TResult}"/> so the
/// rest of the app can simply await the finished file.
/// </summary>
public sealed class ScreenCapture : IDisposable
{
    /// <summary>
    /// Used both as the encoder's frame rate and in the bitrate formula below.
    /// </summary>
    private const int Framerate = 30;

    private Recorder? recorder;
    private TaskCompletionSource<string?>? completion;

    /// <summary>The recording ended on its own: a failed encoder or a lost source.</summary>
    public event Action<string>? Failed;

    /// <summary>What actually gets recorded: a whole monitor, or one of its rectangular regions.</summary>
    public static RecordingSourceBase DisplaySource(CapturePlan plan)
    {
        var source = new DisplayRecordingSource(plan.DisplayDeviceName)
        {
            // Windows.Graphics.Capture.
            RecorderApi = RecorderApi.WindowsGraphicsCapture,
            IsCursorCaptureEnabled = true,
            IsBorderRequired = false
        };
        if (plan.SourceRect is { } rect)
        {
            source.SourceRect = new ScreenRect(rect.Left, rect.Top, rect.Width, rect.Height);
        }

        return source;
    }

    /// <summary>
    /// The cursor is left out of window captures, unlike display captures.
    /// </summary>
    public static RecordingSourceBase WindowSource(nint handle) => new WindowRecordingSource(handle)
    {
        IsCursorCaptureEnabled = false,
        IsBorderRequired = false
    };

    public void Start(Options options, string outputPath)
    {
        var audio = new List<AudioSourceBase>();
        if (options.MicrophoneId is not null)
        {
            audio.Add(new CaptureAudioSource(options.MicrophoneId));
        }

        if (options.SystemAudio)
        {
            audio.Add(new LoopbackAudioSource());
        }

        // At least 2 Mbit/s, otherwise 0.15 bits per pixel per frame.
        var bitrate = Math.Max(2_000_000, (int)(options.OutputSize.Width * options.OutputSize.Height * Framerate * 0.15));

        var recorderOptions = new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = new List<RecordingSourceBase> { options.Source } },
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video,
                OutputFrameSize = new ScreenSize(options.OutputSize.Width, options.OutputSize.Height),
                Stretch = StretchMode.Uniform
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = audio.Count > 0,
                AudioSources = audio,
                Bitrate = AudioBitrate.bitrate_160kbps,
                Channels = AudioChannels.Stereo
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.CBR, EncoderProfile = H264Profile.High },
                Bitrate = bitrate,
                Framerate = Framerate,
                IsFixedFramerate = false,
                IsHardwareEncodingEnabled = true,
                IsMp4FastStartEnabled = true
            },
            MouseOptions = new MouseOptions
            {
                IsMousePointerEnabled = true,
                IsMouseClicksDetected = options.HighlightClicks,
                MouseLeftClickDetectionColor = "#806A63F5",
                MouseRightClickDetectionColor = "#806A63F5",
                MouseClickDetectionRadius = 22,
                MouseClickDetectionDuration = 250,
                MouseClickDetectionMode = MouseDetectionMode.Hook
            }
        };

        // Set the field before anything starts, so the recorder's callbacks can never observe it empty
        // on a fast failure.
        completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        recorder = Recorder.CreateRecorder(recorderOptions);
        // The callback reads the field rather than a captured local, so a later Start's task is
        // the one completed.
        recorder.OnRecordingComplete += (_, e) => completion?.TrySetResult(e.FilePath);
        recorder.OnRecordingFailed += (_, e) =>
        {
            // Only the first outcome counts: if completion or a stop already settled the task, the
            // failure is not reported.
            if (completion?.TrySetResult(null) ?? false)
            {
                Failed?.Invoke(e.Error);
            }
        };
        // Callbacks are attached before Record so an immediate completion or failure still reaches
        // the task.
        recorder.Record(outputPath);
    }

    public void Pause() => recorder?.Pause();
    public void Resume() => recorder?.Resume();

    /// <returns>The finished file, or null if the recording was cancelled or failed to produce one.</returns>
    public async Task<string?> StopAsync()
    {
        // Without a started recording there is nothing to await, so this reports null at once.
        if (recorder is null || completion is null)
        {
            return null;
        }

        recorder.Stop();
        // Waits for the library's completion callback, which arrives after Stop returns once the
        // file is finalised.
        var file = await completion.Task;
        // The recorder is released only after its callback has settled the task, so the callback
        // is never lost.
        Dispose();
        return file;
    }

    public void Dispose()
    {
        recorder?.Dispose();
        recorder = null;
    }

    /// <summary>
    /// The recording's frame size: the source, scaled to fit <paramref name="maxHeight"/> and rounded
    /// to even pixels, because H.264 cannot encode a frame with an odd dimension.
    /// </summary>
    public static Size OutputSize(Size source, int maxHeight)
    {
        // Halving, rounding, then doubling gives the nearest even integer, with 2 as the floor:
        // 853.33 becomes 854.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);

        double width = source.Width;
        double height = source.Height;
        // Only downscales; a source shorter than maxHeight keeps its size and is just evened.
        if (height > maxHeight)
        {
            // Width and height share one factor, so the aspect ratio holds: 2560x1440 to 720
            // scales by 0.5 to 1280x720.
            var scale = maxHeight / height;
            width *= scale;
            height *= scale;
        }

        return new Size(Even(width), Even(height));
    }

    public sealed record Options(
        RecordingSourceBase Source,
        Size OutputSize,
        string? MicrophoneId,
        bool SystemAudio,
        bool HighlightClicks);
}
