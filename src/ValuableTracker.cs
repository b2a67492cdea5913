using System.Collections.Generic;

namespace RentaLia
{
  public sealed class ItemDamage
  {
    public int Item, Hits; public string Name = ""; public double Loss;
  }

  public sealed class PlayerDamage
  {
    public int Actor, Hits; public string Name = "", LastItem = "";
    public double HeldLoss, TentativeLoss, UnverifiedReports, LastLoss, LastAt;
    public readonly Dictionary<int, ItemDamage> Items = new Dictionary<int, ItemDamage>();
  }

  /// <remarks>Per-map valuable damage. Verified loss while a player is the direct holder is held loss; verified loss with no direct holder is unassigned, and a tentative actor's share is that player's tentative loss. Client reports are never verified loss.</remarks>
  public sealed class ValuableTracker
  {
    private readonly Dictionary<int, PlayerDamage> players = new Dictionary<int, PlayerDamage>();
    public double ObservedVerifiedLoss { get; private set; }
    public double UnassignedVerifiedLoss { get; private set; }
    public IEnumerable<PlayerDamage> Players => players.Values;
    public PlayerDamage Player(int actor) { PlayerDamage p; return players.TryGetValue(actor, out p) ? p : null; }

    public void Observe(Incident e)
    {
      if (e == null || !BehaviorModel.Finite(e.Loss) || e.Loss <= 0) return;
      bool verified = e.Source == "host-verified" || e.Source == "client-verified", held = verified && e.DirectHolder && e.Actor > 0;
      if (verified) ObservedVerifiedLoss += e.Loss;
      if (verified && !held) UnassignedVerifiedLoss += e.Loss;
      if (e.Actor <= 0 || (!verified && e.Source != "client-report-only")) return;
      PlayerDamage p;
      if (!players.TryGetValue(e.Actor, out p)) players[e.Actor] = p = new PlayerDamage { Actor = e.Actor };
      if (!string.IsNullOrEmpty(e.Name)) p.Name = BehaviorModel.Clean(e.Name);
      if (!verified) { p.UnverifiedReports += e.Loss; return; }
      if (!held) { p.TentativeLoss += e.Loss; return; }
      p.HeldLoss += e.Loss; p.Hits++; p.LastLoss = e.Loss; p.LastItem = e.ItemName; p.LastAt = e.At;
      ItemDamage item;
      if (!p.Items.TryGetValue(e.Item, out item)) p.Items[e.Item] = item = new ItemDamage { Item = e.Item, Name = e.ItemName };
      item.Loss += e.Loss; item.Hits++;
    }

    public void Reset()
    {
      players.Clear(); ObservedVerifiedLoss = 0; UnassignedVerifiedLoss = 0;
    }
  }

  /// <summary>The decrease of an item's value that the item itself shows, up to the reported loss. A destroyed object counts its full pre-hit value.</summary>
  public static class VerifiedLoss
  {
    public static double Calculate(double before, double after, double reported, bool destroyed)
    {
      if (!BehaviorModel.Finite(before) || before <= 0) return 0;
      if (destroyed) return before;
      if (!BehaviorModel.Finite(after) || !BehaviorModel.Finite(reported)) return 0;
      return System.Math.Max(0, System.Math.Min(before - after, reported));
    }
  }
}
