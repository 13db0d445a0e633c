using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using TeamTunnel.Core;
using TeamTunnel.Runtime;

namespace TeamTunnel.Tests;

public class ClientSessionTests
{
    private static string StandInCore => StubProcess.Dll("sing-box")[..^4] + (OperatingSystem.IsWindows() ? ".exe" : "");

    [Fact]
    public async Task StartRunsTheCoreRelaysAndCountsThenStops()
    {
        using var directory = new TempDirectory();
        await using var session = new ClientSession(directory.Path, StandInCore);
        var logs = new ConcurrentQueue<string>();
        var stateChanges = 0;
        session.LogReceived += logs.Enqueue;
        session.StateChanged += () => Interlocked.Increment(ref stateChanges);
        var profile = CoreTests.Profile("a");
        profile.ProxyPort = ClientSession.FreeLoopbackPort();
        await session.StartAsync(profile, "secret", default);
        Assert.True(session.IsRunning);
        Assert.Contains(logs, line => line.StartsWith("INFO") && line.Contains("started"));

        // Bytes through the mixed port's CONNECT relay to a loopback echo count as direct.
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoed = Task.Run(async () =>
        {
            using var peer = await echo.AcceptTcpClientAsync();
            var buffer = new byte[1000];
            await peer.GetStream().ReadExactlyAsync(buffer);
            await peer.GetStream().WriteAsync(buffer);
        });
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, profile.ProxyPort);
            var stream = client.GetStream();
            var port = ((IPEndPoint)echo.LocalEndpoint).Port;
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{port} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n"));
            var reply = new byte[39];
            await stream.ReadExactlyAsync(reply);
            Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(reply));
            await stream.WriteAsync(new byte[1000]);
            await stream.ReadExactlyAsync(new byte[1000]);
            // Waiting for the echo peer makes sure both 1000-byte transfers have passed the relay
            // before the counters are read.
            await echoed;
        }
        echo.Stop();
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(directory.Path, "core-config.json")))!;
        // The session writes core-config.json into its directory, and the stats port is the part
        // after the colon in the v2ray_api listen address.
        var statsPort = int.Parse(((string)config["experimental"]!["v2ray_api"]!["listen"]!).Split(':')[1]);
        using var stats = new RoutedTrafficClient(statsPort, new SocketsHttpHandler());
        var counters = await stats.ReadAsync();
        Assert.Equal(new TrafficCounters(1000, 1000), counters.Direct);
        Assert.Equal(new TrafficCounters(0, 0), counters.Proxy);

        var before = stateChanges;
        await session.StopAsync();
        Assert.False(session.IsRunning);
        Assert.True(stateChanges > before);
    }

    [Fact]
    public async Task CoreThatExitsAtOnceLeavesSessionStopped()
    {
        using var directory = new TempDirectory();
        // The core process ends immediately, so StartAsync must return with the session not
        // running instead of waiting forever.
        var session = new ClientSession(directory.Path, OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/false");
        await session.StartAsync(CoreTests.Profile("a"), "secret", default);
        Assert.False(session.IsRunning);
    }

    [Fact]
    public async Task CoreThatNeverOpensItsStatsPortIsStoppedAfterTheWait()
    {
        using var directory = new TempDirectory();
        // The session runs "CORE run -c ...": with /bin/sh as the core, "run" is a script that prints and keeps running.
        File.WriteAllText(Path.Combine(directory.Path, "run"), "echo started\nexec sleep 60\n");
        var session = new ClientSession(directory.Path, "/bin/sh");
        var logs = new ConcurrentQueue<string>();
        session.LogReceived += logs.Enqueue;
        var start = session.StartAsync(CoreTests.Profile("a"), "secret", default);
        // The script sleeps for 60 seconds, so finishing within 25 seconds shows that the
        // session's own wait for the stats port ended the start.
        Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(25))));
        await start;
        Assert.False(session.IsRunning);
        // Contains on the queue needs a log entry equal to "started", so the script's output must
        // arrive as a line of its own.
        Assert.Contains("started", logs);
    }

    [Fact]
    public void ProfileRoundTripsAndDamagedFileThrowsAndStays()
    {
        using var directory = new TempDirectory();
        var session = new ClientSession(directory.Path, StandInCore);
        // When no profile file exists yet, the loaded profile has no exits.
        Assert.Empty(session.LoadProfile().Exits);
        var profile = CoreTests.Profile("a", "b");
        profile.SelectedExitId = "b";
        profile.AutomaticRouting = false;
        profile.ProxyDomains.Add("google.com");
        session.SaveProfile(profile);
        var loaded = session.LoadProfile();
        Assert.Equal(("b", false, "google.com", 2), (loaded.SelectedExitId, loaded.AutomaticRouting, loaded.ProxyDomains.Single(), loaded.Exits.Count));
        // SaveProfile validates first, and a profile with no exits and port 1 is refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => session.SaveProfile(new RoutingProfile { ProxyPort = 1 }));

        var file = Path.Combine(directory.Path, "profile.json");
        // One input is malformed JSON and the other parses but has an unknown schema version; both
        // must throw and leave the file byte for byte as written.
        foreach (var damage in new[] { "{", """{"SchemaVersion":9}""" })
        {
            File.WriteAllText(file, damage);
            Assert.ThrowsAny<Exception>(() => session.LoadProfile());
            Assert.Equal(damage, File.ReadAllText(file));
        }
    }

    [Fact]
    public void TrafficDeviceShowsHistoryWhileDisconnected()
    {
        using var directory = new TempDirectory();
        var session = new ClientSession(directory.Path, StandInCore);
        TrafficSnapshot? published = null;
        session.TrafficUpdated += snapshot => published = snapshot;
        // Setting a device publishes stored history at once, even though live traffic is
        // unavailable because no core runs.
        session.SetTrafficDevice(Guid.NewGuid().ToString("D"));
        Assert.True(published!.History!.IsAvailable);
        Assert.False(published.IsAvailable);
        session.SetTrafficDevice(null);
        // Clearing the device removes the history from the next snapshot.
        Assert.Null(published.History);
    }

    [Fact]
    public void AccumulatorGivesRatesAndKeepsTotalsWhenUnavailable()
    {
        var accumulator = new RoutedTrafficAccumulator();
        var first = accumulator.Update(new(new(1000, 0), new(0, 0)), TimeSpan.FromSeconds(1));
        // The first sample has nothing earlier to compare against, so its rate is 0, but it is
        // still available.
        Assert.Equal((0d, true), (first.UploadBytesPerSecond, first.IsAvailable));
        var second = accumulator.Update(new(new(5000, 100), new(2000, 0)), TimeSpan.FromSeconds(3));
        // Over 2 seconds direct upload rises from 1000 to 5000, giving 2000/s, proxy upload rises
        // from 0 to 2000, giving 1000/s, and download rises from 0 to 100 on direct only, giving
        // 50/s.
        Assert.Equal((2000d, 1000d, 50d), (second.Direct.UploadBytesPerSecond, second.Proxy.UploadBytesPerSecond, second.DownloadBytesPerSecond));
        var missing = accumulator.Unavailable();
        // Rates drop to 0 when unavailable, but totals stay: 5000 direct plus 2000 proxy gives
        // 7000 uploaded.
        Assert.Equal((false, false, 0d, 7000L, 5000L), (missing.IsAvailable, missing.Direct.IsAvailable, missing.UploadBytesPerSecond, missing.UploadedBytes, missing.Direct.UploadedBytes));
        // A restarted core counts from zero again: its bytes add to the totals, measured from the last good read.
        var restarted = accumulator.Update(new(new(1000, 0), new(0, 0)), TimeSpan.FromSeconds(4));
        // Direct upload falls from 5000 to 1000, which counts as a fresh 1000: the total becomes
        // 6000 and the rate over the 1 second since the 3-second read is 1000/s.
        Assert.Equal((true, 1000d, 6000L, 100L, 2000L), (restarted.IsAvailable, restarted.Direct.UploadBytesPerSecond, restarted.Direct.UploadedBytes, restarted.Direct.DownloadedBytes, restarted.Proxy.UploadedBytes));
        // From 1000 to 1500 over 1 second gives 500/s.
        Assert.Equal(500d, accumulator.Update(new(new(1500, 0), new(0, 0)), TimeSpan.FromSeconds(5)).Direct.UploadBytesPerSecond);
    }
}
