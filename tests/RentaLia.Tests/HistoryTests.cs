/*
 * Tests PlayerHistory against a real file in a unique temporary folder, which Dispose removes. The
 * facts check what Add accepts and how Summary derives a pattern. They check that Save and Load
 * round-trip records, that a bad or foreign file blocks all writing and is left untouched, and
 * that old, future and surplus rows are dropped.
 */
using System;
using System.IO;
using System.Linq;
using RentaLia;
using Xunit;

/// <summary>The rules behind the local player history file.</summary>
public class HistoryTests : IDisposable
{
    const string Id = "76561198000000011";
    readonly string path = Path.Combine(Path.GetTempPath(), "rentalia-history-" + Guid.NewGuid().ToString("N"), "player_history.tsv");
    /// <summary>
    /// The reason holds a tab so that the round trip proves the file escapes its own separator.
    /// </summary>
    static Incident E(int strike = 0, string source = "host-verified") => new Incident { Name = "Alice", ItemName = "Vase", Loss = 500, Source = source, Eligible = true, DirectHolder = true, StrikeNumber = strike, Reason = "tab\there" };
    public void Dispose() { try { Directory.Delete(Path.GetDirectoryName(path), true); } catch (IOException) { } }

    [Fact]
    public void OnlyProperSteamIdsCount()
    {
        Assert.True(PlayerHistory.ValidId(Id));
        // A 16-digit value, a different first digit, a trailing letter and null are all refused.
        Assert.False(PlayerHistory.ValidId("7656119800000001")); Assert.False(PlayerHistory.ValidId("86561198000000011")); Assert.False(PlayerHistory.ValidId("7656119800000001x")); Assert.False(PlayerHistory.ValidId(null));
    }

    [Fact]
    public void SavedHistoryLoadsBackAndPatternsNeedStrikesInTwoSessions()
    {
        var now = DateTime.UtcNow; var h = new PlayerHistory();
        Assert.False(h.Add("bad", "s1", E(), now)); Assert.False(h.Add(Id, "", E(), now)); Assert.False(h.Add(Id, "s1", E(source: "other"), now));
        // Three strikes in one session are not enough for a pattern. The client-report-only row
        // adds no strike.
        h.Add(Id, "s1", E(1), now); h.Add(Id, "s1", E(2), now); h.Add(Id, "s1", E(3), now); h.Add(Id, "s1", E(0, "client-report-only"), now);
        Assert.Equal("Insufficient pattern evidence", h.Summary(Id).Pattern);
        h.Add(Id, "s2", E(1), now); h.Save(path, now); Assert.False(h.Dirty);
        var loaded = new PlayerHistory(); loaded.Load(path, now);
        var s = loaded.Summary(Id);
        // Four of the five rows carry a strike (1, 2, 3, 1) across s1 and s2. The four held rows
        // give 4 × 500 = 2000, and the client-only row gives the 500 in reports.
        Assert.Equal(5, s.Events); Assert.Equal(4, s.Strikes); Assert.Equal(2, s.StrikeSessions); Assert.Equal(2000, s.HeldLoss); Assert.Equal(500, s.Reports);
        Assert.Equal("Repeated pattern: review context", s.Pattern); Assert.Equal("tab\there", loaded.Records.First().Reason);
        loaded.Forget(Id); Assert.True(loaded.Dirty); Assert.Empty(loaded.Profiles());
    }

    [Fact]
    public void ABadFileIsRejectedWholeAndNeverOverwritten()
    {
        var now = DateTime.UtcNow; var h = new PlayerHistory(); h.Add(Id, "s1", E(), now); h.Save(path, now);
        var good = File.ReadAllText(path);
        // Appends a copy of the first data row with its id set to 123. One bad row must fail the
        // whole load.
        File.WriteAllText(path, good + good.Split('\n')[1].Replace(Id, "123") + "\n");
        var loaded = new PlayerHistory();
        Assert.Throws<FormatException>(() => loaded.Load(path, now));
        Assert.False(loaded.Writable); Assert.False(loaded.Add(Id, "s1", E(), now));
        Assert.Throws<InvalidOperationException>(() => loaded.Save(path, now));
        File.WriteAllText(path, "OtherFormat\n"); Assert.Throws<FormatException>(() => new PlayerHistory().Load(path, now));
        Assert.Equal("OtherFormat\n", File.ReadAllText(path));
    }

    [Fact]
    public void OldAndFutureRowsArePrunedAndTheOldestGoPastCapacity()
    {
        var now = DateTime.UtcNow; var h = new PlayerHistory();
        h.Add(Id, "s1", E(), now.AddDays(-91)); h.Add(Id, "s1", E(), now.AddMinutes(10)); h.Add(Id, "s1", E(), now);
        h.Save(path, now);
        // Only the row at now survives. The one 91 days back and the one 10 minutes ahead are
        // pruned.
        var loaded = new PlayerHistory(); loaded.Load(path, now); Assert.Single(loaded.Records);
        var full = new PlayerHistory();
        // Adds Capacity + 1 rows, each one second older. The oldest is dropped, so the oldest row
        // kept is now minus (Capacity − 1) seconds.
        for (int i = 0; i <= PlayerHistory.Capacity; i++) full.Add(Id, "s1", E(), now.AddSeconds(-i));
        Assert.Equal(PlayerHistory.Capacity, full.Records.Count());
        Assert.Equal(now.AddSeconds(-(PlayerHistory.Capacity - 1)).Ticks, full.Records.Min(r => r.UtcTicks));
    }
}
