/*
 * Checks that the traffic history store adds up each session's growth into month and lifetime
 * totals, restarts the month at UTC+8 month boundaries, and persists to disk. Damaged files make
 * load and record throw and stay untouched. PrivateFile writes atomically, refuses to overwrite
 * unless asked, and leaves owner-only permissions.
 */
using TeamTunnel.Runtime;

namespace TeamTunnel.Tests;

public class TrafficHistoryTests
{
    /// <summary>
    /// Static, so every test in the class uses the same random device id.
    /// </summary>
    private static readonly string Device = Guid.NewGuid().ToString("D");

    [Fact]
    public void RecordThenLoadAcrossMonthsAndSessions()
    {
        using var directory = new TempDirectory();
        var store = new TrafficHistoryStore(directory.Path, Device);
        var september = DateTimeOffset.Parse("2026-09-30T10:00:00Z");
        Assert.Equal(TrafficTotals.Zero, store.Load(september).Lifetime);
        var first = Guid.NewGuid().ToString("D");
        store.Record(first, new TrafficTotals(10, 20, 30, 40), september);
        // The same session only adds its growth.
        var again = store.Record(first, new TrafficTotals(15, 20, 30, 40), september);
        // Only the growth of 5 is added, so the month reads 15, not 25.
        Assert.Equal(new TrafficTotals(15, 20, 30, 40), again.Month);
        // 17:00 UTC on the 30th is already October at UTC+8: the month restarts, lifetime goes on.
        var october = DateTimeOffset.Parse("2026-09-30T17:00:00Z");
        var second = store.Record(Guid.NewGuid().ToString("D"), new TrafficTotals(1, 1, 1, 1), october);
        // Lifetime is September's 15,20,30,40 plus October's 1,1,1,1.
        Assert.Equal(("2026-10", new TrafficTotals(1, 1, 1, 1), new TrafficTotals(16, 21, 31, 41)), (second.MonthKey, second.Month, second.Lifetime));
        // A new store instance reads only what was persisted to disk.
        var loaded = new TrafficHistoryStore(directory.Path, Device).Load(october);
        Assert.Equal(second.Lifetime, loaded.Lifetime);
        // Once the file has moved on to 2026-10, a query for September is refused.
        Assert.Throws<InvalidDataException>(() => store.Load(september));
    }

    [Theory]
    [InlineData("{", "[")]
    [InlineData("\"SchemaVersion\":1", "\"SchemaVersion\":2")]
    [InlineData("\"MonthKey\":\"2026-09\"", "\"MonthKey\":\"2026-9\"")]
    [InlineData("\"SessionId\":\"", "\"SessionId\":\"X")]
    public void DamagedFileIsRefusedAndKept(string find, string replace)
    {
        using var directory = new TempDirectory();
        var store = new TrafficHistoryStore(directory.Path, Device);
        var now = DateTimeOffset.Parse("2026-09-01T00:00:00Z");
        store.Record(Guid.NewGuid().ToString("D"), new TrafficTotals(1, 2, 3, 4), now);
        var file = Directory.GetFiles(directory.Path).Single();
        var text = File.ReadAllText(file);
        // Makes sure the replacement really changes the file.
        Assert.Contains(find, text);
        File.WriteAllText(file, text = text.Replace(find, replace));
        Assert.Throws<InvalidDataException>(() => store.Load(now));
        Assert.Throws<InvalidDataException>(() => store.Record(Guid.NewGuid().ToString("D"), TrafficTotals.Zero, now));
        // Neither failing call rewrote or removed the damaged file.
        Assert.Equal(text, File.ReadAllText(file));
    }

    [Fact]
    public void PrivateFileWithoutReplaceRefusesExistingFile()
    {
        using var directory = new TempDirectory();
        var path = Path.Combine(directory.Path, "a.json");
        PrivateFile.WriteAtomically(path, [1], replace: false);
        Assert.Throws<IOException>(() => PrivateFile.WriteAtomically(path, [2], replace: false));
        PrivateFile.WriteAtomically(path, [3], replace: true);
        Assert.Equal([3], File.ReadAllBytes(path));
        // A single file means no temporary file was left behind.
        Assert.Single(Directory.GetFiles(directory.Path));
        // Unix file modes exist only off Windows.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }
}
