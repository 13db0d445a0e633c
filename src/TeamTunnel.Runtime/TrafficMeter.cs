namespace TeamTunnel.Runtime;

public sealed record TrafficGroup(
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond,
    long UploadedBytes,
    long DownloadedBytes,
    bool IsAvailable)
{
    /// <summary>
    /// Only IsAvailable tells this apart from an idle group, which also reports zero rates and
    /// counts.
    /// </summary>
    public static TrafficGroup Unavailable { get; } = new(0, 0, 0, 0, false);
}

public sealed record TrafficTotals(
    long DirectUploadedBytes,
    long DirectDownloadedBytes,
    long ProxyUploadedBytes,
    long ProxyDownloadedBytes)
{
    /// <summary>
    /// One shared instance is enough: record properties are init-only, so "with" makes a copy
    /// instead of changing it.
    /// </summary>
    public static TrafficTotals Zero { get; } = new(0, 0, 0, 0);
}

public sealed record TrafficHistorySnapshot(
    TrafficTotals Lifetime,
    TrafficTotals Month,
    string MonthKey,
    DateTimeOffset TrackingStartedAt,
    bool IsAvailable);

internal sealed record RoutedTrafficCounters(
    TrafficCounters Direct,
    TrafficCounters Proxy);

internal sealed record TrafficCounters(long UploadedBytes, long DownloadedBytes)
{
    /// <summary>
    /// The totals so far plus what was counted since the last read. A counter below its last read
    /// started again from zero, so all of it is new.
    /// </summary>
    internal TrafficCounters Rebase(TrafficCounters last, long uploadedSoFar, long downloadedSoFar) => new(
        uploadedSoFar + (UploadedBytes < last.UploadedBytes ? UploadedBytes : UploadedBytes - last.UploadedBytes),
        downloadedSoFar + (DownloadedBytes < last.DownloadedBytes ? DownloadedBytes : DownloadedBytes - last.DownloadedBytes));
}
