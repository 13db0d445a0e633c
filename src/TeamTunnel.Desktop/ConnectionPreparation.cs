/*
 * Runs a refresh step under a time budget and reports whether it finished in time: an expired
 * budget yields false, while cancellation by the caller still throws.
 */
namespace TeamTunnel.Desktop;

internal static class ConnectionPreparation
{
    internal static readonly TimeSpan ControlBudget = TimeSpan.FromSeconds(8);

    internal static async Task<bool> RunAsync(
        Func<CancellationToken, Task> refresh,
        CancellationToken cancellationToken,
        TimeSpan? budget = null)
    {
        using var preparation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        preparation.CancelAfter(budget ?? ControlBudget);
        try
        {
            preparation.Token.ThrowIfCancellationRequested();
            await refresh(preparation.Token);
            // Checking again after the await means a refresh that ignored the token but overran
            // the budget returns false rather than true.
            preparation.Token.ThrowIfCancellationRequested();
            return true;
        }
        catch (OperationCanceledException) when (preparation.IsCancellationRequested)
        {
            // Convert only the budget timeout to a normal not-prepared result.
            // External shutdown/user cancellation still propagates.
            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
    }
}
