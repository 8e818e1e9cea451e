/*
 * Tests LibraryStore on files made by TestSetup.VideoFile. It covers ordering and object reuse
 * across Refresh, renaming together with the uploader's share entry, and refused titles.
 */
using Recap.Library;
using Xunit;

namespace Recap.Tests;

public class LibraryTests
{
    [Fact]
    public void RefreshListsNewestFirstAndKeepsKnownRecordings()
    {
        var older = TestSetup.VideoFile("Older", 10);
        var newer = TestSetup.VideoFile("Newer", 10);
        // Fixed creation dates make the expected order independent of the order in which the test
        // wrote the files.
        File.SetCreationTime(older, new DateTime(2020, 1, 1));
        File.SetCreationTime(newer, new DateTime(2021, 1, 1));
        var library = new LibraryStore();
        library.Refresh();
        var kept = library.Recordings.Single(r => r.Path == older);

        library.Refresh();

        var paths = library.Recordings.Select(r => r.Path).ToList();
        Assert.True(paths.IndexOf(newer) < paths.IndexOf(older));
        // Same checks identity: the second Refresh reused the existing object for a known path
        // instead of making a new one.
        Assert.Same(kept, library.Recordings.Single(r => r.Path == older));
    }

    [Fact]
    public async Task RenameMovesTheFileAndItsShareLink()
    {
        var (_, _, uploader) = await TestSetup.ConnectAsync();
        var path = TestSetup.VideoFile("Before rename", 1100);
        await uploader.UploadAsync(path);
        var link = uploader.RemoteFor(path)!.ShareUrl;
        var library = new LibraryStore();
        library.Refresh();

        var renamed = library.Rename(path, "After rename");
        // As LibraryWindow does after a rename.
        uploader.MoveEntry(path, renamed!);

        Assert.False(File.Exists(path));
        Assert.True(File.Exists(renamed));
        Assert.Contains(library.Recordings, r => r.Path == renamed && r.Title == "After rename");
        Assert.Equal(link, uploader.RemoteFor(renamed!)!.ShareUrl);
    }

    [Fact]
    public void RenameRefusesBadOrTakenTitles()
    {
        var path = TestSetup.VideoFile("Keep", 10);
        TestSetup.VideoFile("Taken", 10);
        var library = new LibraryStore();
        library.Refresh();

        // A blank title, one containing a slash and one already taken each give null and leave the
        // file where it was.
        Assert.Null(library.Rename(path, "  "));
        Assert.Null(library.Rename(path, "a/b"));
        Assert.Null(library.Rename(path, "Taken"));
        Assert.True(File.Exists(path));
    }
}
