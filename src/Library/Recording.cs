using System.Windows.Media;

namespace Recap.Library;

/// <summary>One video file in the library.</summary>
public sealed class Recording(string path)
{
    /// <summary>Moved by <see cref="LibraryStore.Rename"/>, so the renamed file keeps its thumbnail.</summary>
    public string Path { get; internal set; } = path;

    public string Title => System.IO.Path.GetFileNameWithoutExtension(Path);

    public DateTime Created { get; } = File.GetCreationTime(path);

    /// <summary>Filled once by the library window and kept while the file stays.</summary>
    public ImageSource? Thumbnail { get; set; }
}
