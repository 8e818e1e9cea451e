/*
 * Uploads local video files to a remote service in chunks and keeps a JSON index of the server's
 * record for each file, keyed by file name without its folder. UploadAsync registers a new video
 * through CreateAsync, or reuses an unfinished entry of the same size, and saves the index before
 * sending anything. It then streams the file through ReadChunkAsync and SendChunkAsync and posts a
 * completion request with the chunk count. Progress and error maps are replaced with new copies on
 * every change, so bindings on those properties see each update.
 */
namespace Recap.Cloud;

using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Recap.Core;

/// <summary>
/// Uploads local videos to the configured Recap service and remembers the results.
/// </summary>
public partial class CloudUploader : ObservableObject
{
    /// <summary>
    /// SaveIndex creates the settings folder before writing, so the folder may not exist yet when
    /// this path is first read.
    /// </summary>
    private static readonly string IndexFile = Path.Combine(AppSettings.Folder, "cloud-index.json");

    readonly CloudAccount account;

    // Per-video upload state, keyed by file name.
    [ObservableProperty] private Dictionary<string, double> progress = new();
    [ObservableProperty] private Dictionary<string, string> errors = new();

    public Dictionary<string, RemoteVideo> Remote { get; }

    public CloudUploader(CloudAccount account)
    {
        this.account = account;
        try
        {
            // A missing index, or one that holds the JSON literal null, gives an empty map.
            // Malformed JSON is caught below, but other read errors reach the caller.
            Remote = File.Exists(IndexFile)
                ? JsonSerializer.Deserialize<Dictionary<string, RemoteVideo>>(File.ReadAllText(IndexFile)) ?? []
                : [];
        }
        catch (JsonException)
        {
            Remote = [];
        }
    }

    public RemoteVideo? RemoteFor(string path) => Remote.GetValueOrDefault(Path.GetFileName(path));

    /// <summary>
    /// The value is a fraction from 0 to 1, not a percentage. Null means no upload of that file
    /// name is running.
    /// </summary>
    public double? ProgressFor(string path) => Progress.TryGetValue(Path.GetFileName(path), out double value) ? value : null;

    public string? ErrorFor(string path) => Errors.GetValueOrDefault(Path.GetFileName(path));

    public static void CopyLink(string link) => System.Windows.Clipboard.SetText(link);

    /// <summary>
    /// Uploads the file in chunks. A video already uploaded resolves to its existing link without re-sending.
    /// </summary>
    public async Task UploadAsync(string path, Action<string>? onLink = null)
    {
        string key = Path.GetFileName(path);
        // Progress is set below before the first await, so a second call for the same name returns
        // here instead of starting a parallel upload.
        if (Progress.ContainsKey(key)) return;

        CloudApi? api = account.Api;
        if (api is null)
        {
            SetError(key, "Connect your Recap account first.");
            return;
        }

        SetError(key, null);
        SetProgress(key, 0);
        try
        {
            long size = new FileInfo(path).Length;

            // An unfinished upload of a file whose size has changed starts over.
            if (Remote.TryGetValue(key, out RemoteVideo? existing) && !existing.IsReady && existing.Size != size)
                Remote.Remove(key);

            // A finished entry only hands back its link. The finally block still clears the
            // progress that was just set.
            if (Remote.TryGetValue(key, out RemoteVideo? done) && done.IsReady)
            {
                onLink?.Invoke(done.ShareUrl);
                return;
            }

            // A reused unfinished entry keeps its id, but the chunk loop starts again at index 0
            // and sends every chunk. Saving first means an interrupted upload leaves an entry for
            // the next attempt.
            RemoteVideo video = Remote.GetValueOrDefault(key) ?? await CreateAsync(api, path, size);
            Remote[key] = video;
            SaveIndex();
            onLink?.Invoke(video.ShareUrl);

            await using FileStream file = File.OpenRead(path);
            // Chunks use the server's size. For example, a 20 MiB file with 8 MiB chunks sends
            // chunks 0 and 1 at 8,388,608 bytes, then chunk 2 at 4,194,304 bytes, and completes
            // with 3 chunks.
            byte[] buffer = new byte[video.ChunkSize];
            int index = 0;
            long sent = 0;
            int read;
            while ((read = await ReadChunkAsync(file, buffer)) > 0)
            {
                await SendChunkAsync(api, video.Id, index++, buffer.AsMemory(0, read));
                sent += read;
                // The size check keeps the division off zero if the file was empty when measured
                // but has grown since.
                SetProgress(key, size > 0 ? (double)sent / size : 1);
            }

            // Join the chunks into the finished MP4.
            var complete = api.Request(HttpMethod.Post, $"api/videos/{video.Id}/complete");
            // After the loop, index equals the number of chunks sent; an empty file completes with
            // 0.
            complete.Content = new StringContent($"{{\"chunks\":{index}}}", System.Text.Encoding.UTF8, "application/json");
            await api.SendAsync(complete);

            video.Status = "ready";
            SaveIndex();
        }
        catch (CloudException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            // The server no longer knows this video.
            Remote.Remove(key);
            // Dropping the entry makes the next attempt register a fresh video instead of reusing
            // the stale id.
            SaveIndex();
            SetError(key, ex.Message);
        }
        catch (Exception ex)
        {
            SetError(key, ex.Message);
        }
        finally
        {
            // Clearing progress on every exit lets the same file be uploaded again.
            SetProgress(key, null);
        }
    }

    /// <summary>Moves the remembered link from an old file name to its new one.</summary>
    public void MoveEntry(string oldPath, string newPath)
    {
        // Nothing changes when the old name has no entry. An entry already under the new name is
        // overwritten.
        if (Remote.Remove(Path.GetFileName(oldPath), out RemoteVideo? video))
        {
            Remote[Path.GetFileName(newPath)] = video;
            SaveIndex();
        }
    }

    /// <summary>Forgets the remembered link.</summary>
    public void Forget(string path)
    {
        if (Remote.Remove(Path.GetFileName(path)))
            SaveIndex();
    }

    /// <summary>Registers the video with the server before any bytes are sent.</summary>
    static async Task<RemoteVideo> CreateAsync(CloudApi api, string path, long size)
    {
        using var metadata = new MultipartFormDataContent();
        metadata.Add(new StringContent(Path.GetFileNameWithoutExtension(path)), "title");
        metadata.Add(new StringContent(size.ToString()), "size");
        metadata.Add(new StringContent("video/mp4"), "mime_type");

        VideoMetadata info = await VideoMetadata.ReadAsync(path);
        if (info.Duration is double seconds)
            metadata.Add(new StringContent(seconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)), "duration");
        if (info.Width is int videoWidth)
            metadata.Add(new StringContent(videoWidth.ToString()), "width");
        if (info.Height is int videoHeight)
            metadata.Add(new StringContent(videoHeight.ToString()), "height");
        if (info.ThumbnailJpeg is byte[] jpeg)
        {
            var content = new ByteArrayContent(jpeg);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
            metadata.Add(content, "thumbnail", "thumbnail.jpg");
        }

        var request = api.Request(HttpMethod.Post, "api/videos");
        request.Content = metadata;

        // This exception has no status, so UploadAsync's not-found handler skips it and the entry
        // is kept.
        JsonNode create = await api.SendAsync(request) ?? throw new CloudException(null, "The server sent an empty response.");
        RemoteVideo video = new()
        {
            Id = create["data"]!["id"]!.GetValue<string>(),
            ShareUrl = create["data"]!["share_url"]!.GetValue<string>(),
            Size = size,
        };
        // When the response has no upload.chunk_size, chunks default to 8,388,608 bytes.
        video.ChunkSize = create["upload"]?["chunk_size"]?.GetValue<int>() ?? 8 * 1024 * 1024;
        return video;
    }

    /// <summary>Fills the buffer from the stream, returning 0 only at the end of the file.</summary>
    static async Task<int> ReadChunkAsync(Stream stream, byte[] buffer)
    {
        int total = 0;
        // A single ReadAsync may return fewer bytes than requested, so the loop keeps reading.
        // Every chunk except the last is then exactly the buffer length.
        while (total < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total));
            if (read <= 0)
                break;
            total += read;
        }
        return total;
    }

    /// <summary>Sends one part of the file; the server keeps it under its index until complete.</summary>
    static async Task SendChunkAsync(CloudApi api, string id, int index, ReadOnlyMemory<byte> bytes)
    {
        var request = api.Request(HttpMethod.Put, $"api/videos/{id}/chunks/{index}");
        request.Content = new ReadOnlyMemoryContent(bytes);
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        await api.SendAsync(request);
    }

    private void SetProgress(string key, double? value)
    {
        // A copy is assigned instead of editing in place, because only assigning the property
        // raises its change notification.
        var updated = new Dictionary<string, double>(Progress);
        if (value is double percent)
            updated[key] = percent;
        else
            updated.Remove(key);
        Progress = updated;
    }

    private void SetError(string key, string? message)
    {
        var updated = new Dictionary<string, string>(Errors);
        if (message is null)
            updated.Remove(key);
        else
            updated[key] = message;
        Errors = updated;
    }

    private void SaveIndex()
    {
        Directory.CreateDirectory(AppSettings.Folder);
        // The whole map is rewritten on every save, including after each move, forget and status
        // change.
        File.WriteAllText(IndexFile, JsonSerializer.Serialize(Remote));
    }
}
