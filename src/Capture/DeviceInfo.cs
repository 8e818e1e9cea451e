namespace Recap.Capture;

/// <summary>
/// Represents an audio device for input or output.
/// </summary>
/// <param name="Id">The endpoint ID of the device.</param>
/// <param name="Name">The human-readable device name.</param>
public sealed record DeviceInfo(string? Id, string Name);
