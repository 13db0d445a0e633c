using System.IO;
using System.Text.Json;

namespace TeamTunnel.Runtime;

/// <summary>This device's id and access, kept in the working directory through PrivateFile.</summary>
public sealed class DeviceCredentialStore(string workingDirectory)
{
    private readonly string accessPath = Path.Combine(workingDirectory, "device-access.json");
    private readonly string idPath = Path.Combine(workingDirectory, "device-id");

    /// <summary>Null when nothing is saved; a file that can't be read back throws.</summary>
    public DeviceAccess? Load()
    {
        if (!File.Exists(accessPath)) return null;
        try { return EnrollmentClient.RequireComplete(JsonSerializer.Deserialize<DeviceAccess>(File.ReadAllBytes(accessPath), EnrollmentClient.Json)); }
        catch (JsonException) { throw new InvalidDataException("设备凭据文件已损坏。"); }
    }

    public void Save(DeviceAccess access) =>
        PrivateFile.WriteAtomically(accessPath, JsonSerializer.SerializeToUtf8Bytes(access, EnrollmentClient.Json), replace: true);

    /// <summary>Forgets the access; the device id stays, so the device keeps its identity.</summary>
    public void Clear() => File.Delete(accessPath);

    /// <summary>A canonical lowercase GUID, made once, as TrafficHistoryStore requires.</summary>
    public string GetOrCreateDeviceId()
    {
        if (!File.Exists(idPath))
            PrivateFile.WriteAtomically(idPath, System.Text.Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D")), replace: false);
        // The same check as the history store's, so a kept id always names a history.
        try { return TrafficHistoryStore.CanonicalGuid(File.ReadAllText(idPath), "deviceId"); }
        catch (ArgumentException) { throw new InvalidDataException("设备标识文件已损坏。"); }
    }
}
