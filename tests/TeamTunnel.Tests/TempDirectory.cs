/*
 * Gives each test its own fresh, uniquely named temp directory and deletes it recursively on
 * dispose.
 */
namespace TeamTunnel.Tests;

internal sealed class TempDirectory : IDisposable
{
    internal string Path { get; } = Directory.CreateTempSubdirectory("teamtunnel-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}
