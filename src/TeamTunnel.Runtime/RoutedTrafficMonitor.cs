/*
 * Turns cumulative counters into per-second rates. RoutedTrafficAccumulator holds the last
 * accepted snapshot, the time of that sample and the last raw read, and RoutedTrafficMonitor polls
 * the client about once a second, passing each read and the stopwatch elapsed time into the
 * accumulator before publishing the result. Expected read failures, totals going backwards, a
 * clock that does not advance and overflowing sums all yield a snapshot marked unavailable, with
 * rates zeroed and totals kept. The accumulator has no locking.
 */
using System.Diagnostics;
using System.Net.Http;

namespace TeamTunnel.Runtime
{
    /// <summary>将两个累计字节计数转换为用户可读的每秒速度。</summary>
    internal sealed class RoutedTrafficAccumulator
    {
        private TrafficSnapshot snapshot = TrafficSnapshot.Unavailable;
        private TimeSpan? previousTime;
        /// <summary>
        /// Raw counters of the last accepted read, separate from the rebased totals in snapshot,
        /// and advanced only when Update succeeds.
        /// </summary>
        private RoutedTrafficCounters lastRead = new(new(0, 0), new(0, 0));

        internal TrafficSnapshot Update(RoutedTrafficCounters counters, TimeSpan sinceStart)
        {
            // A core that restarted counts again from zero, so its counters are added onto the
            // totals so far instead of reading as totals going backwards.
            RoutedTrafficCounters read = counters;
            counters = new(
                read.Direct.Rebase(lastRead.Direct, snapshot.Direct.UploadedBytes, snapshot.Direct.DownloadedBytes),
                read.Proxy.Rebase(lastRead.Proxy, snapshot.Proxy.UploadedBytes, snapshot.Proxy.DownloadedBytes));
            // A total still going backwards, or a clock that does not advance, cannot yield a
            // rate. The sample is reported unavailable and previousTime is left unchanged.
            if (counters.Direct.UploadedBytes < snapshot.Direct.UploadedBytes ||
                counters.Direct.DownloadedBytes < snapshot.Direct.DownloadedBytes ||
                counters.Proxy.UploadedBytes < snapshot.Proxy.UploadedBytes ||
                counters.Proxy.DownloadedBytes < snapshot.Proxy.DownloadedBytes ||
                sinceStart < TimeSpan.Zero ||
                previousTime is { } previous && sinceStart <= previous)
            {
                // lastRead also stays unchanged, and the kept totals remain the baseline for the
                // next sample.
                return Unavailable();
            }

            try
            {
                // The sums are tested before anything is stored, so an overflow yields an
                // unavailable sample instead of an exception. The same checked sums below
                // therefore cannot throw.
                checked
                {
                    _ = counters.Direct.UploadedBytes + counters.Proxy.UploadedBytes;
                    _ = counters.Direct.DownloadedBytes + counters.Proxy.DownloadedBytes;
                }
            }
            catch (OverflowException) { return Unavailable(); }

            // The first accepted sample has no earlier time, so elapsed is 0 and Group reports a
            // rate of 0 while recording totals. Example: direct upload of 1,000 at 4 s, then 3,000
            // at 6 s, gives (3000 - 1000) / 2 = 1000 B/s.
            double elapsed = previousTime is { } last ? (sinceStart - last).TotalSeconds : 0;
            TrafficGroup direct = Group(counters.Direct, snapshot.Direct, elapsed);
            TrafficGroup proxy = Group(counters.Proxy, snapshot.Proxy, elapsed);
            // The top-level rates and totals are sums over both groups; the checked sums were
            // already proven not to overflow.
            snapshot = new TrafficSnapshot(
                direct.UploadBytesPerSecond + proxy.UploadBytesPerSecond,
                direct.DownloadBytesPerSecond + proxy.DownloadBytesPerSecond,
                checked(counters.Direct.UploadedBytes + counters.Proxy.UploadedBytes),
                checked(counters.Direct.DownloadedBytes + counters.Proxy.DownloadedBytes),
                true)
            {
                Direct = direct,
                Proxy = proxy,
                HasCategories = true,
            };
            previousTime = sinceStart;
            lastRead = read;
            return snapshot;
        }

        /// <summary>
        /// Zeroes every rate and marks the snapshot unavailable at both levels, keeping totals. The
        /// result is stored, so it also becomes the baseline for the next Update.
        /// </summary>
        internal TrafficSnapshot Unavailable()
        {
            return snapshot = snapshot with
            {
                UploadBytesPerSecond = 0,
                DownloadBytesPerSecond = 0,
                IsAvailable = false,
                Direct = snapshot.Direct with
                {
                    UploadBytesPerSecond = 0,
                    DownloadBytesPerSecond = 0,
                    IsAvailable = false,
                },
                Proxy = snapshot.Proxy with
                {
                    UploadBytesPerSecond = 0,
                    DownloadBytesPerSecond = 0,
                    IsAvailable = false,
                },
            };
        }

        /// <summary>
        /// The deltas cannot be negative here, because Update rejects totals that went backwards
        /// before calling this.
        /// </summary>
        private static TrafficGroup Group(
            TrafficCounters counters,
            TrafficGroup previous,
            double elapsed) => new(
                elapsed > 0 ? (counters.UploadedBytes - previous.UploadedBytes) / elapsed : 0,
                elapsed > 0 ? (counters.DownloadedBytes - previous.DownloadedBytes) / elapsed : 0,
                counters.UploadedBytes,
                counters.DownloadedBytes,
                true);
    }

    /// <summary>独立于 Mihomo 专用监控的三类聚合订阅循环。</summary>
    internal sealed class RoutedTrafficMonitor : IDisposable
    {
        private RoutedTrafficClient client;
        private Action<TrafficSnapshot> publish;
        private readonly RoutedTrafficAccumulator accumulator = new();
        private readonly long started = Stopwatch.GetTimestamp();
        public RoutedTrafficMonitor(RoutedTrafficClient client, Action<TrafficSnapshot> publish)
        {
            this.client = client; this.publish = publish;
        }

        /// <summary>
        /// Caller cancellation ends the loop quietly, the listed read errors publish an unavailable
        /// snapshot and continue, and any other exception escapes. In every case the finally block
        /// publishes a last unavailable snapshot. The one-second delay follows each publish, so the
        /// period is one second plus the read time.
        /// </summary>
        internal async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    TrafficSnapshot snapshot;
                    try
                    {
                        snapshot = accumulator.Update(
                            await client.ReadAsync(cancellationToken).ConfigureAwait(false),
                            Stopwatch.GetElapsedTime(started));
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception error) when (
                        error is IOException or InvalidDataException or HttpRequestException or TimeoutException)
                    {
                        snapshot = accumulator.Unavailable();
                    }
                    // Checked again so nothing is published once cancellation arrived during the
                    // read.
                    cancellationToken.ThrowIfCancellationRequested();
                    Publish(snapshot);
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            finally
            {
                Publish(accumulator.Unavailable());
            }
        }

        /// <summary>
        /// Takes one more reading so the last totals are recorded. Every exception, cancellation
        /// included, becomes an unavailable snapshot instead.
        /// </summary>
        internal async Task CaptureFinalAsync(CancellationToken cancellationToken = default)
        {
            TrafficSnapshot snapshot;
            try
            {
                snapshot = accumulator.Update(
                    await client.ReadAsync(cancellationToken).ConfigureAwait(false),
                    Stopwatch.GetElapsedTime(started));
            }
            catch (Exception)
            {
                snapshot = accumulator.Unavailable();
            }
            Publish(snapshot);
        }

        /// <summary>
        /// Subscriber exceptions are swallowed so a failing callback cannot stop the loop or break
        /// the finally block.
        /// </summary>
        private void Publish(TrafficSnapshot snapshot)
        {
            try { publish(snapshot); }
            catch (Exception) { }
        }
        /// <summary>
        /// The monitor disposes the client it was given.
        /// </summary>
        public void Dispose() => client.Dispose();
    }
}
