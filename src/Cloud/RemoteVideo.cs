namespace Recap.Cloud;

/// <summary>
/// A video already on Recap Cloud.
/// </summary>
public sealed class RemoteVideo
{
    public required string Id { get; init; }

    public required string ShareUrl { get; init; }

    /// <summary>"uploading" until the server reports it "ready".</summary>
    public string Status { get; set; } = "uploading";

    public long Size { get; init; }

    /// <summary>
    /// This is the size of each upload part in bytes, as given by the server.
    /// </summary>
    public int ChunkSize { get; set; }

    /// <summary>
    /// Any status other than exactly "ready" counts as not ready.
    /// </summary>
    public bool IsReady => Status == "ready";
}
