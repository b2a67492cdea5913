/*
 * Keeps a capped, time-limited list of loss records keyed by SteamID64 and stores it as a
 * versioned, tab-separated text file. Add accepts only valid, positive incidents from known
 * sources. Summary and Profiles aggregate the rows per ID, and Prune drops rows outside the
 * retention window and trims the list to capacity. A failed Load marks the store unwritable, so
 * Save refuses to overwrite the existing file. RosterSync replaces a seat map only after the whole
 * input validates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RentaLia
{
  /// <summary>One retained evidence row. Identity is SteamID64, never mutable display name or volatile Photon actor.</summary>
  public sealed class HistoryRecord
  {
    public long UtcTicks;
    public string SteamId = "", Session = "", Name = "", Source = "", Item = "", Reason = "";
    public double Loss;
    public bool Verified => Source == "host-verified" || Source == "client-verified";
    public bool Eligible, DirectHolder;
    public int Strike;
  }

  public sealed class HistorySummary
  {
    public string SteamId, Name;
    public long LastSeen;
    public double HeldLoss, Reports;
    public int Events, Strikes, Sessions, StrikeSessions;
    /// <summary>
    /// Needs at least three strikes spread over at least two sessions; many strikes within one
    /// session stay insufficient.
    /// </summary>
    public string Pattern => Strikes >= 3 && StrikeSessions >= 2 ? "Repeated pattern: review context" : "Insufficient pattern evidence";
  }

  /// <summary>Bounded lifetime observational store. Any read or validation failure preserves the original file.</summary>
  public sealed class PlayerHistory
  {
    public const int Capacity = 5000; public const int RetentionDays = 90;
    private readonly List<HistoryRecord> records = new List<HistoryRecord>();
    public IEnumerable<HistoryRecord> Records => records;
    public bool Writable { get; private set; } = true;
    public bool Dirty { get; private set; }

    /// <summary>
    /// Requires exactly 17 ASCII digits beginning with the fixed prefix shown; null or any other
    /// length fails.
    /// </summary>
    public static bool ValidId(string id) => id != null && id.Length == 17 && id.StartsWith("7656119", StringComparison.Ordinal) && id.All(c => c >= '0' && c <= '9');

    public bool Add(string id, string session, Incident e, DateTime utc)
    {
      // An unwritable store refuses new rows, so a store that failed to load gains nothing that
      // could later be saved.
      if (!Writable || !ValidId(id) || string.IsNullOrEmpty(session) || e == null || !BehaviorModel.Finite(e.Loss) || e.Loss <= 0 || (e.Source != "host-verified" && e.Source != "client-verified" && e.Source != "client-report-only")) return false;
      records.Add(new HistoryRecord { UtcTicks = utc.ToUniversalTime().Ticks, SteamId = id, Session = session, Name = BehaviorModel.Clean(e.Name), Loss = e.Loss, Source = e.Source, Eligible = e.Eligible, DirectHolder = e.DirectHolder, Strike = e.StrikeNumber, Item = BehaviorModel.Clean(e.ItemName), Reason = e.Reason ?? "" });
      Dirty = true;
      // Over capacity, rows are sorted by time and the oldest removed; with 5001 rows, one is
      // dropped. The sort reorders the whole list.
      if (records.Count > Capacity) { records.Sort((a, b) => a.UtcTicks.CompareTo(b.UtcTicks)); records.RemoveRange(0, records.Count - Capacity); }
      return true;
    }

    public HistorySummary Summary(string id)
    {
      var rows = records.Where(r => r.SteamId == id).OrderBy(r => r.UtcTicks).ToArray();
      // Strikes count only verified, eligible rows with a strike number above zero, so report-only
      // rows never add strikes.
      var strikes = rows.Where(r => r.Verified && r.Eligible && r.Strike > 0).ToArray();
      // Name and LastSeen come from the newest row, and an ID with no rows gets "Unknown" and 0.
      return new HistorySummary { SteamId = id, Name = rows.LastOrDefault()?.Name ?? "Unknown", LastSeen = rows.LastOrDefault()?.UtcTicks ?? 0,
        HeldLoss = rows.Where(r => r.Verified && r.DirectHolder).Sum(r => r.Loss), Reports = rows.Where(r => !r.Verified).Sum(r => r.Loss), Events = rows.Length,
        Strikes = strikes.Length, Sessions = rows.Select(r => r.Session).Distinct().Count(), StrikeSessions = strikes.Select(r => r.Session).Distinct().Count() };
    }
    /// <summary>
    /// Builds one summary per distinct ID, most recently seen first.
    /// </summary>
    public HistorySummary[] Profiles() => records.Select(r => r.SteamId).Distinct().Select(Summary).OrderByDescending(p => p.LastSeen).ToArray();

    public void Forget(string id)
    {
      if (records.RemoveAll(r => r.SteamId == id) > 0) Dirty = true;
    }

    public void Prune(DateTime now)
    {
      var cutoff = now.ToUniversalTime().AddDays(-RetentionDays).Ticks;
      // Rows more than five minutes ahead of now are also removed, along with those older than the
      // retention window.
      if (records.RemoveAll(r => r.UtcTicks < cutoff || r.UtcTicks > now.ToUniversalTime().AddMinutes(5).Ticks) > 0) Dirty = true;
      if (records.Count > Capacity) { records.Sort((a, b) => a.UtcTicks.CompareTo(b.UtcTicks)); records.RemoveRange(0, records.Count - Capacity); Dirty = true; }
    }

    /// <summary>
    /// Base64 keeps tabs and newlines in free text from breaking the one-line, tab-separated
    /// layout.
    /// </summary>
    private static string Encode(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
    private static string Decode(string s) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));

    public void Load(string path, DateTime now)
    {
      // State is reset before reading, so a missing file yields an empty, writable store.
      records.Clear(); Dirty = false; Writable = true;
      if (!File.Exists(path)) return;
      try
      {
        // Oversized files are rejected before any line is read.
        if (new FileInfo(path).Length > 20L * 1024 * 1024) throw new FormatException("History file exceeds 20 MB; original file preserved");
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0 || lines[0] != "MurphysPlayerHistoryV1") throw new FormatException("Unrecognized history format; original file preserved");
        foreach (var line in lines.Skip(1))
        {
          if (string.IsNullOrWhiteSpace(line)) continue;
          // Each row needs exactly 11 fields, and one bad row rejects the whole file instead of
          // being skipped.
          var p = line.Split('\t'); if (p.Length != 11) throw new FormatException("Incomplete history record; original file preserved");
          // A bad number, bool or Base64 field throws here and is handled like a validation
          // failure: the store becomes unwritable.
          var r = new HistoryRecord { UtcTicks = long.Parse(p[0], CultureInfo.InvariantCulture), SteamId = p[1], Session = Decode(p[2]), Name = Decode(p[3]), Loss = double.Parse(p[4], CultureInfo.InvariantCulture), Source = p[5], Eligible = bool.Parse(p[6]), DirectHolder = bool.Parse(p[7]), Strike = int.Parse(p[8], CultureInfo.InvariantCulture), Item = Decode(p[9]), Reason = Decode(p[10]) };
          // Strike must lie in 0 to 3, and Source must be one of the three known values.
          if (!ValidId(r.SteamId) || !BehaviorModel.Finite(r.Loss) || r.Loss <= 0 || string.IsNullOrEmpty(r.Session) || r.UtcTicks < DateTime.MinValue.Ticks || r.UtcTicks > DateTime.MaxValue.Ticks || r.Strike < 0 || r.Strike > 3 || (r.Source != "host-verified" && r.Source != "client-verified" && r.Source != "client-report-only")) throw new FormatException("Invalid history record; original file preserved");
          records.Add(r);
        }
        // Pruning after load may set Dirty, so the next Save rewrites the file without the expired
        // rows.
        Prune(now);
      }
      catch { Writable = false; throw; }
    }

    public void Save(string path, DateTime now)
    {
      if (!Writable) throw new InvalidOperationException("History file failed validation and will not be overwritten");
      // Prune runs first; when nothing has changed since the load or the last save, the file is
      // left untouched.
      Prune(now); if (!Dirty) return;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      var sb = new System.Text.StringBuilder("MurphysPlayerHistoryV1\n");
      foreach (var r in records) sb.AppendLine(string.Join("\t", new[] { r.UtcTicks.ToString(CultureInfo.InvariantCulture), r.SteamId, Encode(r.Session), Encode(r.Name), r.Loss.ToString("R", CultureInfo.InvariantCulture), r.Source, r.Eligible.ToString(), r.DirectHolder.ToString(), r.Strike.ToString(CultureInfo.InvariantCulture), Encode(r.Item), Encode(r.Reason) }));
      var tmp = path + ".tmp";
      // The text goes to a temporary file that is flushed to disk before it takes the original's
      // place.
      using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { var b = System.Text.Encoding.UTF8.GetBytes(sb.ToString()); f.Write(b, 0, b.Length); f.Flush(true); }
      // File.Replace swaps the new file in when one already exists; otherwise the temporary file
      // is moved into place.
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
      Dirty = false;
    }
  }

  /// <summary>Replaces the roster only after every incoming seat has been validated.</summary>
  public static class RosterSync
  {
    public static void Apply(Dictionary<int, string> current, IEnumerable<KeyValuePair<int, string>> incoming)
    {
      // The new map is built separately first, so a non-positive actor, or a duplicate key
      // rejected by Dictionary.Add, throws before current is touched.
      var next = new Dictionary<int, string>(); foreach (var seat in incoming) { if (seat.Key <= 0) throw new ArgumentException("Invalid Photon actor number"); next.Add(seat.Key, BehaviorModel.Clean(seat.Value)); }
      current.Clear(); foreach (var seat in next) current.Add(seat.Key, seat.Value);
    }
  }
}
