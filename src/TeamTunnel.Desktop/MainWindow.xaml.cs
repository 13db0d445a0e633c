/*
 * Runs the desktop window for one device: it activates the device with an invite code, refreshes
 * the authorized exit nodes, and starts or stops the tunnel through a ClientSession while showing
 * status, traffic and log feedback. The flags _busy, _closing, _activating, _refreshingAccess and
 * _populating are shared by the async handlers. RunBusyAsync lets only one user operation run at a
 * time, and UpdateState rebuilds every control's text and enabled state from those flags. Session
 * events are marshalled onto the dispatcher by OnUi. Closing the window hides it when a tray
 * exists; real shutdown goes through ExitAsync, which cancels pending work and disposes the
 * session before it sets _allowClose and closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TeamTunnel.Core;
using TeamTunnel.Runtime;
using Forms = System.Windows.Forms;

namespace TeamTunnel.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// These three services and the lifetime token are null only in preview mode, because the
    /// preview branch of the constructor returns before creating them.
    /// </summary>
    private readonly ClientSession? _session;
    private readonly EnrollmentClient? _enrollmentClient;
    private readonly DeviceCredentialStore? _credentialStore;
    private readonly CancellationTokenSource? _lifetimeCancellation;
    /// <summary>
    /// Working copy of the routing profile; its Exits list is always replaced from the device
    /// access by ApplyAccessNodes rather than taken from the saved file.
    /// </summary>
    private RoutingProfile _profile = new();
    private DeviceAccess? _access;
    private string _accessStatus = "尚未激活";
    private TrafficSnapshot _traffic = TrafficSnapshot.Unavailable;
    private readonly bool _previewMode;
    private readonly bool _previewRunning;
    private readonly bool _previewUninstalled;
    private readonly bool _connectOnStartup;
    /// <summary>
    /// _populating stops SelectionChanged from reacting while the selector is refilled; _allowClose
    /// lets Window_Closing pass; _wasRunning keeps the last running state so an unexpected drop can
    /// be detected.
    /// </summary>
    private bool _busy, _closing, _allowClose, _populating, _trayAvailable, _wasRunning;
    private Action<string>? _setTrayStatus;
    private CancellationTokenSource? _enrollmentCancellation;
    /// <summary>
    /// Kept so ExitCoreAsync can wait for an in-flight activation or refresh request before it
    /// disposes the enrollment client.
    /// </summary>
    private Task<DeviceAccess>? _enrollmentTask;
    private Task<bool>? _exitTask;
    /// <summary>
    /// Window_Loaded can fire more than once, so this makes the startup refresh or connect run only
    /// the first time.
    /// </summary>
    private bool _refreshRequested;
    private bool _refreshingAccess;
    private bool _activating;
    /// <summary>
    /// While set, nothing writes the profile file, and activation and connecting are refused so the
    /// unreadable original is never overwritten.
    /// </summary>
    private bool _profileLoadFailed;
    /// <summary>
    /// Bounded to 150 cleaned lines of at most 2048 characters each.
    /// </summary>
    private readonly Queue<string> _recentLogs = new();
    private readonly LogAlertPolicy _logAlerts = new();
    private readonly Stopwatch _logClock = Stopwatch.StartNew();
    public event Action? ExitRequested;

    /// <summary>
    /// In preview mode no session or network client is created and a fake node stands in for real
    /// access; connectOnStartup is ignored in preview.
    /// </summary>
    public MainWindow(bool previewMode = false, bool expandedPreview = false, bool connectOnStartup = false, bool uninstalledPreview = false)
    {
        _previewMode = previewMode;
        _previewRunning = previewMode && expandedPreview;
        _previewUninstalled = previewMode && uninstalledPreview;
        _connectOnStartup = !previewMode && connectOnStartup;
        InitializeComponent();
        if (previewMode)
        {
            PopulateProfile(new RoutingProfile());
            if (expandedPreview || uninstalledPreview) { var exit = new ExitNode { Id = "preview", Name = "台北", Address = "203.0.113.1" }; _access = new DeviceAccess("preview", "预览设备", "", [new NodeAccess(exit, "")], "preview"); ApplyAccessNodes(_access); _accessStatus = "预览 · 不会连接网络"; }
            UpdateState(); return;
        }
        // First sizing uses the primary work area; Window_SourceInitialized sizes again for the
        // monitor the window actually opens on.
        FitHeightToWorkArea(SystemParameters.WorkArea.Height);
        SourceInitialized += Window_SourceInitialized;
        var workingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeamTunnel");
        _lifetimeCancellation = new CancellationTokenSource();
        _session = new ClientSession(workingDirectory, BundledCorePath);
        _session.LogReceived += Session_LogReceived;
        _session.StateChanged += Session_StateChanged;
        _session.TrafficUpdated += Session_TrafficUpdated;
        _enrollmentClient = new EnrollmentClient();
        _credentialStore = new DeviceCredentialStore(workingDirectory);
        Loaded += Window_Loaded;
        // If the profile cannot be read, an empty profile is shown and _profileLoadFailed blocks
        // every later save, so the file stays as it was.
        try { PopulateProfile(_session.LoadProfile()); }
        catch (Exception exception)
        {
            _profileLoadFailed = true;
            PopulateProfile(new RoutingProfile());
            ShowFeedback("读取本地配置失败，原文件未改动。请联系管理员处理后重新打开程序。" + exception.Message, true);
        }
        try
        {
            // Exit nodes come only from the cached access; if the credentials cannot be read, the
            // node list is emptied and the user must activate again.
            _access = _credentialStore.Load();
            ApplyAccessNodes(_access);
            if (_access is not null) _accessStatus = "缓存授权，等待刷新";
        }
        catch { _access = null; ApplyAccessNodes(null); ShowFeedback("无法读取此 Windows 用户的设备凭据。请联系管理员重新激活；旧配置和规则未删除。", true); }
        UpdateState();
    }

    /// <summary>
    /// Once a tray status callback is set, closing the window hides it instead of exiting.
    /// </summary>
    internal void EnableTray(Action<string> setStatus)
    {
        if (_previewMode) return;
        _setTrayStatus = setStatus;
        _trayAvailable = true;
        UpdateState();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        // WorkingArea is in physical pixels, so it is divided by the DPI scale to get
        // device-independent units: 1040 pixels at 150% scaling gives about 693.
        var screen = Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        FitHeightToWorkArea(screen.Height / VisualTreeHelper.GetDpi(this).DpiScaleY);
    }

    private void FitHeightToWorkArea(double workAreaHeight)
    {
        // For 693 the usable height is 669, so MinHeight is 520 and MaxHeight 669; a 300-unit area
        // gives 276 for both, and any area below 264 is floored to 240.
        var usableHeight = Math.Max(240, workAreaHeight - 24);
        MinHeight = Math.Min(520, usableHeight);
        MaxHeight = usableHeight;
    }
    internal void ReportTrayFailure() { ShowFeedback("托盘图标创建失败，关闭窗口将退出程序。请保持窗口打开以继续运行。", true); }
    public void RestoreFromTray()
    {
        if (_previewMode || _closing) return;
        Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate();
        // Refreshes the node list only when the window is idle and not connected, the same rule
        // RefreshAccessAsync enforces.
        if (_access is not null && !_busy && !IsRunning) RunBusyAsync(RefreshAccessAsync);
    }

    private bool IsRunning => _previewMode ? _previewRunning : _session?.IsRunning == true;
    private bool IsCoreInstalled => _previewMode ? !_previewUninstalled : (_session is not null && File.Exists(_session.CorePath));
    internal static string BundledCorePath => Path.Combine(AppContext.BaseDirectory, "runtime", "sing-box.exe");

    /// <summary>
    /// Sets _populating while the selector is filled so selection events do not run UpdateState
    /// halfway through.
    /// </summary>
    private void PopulateProfile(RoutingProfile profile)
    {
        _populating = true;
        _profile = profile;
        ActivationDeviceNameInput.Text = profile.DeviceName;
        ExitSelector.ItemsSource = profile.Exits;
        ExitSelector.SelectedValue = profile.SelectedExitId;
        _populating = false;
        UpdateState();
    }

    /// <summary>
    /// Builds a validated copy for saving or connecting. If the selected id is not among the exits,
    /// it falls back to the first exit, or to an empty string when there are none. The device name
    /// comes from the input only before activation. ProfileValidator may throw, and RunBusyAsync
    /// shows that message.
    /// </summary>
    private RoutingProfile ReadProfile(bool allowEmptyExits = false)
    {
        var exits = _profile.Exits.Select(CloneExit).ToList();
        var selectedId = ExitSelector.SelectedValue as string ?? _profile.SelectedExitId;
        if (!exits.Any(exit => exit.Id == selectedId)) selectedId = exits.FirstOrDefault()?.Id ?? "";
        var profile = new RoutingProfile
        {
            SchemaVersion = _profile.SchemaVersion,
            DeviceName = _access is null ? ActivationDeviceNameInput.Text.Trim() : _profile.DeviceName,
            ProxyPort = _profile.ProxyPort,
            AutomaticRouting = _profile.AutomaticRouting,
            SelectedExitId = selectedId,
            Exits = exits,
            DirectDomains = [.. _profile.DirectDomains],
            ProxyDomains = [.. _profile.ProxyDomains]
        };
        ProfileValidator.Validate(profile, allowEmptyExits);
        return profile;
    }

    /// <summary>
    /// Copies each node so changes to the profile never alias the objects held by the device
    /// access.
    /// </summary>
    private static ExitNode CloneExit(ExitNode exit) => new()
    {
        Id = exit.Id,
        Name = exit.Name,
        Address = exit.Address,
        Port = exit.Port,
        CertificatePem = exit.CertificatePem
    };

    /// <summary>
    /// Keeps the previous selection if that node still exists, otherwise selects the first node:
    /// with "b" selected and new nodes [a, c], "a" becomes selected. A null access empties the
    /// list. The session is also told which device to count traffic for.
    /// </summary>
    private void ApplyAccessNodes(DeviceAccess? access)
    {
        _session?.SetTrafficDevice(access?.DeviceId);
        var previousId = ExitSelector.SelectedValue as string ?? _profile.SelectedExitId;
        var exits = access?.Nodes.Select(item => CloneExit(item.Node)).ToList() ?? [];
        _profile.Exits = exits;
        _profile.SelectedExitId = exits.FirstOrDefault(exit => exit.Id == previousId)?.Id
            ?? exits.FirstOrDefault()?.Id ?? "";
        _populating = true;
        ExitSelector.ItemsSource = exits;
        ExitSelector.SelectedValue = _profile.SelectedExitId;
        _populating = false;
    }

    /// <summary>
    /// Returns the node credential for the chosen exit and throws when the device has none for it;
    /// SingleOrDefault also throws if two nodes share an id.
    /// </summary>
    private NodeAccess GetSelectedAccess(RoutingProfile profile) =>
        _access?.Nodes.SingleOrDefault(item => item.Node.Id == profile.SelectedExitId)
        ?? throw new InvalidOperationException("此设备没有所选节点的凭据，请联系管理员。");

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_refreshRequested || _previewMode) return;
        _refreshRequested = true;
        if (_connectOnStartup)
        {
            await ConnectAsync();
        }
        else if (_access is not null) await RunBusyAsync(RefreshAccessAsync);
    }

    /// <summary>
    /// Activates only when the device is unactivated and not connected. The linked token lets
    /// ExitCoreAsync cancel the request, and the _closing check after the await stops a result from
    /// being saved once exit has begun.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_enrollmentClient is null || _credentialStore is null || _session is null) return;
        await RunBusyAsync(async () =>
        {
            if (_access is not null || IsRunning) return;
            var inviteCode = InviteCodeInput.Password.Trim();
            if (inviteCode.Length == 0) throw new ArgumentException("请填写管理员提供的邀请码。");
            if (_profileLoadFailed) throw new InvalidOperationException("本地配置读取失败，请联系管理员处理；原配置未改动。");
            var draft = ReadProfile(true);
            _activating = true;
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation!.Token);
            _enrollmentCancellation = cancellation;
            UpdateState();
            try
            {
                _enrollmentTask = _enrollmentClient.ActivateAsync(
                    inviteCode, _credentialStore.GetOrCreateDeviceId(), draft.DeviceName, cancellation.Token);
                var access = await _enrollmentTask;
                if (_closing) return;
                // The credential is saved before it is adopted, so a failed save leaves _access
                // null and the error reaches the catch below.
                _credentialStore.Save(access);
                _access = access;
                _profile.DeviceName = draft.DeviceName;
                ApplyAccessNodes(access);
                InviteCodeInput.Clear();
                _accessStatus = $"授权已更新 · {DateTime.Now:HH:mm}";
                if (SaveAccessProfile()) ShowFeedback(access.Nodes.Count > 0
                    ? "激活成功，选择节点后即可连接。" : "设备已激活，但尚无获授权节点。请联系管理员。", false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                if (!_closing) ShowFeedback(EnrollmentError(exception, activating: true), true);
            }
            finally
            {
                _enrollmentTask = null;
                _enrollmentCancellation = null;
                _activating = false;
                UpdateState();
            }
        });
    }

    /// <summary>
    /// Called both through RunBusyAsync and from inside ConnectAsync's busy operation, so it does
    /// not take the busy flag itself. It is skipped while connected so the nodes never change under
    /// an active connection.
    /// </summary>
    private async Task RefreshAccessAsync()
    {
        if (_enrollmentClient is null || _credentialStore is null || _session is null
            || _access is null || _closing || IsRunning) return;
        _refreshingAccess = true;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation!.Token);
        _enrollmentCancellation = cancellation;
        UpdateState();
        try
        {
            _enrollmentTask = _enrollmentClient.FetchAsync(_access.AccessToken, cancellation.Token);
            var updated = await _enrollmentTask;
            if (_closing) return;
            _access = updated;
            ApplyAccessNodes(updated);
            _accessStatus = $"授权已更新 · {DateTime.Now:HH:mm}";
            // If saving fails, the fresh access stays in memory for this run but the method
            // returns early; finally still resets the flags.
            try { _credentialStore.Save(updated); }
            catch { _accessStatus = "授权已更新，但本地保存失败"; ShowFeedback("授权已刷新，但本机凭据保存失败。当前使用最新节点，请联系管理员检查文件权限。", true); return; }
            if (SaveAccessProfile())
            {
                if (updated.Nodes.Count == 0)
                    ShowFeedback("此设备没有获授权节点，已清空旧节点缓存并禁用连接。请联系管理员。", true);
                else FeedbackBox.Visibility = Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (IsUnauthorized(exception))
        {
            // Never keep or use the cached nodes after an authorization failure.
            _access = null; ApplyAccessNodes(null);
            // The credential is deleted and the profile rewritten with its now-empty exits; the
            // profile write is skipped when the original could not be read.
            _accessStatus = "授权已失效";
            var cleared = true;
            try { _credentialStore.Clear(); } catch { cleared = false; }
            if (!_profileLoadFailed)
                try { _session.SaveProfile(_profile); } catch { cleared = false; }
            ShowFeedback(cleared
                ? "此设备授权已失效，已禁用连接。请联系管理员重新激活。"
                : "此设备授权已失效，已禁用连接；本地缓存清理失败，请联系管理员。", true);
        }
        catch (Exception exception)
        {
            if (!_closing)
            {
                // Other failures keep the cached nodes usable but mark them as not current.
                _accessStatus = "缓存授权，非最新";
                ShowFeedback("暂时无法刷新授权，保留上次缓存（非最新）。" + EnrollmentError(exception, activating: false), true);
            }
        }
        finally
        {
            _enrollmentTask = null;
            _enrollmentCancellation = null;
            _refreshingAccess = false;
            UpdateState();
        }
    }

    /// <summary>
    /// Returns whether the profile was written; callers show their success message only on true.
    /// </summary>
    private bool SaveAccessProfile()
    {
        if (_profileLoadFailed)
        {
            ShowFeedback("授权已更新，但原配置读取失败，未覆盖原文件。请联系管理员处理后重新打开程序。", true);
            return false;
        }
        try { _session!.SaveProfile(_profile); return true; }
        catch { ShowFeedback("授权已更新，但本地配置保存失败。原规则未清除，请联系管理员处理。", true); return false; }
    }
    /// <summary>
    /// Both 401 and 403 responses, and UnauthorizedAccessException, count as revoked access.
    /// </summary>
    private static bool IsUnauthorized(Exception ex) => ex is UnauthorizedAccessException
        || ex is HttpRequestException http && http.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
    /// <summary>
    /// Maps an exception to a fixed user message so raw server or exception text is not shown for
    /// enrollment errors.
    /// </summary>
    private static string EnrollmentError(Exception ex, bool activating)
    {
        if (IsUnauthorized(ex))
            return activating ? "邀请码无效、已使用或不允许激活。请向管理员获取邀请码。" : "此设备授权已失效，请联系管理员。";
        if (ex is OperationCanceledException) return "请求超时，请检查网络后重试。";
        if (ex is HttpRequestException) return "无法安全连接团队服务，请检查网络后重试；不会跳过证书校验。";
        if (ex is IOException) return "服务数据或本地保存出现问题，请重试或联系管理员。";
        return "操作未完成，请重试或联系管理员。";
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAsync();
    }

    /// <summary>
    /// Toggles the connection: a running session is stopped; otherwise the nodes are refreshed
    /// first so the selection is checked against current access. The profile is saved before any
    /// elevated restart so the new process reads the same selection.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_session is null || _busy || _closing) return;
        await RunBusyAsync(async () =>
        {
            if (IsRunning) { await _session.StopAsync(); ShowFeedback("已断开本程序的连接。", false); return; }
            if (!IsCoreInstalled) { ReportMissingCore(); return; }
            if (_profileLoadFailed) throw new InvalidOperationException("本地配置读取失败，请联系管理员处理；原配置未改动。");
            await RefreshAccessAsync(); if (_closing || _access is null || _access.Nodes.Count == 0) return;
            var profile = ReadProfile();
            var selectedAccess = GetSelectedAccess(profile);
            _session.SaveProfile(profile);
            PopulateProfile(profile);
            // Without administrator rights this instance relaunches elevated and then asks the
            // host to exit; the caught error code is treated as the user declining elevation,
            // which leaves the app open and shows a notice.
            if (!AdministratorLaunch.IsAdministrator)
            {
                try { AdministratorLaunch.RestartForConnection(); }
                catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
                { ShowFeedback("已取消管理员授权，尚未连接。", false); return; }
                ExitRequested?.Invoke();
                return;
            }
            await _session.StartAsync(profile, selectedAccess.Password, _lifetimeCancellation!.Token);
            // StartAsync can finish with the session already stopped, which is reported as an
            // error rather than as success.
            if (!_session.IsRunning)
                throw new InvalidOperationException("连接未能保持，请重新连接；若反复发生，请联系管理员。");
            ShowFeedback("工作网络已启动，可在浏览器和软件中访问验证。", false);
        });
    }

    private void ReportMissingCore()
    {
        ShowFeedback("连接组件缺失。请将 TeamTunnel 0.6 新版完整解压到新文件夹，再从该文件夹打开 TeamTunnel.exe；不要只复制主程序。", true);
    }

    /// <summary>
    /// Ignores the call while another operation runs or while closing. Cancellations during
    /// shutdown are swallowed; any other exception message is shown, and finally always clears
    /// _busy and refreshes the controls.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (_busy || _closing) return;
        _busy = true;
        UpdateState();
        try { await action(); }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception exception) { if (!_closing) ShowFeedback(exception.Message, true); }
        finally { _busy = false; UpdateState(); }
    }

    private void ExitSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_populating && IsInitialized) UpdateState();
    }

    /// <summary>
    /// Returns early if the XAML controls do not exist yet, as can happen when events fire during
    /// InitializeComponent. The status text checks conditions in order: closing, activating,
    /// running, unactivated, missing core, then node availability.
    /// </summary>
    private void UpdateState()
    {
        if (StatusText is null || ConnectButton is null || ActivateButton is null) return;
        var running = IsRunning;
        var canConnect = _access is not null && _profile.Exits.Count > 0
            && ExitSelector.SelectedItem is ExitNode;
        var idle = !_busy && !_closing && !running;
        StatusText.Text = _closing ? "正在退出"
            : _activating ? "正在激活设备"
            : running ? "工作网络运行中"
            : _access is null ? "激活这台设备"
            : !IsCoreInstalled ? "连接组件缺失"
            : canConnect ? "尚未连接" : "暂无可用节点";
        StatusDetail.Text = _closing ? "正在停止本程序连接并释放资源。"
            : _activating ? "正在安全获取此设备的凭据。"
            : _refreshingAccess ? "正在自动更新节点和授权。"
            : running ? "核心正在运行，网络可用性以应用访问结果为准。"
                : _access is null ? "输入管理员提供的邀请码即可开始使用。"
                : !IsCoreInstalled ? "请完整解压 TeamTunnel 0.6 新版，不要只复制主程序。"
                : canConnect ? "浏览器与软件均可使用；连接时需管理员授权。" : "请联系管理员分配节点。";
        StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(running ? "#147B78" : "#95A3B0"));
        ActivationPanel.Visibility = _access is null ? Visibility.Visible : Visibility.Collapsed;
        ActivationPanel.IsEnabled = idle && !_profileLoadFailed;
        ActivateButton.Content = _activating ? "激活中…" : "激活";
        ConnectButton.Content = _busy ? "请稍候…" : running ? "断开" : "连接";
        // Connect stays enabled while running so the user can disconnect, and when the core is
        // missing so a click can report it; a failed profile load blocks every other case.
        ConnectButton.IsEnabled = !_busy && !_closing && (running
            || !IsCoreInstalled && !_profileLoadFailed || canConnect && !_profileLoadFailed);
        ExitSelector.IsEnabled = idle && canConnect;
        AccessStatusText.Text = _refreshingAccess ? "正在安全更新…" : _accessStatus;
        RoutingModeText.Text = _profile.AutomaticRouting
            ? "智能分流：国内直连，其余走节点" : "沿用已有分流配置";
        UpdateTraffic();
        // Mirrors the status into the tray tooltip when a tray exists.
        _setTrayStatus?.Invoke("TeamTunnel · " + StatusText.Text);
    }

    private void Session_TrafficUpdated(TrafficSnapshot snapshot) => OnUi(() =>
    {
        _traffic = snapshot;
        UpdateTraffic();
    });

    /// <summary>
    /// Rates show a dash when unavailable. The session total adds both categories only when both
    /// have data; otherwise it falls back to the overall counters, or to a dash when none exist.
    /// </summary>
    private void UpdateTraffic()
    {
        if (UploadRateText is null || LifetimeTotalText is null) return;
        UploadRateText.Text = FormatRate(_traffic.UploadBytesPerSecond, _traffic.IsAvailable);
        DownloadRateText.Text = FormatRate(_traffic.DownloadBytesPerSecond, _traffic.IsAvailable);
        var direct = _traffic.Direct;
        var proxy = _traffic.Proxy;
        DirectUploadRateText.Text = "直连 " + FormatRate(direct.UploadBytesPerSecond, _traffic.HasCategories && direct.IsAvailable);
        ProxyUploadRateText.Text = "代理 " + FormatRate(proxy.UploadBytesPerSecond, _traffic.HasCategories && proxy.IsAvailable);
        DirectDownloadRateText.Text = "直连 " + FormatRate(direct.DownloadBytesPerSecond, _traffic.HasCategories && direct.IsAvailable);
        ProxyDownloadRateText.Text = "代理 " + FormatRate(proxy.DownloadBytesPerSecond, _traffic.HasCategories && proxy.IsAvailable);
        // A category counts as present when categories are reported for it, or when any bytes have
        // been recorded for it.
        var directSession = _traffic.HasCategories && direct.IsAvailable || direct.UploadedBytes > 0 || direct.DownloadedBytes > 0;
        var proxySession = _traffic.HasCategories && proxy.IsAvailable || proxy.UploadedBytes > 0 || proxy.DownloadedBytes > 0;
        SessionDirectText.Text = directSession ? FormatTotal(direct.UploadedBytes, direct.DownloadedBytes) : "—";
        SessionProxyText.Text = proxySession ? FormatTotal(proxy.UploadedBytes, proxy.DownloadedBytes) : "—";
        SessionTotalText.Text = directSession && proxySession
            ? FormatTotal(direct.UploadedBytes, direct.DownloadedBytes, proxy.UploadedBytes, proxy.DownloadedBytes)
            : _traffic.IsAvailable || _traffic.UploadedBytes > 0 || _traffic.DownloadedBytes > 0
                ? FormatTotal(_traffic.UploadedBytes, _traffic.DownloadedBytes)
                : "—";
        var history = _traffic.History;
        // Month and lifetime totals appear only when history is available; otherwise they reset to
        // dashes and the default month label.
        if (history?.IsAvailable == true)
        {
            MonthDirectText.Text = FormatTotal(history.Month.DirectUploadedBytes, history.Month.DirectDownloadedBytes);
            MonthProxyText.Text = FormatTotal(history.Month.ProxyUploadedBytes, history.Month.ProxyDownloadedBytes);
            MonthTotalText.Text = FormatTotal(history.Month.DirectUploadedBytes, history.Month.DirectDownloadedBytes,
                history.Month.ProxyUploadedBytes, history.Month.ProxyDownloadedBytes);
            LifetimeDirectText.Text = FormatTotal(history.Lifetime.DirectUploadedBytes, history.Lifetime.DirectDownloadedBytes);
            LifetimeProxyText.Text = FormatTotal(history.Lifetime.ProxyUploadedBytes, history.Lifetime.ProxyDownloadedBytes);
            LifetimeTotalText.Text = FormatTotal(history.Lifetime.DirectUploadedBytes, history.Lifetime.DirectDownloadedBytes,
                history.Lifetime.ProxyUploadedBytes, history.Lifetime.ProxyDownloadedBytes);
            MonthLabel.ToolTip = history.MonthKey;
            MonthLabel.Text = history.MonthKey;
        }
        else
        {
            MonthDirectText.Text = MonthProxyText.Text = MonthTotalText.Text = "—";
            LifetimeDirectText.Text = LifetimeProxyText.Text = LifetimeTotalText.Text = "—";
            MonthLabel.ToolTip = null;
            MonthLabel.Text = "月流量";
        }
    }

    private static string FormatRate(double bytes, bool available)
    {
        // Negative, infinite or NaN rates, or rates marked unavailable, display as a dash.
        if (!available || !double.IsFinite(bytes) || bytes < 0) return "—";
        return FormatBytes(bytes) + "/s";
    }

    /// <summary>
    /// Any negative counter turns the whole total into a dash. The counters are summed as doubles
    /// before formatting, so 1536 and 512 give 2048, shown as "2 KB".
    /// </summary>
    private static string FormatTotal(params long[] counters)
    {
        if (counters.Any(value => value < 0)) return "—";
        return FormatBytes(counters.Sum(value => (double)value)); // sum in bytes, never add formatted strings
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TB: 1536 gives "1.5 KB" and 500 gives "500 B". Bytes
    /// show no decimals, larger units show one, always with an invariant decimal point.
    /// </summary>
    internal static string FormatBytes(double bytes)
    {
        if (!double.IsFinite(bytes) || bytes < 0) return "—";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unit = 0;
        while (bytes >= 1024 && unit < units.Length - 1) { bytes /= 1024; unit++; }
        return bytes.ToString(unit == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
    }

    private void Session_LogReceived(string message) => OnUi(() =>
    {
        // Retention is a memory bound, not a substitute for redaction. Clean each 2 KiB
        // fragment before it can populate either the panel or the next alert snapshot.
        var cleaned = LogPresentation.Clean(message);
        // Entries longer than 2048 characters are cut, and the oldest are dropped beyond 150.
        _recentLogs.Enqueue(cleaned.Length <= 2048 ? cleaned : cleaned[..2048]);
        while (_recentLogs.Count > 150) _recentLogs.Dequeue();
        // LogAlertPolicy decides from the cleaned text and elapsed time whether this line raises a
        // visible error.
        if (_logAlerts.ShouldShowError(cleaned, _logClock.Elapsed))
            ShowFeedback("连接处理出现错误：" + cleaned, true);
    });
    private void Session_StateChanged() => OnUi(() =>
    {
        var running = IsRunning;
        // A drop that happens while busy comes from a user action such as disconnecting, so only
        // drops outside a busy operation are reported.
        if (_wasRunning && !running && !_busy) ShowFeedback("连接已中断，请重新连接；若反复发生，请联系管理员。", true);
        // A completed or interrupted run is a new alert cycle. Drop old diagnostic lines rather
        // than letting startup probes from the previous attempt suppress errors in the next one.
        if (_wasRunning != running) _logAlerts.Reset();
        _wasRunning = running;
        UpdateState();
    });

    private void OnUi(Action action)
    {
        // The runtime can land its final updates while the window is hiding or shutting down.
        // Never enqueue into a stopping dispatcher; failed shutdown reopens the same window.
        if (_closing || Dispatcher.HasShutdownStarted) return;
        // Runs directly on the UI thread; from other threads it queues the action and checks
        // _closing again when it runs.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(() => { if (!_closing) action(); });
    }
    /// <summary>
    /// Every message is cleaned the same way as log lines, because exception text can reach it.
    /// </summary>
    private void ShowFeedback(string message, bool isError = true)
    {
        FeedbackBox.Visibility = Visibility.Visible;
        FeedbackBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FFF3E3" : "#EAF3F7"));
        FeedbackText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#845522" : "#3E647B"));
        FeedbackText.Text = LogPresentation.Clean(message);
        if (!_closing) FeedbackBox.BringIntoView();
    }

    /// <summary>
    /// Unless closing has been allowed, the close is cancelled: with a tray the window only hides,
    /// and without one the host is asked to exit, which eventually calls Close again with
    /// _allowClose set.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_previewMode || _allowClose) return;
        e.Cancel = true;
        if (_closing) return;
        if (_trayAvailable) Hide(); else ExitRequested?.Invoke();
    }

    internal async Task<bool> ExitAsync()
    {
        // Every caller shares one exit attempt. A failed or throwing attempt clears the cached task,
        // but only if no newer attempt replaced it, so a retry runs the whole shutdown again
        // instead of getting the old false or exception.
        var pending = _exitTask ??= ExitCoreAsync();
        var exited = false;
        try { exited = await pending; }
        finally { if (!exited && _exitTask == pending) _exitTask = null; }
        return exited;
    }

    private async Task<bool> ExitCoreAsync()
    {
        // _closing is set first so OnUi, handlers and RunBusyAsync stop acting, then pending
        // network work is cancelled.
        _closing = true;
        _lifetimeCancellation?.Cancel(); _enrollmentCancellation?.Cancel(); UpdateState();
        try
        {
            var enrollment = _enrollmentTask;
            // The pending enrollment is awaited so the client is not disposed mid-request; its
            // cancellation exception is expected and ignored.
            if (enrollment is not null) try { await enrollment; } catch { }
            if (_session is not null) await _session.DisposeAsync();
        }
        catch
        {
            // Core cleanup failed; do not null the session or allow process halt. Restore the
            // tray UI so the user can retry Exit instead of lingering VPN with no visible path.
            _closing = false;
            if (!_previewMode) { Show(); Activate(); }
            ShowFeedback("退出未完成：无法停止本程序核心。请重试托盘退出；未操作其他 VPN。", true);
            UpdateState();
            return false;
        }
        // Handlers are detached only after the session is disposed, so its final events are still
        // filtered by the _closing check in OnUi.
        if (_session is not null)
        {
            _session.LogReceived -= Session_LogReceived;
            _session.StateChanged -= Session_StateChanged;
            _session.TrafficUpdated -= Session_TrafficUpdated;
        }
        _enrollmentClient?.Dispose();
        _lifetimeCancellation?.Dispose();
        // Closing is allowed only after successful cleanup, so Window_Closing lets this Close
        // through.
        _allowClose = true;
        Close();
        return true;
    }
}
