/*
 * Runs a fixed sequence of offline self-checks against the desktop launcher, the log filters and a
 * preview-mode main window, and returns one summary sentence per group that passed. Every
 * assertion goes through Require, which throws InvalidOperationException with the given message,
 * so the list is returned only when all checks succeed. Window internals are reached by reflection
 * on non-public instance fields and methods. Most checks run on one shared preview window and
 * depend on state left by earlier steps, so reordering or removing a step can change later
 * outcomes; the traffic checks use a second, fresh window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using TeamTunnel.Core;
using TeamTunnel.Runtime;

namespace TeamTunnel.Desktop;
internal static class OfflineDesktopChecks
{
    /// <summary>
    /// Binding flags shared by the reflection helpers and the member-absence checks, so they only
    /// see private or internal instance members.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Executes the checks in order, collecting a sentence after each group. The first failed
    /// Require throws, so the caller sees either the complete list or an exception naming the
    /// broken rule.
    /// </summary>
    internal static IReadOnlyList<string> Run()
    {
        var passed = new List<string>();
        // With no arguments, ValidateInvocation must return false rather than throw, whether or
        // not the process is elevated, so a plain start never connects on its own.
        Require(!AdministratorLaunch.ValidateInvocation([], "S-1-5-21-100-200-300-1001", false),
            "Normal launch must not automatically connect.");
        Require(!AdministratorLaunch.ValidateInvocation([], "S-1-5-21-100-200-300-1001", true),
            "Elevated normal launch must not automatically connect.");
        // The only accepted handoff here is exactly two arguments, --connect plus the caller's own
        // SID, while elevated. The cases that follow each change one of these conditions and must
        // throw.
        Require(AdministratorLaunch.ValidateInvocation(["--connect", "S-1-5-21-100-200-300-1001"],
            "S-1-5-21-100-200-300-1001", true), "Same-user elevated handoff should be accepted.");
        RequireRejectedInvocation(["--connect", "S-1-5-21-100-200-300-1002"],
            "S-1-5-21-100-200-300-1001", true);
        RequireRejectedInvocation(["--connect", "S-1-5-21-100-200-300-1001"],
            "S-1-5-21-100-200-300-1001", false);
        RequireRejectedInvocation(["--unknown", "S-1-5-21-100-200-300-1001"],
            "S-1-5-21-100-200-300-1001", true);
        RequireRejectedInvocation(["--connect"], "S-1-5-21-100-200-300-1001", true);
        RequireRejectedInvocation(["--connect", "S-1-5-21-100-200-300-1001", "extra"],
            "S-1-5-21-100-200-300-1001", true);
        passed.Add("Administrator handoff pure checks: normal launch never auto-connects; only same-user elevated --connect is accepted; wrong SID, no elevation, unknown or malformed arguments are rejected.");
        // Raw log line in the core's format, with ANSI colour codes around the level, for a
        // timeout on a direct outbound. It is reused later by the alert policy and the window
        // checks.
        const string singleTimeout = "+0800 2026-09-04 20:00:00 \x1b[31mERROR\x1b[0m " +
            "[123 10.0s] connection: open connection to 192.168.31.119:7680 using outbound/direct[direct]: dial tcp 192.168.31.119:7680: i/o timeout";
        Require(!LogPresentation.ShouldShowError(singleTimeout), "A single direct connection timeout must not become a global failure.");
        Require(!LogPresentation.Clean(singleTimeout).Contains('\x1b'), "ANSI colors remain in feedback.");
        // Clean must strip both the colour escape sequence and the OSC 8 hyperlink wrapper, which
        // is terminated by BEL, while keeping the visible label text between them.
        Require(LogPresentation.Clean("before\x1b]8;;https://example.invalid\x07label\x1b]8;;\u0007after") == "beforelabelafter",
            "ANSI hyperlink controls remain in feedback.");
        Require(LogPresentation.ShouldShowError("FATAL connection: open connection to 192.168.31.119:7680 using outbound/direct[direct]: i/o timeout"),
            "Fatal errors must always remain visible.");
        Require(LogPresentation.ShouldShowError("ERROR start tun interface: permission denied"), "Startup errors must remain visible.");
        Require(LogPresentation.ShouldShowError("ERROR connection: open connection to 203.0.113.2:443 using outbound/trojan[proxy]: certificate verification failed"),
            "Non-timeout request errors must not be blanket-hidden.");
        Require(LogPresentation.ShouldShowError("[engine] ERROR listener failed") && LogPresentation.ShouldShowError("[FATAL] startup failed"),
            "Unrecognized prefixes must not suppress error-level tokens.");
        // Severity comes from the line's level token, so ERROR and FATAL words inside an INFO
        // message must not raise an alert.
        Require(!LogPresentation.ShouldShowError("INFO response body contains ERROR and FATAL"),
            "Words inside a recognized informational message are not log severity.");
        const string benignWsaAbort = "+0800 2026-09-05 00:00:00 \x1b[31mERROR\x1b[0m [123 1.0s] connection: connection download closed: " +
            "write tcp4 172.29.247.1:57108->172.29.247.2:10115: wsasend: An established connection was aborted by the software in your host machine.";
        Require(!LogPresentation.ShouldShowError(benignWsaAbort), "The screenshot's exact wsasend abort must remain a per-connection diagnostic.");
        // Connection-close reasons that must stay hidden when logged at ERROR level on a
        // connection upload or download close. The list covers Windows socket aborts, resets, EOF,
        // cancellation spelled both ways and closed pipes.
        var benignCloses = new[]
        {
            "connection: connection upload closed: read tcp4 172.29.247.1:57108->172.29.247.2:10115: wsarecv: An existing connection was forcibly closed by the remote host.",
            "connection: connection download closed: write tcp 192.0.2.1:1234->192.0.2.2:443: connection reset by peer",
            "connection: connection closed: context canceled",
            "connection: connection closed: context cancelled",
            "connection: connection download closed: EOF",
            "connection: connection upload closed: use of closed network connection",
            "connection: connection download closed: write tcp4 172.29.247.1:57108->172.29.247.2:10115: wsasend: The I/O operation has been aborted because of either a thread exit or an application request.",
            "connection: connection upload closed: io: read/write on closed pipe",
            "connection: connection download closed: broken pipe"
        };
        foreach (var line in benignCloses)
        {
            // Each benign reason is given the ERROR prefix, so the test shows the level alone does
            // not promote these lines.
            Require(!LogPresentation.ShouldShowError("ERROR " + line),
                "Recognized connection termination was promoted: " + line);
        }
        // Lines that reuse benign wording but must still be shown: a FATAL level, a non-connection
        // context, an extra failure reason before the benign one, a proxy dial instead of a close,
        // a timeout, "unexpected EOF", and trailing text after a cancellation. Together they show
        // that the whole reason has to match, not just a substring.
        var genuineFailures = new[]
        {
            "FATAL connection: connection download closed: EOF",
            "ERROR start tun interface: use of closed network connection",
            "ERROR connection: connection download closed: permission denied",
            "ERROR connection: connection download closed: authentication failed: EOF",
            "ERROR connection: connection download closed: tls: failed to verify certificate: EOF",
            "ERROR connection: open connection to 203.0.113.2:443 using outbound/trojan[proxy]: EOF",
            "ERROR connection: open connection to 203.0.113.2:443 using outbound/trojan[proxy]: authentication failed: i/o timeout",
            "ERROR connection: connection download closed: write tcp 192.0.2.1:1234->192.0.2.2:443: i/o timeout",
            "ERROR connection: connection download closed: unexpected EOF",
            "ERROR connection: connection closed: context canceled: additional unknown failure"
        };
        foreach (var line in genuineFailures)
        {
            Require(LogPresentation.ShouldShowError(line), "A non-whitelisted failure was hidden: " + line);
        }
        // A multi-line input is judged line by line, so a benign first line must not hide an ERROR
        // on the second.
        Require(LogPresentation.ShouldShowError(benignWsaAbort + "\nERROR listener failed"),
            "A benign close in one line masked a separate error.");
        // Derived from the direct timeout by swapping the outbound tag and endpoint, so the only
        // difference the filter can use is direct versus proxy outbound.
        var proxyTimeout = singleTimeout.Replace("outbound/direct[direct]", "outbound/trojan[proxy]", StringComparison.Ordinal)
            .Replace("192.168.31.119:7680", "203.0.113.2:443", StringComparison.Ordinal);
        // Stateful policy that counts proxy dial failures over elapsed time, which is passed in
        // explicitly. In this trace failures at 0 s and 5 s stay hidden and the third, at 10 s, is
        // shown.
        var alerts = new LogAlertPolicy();
        Require(!alerts.ShouldShowError(proxyTimeout, TimeSpan.Zero) &&
            !alerts.ShouldShowError(proxyTimeout, TimeSpan.FromSeconds(5)) &&
            alerts.ShouldShowError(proxyTimeout, TimeSpan.FromSeconds(10)),
            "Repeated proxy dial failures must be surfaced, not indefinitely hidden.");
        // A fourth failure at 41 s is not shown, so the burst that surfaced at 10 s does not keep
        // later failures visible.
        Require(!alerts.ShouldShowError(proxyTimeout, TimeSpan.FromSeconds(41)),
            "Expired dial failures still count toward a new burst.");
        // Reset clears the recorded burst, so a single failure at 42 s starts from zero and stays
        // hidden.
        alerts.Reset();
        Require(!alerts.ShouldShowError(proxyTimeout, TimeSpan.FromSeconds(42)),
            "A new session kept the old failure burst.");
        // Twenty benign closes and twenty direct timeouts, one per second from 43 s to 62 s, must
        // never surface. Any of them counting toward the proxy burst would reach the threshold
        // shown above.
        for (var index = 0; index < 20; index++)
        {
            Require(!alerts.ShouldShowError(benignWsaAbort, TimeSpan.FromSeconds(43 + index)),
                "Normal socket closes counted as dial failures.");
            Require(!alerts.ShouldShowError(singleTimeout, TimeSpan.FromSeconds(43 + index)),
                "Direct LAN probes were misreported as proxy failure.");
        }
        passed.Add("Exact screenshot wsasend abort and narrowly identified socket closes remain diagnostics; proxy dial timeout bursts surface but direct LAN probes do not. Fatal, startup, authorization, TLS and unknown errors stay visible; ANSI and multiline handling remain safe.");

        // Preview mode builds the window without connecting. The checks below assert it never gets
        // a native handle or runtime objects.
        var window = new MainWindow(previewMode: true, expandedPreview: false, connectOnStartup: false);
        // WindowInteropHelper.Handle stays IntPtr.Zero until a Win32 window is created, so a zero
        // handle means the window was never shown.
        Require(new System.Windows.Interop.WindowInteropHelper(window).Handle == IntPtr.Zero, "Preview must not create a native window.");
        // These private fields hold the runtime session, credential storage, enrollment client and
        // lifetime cancellation; all must stay null in preview.
        foreach (var name in new[] { "_session", "_credentialStore", "_enrollmentClient", "_enrollmentTask", "_lifetimeCancellation" })
            Require(Get(window, name) is null, "Preview created runtime resource: " + name);
        window.RestoreFromTray();
        Require(new System.Windows.Interop.WindowInteropHelper(window).Handle == IntPtr.Zero, "Preview restore must not show a window.");
        passed.Add("Preview creates no native window, tray, credentials, session, or HTTP client.");
        // SizeToContent.Height leaves Height as NaN, so the window height comes from its content.
        Require(window.SizeToContent == SizeToContent.Height && double.IsNaN(window.Height),
            "Default window height must follow content, not a fixed 660 pixels.");
        Require(double.IsPositiveInfinity(window.MaxHeight),
            "Preview must not read the host screen to establish its bounds.");
        // Worked example: a 1080-pixel work area gives MaxHeight 1056, 24 pixels less, and
        // MinHeight keeps 520.
        Invoke(window, "FitHeightToWorkArea", 1080d);
        Require(window.MaxHeight == 1056d && window.MinHeight == 520d,
            "Normal screen height bounds are wrong.");
        // With a 480-pixel work area, MaxHeight becomes 456 and MinHeight drops from 520 to 456,
        // so the minimum never exceeds the maximum.
        Invoke(window, "FitHeightToWorkArea", 480d);
        Require(window.MaxHeight == 456d && window.MinHeight == 456d,
            "Short screen should reduce the minimum instead of overflowing.");
        // Lays the content out at 480 pixels wide with unlimited height, then arranges it at its
        // rounded-up desired height. A ScrollableHeight under one pixel means everything fits
        // without scrolling, and the rounding keeps fractional heights from leaving a sliver to
        // scroll.
        var viewer = (ScrollViewer)window.Content;
        viewer.Measure(new Size(480, double.PositiveInfinity));
        var desired = Math.Ceiling(viewer.DesiredSize.Height);
        viewer.Arrange(new Rect(0, 0, 480, desired));
        viewer.UpdateLayout();
        Require(viewer.ScrollableHeight < 1,
            "Content-sized default layout still scrolls.");
        // Restores the preview bounds that the two FitHeightToWorkArea calls changed, so later
        // checks start from the default limits.
        window.MaxHeight = double.PositiveInfinity;
        window.MinHeight = 520;
        passed.Add("Window height follows complete content without default scrolling; actual work-area bounds retain a short-screen fallback, with no native window.");

        // Feeds lines through the same handler the session uses. A direct timeout and a benign
        // socket abort must both leave FeedbackBox collapsed.
        Invoke(window, "Session_LogReceived", singleTimeout);
        Require(((FrameworkElement)window.FindName("FeedbackBox")).Visibility == Visibility.Collapsed,
            "Request timeout was promoted to the main alert.");
        Invoke(window, "Session_LogReceived", benignWsaAbort);
        Require(((FrameworkElement)window.FindName("FeedbackBox")).Visibility == Visibility.Collapsed,
            "Screenshot socket abort was promoted to the main alert.");
        // Hidden lines are still kept in the diagnostic queue, stored in their cleaned form
        // without escape codes.
        var recentLogs = (Queue<string>)Get(window, "_recentLogs")!;
        Require(recentLogs.Last() == LogPresentation.Clean(benignWsaAbort),
            "Demoted socket close was lost instead of retained as diagnostic text.");
        // Shows an authorization warning first. A benign close that follows must leave that text
        // in place rather than clear or replace it.
        Invoke(window, "ShowFeedback", "设备授权已失效", true);
        Invoke(window, "Session_LogReceived", benignWsaAbort);
        Require(Text(window, "FeedbackText") == "设备授权已失效",
            "Benign socket close cleared an existing authorization warning.");
        ((FrameworkElement)window.FindName("FeedbackBox")).Visibility = Visibility.Collapsed;
        // The feedback box was collapsed just before this, so three proxy dial timeouts making it
        // visible with the timeout text shows the window's own alert policy surfaced the burst.
        Invoke(window, "Session_LogReceived", proxyTimeout);
        Invoke(window, "Session_LogReceived", proxyTimeout);
        Invoke(window, "Session_LogReceived", proxyTimeout);
        Require(((FrameworkElement)window.FindName("FeedbackBox")).Visibility == Visibility.Visible &&
            Text(window, "FeedbackText").Contains("i/o timeout"),
            "Repeated dial errors were not shown by the actual desktop feedback branch.");
        // Two hundred lines of 3000 characters each. The queue must keep only the newest 150, each
        // cut to at most 2048 characters.
        for (var index = 0; index < 200; index++)
        {
            Invoke(window, "Session_LogReceived", "INFO " + new string('x', 3000));
        }
        Require(recentLogs.Count == 150 && recentLogs.All(line => line.Length <= 2048),
            "Retained diagnostic log memory is not bounded.");
        // A coloured FATAL line must be shown, with its escape codes removed from the displayed
        // text.
        Invoke(window, "Session_LogReceived", "\x1b[31mFATAL\x1b[0m startup failed");
        Require(((FrameworkElement)window.FindName("FeedbackBox")).Visibility == Visibility.Visible &&
            !Text(window, "FeedbackText").Contains('\x1b'), "Fatal feedback is missing or contains terminal escapes.");
        // Marks the session as having been running, so the state-change handler treats the change
        // as an interrupted connection and shows a failure message.
        Set(window, "_wasRunning", true);
        Invoke(window, "Session_StateChanged");
        Require(Text(window, "FeedbackText").Contains("连接已中断"), "Core exit must remain visible as a connection failure.");

        // RunBusyAsync must catch the faulted task and show its message with the ANSI colour codes
        // removed. GetResult would rethrow if the exception escaped the busy wrapper.
        Func<Task> failure = () => Task.FromException(new InvalidOperationException("\x1b[31m启动失败\x1b[0m"));
        var busy = (Task)Invoke(window, "RunBusyAsync", failure)!;
        busy.GetAwaiter().GetResult();
        Require(Text(window, "FeedbackText") == "启动失败", "Startup failure feedback was hidden or left ANSI controls.");
        ((FrameworkElement)window.FindName("FeedbackBox")).Visibility = Visibility.Collapsed;

        // FindName returns null for names not declared in the window's markup, so each of these
        // diagnostic, rule-editing and installer controls must be absent from the ordinary UI.
        foreach (var name in new[] { "CheckButton", "TestBrowserButton", "RulesExpander", "RefreshButton",
                                     "AutomaticRoutingCheckBox", "EditorPanel", "InstallProgressPanel",
                                     "InstallProgressBar", "CancelInstallButton",
                                     "TrafficStatusText", "HistoryStatusText" })
            Require(window.FindName(name) is null, "Ordinary UI exposes forbidden control: " + name);
        Require(((FrameworkElement)window.FindName("ActivationPanel")).Visibility == Visibility.Visible,
            "Activation should remain available.");
        passed.Add("Ordinary UI has activation, node and connect; no diagnostics or rule-editing controls.");
        // The core executable path is fixed under the runtime folder of the application's base
        // directory.
        Require(MainWindow.BundledCorePath == Path.Combine(AppContext.BaseDirectory, "runtime", "sing-box.exe"),
            "Desktop must select the bundled metering core, never an old user cache.");
        // Reflection checks that the installer methods and their task and cancellation fields are
        // not declared on the window at all.
        Require(window.GetType().GetMethod("InstallCoreAsync", Hidden) is null
            && window.GetType().GetMethod("CancelInstall_Click", Hidden) is null,
            "Desktop still exposes the obsolete official-core installer.");
        Require(window.GetType().GetField("_installTask", Hidden) is null
            && window.GetType().GetField("_installCancellation", Hidden) is null,
            "Desktop retains an obsolete download lifecycle.");
        // The missing-core message must ask for a complete extraction of the expected release and
        // must not mention downloading.
        Invoke(window, "ReportMissingCore");
        Require(((FrameworkElement)window.FindName("FeedbackBox")).Visibility == Visibility.Visible
            && Text(window, "FeedbackText").Contains("0.6") && Text(window, "FeedbackText").Contains("完整解压")
            && !Text(window, "FeedbackText").Contains("下载"),
            "Missing-core guidance must request a complete 0.6 extraction without downloading another core.");
        ((FrameworkElement)window.FindName("FeedbackBox")).Visibility = Visibility.Collapsed;
        passed.Add("Only the bundled metering core is selected; a missing core shows complete-extraction guidance, with no download controls or installer lifecycle.");

        // Round trip of a manual-mode profile through the editor: PopulateProfile fills the
        // controls and ReadProfile reads them back. Port, mode and both domain lists must come
        // back unchanged and in order.
        var profile = new RoutingProfile { AutomaticRouting = false, ProxyPort = 18080, DirectDomains = ["baidu.com"],
                                           ProxyDomains = ["google.com", "googleapis.com", "gstatic.com"] };
        Invoke(window, "PopulateProfile", profile);
        var edited = (RoutingProfile)Invoke(window, "ReadProfile", true)!;
        Require(!edited.AutomaticRouting && edited.ProxyPort == 18080
            && edited.DirectDomains.SequenceEqual(profile.DirectDomains)
            && edited.ProxyDomains.SequenceEqual(profile.ProxyDomains),
            "Existing routing configuration was not preserved.");
        // Clearing the returned list leaves the original's three entries, so the profile read back
        // does not share its domain lists with the input.
        edited.ProxyDomains.Clear();
        Require(profile.ProxyDomains.Count == 3, "Profile copy aliases the original rules.");
        passed.Add("Existing manual-mode choice, port and custom rules survive unchanged and are cloned.");

        // While _busy is set, UpdateState must disable the connect button.
        Set(window, "_busy", true);
        Invoke(window, "UpdateState");
        Require(!((Button)window.FindName("ConnectButton")).IsEnabled, "Busy connect must be disabled.");
        Set(window, "_busy", false);
        // Leaves preview mode with a tray reported as available, so Window_Closing takes its real
        // close-to-tray branch.
        Set(window, "_previewMode", false);
        Set(window, "_trayAvailable", true);
        // Three closes in a row must each cancel the close without setting _closing or starting an
        // exit task.
        for (var index = 0; index < 3; index++)
        {
            var cancel = new System.ComponentModel.CancelEventArgs();
            Invoke(window, "Window_Closing", null!, cancel);
            Require(cancel.Cancel && !(bool)Get(window, "_closing")! && Get(window, "_exitTask") is null,
                "Close-to-tray initiated shutdown.");
        }
        Require(new System.Windows.Interop.WindowInteropHelper(window).Handle == IntPtr.Zero,
            "Hidden close check created a native window.");
        passed.Add("Repeated close-to-tray cancels close without shutdown, cancellation or native window creation.");

        // Without a tray, closing still cancels the close but raises ExitRequested exactly once,
        // so the window is not simply hidden with no way to restore it.
        Set(window, "_trayAvailable", false);
        var exitRequests = 0;
        window.ExitRequested += () => exitRequests++;
        var missingTrayClose = new System.ComponentModel.CancelEventArgs();
        Invoke(window, "Window_Closing", null!, missingTrayClose);
        Require(missingTrayClose.Cancel && exitRequests == 1,
            "Missing tray must request a real exit instead of losing the window.");

        // Back in preview mode before the exit checks. A stored exit task that returned false
        // makes ExitAsync report failure and clear the task, so a later call can try again.
        Set(window, "_previewMode", true);
        Set(window, "_exitTask", Task.FromResult(false));
        Require(!window.ExitAsync().GetAwaiter().GetResult() && Get(window, "_exitTask") is null,
            "Failed exit must permit a subsequent retry.");
        // The retry succeeds and sets _allowClose. A further call must also return true, so
        // repeated exits do not fail.
        Require(window.ExitAsync().GetAwaiter().GetResult(), "Explicit preview exit failed.");
        Require((bool)Get(window, "_allowClose")! && window.ExitAsync().GetAwaiter().GetResult(),
            "Explicit exit is not idempotent.");
        passed.Add("Tray creation failure requests real exit; failed exit permits retry, successful cleanup permits close and is idempotent.");

        // A fresh window keeps traffic checks separate from the state changed above; it is closed
        // at the end.
        var trafficWindow = new MainWindow(previewMode: true, expandedPreview: false, connectOnStartup: false);
        // History totals: the first group of four counters is the lifetime total and the second is
        // the month. For example, lifetime direct is 5 MB + 6 MB = 11 MB, and the month total is
        // 1+2+3+4 = 10 MB.
        var traffic = new TrafficHistorySnapshot(
            new TrafficTotals(5L * 1024 * 1024, 6L * 1024 * 1024, 7L * 1024 * 1024, 8L * 1024 * 1024),
            new TrafficTotals(1L * 1024 * 1024, 2L * 1024 * 1024, 3L * 1024 * 1024, 4L * 1024 * 1024),
            "2026-09", DateTimeOffset.Parse("2026-09-04T10:00:00Z"), true);
        // Rates of 1024 and 2048 bytes per second display as 1 KB/s and 2 KB/s; the proxy download
        // rate of 1536 displays as 1.5 KB/s. Session direct is 1 MB + 2 MB = 3 MB, proxy is 3 MB +
        // 4 MB = 7 MB, giving 10 MB in total.
        var snapshot = new TrafficSnapshot(1024, 2048, 4L * 1024 * 1024, 6L * 1024 * 1024, true)
        {
            HasCategories = true,
            Direct = new TrafficGroup(256, 512, 1L * 1024 * 1024, 2L * 1024 * 1024, true),
            Proxy = new TrafficGroup(768, 1536, 3L * 1024 * 1024, 4L * 1024 * 1024, true),
            History = traffic
        };
        Set(trafficWindow, "_traffic", snapshot);
        Invoke(trafficWindow, "UpdateTraffic");
        Require(Text(trafficWindow, "UploadRateText") == "1 KB/s" && Text(trafficWindow, "DownloadRateText") == "2 KB/s",
            "Traffic direction or rate formatting is wrong.");
        Require(Text(trafficWindow, "DirectUploadRateText") == "直连 256 B/s"
            && Text(trafficWindow, "DirectDownloadRateText") == "直连 512 B/s"
            && Text(trafficWindow, "ProxyUploadRateText") == "代理 768 B/s"
            && Text(trafficWindow, "ProxyDownloadRateText") == "代理 1.5 KB/s",
            "Direct/proxy rate categories are wrong.");
        Require(Text(trafficWindow, "SessionDirectText") == "3 MB" && Text(trafficWindow, "SessionProxyText") == "7 MB"
            && Text(trafficWindow, "SessionTotalText") == "10 MB", "Session traffic must sum upload and download by category.");
        Require(Text(trafficWindow, "MonthDirectText") == "3 MB" && Text(trafficWindow, "MonthProxyText") == "7 MB"
            && Text(trafficWindow, "MonthTotalText") == "10 MB" && Text(trafficWindow, "LifetimeDirectText") == "11 MB"
            && Text(trafficWindow, "LifetimeProxyText") == "15 MB" && Text(trafficWindow, "LifetimeTotalText") == "26 MB",
            "Historical categories or four-counter totals are wrong.");
        // Unavailable rates must show a dash, but the session totals already measured must still
        // show 3, 7 and 10 MB.
        Set(trafficWindow, "_traffic", snapshot with
        {
            IsAvailable = false,
            HasCategories = false,
            Direct = snapshot.Direct with { IsAvailable = false },
            Proxy = snapshot.Proxy with { IsAvailable = false }
        });
        Invoke(trafficWindow, "UpdateTraffic");
        Require(Text(trafficWindow, "UploadRateText") == "—" && Text(trafficWindow, "DownloadRateText") == "—",
            "Unavailable traffic is displayed as measured zero.");
        Require(Text(trafficWindow, "DirectUploadRateText") == "直连 —" && Text(trafficWindow, "ProxyDownloadRateText") == "代理 —",
            "Unavailable category rates must be unknown.");
        Require(Text(trafficWindow, "SessionTotalText") == "10 MB" && Text(trafficWindow, "SessionDirectText") == "3 MB"
            && Text(trafficWindow, "SessionProxyText") == "7 MB",
            "Unavailable traffic lost measured totals.");
        // Unavailable history blanks only the month and lifetime fields; real-time rates and
        // session totals stay visible.
        Set(trafficWindow, "_traffic", snapshot with { History = traffic with { IsAvailable = false } });
        Invoke(trafficWindow, "UpdateTraffic");
        Require(Text(trafficWindow, "UploadRateText") == "1 KB/s" && Text(trafficWindow, "SessionTotalText") == "10 MB",
            "History failure must not hide available real-time data.");
        Require(new[] { "MonthDirectText", "MonthProxyText", "MonthTotalText", "LifetimeDirectText", "LifetimeProxyText", "LifetimeTotalText" }
            .All(name => Text(trafficWindow, name) == "—"), "Unavailable history must be unknown rather than zero.");
        // Four long.MaxValue counters would overflow a long sum. The expected text is formatted
        // from a double product, so the window must add the counters in floating point.
        Set(trafficWindow, "_traffic", snapshot with
        {
            History = traffic with { Lifetime = new TrafficTotals(long.MaxValue, long.MaxValue, long.MaxValue, long.MaxValue) }
        });
        Invoke(trafficWindow, "UpdateTraffic");
        Require(Text(trafficWindow, "LifetimeTotalText") == MainWindow.FormatBytes(long.MaxValue * 4d),
            "Summing four long counters overflowed before formatting.");
        // A snapshot with nothing sampled shows a dash for session and history totals, not zero.
        Set(trafficWindow, "_traffic", TrafficSnapshot.Unavailable);
        Invoke(trafficWindow, "UpdateTraffic");
        Require(Text(trafficWindow, "SessionDirectText") == "—" && Text(trafficWindow, "SessionProxyText") == "—"
            && Text(trafficWindow, "SessionTotalText") == "—" && Text(trafficWindow, "MonthTotalText") == "—",
            "Unsampled session or missing history is shown as fake zero.");
        // Counters that are available and zero must show "0 B", which keeps a measured zero
        // distinct from the dash used for unknown values.
        Set(trafficWindow, "_traffic", new TrafficSnapshot(0, 0, 0, 0, true)
        {
            HasCategories = true,
            Direct = new TrafficGroup(0, 0, 0, 0, true),
            Proxy = new TrafficGroup(0, 0, 0, 0, true),
            History = traffic with { Month = TrafficTotals.Zero, Lifetime = TrafficTotals.Zero }
        });
        Invoke(trafficWindow, "UpdateTraffic");
        Require(Text(trafficWindow, "SessionDirectText") == "0 B" && Text(trafficWindow, "SessionTotalText") == "0 B"
            && Text(trafficWindow, "MonthTotalText") == "0 B", "A valid measured zero must remain distinct from unknown data.");
        // FormatBytes returns a dash for NaN and negative inputs.
        Require(MainWindow.FormatBytes(double.NaN) == "—" && MainWindow.FormatBytes(-1) == "—",
            "Invalid counters are shown as values.");
        trafficWindow.Close();
        passed.Add("Real-time upload/download and direct/proxy categories are distinct; session/month/lifetime totals sum both directions without long overflow; unavailable samples/history show unknown and preserve valid data independently.");

        return passed;
    }
    private static string Text(MainWindow window, string name) => ((TextBlock)window.FindName(name)).Text;
    /// <summary>
    /// Reads a non-public instance field by name. A missing field gives a null FieldInfo and throws
    /// NullReferenceException, so a renamed field fails the run.
    /// </summary>
    private static object? Get(object target, string name) => target.GetType().GetField(name, Hidden)!.GetValue(target);
    private static void Set(object target, string name, object? value) => target.GetType().GetField(name, Hidden)!.SetValue(target, value);
    /// <summary>
    /// Calls a non-public instance method by name with the given arguments. Exceptions thrown
    /// inside the method arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object? Invoke(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, Hidden)!.Invoke(target, args);
    /// <summary>
    /// Passes only if ValidateInvocation throws InvalidOperationException; returning either true or
    /// false counts as not rejected.
    /// </summary>
    private static void RequireRejectedInvocation(string[] arguments, string userId, bool elevated)
    {
        var rejected = false;
        try { AdministratorLaunch.ValidateInvocation(arguments, userId, elevated); }
        catch (InvalidOperationException) { rejected = true; }
        Require(rejected, "Unsafe administrator invocation was not rejected.");
    }
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
