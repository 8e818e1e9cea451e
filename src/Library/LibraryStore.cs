using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;
using Recap.Cloud;

namespace Recap.Library;

/// <summary>
/// The recordings in Videos\Recap, where they are easy to find outside the app too.
/// </summary>
public sealed class LibraryStore
{
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Recap");

    /// <summary>Newest first.</summary>
    public ObservableCollection<Recording> Recordings { get; } = [];

    /// <summary>
    /// Scans the folder again. Files still there keep their Recording objects, so their
    /// thumbnails aren't made twice.
    /// </summary>
    public void Refresh()
    {
        var known = Recordings.ToDictionary(r => r.Path);
        var found = Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.mp4").Select(path => known.GetValueOrDefault(path) ?? new Recording(path))
            : [];
        var sorted = found.OrderByDescending(r => r.Created).ToList();
        Recordings.Clear();
        foreach (var recording in sorted) Recordings.Add(recording);
    }

    /// <returns>A frame of the video, or null when none can be read.</returns>
    public static async Task<ImageSource?> ThumbnailAsync(string path)
    {
        if ((await VideoMetadata.ReadAsync(path)).ThumbnailJpeg is not { } jpeg) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(jpeg);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>Puts the file on the clipboard, to paste into a chat or a folder.</summary>
    public static void CopyFile(string path) => System.Windows.Clipboard.SetFileDropList([path]);

    /// <summary>Sends the file to the Recycle Bin, so a deletion can still be undone.</summary>
    public void Delete(string path)
    {
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        if (Recordings.FirstOrDefault(r => r.Path == path) is { } recording) Recordings.Remove(recording);
    }

    /// <returns>
    /// The new path, or null when the title is empty, holds characters a file name can't, names
    /// another recording, or the file can't be moved.
    /// </returns>
    public string? Rename(string path, string title)
    {
        title = title.Trim();
        if (title.Length == 0 || title.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        var newPath = Path.Combine(Path.GetDirectoryName(path)!, title + ".mp4");
        if (File.Exists(newPath)) return null;
        try
        {
            File.Move(path, newPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (Recordings.FirstOrDefault(r => r.Path == path) is { } recording) recording.Path = newPath;
        return newPath;
    }

    /// <summary>A new file for a recording, named after the moment it starts.</summary>
    public string NewRecordingPath()
    {
        Directory.CreateDirectory(Folder);
        return Path.Combine(Folder, $"Recap {DateTime.Now:yyyy-MM-dd HH.mm.ss}.mp4");
    }
}
