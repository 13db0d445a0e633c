/*
 * Loads the stored traffic history for this device, or an empty history when no file exists. The
 * file is read whole into memory after a size check, then parsed as JSON into a StoredHistory. The
 * record is accepted only when its schema version is 1, its device id equals this store's
 * deviceId, and its month key has the yyyy-MM shape. Parse and shape errors are rethrown as
 * InvalidDataException, and nothing writes to or deletes the file on failure.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TeamTunnel.Runtime;

public sealed partial class TrafficHistoryStore
{
    /// <summary>
    /// No file is an empty history; anything not in the shape Record writes is InvalidDataException
    /// and the file is left as it is.
    /// </summary>
    private StoredHistory Read(DateTimeOffset now)
    {
        if (!File.Exists(path)) return Empty(now);
        byte[] bytes;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The length is checked before the buffer is allocated, so an oversized file is
            // refused without being loaded.
            if (stream.Length > MaximumFileBytes)
                throw new InvalidDataException("流量历史文件过大，原文件已保留。");
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
        }
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // All eight names are checked before any of them is read.
            RequireProperties(root, "SchemaVersion", "DeviceId", "TrackingStartedAt", "MonthKey",
                "Lifetime", "Month", "SessionId", "SessionCounters");
            var session = root.GetProperty("SessionId");
            var stored = new StoredHistory(
                root.GetProperty("SchemaVersion").GetInt32(),
                root.GetProperty("DeviceId").GetString()!,
                root.GetProperty("TrackingStartedAt").GetDateTimeOffset(),
                root.GetProperty("MonthKey").GetString()!,
                ReadTotals(root.GetProperty("Lifetime")),
                ReadTotals(root.GetProperty("Month")),
                session.ValueKind == JsonValueKind.Null ? null : CanonicalGuid(session.GetString()!, "SessionId"),
                ReadTotals(root.GetProperty("SessionCounters")));
            // The month key must be exactly four digits, a hyphen and two digits under the
            // invariant culture, so a one-digit month fails.
            if (stored.SchemaVersion != 1 || stored.DeviceId != deviceId ||
                !DateTime.TryParseExact(stored.MonthKey, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw new InvalidDataException("流量历史不属于此设备或版本不符，原文件已保留。");
            return stored;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
                                              or FormatException or ArgumentException)
        {
            throw new InvalidDataException("流量历史文件已损坏，原文件已保留。");
        }
    }
}
