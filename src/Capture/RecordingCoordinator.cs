using System.Diagnostics;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Recap.Core;
using Recap.Library;
using Recap.Views;
using Screen = System.Windows.Forms.Screen;

namespace Recap.Capture;

/// <summary>
/// Drives a take from the flyout's Start to the finished file: camera bubble, area choice,
/// countdown, capture, control bar and drawing overlay. Every failure ends in <see cref="Message"/>
/// with the app back at Idle.
/// </summary>
public sealed partial class RecordingCoordinator : ObservableObject
{
    private readonly DeviceCatalog devices;
    private readonly LibraryStore library;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly CameraPreview preview = new();
    private readonly CameraBubbleWindow bubble = new();
    private readonly ControlBarWindow bar;
    /// <summary>Runs only while recording, so pauses are left out of the elapsed time.</summary>
    private readonly Stopwatch stopwatch = new();
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private ScreenCapture? capture;
    private Screen? screen;
    /// <summary>Kept for the take, so a restart records the same thing again.</summary>
    private CapturePlan? plan;
    /// <summary>True while the flyout is shown, which previews the camera before a take.</summary>
    private bool previewing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRecording))]
    private RecordingPhase phase;

    [ObservableProperty] private TimeSpan elapsed;

    /// <summary>The take's mode, read from the settings at Start.</summary>
    [ObservableProperty] private RecordingMode mode;

    [ObservableProperty] private bool cameraHidden;

    public RecordingCoordinator(AppSettings settings, DeviceCatalog devices, LibraryStore library)
    {
        Settings = settings;
        this.devices = devices;
        this.library = library;
        // The bar reads Settings and Drawing as it is built, so it comes after them.
        bar = new ControlBarWindow(this);
        clock.Tick += (_, _) => Elapsed = stopwatch.Elapsed;
        preview.SourceChanged += bubble.SetSource;
        bubble.SizeRequested += size =>
        {
            settings.BubbleSize = size;
            bubble.Resize(size);
        };
        bubble.CloseRequested += () =>
        {
            if (IsRecording) ToggleCamera();
            else if (previewing) settings.Mode = RecordingMode.ScreenOnly;
        };
        settings.PropertyChanged += (_, e) =>
        {
            if (previewing && e.PropertyName is nameof(AppSettings.Mode) or nameof(AppSettings.CameraId) or nameof(AppSettings.MirrorCamera))
                _ = SetPreviewingAsync(true);
        };
    }

    public AppSettings Settings { get; }

    public DrawingOverlayWindow Drawing { get; } = new();

    public bool IsRecording => Phase is RecordingPhase.Recording or RecordingPhase.Paused;

    /// <summary>Raised once a take leaves Idle, so the flyout gets out of the way.</summary>
    public event Action? WillStart;

    /// <summary>Raised with the finished file.</summary>
    public event Action<string>? Finished;

    /// <summary>Something went wrong; the text is for the user.</summary>
    public event Action<string>? Message;

    /// <summary>Starts a take with the current settings. Does nothing unless Idle.</summary>
    public async void Start()
    {
        if (Phase != RecordingPhase.Idle) return;
        // Phase leaves Idle before WillStart, so the hiding flyout doesn't stop the preview.
        Phase = RecordingPhase.Preparing;
        Mode = Settings.Mode;
        CameraHidden = false;
        WillStart?.Invoke();
        try
        {
            screen = Screen.FromPoint(System.Windows.Forms.Control.MousePosition);
            if (Mode != RecordingMode.ScreenOnly) await ShowCameraAsync(screen, Mode);

            Rectangle? area = null;
            if (Mode.UsesScreen() && Settings.Area == CaptureArea.CustomArea)
            {
                area = await AreaSelectorWindow.SelectAsync(screen);
                if (area is null)
                {
                    await EndTakeAsync();
                    return;
                }
            }

            if (!await CountdownAsync()) return;
            // The window to record is the one the user clicked during the countdown.
            var handle = Mode == RecordingMode.CameraOnly ? new WindowInteropHelper(bubble).Handle
                : Settings.Area == CaptureArea.Window ? Native.ForegroundWindow()
                : 0;
            plan = new CapturePlan(screen.DeviceName, screen.Bounds, area, handle);
            Record();
        }
        catch (Exception e)
        {
            await FailAsync(e.Message);
        }
    }

    public void TogglePause()
    {
        if (Phase == RecordingPhase.Recording)
        {
            capture?.Pause();
            stopwatch.Stop();
            Phase = RecordingPhase.Paused;
        }
        else if (Phase == RecordingPhase.Paused)
        {
            capture?.Resume();
            stopwatch.Start();
            Phase = RecordingPhase.Recording;
        }
        Elapsed = stopwatch.Elapsed;
    }

    /// <summary>Ends the take and hands on the file.</summary>
    public async Task FinishAsync()
    {
        if (!IsRecording) return;
        try
        {
            if (await EndTakeAsync() is { } file) Finished?.Invoke(file);
            else Message?.Invoke("The recording couldn't be saved.");
        }
        catch (Exception e)
        {
            await FailAsync(e.Message);
        }
    }

    /// <summary>Ends the take and throws the file away.</summary>
    public async Task CancelAsync()
    {
        if (!IsRecording) return;
        try
        {
            if (await EndTakeAsync() is { } file) File.Delete(file);
        }
        catch (Exception e)
        {
            await FailAsync(e.Message);
        }
    }

    /// <summary>Throws the take away and records the same thing again after a new countdown.</summary>
    public async Task RestartAsync()
    {
        if (!IsRecording || capture is null) return;
        try
        {
            clock.Stop();
            stopwatch.Reset();
            Elapsed = TimeSpan.Zero;
            Drawing.Clear();
            Phase = RecordingPhase.Processing;
            var file = await capture.StopAsync();
            capture = null;
            if (file is not null) File.Delete(file);
            if (await CountdownAsync()) Record();
        }
        catch (Exception e)
        {
            await FailAsync(e.Message);
        }
    }

    /// <summary>Hides or shows the camera bubble during a take.</summary>
    public void ToggleCamera()
    {
        if (!IsRecording || screen is null) return;
        CameraHidden = !CameraHidden;
        if (CameraHidden) bubble.HideBubble();
        else bubble.ShowOn(screen, Mode == RecordingMode.CameraOnly, Settings.BubbleSize);
    }

    /// <summary>
    /// Follows the flyout: while it is shown and the mode uses the camera, the bubble previews it.
    /// Does nothing during a take.
    /// </summary>
    public async Task SetPreviewingAsync(bool visible)
    {
        // Kept even during a take, so a settings change after it doesn't bring the bubble back.
        previewing = visible;
        if (Phase != RecordingPhase.Idle) return;
        try
        {
            if (visible && Settings.Mode != RecordingMode.ScreenOnly)
            {
                await ShowCameraAsync(Screen.FromPoint(System.Windows.Forms.Control.MousePosition), Settings.Mode);
            }
            else
            {
                bubble.HideBubble();
                await preview.StopAsync();
            }
        }
        catch (Exception e)
        {
            bubble.HideBubble();
            Message?.Invoke(e.Message);
        }
    }

    private async Task ShowCameraAsync(Screen on, RecordingMode mode)
    {
        await preview.StartAsync(devices.Camera(Settings.CameraId)?.Id);
        bubble.SetMirrored(Settings.MirrorCamera);
        bubble.ShowOn(on, mode == RecordingMode.CameraOnly, Settings.BubbleSize);
    }

    /// <returns>False when the countdown was cancelled, with everything back at Idle.</returns>
    private async Task<bool> CountdownAsync()
    {
        Phase = RecordingPhase.Countdown;
        if (await CountdownWindow.RunAsync(screen!, 3)) return true;
        await EndTakeAsync();
        return false;
    }

    /// <summary>Starts the capture of <see cref="plan"/> into a new library file.</summary>
    private void Record()
    {
        var target = plan!;
        var source = target.WindowHandle != 0 ? ScreenCapture.WindowSource(target.WindowHandle) : ScreenCapture.DisplaySource(target);
        var captured = target.WindowHandle != 0 ? Native.WindowBounds(target.WindowHandle).Size
            : target.SourceRect?.Size ?? target.DisplayBounds.Size;
        var microphone = Settings.UseMicrophone ? devices.Microphone(Settings.MicrophoneId)?.Id : null;

        capture = new ScreenCapture();
        // The recorder reports failures on its own thread.
        capture.Failed += error => dispatcher.InvokeAsync(() => FailAsync(error));
        capture.Start(new ScreenCapture.Options(source, ScreenCapture.OutputSize(captured, (int)Settings.Quality),
            microphone, Settings.SystemAudio, Settings.HighlightClicks), library.NewRecordingPath());

        stopwatch.Restart();
        Elapsed = TimeSpan.Zero;
        clock.Start();
        Phase = RecordingPhase.Recording;
        bar.ShowOn(screen!);
        if (Mode.UsesScreen()) Drawing.ShowOn(screen!);
    }

    /// <summary>Hides every window of the take, stops the camera and the capture, and returns to Idle.</summary>
    /// <returns>The file the capture produced, or null.</returns>
    private async Task<string?> EndTakeAsync()
    {
        Phase = RecordingPhase.Processing;
        try
        {
            clock.Stop();
            stopwatch.Stop();
            bar.Hide();
            Drawing.HideOverlay();
            bubble.HideBubble();
            await preview.StopAsync();
            return capture is null ? null : await capture.StopAsync();
        }
        finally
        {
            capture = null;
            Phase = RecordingPhase.Idle;
        }
    }

    private async Task FailAsync(string message)
    {
        try
        {
            await EndTakeAsync();
        }
        catch (Exception)
        {
            // Already failing: the first error is the one the user needs to read.
        }
        Message?.Invoke(message);
    }
}
