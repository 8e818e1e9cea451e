namespace Recap.Capture;

/// <summary>
/// A camera or microphone the recorder can use.
/// </summary>
/// <param name="Id">The ID the capture opens the device by.</param>
/// <param name="Name">The human-readable device name.</param>
public sealed record DeviceInfo(string? Id, string Name);
