/*
 * Tests BehaviorModel, ValuableTracker and VerifiedLoss directly with made-up incidents. Strikes
 * need losses on two or more items within sixty seconds and stop at two. Bands come from episodes,
 * items and loss in a longer window. The tracker sorts each loss by who held the item and by its
 * source. VerifiedLoss turns the value before and after a hit into a loss.
 */
using System.Linq;
using RentaLia;
using Xunit;

/// <summary>The rules behind strikes, bands and valuable damage.</summary>
public class ModelTests
{
    /// <summary>
    /// By default the incident is an eligible, host-verified loss by actor 2 while that actor holds
    /// the item.
    /// </summary>
    static Incident E(double at, int item, double loss, int actor = 2, bool eligible = true, string source = "host-verified", bool held = true) =>
        new Incident { At = at, Item = item, Loss = loss, Actor = actor, Name = "Alice", ItemName = "Item" + item, Eligible = eligible, DirectHolder = held, Source = source, Reason = "test" };

    [Fact]
    public void StrikesNeedTwoItemsAndTheThresholdWithinSixtySecondsAndStopAtTwo()
    {
        var m = new BehaviorModel();
        // The first two hits add up to 1800 but touch only item 1, so there is no strike yet.
        Assert.Null(m.Add(E(0, 1, 900))); Assert.Null(m.Add(E(1, 1, 900)));
        // Item 2 makes two items in the window, giving strike 1 at 900 + 900 + 100 = 1900.
        var first = m.Add(E(2, 2, 100));
        Assert.Equal(1, first.Number); Assert.Equal(1900, first.Loss); Assert.Equal(1, m.Events.Last().StrikeNumber);
        Assert.Equal("Monitoring flagged player", m.StrikeWindow(2, 2).Band);
        // After a strike the next one again needs two items: 3000 on item 1 alone gives nothing,
        // and item 2 then gives strike 2.
        Assert.Null(m.Add(E(3, 1, 3000)));
        Assert.Equal(2, m.Add(E(4, 2, 200)).Number);
        // No third strike arises, even from 9000.
        Assert.Null(m.Add(E(5, 3, 9000)));
        Assert.Equal("Manual review required", m.StrikeWindow(2, 5).Band); Assert.Equal(2, m.Strikes(2).Length);
    }

    [Fact]
    public void OldOutOfOrderAndIneligibleLossesNeverStrike()
    {
        var m = new BehaviorModel();
        // Losses 61 seconds apart fall outside the 60-second window.
        m.Add(E(0, 1, 900)); Assert.Null(m.Add(E(61, 2, 900)));
        // An incident earlier than the last one is stored but cannot strike.
        Assert.Null(m.Add(E(30, 3, 900))); Assert.Equal(3, m.Events.Count);
        // Ineligible, client-only, item 0, actor 0 and NaN losses never strike, yet all are
        // stored, making seven events.
        Assert.Null(m.Add(E(62, 4, 900, eligible: false))); Assert.Null(m.Add(E(63, 5, 900, source: "client-report-only"))); Assert.Null(m.Add(E(64, 0, 900)));
        Assert.Null(m.Add(E(65, 6, 900, actor: 0))); Assert.Null(m.Add(E(66, 7, double.NaN)));
        // Only the eligible in-order 900 at 61 counts in the window ending at 66.
        Assert.Equal(900, m.StrikeWindow(2, 66).Loss);
        Assert.Equal(7, m.Events.Count);
    }

    [Fact]
    public void ClearStrikesStartsThePlayerOver()
    {
        var m = new BehaviorModel();
        m.Add(E(0, 1, 600)); m.Add(E(1, 2, 600)); Assert.Single(m.Strikes(2));
        m.ClearStrikes(2);
        Assert.Empty(m.Strikes(2)); Assert.Equal(0, m.StrikeWindow(2, 1).Loss);
        // After ClearStrikes, numbering restarts at 1, and a strike again needs a second item.
        Assert.Null(m.Add(E(2, 1, 600))); Assert.Equal(1, m.Add(E(3, 2, 600)).Number);
    }

    [Fact]
    public void BandsCountEpisodesItemsAndLossInTheWindow()
    {
        var m = new BehaviorModel();
        m.Add(E(0, 1, 400)); m.Add(E(5, 2, 400)); m.Add(E(20, 1, 400));
        // The hits at 0 and 5 form one episode and the hit at 20 another, so there are two.
        Assert.Equal(2, m.Evaluate(2, 20).Episodes); Assert.Equal("Insufficient evidence", m.Evaluate(2, 20).Band);
        m.Add(E(40, 2, 400));
        Assert.Equal("Watch pattern", m.Evaluate(2, 40).Band);
        m.Add(E(60, 3, 2000)); m.Add(E(80, 3, 1000));
        Assert.Equal("Review incidents", m.Evaluate(2, 80).Band);
        // At 381 the last loss lies more than 300 seconds back, so the band falls back.
        Assert.Equal("Insufficient evidence", m.Evaluate(2, 80 + 301).Band);
        m.Reset(); Assert.Empty(m.Events); Assert.Empty(m.Valuables.Players);
    }

    [Fact]
    public void ValuableTrackerSplitsHeldTentativeUnassignedAndReportedLoss()
    {
        var v = new ValuableTracker();
        v.Observe(E(1, 1, 500)); v.Observe(E(2, 1, 100)); v.Observe(E(3, 2, 50));
        // Item 3 is hit while not held and item 4 has no actor. These are the tentative and the
        // unassigned losses.
        v.Observe(E(4, 3, 200, held: false)); v.Observe(E(5, 4, 300, actor: 0, held: false));
        v.Observe(E(6, 5, 700, source: "client-report-only")); v.Observe(E(7, 6, 900, source: "other"));
        var p = v.Player(2);
        // Held loss is 500 + 100 + 50 = 650 over three hits. The 700 client report counts only as
        // a report, and the unknown source other is ignored.
        Assert.Equal(650, p.HeldLoss); Assert.Equal(3, p.Hits); Assert.Equal(200, p.TentativeLoss); Assert.Equal(700, p.UnverifiedReports);
        Assert.Equal(600, p.Items[1].Loss); Assert.Equal(2, p.Items[1].Hits); Assert.Equal(2, p.Items.Count);
        // The last-loss fields follow held hits only, so the tentative hit at 4 does not replace
        // the one at 3.
        Assert.Equal(50, p.LastLoss); Assert.Equal("Item2", p.LastItem); Assert.Equal(3, p.LastAt);
        // Observed verified loss is 650 + 200 + 300 = 1150. Unassigned loss is 200 + 300 = 500.
        Assert.Equal(1150, v.ObservedVerifiedLoss); Assert.Equal(500, v.UnassignedVerifiedLoss);
        Assert.Null(v.Player(0)); Assert.Single(v.Players);
        v.Reset(); Assert.Null(v.Player(2)); Assert.Equal(0, v.ObservedVerifiedLoss);
    }

    [Fact]
    public void VerifiedLossIsTheObservedDecreaseUpToTheReportOrTheWholeValueWhenDestroyed()
    {
        // The loss is the observed decrease capped by the reported amount. Here the decrease of
        // 300 is below the report of 500.
        Assert.Equal(300, VerifiedLoss.Calculate(1000, 700, 500, false));
        Assert.Equal(200, VerifiedLoss.Calculate(1000, 700, 200, false));
        Assert.Equal(0, VerifiedLoss.Calculate(1000, 1200, 200, false));
        // A destroyed item loses its whole value, whatever was reported.
        Assert.Equal(1000, VerifiedLoss.Calculate(1000, 0, 200, true));
        Assert.Equal(0, VerifiedLoss.Calculate(double.NaN, 0, 200, true));
        Assert.Equal(0, VerifiedLoss.Calculate(1000, double.NaN, 200, false));
    }
}
