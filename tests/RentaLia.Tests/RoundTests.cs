/*
 * Tests HoldTracker, ObservationPolicy and RoundJournal directly. HoldTracker keeps open holds,
 * per-player summaries and a bounded list of recent holds. ObservationPolicy combines six flags.
 * RoundJournal gathers a round's incidents and players and, on Finish, builds a report once and
 * then freezes it.
 */
using System;
using System.Linq;
using RentaLia;
using Xunit;

/// <summary>The rules behind hold timers, when observation runs, and the round report.</summary>
public class RoundTests
{
    [Fact]
    public void HoldTrackerIgnoresRepeatsAndEarlyReleasesAndCountsOpenHolds()
    {
        var h = new HoldTracker();
        // A repeat pickup of the same item, actor 0 and item 0 are all ignored, so one hold
        // starting at 0 remains.
        h.PickUp(2, 10, "Alice", "Vase", 0); h.PickUp(2, 10, "Alice", "Vase", 5); h.PickUp(0, 11, "Nobody", "Clock", 0); h.PickUp(2, 0, "Alice", "None", 0);
        Assert.Single(h.Active); Assert.Equal(0, h.Active[0].PickedAt);
        // A release time before the pickup is ignored.
        h.Release(2, 10, -1, "Released"); Assert.Single(h.Active);
        h.Release(2, 10, 10, "Released"); h.PickUp(2, 11, "Alice", "Clock", 20);
        var s = h.Summaries(24).Single();
        // The open Clock hold started at 20 and counts up to 24 for 4 seconds, so the total is 10
        // + 4 = 14. The longest stays the completed 10.
        Assert.Equal(2, s.Pickups); Assert.Equal(1, s.Completed); Assert.Equal(14, s.Seconds); Assert.Equal(10, s.Longest);
        // A finished hold reports its own length, whatever time is passed in.
        Assert.Equal("Released", h.Recent[0].EndReason); Assert.Equal(10, h.Recent[0].Duration(99));
        for (int i = 0; i < 70; i++) { h.PickUp(3, 100 + i, "Bob", "X", i); h.Release(3, 100 + i, i + 1, "r" + i); }
        // After 70 releases only the newest 64 remain, with the latest first.
        Assert.Equal(64, h.Recent.Length); Assert.Equal("r69", h.Recent[0].EndReason);
        h.Reset(); Assert.Empty(h.Active); Assert.Empty(h.Summaries(0));
    }

    [Fact]
    public void ObservationNeedsEveryConditionAndClientsOnlyWhenAllowed()
    {
        // The first four flags must all be true, and at least one of the last two.
        Assert.True(ObservationPolicy.Allows(true, true, true, true, true, false));
        Assert.True(ObservationPolicy.Allows(true, true, true, true, false, true));
        Assert.False(ObservationPolicy.Allows(true, true, true, true, false, false));
        Assert.False(ObservationPolicy.Allows(true, true, true, false, true, true));
        Assert.False(ObservationPolicy.Allows(false, true, true, true, true, true));
    }

    [Fact]
    public void RoundJournalCountsVerifiedEligibleLossAndClampsStrikes()
    {
        var j = new RoundJournal(3, "id", "session", 100, DateTime.UtcNow, true);
        j.Player(2, "Alice", "76561198000000011"); j.Player(3, "Bob", "bad-id");
        j.Observe(new Incident { At = 110, Actor = 2, Name = "Alice", Item = 1, ItemName = "Vase", Loss = 600, Eligible = true, DirectHolder = true, Source = "host-verified" });
        j.Observe(new Incident { At = 111, Actor = 2, Loss = 900, Eligible = true, Source = "client-report-only" });
        // The strike number 3 is clamped to 2 in the report. The given Strike supplies the history
        // entry.
        j.Observe(new Incident { At = 112, Actor = 3, Name = "Bob", Item = 2, ItemName = "Clock", Loss = 800, Eligible = true, DirectHolder = true, Source = "client-verified", StrikeNumber = 3 }, new Strike { Loss = 4321, Reason = "awarded" });
        j.Observe(new Incident { At = 113, Actor = 0, Loss = 50, Source = "host-verified" });
        var holds = new HoldTracker(); holds.PickUp(4, 9, "Cy", "Lamp", 105);
        // The end time of 90 is before the start time of 100, so the report ends at 100.
        var report = j.Finish(90, DateTime.UtcNow, "Native round phase: Result", true, holds);
        // Verified loss is 600 + 800 + 50 = 1450. The 900 client report is left out, and the
        // actor-0 50 is unassigned.
        Assert.Equal(100, report.EndedAt); Assert.Equal(1450, report.VerifiedLoss); Assert.Equal(50, report.UnassignedLoss);
        // Bob with 800 comes before Alice with 600, and then Cy, who only has an open hold.
        Assert.Equal(new[] { 3, 2, 4 }, report.Players.Select(p => p.Actor));
        var bob = report.Players[0]; var alice = report.Players[1];
        // An invalid Steam id becomes empty.
        Assert.Equal(2, bob.Strikes); Assert.Equal(4321, bob.StrikeHistory.Single().Loss); Assert.Equal("awarded", bob.StrikeHistory[0].Reason); Assert.Equal("", bob.SteamId);
        Assert.Equal(600, alice.EligibleLoss); Assert.Equal(900, alice.Reports); Assert.Equal("76561198000000011", alice.SteamId);
        Assert.Equal(1, report.Players[2].Pickups);
        Assert.Contains("Decision: manual review requested. No automatic action.", report.Text); Assert.Contains("Round-end snapshot / Native round phase: Result", report.Text);
        j.Observe(new Incident { At = 120, Actor = 2, Loss = 100, Source = "host-verified", DirectHolder = true });
        // A second Finish returns the same report, and the later incident changes nothing.
        Assert.Same(report, j.Finish(200, DateTime.UtcNow, "again", false, holds)); Assert.Equal(1450, report.VerifiedLoss);
    }
}
