using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TeamTunnel.Core;

namespace TeamTunnel.Runtime;

/// <summary>The saved profile, the running core and its traffic meters for one working directory.</summary>
public sealed class ClientSession : IAsyncDisposable
{
    private static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);
    private readonly string workingDirectory;
    private Process? process;
    private RoutedTrafficMonitor? monitor;
    private CancellationTokenSource? monitorCancellation;
    private Task? monitorTask;
    private TrafficHistoryStore? history;
    private string sessionId = "";

    public ClientSession(string workingDirectory, string corePath)
    {
        this.workingDirectory = workingDirectory;
        CorePath = corePath;
    }

    public string CorePath { get; }
    public bool IsRunning => process is { HasExited: false };
    public event Action<string>? LogReceived;
    public event Action? StateChanged;
    public event Action<TrafficSnapshot>? TrafficUpdated;
    private string ProfilePath => Path.Combine(workingDirectory, "profile.json");
    private string ConfigPath => Path.Combine(workingDirectory, "core-config.json");

    /// <summary>No file gives a new profile; a file that can't be read or validated throws and is left alone.</summary>
    public RoutingProfile LoadProfile()
    {
        if (!File.Exists(ProfilePath)) return new RoutingProfile();
        RoutingProfile? profile;
        try { profile = JsonSerializer.Deserialize<RoutingProfile>(File.ReadAllBytes(ProfilePath)); }
        catch (JsonException) { throw new InvalidDataException("本地配置文件已损坏。"); }
        ProfileValidator.Validate(profile ?? throw new InvalidDataException("本地配置文件为空。"), true);
        return profile;
    }

    public void SaveProfile(RoutingProfile profile)
    {
        ProfileValidator.Validate(profile, true);
        PrivateFile.WriteAtomically(ProfilePath, JsonSerializer.SerializeToUtf8Bytes(profile), replace: true);
    }

    /// <summary>Switches the history to this device (or none) and shows it at once, connected or not.</summary>
    public void SetTrafficDevice(string? deviceId)
    {
        try { history = deviceId is null ? null : new TrafficHistoryStore(workingDirectory, deviceId); }
        catch (ArgumentException) { history = null; }
        Publish(TrafficSnapshot.Unavailable);
    }

    public async Task StartAsync(RoutingProfile profile, string password, CancellationToken cancellationToken)
    {
        if (IsRunning) throw new InvalidOperationException("连接已在运行。");
        // A run that ended by itself still holds its monitor and process; one connection has one monitor.
        await StopAsync().ConfigureAwait(false);
        var statsPort = FreeLoopbackPort();
        var config = SingBoxConfig.Build(profile, password, statsPort);
        PrivateFile.WriteAtomically(ConfigPath, Encoding.UTF8.GetBytes(config.ToJsonString()), replace: true);
        var info = new ProcessStartInfo(CorePath)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in new[] { "run", "-c", ConfigPath, "-D", workingDirectory }) info.ArgumentList.Add(argument);
        var core = new Process { StartInfo = info, EnableRaisingEvents = true };
        core.OutputDataReceived += (_, e) => { if (e.Data is not null) LogReceived?.Invoke(e.Data); };
        core.ErrorDataReceived += (_, e) => { if (e.Data is not null) LogReceived?.Invoke(e.Data); };
        core.Exited += (_, _) => StateChanged?.Invoke();
        core.Start();
        process = core;
        core.BeginOutputReadLine();
        core.BeginErrorReadLine();
        StateChanged?.Invoke();
        try
        {
            if (!await WaitForStatsAsync(core, statsPort, cancellationToken).ConfigureAwait(false))
            {
                // Exited or still running without the port: stopping leaves IsRunning false, its last log lines delivered.
                await StopAsync().ConfigureAwait(false);
                return;
            }
        }
        catch (OperationCanceledException) { await StopAsync().ConfigureAwait(false); throw; }
        sessionId = Guid.NewGuid().ToString("D");
        monitorCancellation = new CancellationTokenSource();
        monitor = new RoutedTrafficMonitor(new RoutedTrafficClient(statsPort, core.Id), Publish);
        monitorTask = Task.Run(() => monitor.RunAsync(monitorCancellation.Token));
    }

    public async Task StopAsync()
    {
        if (monitor is not null)
        {
            monitorCancellation!.Cancel();
            // The monitor may already have ended on its own (no port owner check off Windows).
            try { await monitorTask!.ConfigureAwait(false); } catch (Exception) { }
            await monitor.CaptureFinalAsync().ConfigureAwait(false);
            monitor.Dispose();
            monitorCancellation.Dispose();
            monitor = null; monitorCancellation = null; monitorTask = null;
        }
        if (process is { } core)
        {
            if (!core.HasExited) core.Kill(entireProcessTree: true);
            using var wait = new CancellationTokenSource(StopWait);
            try { await core.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw new IOException("无法停止连接核心。"); }
            process = null;
            core.Dispose();
        }
        StateChanged?.Invoke();
    }

    /// <summary>Throws when the core can't be stopped, so the caller keeps a way to retry.</summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>True once the stats port accepts a connection; false when the core exits first or never opens it.</summary>
    private static async Task<bool> WaitForStatsAsync(Process core, int port, CancellationToken cancellationToken)
    {
        var waited = Stopwatch.StartNew();
        while (!core.HasExited && waited.Elapsed < StartupWait)
        {
            using var probe = new TcpClient();
            try
            {
                await probe.ConnectAsync(IPAddress.Loopback, port, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (SocketException) { }
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    private void Publish(TrafficSnapshot snapshot)
    {
        TrafficHistorySnapshot? recorded = null;
        if (history is { } store)
        {
            try
            {
                recorded = snapshot.IsAvailable && sessionId != ""
                    ? store.Record(sessionId, new TrafficTotals(snapshot.Direct.UploadedBytes, snapshot.Direct.DownloadedBytes,
                        snapshot.Proxy.UploadedBytes, snapshot.Proxy.DownloadedBytes), DateTimeOffset.Now)
                    : store.Load(DateTimeOffset.Now);
            }
            // A history failure only hides month and lifetime; live figures still go out.
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        TrafficUpdated?.Invoke(snapshot with { History = recorded });
    }

    internal static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
