/*
 * Turns successive cumulative traffic readings, each stamped with time since start, into running
 * totals and per-second rates. Update accepts a reading only when totals don't fall and time moves
 * forward. Otherwise it behaves like Unavailable, which keeps the last totals but zeroes the rates
 * and marks the snapshot unavailable.
 */
namespace TeamTunnel.Runtime;

internal sealed class TrafficAccumulator
{
    private TimeSpan? previousTime;
    private TrafficSnapshot snapshot = TrafficSnapshot.Unavailable;
    private TrafficCounters lastRead = new(0, 0);

    internal TrafficSnapshot Update(TrafficCounters counters, TimeSpan sinceStart)
    {
        // A core that restarted counts again from zero, so its counters are added onto the totals
        // so far.
        var read = counters;
        counters = read.Rebase(lastRead, snapshot.UploadedBytes, snapshot.DownloadedBytes);
        // A rejected reading leaves previousTime and lastRead unchanged, so the next reading is
        // measured against the last accepted one.
        if (counters.UploadedBytes < snapshot.UploadedBytes ||
            counters.DownloadedBytes < snapshot.DownloadedBytes ||
            sinceStart < TimeSpan.Zero ||
            (previousTime is { } previous && sinceStart <= previous))
        {
            return Unavailable();
        }

        // The first accepted reading has no earlier time, so its rates are zero; later, 1000 more
        // bytes over 2 seconds gives 500 per second.
        var seconds = previousTime is { } prior ? (sinceStart - prior).TotalSeconds : 0;
        snapshot = new TrafficSnapshot(
            seconds > 0 ? (counters.UploadedBytes - snapshot.UploadedBytes) / seconds : 0,
            seconds > 0 ? (counters.DownloadedBytes - snapshot.DownloadedBytes) / seconds : 0,
            counters.UploadedBytes,
            counters.DownloadedBytes,
            IsAvailable: true);
        previousTime = sinceStart;
        // Keeps the raw reading rather than the rebased totals, so the next Rebase receives the
        // core's previous raw counters.
        lastRead = read;
        return snapshot;
    }

    internal TrafficSnapshot Unavailable() =>
        snapshot = snapshot with { UploadBytesPerSecond = 0, DownloadBytesPerSecond = 0, IsAvailable = false };
}
