using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TeamTunnel.Runtime;

internal static class PrivateFile
{
    /// <summary>
    /// Writes a temp file beside the target, flushes it to disk and moves it into place, so a
    /// reader never sees half a file. Without replace an existing target is an IOException.
    /// </summary>
    internal static void WriteAtomically(string path, byte[] bytes, bool replace)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            if (OperatingSystem.IsWindows())
            {
                // Only the current Windows user keeps access; inherited entries are dropped.
                var security = new FileSecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
                    FileSystemRights.FullControl, AccessControlType.Allow));
                new FileInfo(temp).SetAccessControl(security);
            }
            File.Move(temp, fullPath, replace);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
    }
}
