using System.Text.RegularExpressions;

namespace TeamTunnel.Desktop;

/// <summary>Cleans core log text for display and decides which lines are worth an alert.</summary>
internal static partial class LogPresentation
{
    private static readonly string[] Levels = ["TRACE", "DEBUG", "INFO", "WARN", "WARNING", "ERROR", "FATAL", "PANIC"];

    // CSI and OSC sequences (an OSC hyperlink ends in BEL or ESC \), other ESC pairs, then the
    // remaining control characters except line breaks and tabs.
    [GeneratedRegex(@"\x1b\[[0-?]*[ -/]*[@-~]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)?|\x1b[@-_]?|[\x00-\x08\x0b-\x1f\x7f-\x9f]")]
    private static partial Regex ControlSequence();

    // One dial timeout: the outbound's type is captured so direct probes can be told apart.
    [GeneratedRegex(@"^(?:\[[^\]]*\]\s+)?connection: open connection to \S+ using outbound/([^\[\s:]+)\[[^\]]*\]: dial tcp[46]? \S+: i/o timeout$")]
    private static partial Regex DialTimeout();

    // A connection ending for an ordinary reason, matched on the exact reason text only.
    [GeneratedRegex(@"^(?:\[[^\]]*\]\s+)?connection: connection (?:upload |download )?closed: (?:(?:read|write) tcp[46]? \S+->\S+: (?:wsa(?:recv|send): )?)?" +
                    @"(?:EOF|context cancell?ed|use of closed network connection|io: read/write on closed pipe|broken pipe|connection reset by peer|" +
                    @"An existing connection was forcibly closed by the remote host\.|An established connection was aborted by the software in your host machine\.|" +
                    @"The I/O operation has been aborted because of either a thread exit or an application request\.)$")]
    private static partial Regex BenignClose();

    internal static string Clean(string text) => ControlSequence().Replace(text, "");

    /// <summary>One shown line shows the whole message.</summary>
    internal static bool ShouldShowError(string message) => Lines(message).Any(line => line.Level switch
    {
        "FATAL" or "PANIC" => true,
        "ERROR" => !DialTimeout().IsMatch(line.Text) && !BenignClose().IsMatch(line.Text),
        _ => false
    });

    /// <summary>An error-level dial timeout through an outbound other than direct.</summary>
    internal static bool IsProxyDialTimeout(string message) => Lines(message).Any(line =>
        line.Level == "ERROR" && DialTimeout().Match(line.Text) is { Success: true } match && match.Groups[1].Value != "direct");

    /// <summary>Each line's level is its first recognised level token, bracketed or not; Text is what follows it.</summary>
    private static IEnumerable<(string Level, string Text)> Lines(string message)
    {
        foreach (var line in Clean(message).Split('\n'))
        {
            foreach (Match token in Regex.Matches(line, @"\S+"))
            {
                var name = token.Value.Trim('[', ']', ':');
                if (!Levels.Contains(name, StringComparer.Ordinal)) continue;
                yield return (name, line[(token.Index + token.Length)..].Trim());
                break;
            }
        }
    }
}
