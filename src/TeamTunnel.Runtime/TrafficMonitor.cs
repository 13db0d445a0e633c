/*
 * Polls the counter client about once a second, and the accumulator turns each reading, with the
 * time elapsed since the start, into a snapshot passed to the callback. Read failures of the
 * listed kinds yield an "unavailable" snapshot and polling goes on. Callback exceptions are
 * swallowed, and a final unavailable snapshot is published on every exit.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TeamTunnel.Runtime;

internal sealed class TrafficMonitor : IDisposable
{
    private TrafficCounterClient client;
    private Action<TrafficSnapshot> publish;
    private readonly TrafficAccumulator accumulator;

    public TrafficMonitor(TrafficCounterClient client, Action<TrafficSnapshot> publish)
    {
        this.client = client;
        this.publish = publish;
        accumulator = new TrafficAccumulator();
    }

    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TrafficSnapshot snapshot;
                try
                {
                    var counters = await client
                        .ReadAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // Elapsed time comes from the monotonic stopwatch, so wall-clock changes do
                    // not affect it.
                    snapshot = accumulator.Update(counters, Stopwatch.GetElapsedTime(started));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or
                    HttpRequestException or TimeoutException or JsonException)
                {
                    snapshot = accumulator.Unavailable();
                }
                // Checking again keeps a reading that finished after cancellation from being
                // published.
                cancellationToken.ThrowIfCancellationRequested();
                Publish(snapshot);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken)
                    .ConfigureAwait(false);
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

    private void Publish(TrafficSnapshot snapshot)
    {
        try
        {
            publish(snapshot);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        // Dispose does not stop RunAsync; only cancelling its token ends the loop.
        client.Dispose();
    }
}
