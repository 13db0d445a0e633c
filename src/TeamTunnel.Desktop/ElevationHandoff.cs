/*
 * Hands the current window over to an elevated process through a per-user named pipe whose name
 * includes a random token. The owning side launches the child with the token and waits up to 30
 * seconds for it to connect and send 'R'; the child side uses JoinAsync and ReadyAsync.
 * CompleteExit writes 'C' so the child proceeds, then shuts this side down, while any earlier
 * failure disposes the pipe so the child's wait for 'C' fails.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace TeamTunnel.Desktop;

internal sealed class ElevationHandoff : IDisposable
{
    /// <summary>
    /// Lowercase 32-hex-digit GUID text; it makes the pipe name unique and is passed to the
    /// launched process.
    /// </summary>
    internal string Token { get; } = Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream pipe;
    private Process? child;
    private bool committed;
    private bool canceled;

    internal static string PipeName(
        string userId,
        string token,
        string applicationName = "TeamTunnel.Desktop.v1")
        => $"{SingleInstance.PipeName(userId, applicationName)}.elevate.{token}";

    internal ElevationHandoff(
        string userId,
        string applicationName = "TeamTunnel.Desktop.v1")
        => pipe = UserPipe.Create(PipeName(userId, Token, applicationName), userId);

    internal async Task PrepareAsync(Func<string, Process> launch, CancellationToken cancellation)
    {
        child = launch(Token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
            if (await UserPipe.ReadAsync(pipe, timeout.Token).ConfigureAwait(false) != 'R')
                throw new IOException("管理员窗口未完成准备，当前窗口保留。");
        }
        catch
        {
            Cancel();
            throw;
        }
    }

    internal void Commit()
    {
        pipe.WriteByte((byte)'C');
        committed = true;
    }

    internal void CompleteExit(Action shutdown, Action reopen)
    {
        // Once canceled, the pipe is already disposed, so committing is skipped and this side only
        // shuts down.
        if (canceled)
        {
            shutdown();
            return;
        }
        try { Commit(); }
        catch
        {
            Cancel();
            reopen();
            throw;
        }
        shutdown();
    }

    internal void Cancel()
    {
        // After 'C' is sent, the child is already proceeding, so the pipe stays open.
        if (committed) return;
        canceled = true;
        pipe.Dispose();
    }

    public void Dispose()
    {
        pipe.Dispose();
        child?.Dispose();
    }

    internal static Task<NamedPipeClientStream> JoinAsync(
        string userId,
        string token,
        CancellationToken cancellation,
        string applicationName = "TeamTunnel.Desktop.v1")
        => UserPipe.ConnectAsync(PipeName(userId, token, applicationName), userId, cancellation);

    internal static async Task ReadyAsync(NamedPipeClientStream pipe, CancellationToken cancellation)
    {
        await UserPipe.WriteAsync(pipe, 'R', cancellation).ConfigureAwait(false);
        if (await UserPipe.ReadAsync(pipe, cancellation).ConfigureAwait(false) != 'C')
            throw new IOException("管理员交接已取消，未连接。");
    }
}
