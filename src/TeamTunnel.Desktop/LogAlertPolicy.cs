namespace TeamTunnel.Desktop;

/// <summary>
/// Shows what LogPresentation shows, plus a burst of dial timeouts through a non-direct outbound:
/// one may be a bad site, three within 30 seconds mean the exit is failing.
/// </summary>
internal sealed class LogAlertPolicy
{
    private static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(30);
    private const int BurstSize = 3;
    private readonly Queue<TimeSpan> _timeouts = new();

    internal bool ShouldShowError(string message, TimeSpan elapsed)
    {
        if (LogPresentation.ShouldShowError(message)) return true;
        if (!LogPresentation.IsProxyDialTimeout(message)) return false;
        while (_timeouts.Count > 0 && elapsed - _timeouts.Peek() > BurstWindow) _timeouts.Dequeue();
        _timeouts.Enqueue(elapsed);
        return _timeouts.Count >= BurstSize;
    }

    internal void Reset() => _timeouts.Clear();
}
