using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Application = System.Windows.Application;
using ImageSource = System.Windows.Media.ImageSource;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace Recap.Capture;

/// Shows the webcam inside the app so the presenter knows what is on tape.
///
/// CaptureElement cannot do this: its video surface lives in a parallel window layer underneath the
/// window, so a WPF overlay drawn on top is invisible. Instead the frames are read here and handed
/// to an ordinary Image, which composites normally.
public sealed class CameraPreview
{
    private readonly Dispatcher dispatcher = Application.Current.Dispatcher;
    /// <summary>
    /// Serialises Start and Stop so two overlapping calls never build or tear down a capture at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    private MediaCapture? capture;
    private MediaFrameReader? reader;
    private string? deviceId;
    /// <summary>
    /// 0 when no frame is being copied or queued to the dispatcher, 1 from the moment one is
    /// claimed until the UI thread has written it.
    /// </summary>
    private int frameInFlight;

    private WriteableBitmap? bitmap;

    /// Invoked on the dispatcher when the bitmap is created, so a binding re-reads Source.
    public event Action<ImageSource>? SourceChanged;

    public ImageSource? Source => bitmap;

    public bool IsRunning => reader is not null;

    public async Task StartAsync(string? cameraId)
    {
        await gate.WaitAsync();
        try
        {
            MediaCapture? mediaCapture = null;
            MediaFrameReader? frameReader = null;
            try
            {
                // Asking again for the camera already running is a no-op; any other id replaces
                // the running capture.
                if (reader is not null && deviceId == cameraId) return;
                await StopCoreAsync();

                mediaCapture = new MediaCapture();
                var settings = new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                };
                if (!string.IsNullOrEmpty(cameraId)) settings.VideoDeviceId = cameraId;
                await mediaCapture.InitializeAsync(settings);

                // A camera may carry several streams; the colour one is where the picture is.
                var source = mediaCapture.FrameSources.Values
                    .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                    ?? throw new InvalidOperationException("This camera has no colour stream.");

                // Takes the widest format no wider than 1280, then the highest frame rate; a
                // 30000/1001 rate ranks as 29.97, and Max guards a zero denominator.
                var format = source.SupportedFormats
                    .Where(f => f.VideoFormat.Width <= 1280)
                    .OrderByDescending(f => f.VideoFormat.Width)
                    .ThenByDescending(f => (double)f.FrameRate.Numerator / Math.Max(1, f.FrameRate.Denominator))
                    .FirstOrDefault();
                // With no format at or under 1280 wide, the camera keeps its current format.
                if (format is not null) await source.SetFormatAsync(format);

                // Frames are read as Bgra8 so they can be copied straight into the preview bitmap.
                frameReader = await mediaCapture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
                frameReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
                frameReader.FrameArrived += OnFrameArrived;
                await frameReader.StartAsync();

                // Fields are set only after the reader has started, so a failure part-way leaves
                // IsRunning false.
                capture = mediaCapture;
                reader = frameReader;
                deviceId = cameraId;
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    "Camera access is blocked. Turn on camera access for desktop apps in Windows Settings › Privacy & security › Camera.");
            }
            finally
            {
                // A failure part-way leaves the new capture and reader unowned: release them, or the
                // camera stays held in exclusive control.
                if (capture != mediaCapture)
                {
                    frameReader?.Dispose();
                    mediaCapture?.Dispose();
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await gate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { gate.Release(); }
    }

    private async Task StopCoreAsync()
    {
        if (reader is not null)
        {
            // Unhooked before stopping so no further frame is handed to this object once the
            // reader is gone.
            reader.FrameArrived -= OnFrameArrived;
            await reader.StopAsync();
            reader.Dispose();
            reader = null;
        }
        capture?.Dispose();
        capture = null;
        deviceId = null;
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // The frame arrives on a Media Foundation thread that cannot touch the UI, and frames come
        // faster than the screen redraws, so frames that arrive while one is being copied are dropped.
        if (Interlocked.Exchange(ref frameInFlight, 1) == 1) return;

        using var frame = sender.TryAcquireLatestFrame();
        var video = frame?.VideoMediaFrame?.SoftwareBitmap;
        // The in-flight flag must be cleared on every early exit, or no later frame would ever be
        // shown.
        if (video is null) { frameInFlight = 0; return; }

        using var converted = SoftwareBitmap.Convert(video, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        // Four bytes per Bgra8 pixel: 1280 x 720 gives 3,686,400 bytes, copied out because the
        // SoftwareBitmap is disposed before the UI thread runs.
        var pixels = new byte[width * height * 4];
        converted.CopyToBuffer(pixels.AsBuffer());

        dispatcher.BeginInvoke(() =>
        {
            try
            {
                // A new bitmap is needed only on the first frame or when the resolution changes;
                // WritePixels requires matching size.
                if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
                {
                    bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                    SourceChanged?.Invoke(bitmap);
                }
                bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            }
            finally { frameInFlight = 0; }
        });
    }
}
