using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Recap.Cloud;

/// <summary>
/// A snapshot of a video's metadata: duration (seconds), size, and a JPEG thumbnail (each nullable).
/// Read through WinRT's Windows.Storage.FileProperties.VideoProperties.
/// The thumbnail is a frame of the video, taken with Windows.Media.Editing.MediaComposition.
/// Every error is swallowed, so callers need no try/catch.
/// </summary>
public sealed record VideoMetadata(
    double? Duration,
    int? Width,
    int? Height,
    byte[]? ThumbnailJpeg
)
{
    /// <summary>
    /// Reads the video's duration, size and JPEG thumbnail.
    /// On failure, returns a record with every field null.
    /// </summary>
    public static async Task<VideoMetadata> ReadAsync(string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var props = await file.Properties.GetVideoPropertiesAsync();
            var dur = props.Duration;

            byte[]? thumbnailBytes = null;
            // A separate try keeps the duration and size already read when only the preview fails;
            // in that case ThumbnailJpeg is null.
            try
            {
                // The composition needs the clip added before it can render a frame.
                var clip = await MediaClip.CreateFromFileAsync(file);
                var composition = new MediaComposition();
                composition.Clips.Add(clip);

                // The frame at about 1 second, or the middle of a shorter video.
                var thumbTime = TimeSpan.FromSeconds(Math.Min(1.0, dur.TotalSeconds / 2.0));

                // GetThumbnailAsync(thumbnailTime, outputWidth, outputHeight, precision)
                using var imageStream = await composition.GetThumbnailAsync(
                    thumbTime,
                    0, 0,
                    VideoFramePrecision.NearestFrame);

                // Decode the ImageStream into a SoftwareBitmap.
                var decoder = await BitmapDecoder.CreateAsync(imageStream);
                using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();

                // Encode as JPEG.
                using var outStream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream);
                encoder.SetSoftwareBitmap(softwareBitmap);
                // The flush must finish before outStream is copied, since the JPEG is written only
                // on flush.
                await encoder.FlushAsync();
                // The flush leaves the position at the end; read from the start or nothing is copied.
                outStream.Seek(0);

                using var memStream = new MemoryStream();
                await outStream.AsStreamForRead().CopyToAsync(memStream);
                thumbnailBytes = memStream.ToArray();
            }
            catch
            {
                // No thumbnail: go on, with only the duration and size.
            }

            // Duration, Width and Height are null only on the outer failure path. Here they are
            // always set, even when there is no thumbnail. A 0.6 s clip takes its frame at 0.3 s,
            // and a 10 s clip at 1 s.
            return new VideoMetadata(dur.TotalSeconds, (int)props.Width, (int)props.Height, thumbnailBytes);
        }
        catch
        {
            // A corrupt file or an unknown codec: every field null.
            return new VideoMetadata(null, null, null, null);
        }
    }
}
