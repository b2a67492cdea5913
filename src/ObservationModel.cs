/*
 * Collects one round's damage and strike observations per actor, joins them with hold timing at
 * the end and renders a plain-text review. RoundJournal sends each accepted incident to a
 * ValuableTracker for loss totals and, for positive actors, to a per-actor ReviewPlayer for
 * eligible loss and strike history. Finish runs once: it copies tracker and HoldTracker summaries
 * into the players, orders them, builds the text and freezes the journal, so later Player and
 * Observe calls do nothing. ObservationPolicy decides whether observation runs at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RentaLia
{
  public static class ObservationPolicy
  {
    public static bool Allows(bool ready, bool enabled, bool inRoom, bool inLevel, bool isHost, bool allowClients)
    {
      // Every flag must hold, and being host is needed only when clients are not allowed to
      // observe.
      return ready && enabled && inRoom && inLevel && (isHost || allowClients);
    }
  }

  public sealed class ReviewPlayer
  {
    public int Actor; public string Name = "", SteamId = "";
    public int Strikes, Hits, Pickups, CompletedHolds;
    public double HeldLoss, TentativeLoss, Reports, EligibleLoss, HoldSeconds, LongestHold;
    public ItemDamage[] Items = new ItemDamage[0];
    public readonly List<Strike> StrikeHistory = new List<Strike>();
    /// <summary>
    /// The strike count is shown against a fixed two, matching the cap applied in
    /// RoundJournal.Observe.
    /// </summary>
    public string Note() => "Observed round damage: $" + HeldLoss.ToString("N0") + " held loss, " + Items.Length + " items, " + Strikes + "/2 strikes. Eligible: $" + EligibleLoss.ToString("N0") + ". Cause/intent unproven; manual review.";
  }
  public sealed class RoundReport
  {
    public string Id = "", Session = "", EndReason = "", StartedUtc = "", EndedUtc = "", Mode = "", Text = "";
    public int Number; public double StartedAt, EndedAt, VerifiedLoss, UnassignedLoss;
    public ReviewPlayer[] Players = new ReviewPlayer[0]; public bool Complete;
  }

  public sealed class RoundJournal
  {
    private readonly ValuableTracker valuables = new ValuableTracker();
    private readonly Dictionary<int, ReviewPlayer> people = new Dictionary<int, ReviewPlayer>();
    /// <summary>
    /// Set by Finish; every mutator checks it, and a repeated Finish returns the same report object
    /// unchanged.
    /// </summary>
    private readonly RoundReport report; private bool finished;
    public RoundJournal(int number, string id, string session, double now, DateTime utc, bool host)
    {
      report = new RoundReport { Number = number, Id = id, Session = session, StartedAt = now, StartedUtc = utc.ToUniversalTime().ToString("u"), Mode = host ? "Host observations" : "Nonhost observations (may be incomplete)" };
    }
    /// <summary>
    /// Creates the entry on first sight. A non-empty name overwrites the stored one after cleaning,
    /// so the latest name wins, while an empty name keeps the old one.
    /// </summary>
    private ReviewPlayer Person(int actor, string name)
    {
      ReviewPlayer p;
      if (!people.TryGetValue(actor, out p)) people[actor] = p = new ReviewPlayer { Actor = actor };
      if (!string.IsNullOrEmpty(name)) p.Name = BehaviorModel.Clean(name);
      return p;
    }
    public void Player(int actor, string name, string steamId)
    {
      // Only a SteamID that passes PlayerHistory.ValidId is stored; an invalid one leaves any
      // earlier ID in place.
      if (finished || actor <= 0) return; var p = Person(actor, name); if (PlayerHistory.ValidId(steamId)) p.SteamId = steamId;
    }
    public void Observe(Incident e, Strike awarded = null)
    {
      // Rejects non-finite times or losses, non-positive losses and negative actors. Actor 0
      // passes this check, so its loss still reaches the tracker, but it stops below before any
      // player entry is made.
      if (finished || e == null || !BehaviorModel.Finite(e.At) || !BehaviorModel.Finite(e.Loss) || e.Loss <= 0 || e.Actor < 0) return;
      valuables.Observe(e);
      if (e.Actor <= 0) return;
      // Eligible loss counts only the two verified sources; a report-only incident adds nothing
      // here.
      var p = Person(e.Actor, e.Name); if (e.Eligible && (e.Source=="host-verified" || e.Source=="client-verified")) p.EligibleLoss += e.Loss;
      // Strikes only rise, so a lower or repeated strike number is ignored, and the stored count
      // is capped at 2. For example, StrikeNumber 3 against a player holding 1 sets Strikes to 2
      // and records strike 2. An awarded strike, when given, supplies the loss and reason in place
      // of the incident's.
      if (e.StrikeNumber > p.Strikes) { p.Strikes = Math.Min(2, e.StrikeNumber); p.StrikeHistory.Add(new Strike { Actor = e.Actor, Number = p.Strikes, At = e.At, Loss = awarded != null ? awarded.Loss : e.Loss, Reason = awarded?.Reason ?? e.Reason }); }
    }
    public RoundReport Finish(double now, DateTime utc, string reason, bool complete, HoldTracker holds)
    {
      if (finished) return report;
      // EndedAt never comes before StartedAt, so the observed-seconds figure cannot go negative.
      finished = true; report.EndedAt = Math.Max(report.StartedAt, now); report.EndedUtc = utc.ToUniversalTime().ToString("u");
      report.EndReason = reason; report.Complete = complete;
      report.VerifiedLoss = valuables.ObservedVerifiedLoss; report.UnassignedLoss = valuables.UnassignedVerifiedLoss;
      // Hold summaries are taken at now, so open holds count up to the snapshot; actors seen only
      // through pickups get an entry here.
      foreach (var h in holds.Summaries(now)) { var p = Person(h.Actor, h.Player); p.Pickups = h.Pickups; p.CompletedHolds = h.Completed; p.HoldSeconds = h.Seconds; p.LongestHold = h.Longest; }
      foreach (var d in valuables.Players) { var p = Person(d.Actor, d.Name); p.HeldLoss = d.HeldLoss; p.TentativeLoss = d.TentativeLoss; p.Reports = d.UnverifiedReports; p.Hits = d.Hits;
        // Items are copied into new ItemDamage objects, largest loss first.
        p.Items = d.Items.Values.OrderByDescending(i => i.Loss).Select(i => new ItemDamage { Item = i.Item, Name = i.Name, Loss = i.Loss, Hits = i.Hits }).ToArray(); }
      // Highest held loss comes first, and ties break by actor number so the order is stable.
      report.Players = people.Values.OrderByDescending(p => p.HeldLoss).ThenBy(p => p.Actor).ToArray();
      var sb = new StringBuilder(); sb.AppendLine("ROUND " + report.Number + " / FINAL DAMAGE REVIEW"); sb.AppendLine("Report ID: " + report.Id); sb.AppendLine(report.StartedUtc + " to " + report.EndedUtc + " / " + (report.EndedAt-report.StartedAt).ToString("F0") + " observed seconds"); sb.AppendLine(report.Mode + " / " + (complete?"Round-end snapshot":"Partial observation segment") + " / " + reason);
      sb.AppendLine("Coverage starts when this observer enables monitoring in a playable level; it may begin after the actual round start.");
      sb.AppendLine("Observed verified loss: $" + report.VerifiedLoss.ToString("N0") + "; unassigned/tentative: $" + report.UnassignedLoss.ToString("N0"));
      foreach (var p in report.Players)
      {
        sb.AppendLine(); sb.AppendLine(p.Name + " [actor " + p.Actor + "]"); sb.AppendLine(p.Note()); sb.AppendLine(p.Hits + " verified held-loss events; tentative: $" + p.TentativeLoss.ToString("N0") + "; unverified reports: $" + p.Reports.ToString("N0") + " (excluded)");
        foreach (var item in p.Items) sb.AppendLine("  " + item.Name + " [" + item.Item + "]: $" + item.Loss.ToString("N0") + " loss / " + item.Hits + " events");
        // Strike time is shown relative to the round start and floored at zero.
        foreach (var strike in p.StrikeHistory) sb.AppendLine("  Strike " + strike.Number + " at +" + Math.Max(0, strike.At - report.StartedAt).ToString("F0") + "s: " + strike.Reason);
        sb.AppendLine(p.Pickups+" observed pickups; " + p.CompletedHolds + " completed holds; " + p.HoldSeconds.ToString("F1") + " total hold-seconds; longest " + p.LongestHold.ToString("F1") + "s (includes open holds at snapshot)");
        // Two strikes change only the wording; no action is taken either way.
        sb.AppendLine(p.Strikes >= 2 ? "Decision: manual review requested. No automatic action." : "Decision: host review; no automatic action.");
      }
      sb.AppendLine("\nRules: first strike $1,000, second $5,000 cumulative eligible loss across at least two items in 60s (or configured thresholds). No automatic third strike, note, kick, or ban.\nHolding duration does not establish wrongdoing. No observed loss is not proof of safe behavior.");
      report.Text = sb.ToString(); return report;
    }
  }
}
