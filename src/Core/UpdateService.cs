using Velopack;

namespace Recap.Core;

/// <summary>
/// Self-update through Velopack. Only a copy installed by Velopack can update; a build run from
/// source reports <see cref="CanUpdate"/> false.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Where the releases are published (see the README).</summary>
    public const string FeedUrl = "https://updates.example.com/recap";

    private readonly UpdateManager manager = new(FeedUrl);
    private VelopackAsset? ready;

    public bool CanUpdate => manager.IsInstalled;

    /// <summary>The downloaded version that a restart installs, or null.</summary>
    public string? ReadyVersion => ready?.Version.ToString();

    /// <summary>Checks the feed and downloads a newer version.</summary>
    /// <returns>The new version, or null when this one is the newest.</returns>
    public async Task<string?> CheckAsync()
    {
        if (await manager.CheckForUpdatesAsync() is not { } update) return null;
        await manager.DownloadUpdatesAsync(update);
        ready = update.TargetFullRelease;
        return ReadyVersion;
    }

    /// <summary>Quits, installs the ready version and starts it again.</summary>
    public void RestartToUpdate()
    {
        if (ready is not null) manager.ApplyUpdatesAndRestart(ready);
    }
}
