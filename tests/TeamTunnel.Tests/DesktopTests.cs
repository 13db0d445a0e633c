/*
 * Tests three desktop pieces. AdministratorLaunch accepts only one exact command line, and
 * LogPresentation strips terminal controls and decides which core log lines surface as errors.
 * LogAlertPolicy adds timing, so that repeated proxy timeouts raise an alert while isolated ones
 * and direct noise do not.
 */
using TeamTunnel.Desktop;

namespace TeamTunnel.Tests;

public class DesktopTests
{
    private const string User = "S-1-5-21-100-200-300-1001";
    /// <summary>
    /// The sample lines keep the colour codes around ERROR, so the filters are tested on raw core
    /// output.
    /// </summary>
    private const string DirectTimeout = "+0800 2026-09-04 20:00:00 \x1b[31mERROR\x1b[0m [123 10.0s] connection: open connection to " +
        "192.168.31.119:7680 using outbound/direct[direct]: dial tcp 192.168.31.119:7680: i/o timeout";
    /// <summary>
    /// The same timeout, but on the proxy outbound instead of direct.
    /// </summary>
    private static readonly string ProxyTimeout = DirectTimeout.Replace("outbound/direct[direct]", "outbound/trojan[proxy]");
    private const string WsaAbort = "+0800 2026-09-05 00:00:00 \x1b[31mERROR\x1b[0m [123 1.0s] connection: connection download closed: " +
        "write tcp4 172.29.247.1:57108->172.29.247.2:10115: wsasend: An established connection was aborted by the software in your host machine.";

    [Fact]
    public void InvocationAcceptsOnlySameUserElevatedConnect()
    {
        // No arguments returns false rather than throwing; only --connect with the same user,
        // while elevated, returns true.
        Assert.False(AdministratorLaunch.ValidateInvocation([], User, true));
        Assert.True(AdministratorLaunch.ValidateInvocation(["--connect", User], User, true));
        string[][] refused = [["--connect", "S-1-5-21-100-200-300-1002"], ["--unknown", User], ["--connect"], ["--connect", User, "extra"]];
        foreach (var args in refused)
            Assert.Throws<InvalidOperationException>(() => AdministratorLaunch.ValidateInvocation(args, User, true));
        // The right arguments still throw when the process is not elevated.
        Assert.Throws<InvalidOperationException>(() => AdministratorLaunch.ValidateInvocation(["--connect", User], User, false));
    }

    [Fact]
    public void CleanStripsTerminalControls()
    {
        // A hyperlink sequence is removed up to each BEL terminator, and its visible label is
        // kept.
        Assert.Equal("beforelabelafter", LogPresentation.Clean("before\x1b]8;;https://example.invalid\x07label\x1b]8;;\u0007after"));
        // Colour codes and a stray BEL disappear, and CRLF becomes LF.
        Assert.Equal("ERROR x\nnext", LogPresentation.Clean("\x1b[31mERROR\x1b[0m x\r\n\x07next"));
    }

    /// <summary>
    /// The last case shows that a chunk of several lines is shown when any line in it is an error.
    /// </summary>
    [Theory]
    [InlineData("FATAL connection: open connection to 192.168.31.119:7680 using outbound/direct[direct]: i/o timeout")]
    [InlineData("ERROR start tun interface: permission denied")]
    [InlineData("[engine] ERROR listener failed")]
    [InlineData("[FATAL] startup failed")]
    [InlineData("panic at 1 PANIC runtime error")]
    [InlineData("FATAL connection: connection download closed: EOF")]
    [InlineData("ERROR start tun interface: use of closed network connection")]
    [InlineData("ERROR connection: connection download closed: unexpected EOF")]
    [InlineData("ERROR connection: connection download closed: authentication failed: EOF")]
    [InlineData("ERROR connection: connection download closed: write tcp 192.0.2.1:1234->192.0.2.2:443: i/o timeout")]
    [InlineData("ERROR connection: connection closed: context canceled: additional unknown failure")]
    [InlineData("ERROR connection: open connection to 203.0.113.2:443 using outbound/trojan[proxy]: authentication failed: i/o timeout")]
    [InlineData("INFO fine\nERROR listener failed")]
    public void ErrorsStayVisible(string line) => Assert.True(LogPresentation.ShouldShowError(line));

    /// <summary>
    /// Timeouts on direct, resets, closed pipes and cancellations stay hidden, and ERROR inside an
    /// INFO line does not count.
    /// </summary>
    [Theory]
    [InlineData(DirectTimeout)]
    [InlineData(WsaAbort)]
    [InlineData("INFO response body contains ERROR and FATAL")]
    [InlineData("ERROR connection: connection upload closed: read tcp4 172.29.247.1:57108->172.29.247.2:10115: wsarecv: An existing connection was forcibly closed by the remote host.")]
    [InlineData("ERROR connection: connection download closed: write tcp 192.0.2.1:1234->192.0.2.2:443: connection reset by peer")]
    [InlineData("ERROR connection: connection closed: context cancelled")]
    [InlineData("ERROR connection: connection upload closed: io: read/write on closed pipe")]
    [InlineData("ERROR connection: connection download closed: broken pipe")]
    public void OrdinaryLinesStayHidden(string line) => Assert.False(LogPresentation.ShouldShowError(line));

    [Fact]
    public void AlertPolicySurfacesProxyTimeoutBurstsOnly()
    {
        // Proxy timeouts at 0 and 5 seconds stay hidden, the third at 10 seconds is shown, and one
        // at 41 seconds is not.
        var alerts = new LogAlertPolicy();
        Assert.False(alerts.ShouldShowError(ProxyTimeout, TimeSpan.Zero));
        Assert.False(alerts.ShouldShowError(ProxyTimeout, TimeSpan.FromSeconds(5)));
        Assert.True(alerts.ShouldShowError(ProxyTimeout, TimeSpan.FromSeconds(10)));
        Assert.False(alerts.ShouldShowError(ProxyTimeout, TimeSpan.FromSeconds(41)));
        alerts.Reset();
        // After Reset, the two timeouts at 43 and 44 seconds stay hidden.
        Assert.False(alerts.ShouldShowError(ProxyTimeout, TimeSpan.FromSeconds(43)));
        Assert.False(alerts.ShouldShowError(ProxyTimeout, TimeSpan.FromSeconds(44)));
        // Forty direct timeouts and aborted sends over 20 seconds never raise an alert, while a
        // FATAL line does.
        for (var second = 45; second < 65; second++)
        {
            Assert.False(alerts.ShouldShowError(DirectTimeout, TimeSpan.FromSeconds(second)));
            Assert.False(alerts.ShouldShowError(WsaAbort, TimeSpan.FromSeconds(second)));
        }
        Assert.True(alerts.ShouldShowError("FATAL x", TimeSpan.FromSeconds(70)));
    }
}
