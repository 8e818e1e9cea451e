/*
 * Checks that a property change persists without an explicit save, and that Load falls back to
 * defaults on unreadable JSON.
 */
using Recap.Core;
using Xunit;

namespace Recap.Tests;

public class SettingsTests
{
    private static readonly string SettingsFile = Path.Combine(AppSettings.Folder, "settings.json");

    [Fact]
    public void ChangedSettingIsThereAfterLoad()
    {
        var settings = AppSettings.Load();
        settings.Quality = VideoQuality.Low;
        settings.ServerUrl = "http://127.0.0.1:5080";

        var loaded = AppSettings.Load();

        Assert.Equal(VideoQuality.Low, loaded.Quality);
        Assert.Equal("http://127.0.0.1:5080", loaded.ServerUrl);
    }

    [Fact]
    public void MalformedFileGivesTheDefaults()
    {
        Directory.CreateDirectory(AppSettings.Folder);
        // Invalid JSON must not throw. Load returns the default values instead.
        File.WriteAllText(SettingsFile, "{ not json");

        var settings = AppSettings.Load();

        Assert.Equal("", settings.ServerUrl);
        Assert.Equal(VideoQuality.High, settings.Quality);
        Assert.True(settings.AutoUpload);
    }
}
