/*
 * Launches a prebuilt stub project through the dotnet host, reads its console output until the
 * ASP.NET Core startup line reports the bound address, and exposes that address to the test.
 * Disposing kills the whole process tree. The repository root is found once by walking up from the
 * test binaries to the solution file.
 */
using System.Diagnostics;
using System.Reflection;

namespace TeamTunnel.Tests;

/// <summary>Runs a stand-in from stubs/ as its own process, as a user would start it.</summary>
internal sealed class StubProcess : IDisposable
{
    internal static readonly string RepoRoot = FindRoot(AppContext.BaseDirectory);
    private readonly Process process;
    internal Uri Address { get; }

    private StubProcess(Process process, Uri address) { this.process = process; Address = address; }

    /// <summary>
    /// Takes the build configuration from the test assembly, so a Release test run starts
    /// stubs/&lt;name&gt;/bin/Release/net10.0/&lt;name&gt;.dll.
    /// </summary>
    internal static string Dll(string name) => Path.Combine(RepoRoot, "stubs", name, "bin",
        typeof(StubProcess).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration,
        "net10.0", name + ".dll");

    /// <summary>Starts an ASP.NET Core stand-in on a free loopback port and waits until it listens.</summary>
    internal static StubProcess StartWeb(string name, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 makes the OS pick a free port, and caller arguments go after the URL option.
        foreach (var argument in new[] { Dll(name), "--urls", "http://127.0.0.1:0" }.Concat(arguments))
            info.ArgumentList.Add(argument);
        var process = Process.Start(info)!;
        // Asynchronous continuations keep waiters off the output-reading thread.
        var listening = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) =>
        {
            var at = e.Data?.IndexOf("Now listening on: ", StringComparison.Ordinal) ?? -1;
            // 18 is the length of the marker, so the slice starts at the address itself.
            if (at >= 0) listening.TrySetResult(new Uri(e.Data![(at + 18)..].Trim()));
        };
        process.BeginOutputReadLine();
        // Kills the process tree before throwing, so a stuck stub does not outlive the test.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30))) { process.Kill(true); throw new TimeoutException(name + " did not start."); }
        return new StubProcess(process, listening.Task.Result);
    }

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
    }

    /// <summary>
    /// Trimming the trailing slash makes GetDirectoryName step up one level instead of returning
    /// the same directory.
    /// </summary>
    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "TeamTunnel.sln")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
