/*
 * Keeps one device's lifetime traffic totals and its current month's totals in a JSON file under a
 * local absolute directory, behind a named mutex that all processes in the logon session share for
 * that file. Record turns a session's absolute counters into a delta against the counters last
 * stored for the same session id, adds that delta to both totals and rewrites the file atomically,
 * while Load only reads. Months are UTC+8 calendar months, and a clock that falls before the
 * stored month throws instead of overwriting. Every total must be non-negative, and its four
 * fields must sum within a long.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TeamTunnel.Runtime;

public sealed partial class TrafficHistoryStore
{
    private const int MaximumFileBytes = 64 * 1024;
    /// <summary>
    /// Months roll over at midnight UTC+8, so a reading at 20:00 UTC on a month's last day already
    /// falls under the next month's key.
    /// </summary>
    private static readonly TimeSpan MonthOffset = TimeSpan.FromHours(8);
    private readonly string deviceId;
    private readonly string path;
    private readonly string mutexName;

    public TrafficHistoryStore(string dataDirectory, string deviceId)
    {
        // The device id is checked before the directory, and only canonical GUID text can reach
        // the file name built below.
        this.deviceId = CanonicalGuid(deviceId, nameof(deviceId));
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Relative paths and paths starting with two backslashes, such as UNC or device paths, are
        // rejected so the file stays in a local absolute directory.
        if (!Path.IsPathFullyQualified(dataDirectory) ||
            dataDirectory.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("流量历史必须保存在本机绝对目录。", nameof(dataDirectory));
        path = Path.Combine(Path.GetFullPath(dataDirectory), "traffic-v1-" + deviceId + ".json");
        // The name is hashed from the upper-cased full path, so store instances for the same file
        // share one lock even if the path's letter case differs. Hex output keeps backslashes out
        // of the name, and the Local\ prefix limits the mutex to the current logon session.
        var mutexHash = SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
        mutexName = @"Local\TeamTunnel.TrafficHistory." + Convert.ToHexString(mutexHash);
    }

    public TrafficHistorySnapshot Load(DateTimeOffset now)
    {
        // Reading takes the same mutex as Record, so a load never overlaps a read-modify-write.
        return Locked(() => Snapshot(Read(now), now));
    }

    public TrafficHistorySnapshot Record(
        string sessionId,
        TrafficTotals absoluteSessionCounters,
        DateTimeOffset now)
    {
        // Arguments are validated before the lock is taken, so bad input never waits on the mutex.
        sessionId = CanonicalGuid(sessionId, nameof(sessionId));
        ValidateTotals(absoluteSessionCounters);
        return Locked(() =>
        {
            var stored = Read(now);
            var month = MonthKey(now);
            EnsureNotEarlierMonth(stored, month);
            // The stored counters serve as the baseline only when the session id matches; a new
            // session counts from zero. Example: stored 100 direct upload bytes and a reading of
            // 150 for the same session give a delta of 50, while 30 from another session gives 30.
            var baseline = string.Equals(stored.SessionId, sessionId, StringComparison.Ordinal)
                ? stored.SessionCounters
                : TrafficTotals.Zero;
            // Subtract rejects a negative delta, so counters that went backward within one session
            // throw before anything is written.
            var delta = Subtract(absoluteSessionCounters, baseline);
            // EnsureNotEarlierMonth guarantees a different stored month is an earlier one, so
            // month totals restart from the delta, while lifetime totals always accumulate.
            var next = stored with
            {
                MonthKey = month,
                Lifetime = Add(stored.Lifetime, delta),
                Month = Add(stored.MonthKey == month ? stored.Month : TrafficTotals.Zero, delta),
                SessionId = sessionId,
                SessionCounters = absoluteSessionCounters
            };
            PrivateFile.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(next), replace: true);
            return Snapshot(next, now);
        });
    }

    /// <summary>
    /// Waits up to 5 seconds for a fresh Mutex handle on each call. A timeout throws IOException,
    /// and the mutex is released only if it was acquired.
    /// </summary>
    private T Locked<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, mutexName);
        var owned = false;
        try
        {
            try
            {
                owned = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous holder exited without releasing it; the
                // wait still granted ownership, so the action proceeds.
                owned = true;
            }
            if (!owned)
                throw new IOException("流量历史正在被另一个窗口使用，请稍后重试。");
            return action();
        }
        finally
        {
            // Releasing a mutex this thread does not own would throw, hence the guard.
            if (owned) mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// A fresh history: schema 1, tracking starting now in UTC, the current month, zero totals and
    /// no session.
    /// </summary>
    private StoredHistory Empty(DateTimeOffset now)
    {
        return new StoredHistory(
            1,
            deviceId,
            now.ToUniversalTime(),
            MonthKey(now),
            TrafficTotals.Zero,
            TrafficTotals.Zero,
            null,
            TrafficTotals.Zero);
    }

    /// <summary>
    /// Reports zero month totals when the stored month is not the current one, without writing
    /// anything.
    /// </summary>
    private static TrafficHistorySnapshot Snapshot(StoredHistory stored, DateTimeOffset now)
    {
        var month = MonthKey(now);
        EnsureNotEarlierMonth(stored, month);
        return new TrafficHistorySnapshot(
            stored.Lifetime,
            string.Equals(stored.MonthKey, month, StringComparison.Ordinal)
                ? stored.Month
                : TrafficTotals.Zero,
            month,
            stored.TrackingStartedAt,
            true);
    }

    private static void EnsureNotEarlierMonth(StoredHistory stored, string month)
    {
        // Ordinal comparison orders months correctly because "yyyy-MM" is fixed width, so text
        // order matches date order.
        if (string.CompareOrdinal(month, stored.MonthKey) < 0)
            throw new InvalidDataException("系统时间早于已记录的流量月份，原文件已保留。");
    }

    private static string MonthKey(DateTimeOffset now)
    {
        // The invariant culture keeps the key in Gregorian digits regardless of the user's locale.
        return now.ToOffset(MonthOffset).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    internal static string CanonicalGuid(string value, string name)
    {
        // Only the lowercase hyphenated "D" form passes: the round-trip comparison rejects
        // uppercase hex, which TryParseExact accepts, and the all-zero GUID is refused. The input
        // is returned unchanged.
        if (!Guid.TryParseExact(value, "D", out var guid) ||
            guid == Guid.Empty ||
            !string.Equals(guid.ToString("D"), value, StringComparison.Ordinal))
            throw new ArgumentException("设备及会话标识必须是规范 GUID。", name);
        return value;
    }

    private static void ValidateTotals(TrafficTotals totals)
    {
        ArgumentNullException.ThrowIfNull(totals);
        if (totals.DirectUploadedBytes < 0 || totals.DirectDownloadedBytes < 0 ||
            totals.ProxyUploadedBytes < 0 || totals.ProxyDownloadedBytes < 0)
            throw new InvalidDataException("流量计数不能为负数。");
        // The checked sum throws OverflowException when the four fields together exceed
        // long.MaxValue; the sum itself is discarded.
        _ = checked(totals.DirectUploadedBytes + totals.DirectDownloadedBytes +
            totals.ProxyUploadedBytes + totals.ProxyDownloadedBytes);
    }

    private static TrafficTotals Subtract(TrafficTotals value, TrafficTotals baseline)
    {
        var result = new TrafficTotals(
            value.DirectUploadedBytes - baseline.DirectUploadedBytes,
            value.DirectDownloadedBytes - baseline.DirectDownloadedBytes,
            value.ProxyUploadedBytes - baseline.ProxyUploadedBytes,
            value.ProxyDownloadedBytes - baseline.ProxyDownloadedBytes);
        ValidateTotals(result);
        return result;
    }

    private static TrafficTotals Add(TrafficTotals value, TrafficTotals delta)
    {
        // Each addition is checked for overflow, and ValidateTotals then checks that the combined
        // sum also fits.
        var result = checked(new TrafficTotals(
            value.DirectUploadedBytes + delta.DirectUploadedBytes,
            value.DirectDownloadedBytes + delta.DirectDownloadedBytes,
            value.ProxyUploadedBytes + delta.ProxyUploadedBytes,
            value.ProxyDownloadedBytes + delta.ProxyDownloadedBytes));
        ValidateTotals(result);
        return result;
    }

    private static TrafficTotals ReadTotals(JsonElement value)
    {
        RequireProperties(
            value,
            "DirectUploadedBytes",
            "DirectDownloadedBytes",
            "ProxyUploadedBytes",
            "ProxyDownloadedBytes");
        // RequireProperties has already ensured exactly these four names, so each GetProperty
        // finds its field.
        var result = new TrafficTotals(
            value.GetProperty("DirectUploadedBytes").GetInt64(),
            value.GetProperty("DirectDownloadedBytes").GetInt64(),
            value.GetProperty("ProxyUploadedBytes").GetInt64(),
            value.GetProperty("ProxyDownloadedBytes").GetInt64());
        ValidateTotals(result);
        return result;
    }

    /// <summary>
    /// The element must be an object carrying each expected name exactly once, matched
    /// case-sensitively. An unknown or repeated name fails at that item, and a missing one fails
    /// after the loop.
    /// </summary>
    private static void RequireProperties(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("流量历史对象无效，原文件已保留。");
        var remaining = new HashSet<string>(expected, StringComparer.Ordinal);
        foreach (var item in value.EnumerateObject())
        {
            if (!remaining.Remove(item.Name))
                throw new InvalidDataException("流量历史含未知或重复字段，原文件已保留。");
        }
        if (remaining.Count != 0)
            throw new InvalidDataException("流量历史缺少字段，原文件已保留。");
    }

    /// <summary>
    /// SessionCounters holds the last absolute counters reported under SessionId and is the
    /// baseline for the next delta.
    /// </summary>
    private sealed record StoredHistory(
        int SchemaVersion,
        string DeviceId,
        DateTimeOffset TrackingStartedAt,
        string MonthKey,
        TrafficTotals Lifetime,
        TrafficTotals Month,
        string? SessionId,
        TrafficTotals SessionCounters);
}
