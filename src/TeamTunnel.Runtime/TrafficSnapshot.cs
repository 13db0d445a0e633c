/*
 * Immutable record of upload and download rates and byte totals, with optional direct and proxy
 * groups and history set through init properties.
 */
namespace TeamTunnel.Runtime;

public sealed record TrafficSnapshot(
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond,
    long UploadedBytes,
    long DownloadedBytes,
    bool IsAvailable)
{
    public TrafficGroup Direct { get; init; } = TrafficGroup.Unavailable;

    public TrafficGroup Proxy { get; init; } = TrafficGroup.Unavailable;

    public bool HasCategories { get; init; }

    public TrafficHistorySnapshot? History { get; init; }

    /// <summary>
    /// Shared placeholder with zero rates and totals, IsAvailable false, both groups unavailable
    /// and no history.
    /// </summary>
    public static TrafficSnapshot Unavailable { get; } = new(0, 0, 0, 0, false);
}
