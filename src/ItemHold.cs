/*
 * Times how long each actor carries each item and rolls finished carries into per-actor totals.
 * PickUp opens a hold keyed by actor and item. Release closes that hold, adds its duration to the
 * actor's totals and keeps it in a queue of the latest 64 ended holds. Summaries merges those
 * closed totals with live time from still-open holds at a given moment, and Reset clears all three
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RentaLia
{
  /// <summary>One carry session of an item by one actor.</summary>
  public sealed class ItemHold
  {
    public int Actor;
    public string Player = "", Name = "", EndReason = "";
    public int Item;
    public double PickedAt, EndedAt; public bool Active;
    /// <summary>
    /// Open holds measure up to the caller's now and closed ones up to EndedAt; a negative span,
    /// such as picked at 10 with now at 8, yields 0.
    /// </summary>
    public double Duration(double now) => Math.Max(0d, (Active ? now : EndedAt) - PickedAt);
  }

  public sealed class HoldSummary
  {
    public int Actor, Pickups, Completed; public string Player = "";
    public double Seconds, Longest;
  }

  /// <remarks>Pure hold timer. Pick ups and releases are deterministic; no gameplay object references.</remarks>
  public sealed class HoldTracker
  {
    /// <summary>
    /// Keyed by the (actor, item) pair, so one actor can hold several items at once but never the
    /// same item twice.
    /// </summary>
    private readonly Dictionary<Tuple<int, int>, ItemHold> active = new Dictionary<Tuple<int, int>, ItemHold>();
    private readonly Dictionary<int, HoldSummary> totals = new Dictionary<int, HoldSummary>();
    private readonly Queue<ItemHold> ended = new Queue<ItemHold>();
    public ItemHold[] Active => active.Values.ToArray();
    /// <summary>
    /// The queue keeps the oldest hold at the front, so reversing it lists the latest release
    /// first.
    /// </summary>
    public ItemHold[] Recent => ended.Reverse().ToArray();

    public void PickUp(int actor, int item, string player, string name, double now)
    {
      if (actor <= 0 || item == 0 || !BehaviorModel.Finite(now)) return;
      // A second pickup of a pair that is already held is ignored, so Pickups counts only new
      // holds and the original PickedAt is kept.
      var k = Tuple.Create(actor, item); if (active.ContainsKey(k)) return;
      HoldSummary s;
      if (!totals.TryGetValue(actor, out s)) totals[actor] = s = new HoldSummary { Actor = actor };
      s.Player = player; s.Pickups++;
      active[k] = new ItemHold { Actor = actor, Item = item, Player = player, Name = name, PickedAt = now, Active = true };
    }

    public void Release(int actor, int item, double now, string reason)
    {
      var k = Tuple.Create(actor, item); ItemHold h;
      if (!BehaviorModel.Finite(now) || !active.TryGetValue(k, out h)) return;
      // A release stamped before the pickup is dropped and leaves the hold open.
      if (now < h.PickedAt) return;
      active.Remove(k); h.Active = false; h.EndedAt = now; h.EndReason = reason;
      // totals[actor] always exists here because PickUp creates the summary before it opens any
      // hold for that actor, and Reset clears both collections together.
      var s = totals[actor]; s.Completed++; s.Seconds += h.Duration(now); s.Longest = Math.Max(s.Longest, h.Duration(now));
      ended.Enqueue(h); while (ended.Count > 64) ended.Dequeue();
    }

    public HoldSummary[] Summaries(double now) => totals.Values.Select(t =>
    {
      // Open holds add their current duration to Seconds and compete for Longest, while the stored
      // totals stay unchanged; DefaultIfEmpty keeps Max from throwing when the actor has no open
      // hold.
      var live = active.Values.Where(h => h.Actor == t.Actor).Select(h => h.Duration(now)).ToArray();
      return new HoldSummary { Actor = t.Actor, Player = t.Player, Pickups = t.Pickups, Completed = t.Completed, Seconds = t.Seconds + live.Sum(), Longest = Math.Max(t.Longest, live.DefaultIfEmpty(0).Max()) };
    }).ToArray();

    public void Reset()
    {
      active.Clear(); ended.Clear(); totals.Clear();
    }
  }
}
