namespace Recap.Cloud;

/// <summary>
/// Snapshot metadata video: durasi (detik), dimensi, dan thumbnail JPEG (nullable).
/// Dibaca via WinRT Windows.Storage.FileProperties.VideoProperties.
/// Thumbnail diekstrak dari frame video menggunakan Windows.Media.Editing.MediaComposition.
/// Semua error di-swallow — caller tidak perlu try/catch.
/// </summary>
public sealed record VideoMetadata(
    double? Duration,
    int? Width,
    int? Height,
    byte[]? ThumbnailJpeg
)
{
    /// <summary>
    /// Hitung metadata video: durasi, dimensi, dan thumbnail JPEG.
    /// Jika gagal, kembalikan record dengan semua field null.
    /// </summary>
    public static async Task<VideoMetadata> ReadAsync(string path)
    {
        try
        {
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var props = await file.Properties.GetVideoPropertiesAsync();
            var dur = props.Duration;
            var w = (int)props.Width;
            var h = (int)props.Height;

            byte[]? thumbnailBytes = null;
            // A separate try keeps the duration and size already read when only the preview fails;
            // in that case ThumbnailJpeg is null.
            try
            {
                // The composition needs the clip added before it can render a frame.
                var clip = await global::Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
                var composition = new global::Windows.Media.Editing.MediaComposition();
                composition.Clips.Add(clip);

                // Ambil frame di ~1 detik atau tengah video jika lebih pendek.
                var thumbTime = TimeSpan.FromSeconds(Math.Min(1.0, dur.TotalSeconds / 2.0));

                // GetThumbnailAsync(thumbnailTime, outputWidth, outputHeight, precision)
                using var imageStream = await composition.GetThumbnailAsync(
                    thumbTime,
                    0, 0,
                    global::Windows.Media.Editing.VideoFramePrecision.NearestFrame);

                // Decode ImageStream menjadi SoftwareBitmap.
                var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(imageStream);
                using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();

                // Encode ke JPEG.
                using var outStream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                    global::Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, outStream);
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
                // Thumbnail gagal → lanjut, hanya durasi/dimensi yang dikirim.
            }

            // Duration, Width and Height are null only on the outer failure path. Here they are
            // always set, even when there is no thumbnail. A 0.6 s clip takes its frame at 0.3 s,
            // and a 10 s clip at 1 s.
            return new VideoMetadata(dur.TotalSeconds, w, h, thumbnailBytes);
        }
        catch
        {
            // File corrupt / codec tidak dikenal → semua field null.
            return new VideoMetadata(default, default, default, default);
        }
    }
}
