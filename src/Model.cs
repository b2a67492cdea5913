/*
 * Tracks loss incidents per actor and turns them into strikes and risk bands. Add validates each
 * incident, stores it in a bounded log that Evaluate reads, and passes it to the valuable tracker.
 * For strike-eligible incidents, Add also keeps a per-actor 60-second queue in StrikeState.
 * StrikeWindow sums loss and counts distinct items from that queue, and Add compares the result
 * against thresholds to issue at most two strikes per actor. Evaluate scans the log separately,
 * over a longer window, and groups incidents into episodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RentaLia
{
    public sealed class Incident
    {
        public double At; public string Name = ""; public double Loss; public string Reason = "";
        public int Actor, Item, StrikeNumber; public bool Eligible, DirectHolder; public string Source = ""; public string ItemName = "";
    }
    public sealed class Assessment
    {
        public double Loss; public int Episodes, Items; public string Band = "Insufficient evidence";
    }
    public sealed class Strike
    {
        public int Actor, Number; public double At, Loss; public string Name = ""; public string Reason = "";
    }
    sealed class StrikeState
    {
        public double LastAt = double.NegativeInfinity;
        /// <summary>
        /// Holds copies of only time, item and loss in arrival order, so trimming from the front
        /// drops the oldest.
        /// </summary>
        public readonly Queue<Incident> Recent = new Queue<Incident>();
        public readonly List<Strike> History = new List<Strike>();
    }
    public sealed class BehaviorModel
    {
        public const int Capacity = 2000; public const double StrikeWindowSeconds = 60;
        public readonly List<Incident> Events = new List<Incident>();
        public readonly ValuableTracker Valuables = new ValuableTracker();
        public double WindowSeconds = 300, EpisodeGap = 8, WatchLoss = 1000, ReviewLoss = 4000;
        public int WatchEpisodes = 3, ReviewEpisodes = 5;
        public double FirstStrikeLoss = 1000, SecondStrikeLoss = 5000;
        readonly Dictionary<int, StrikeState> strikeStates = new Dictionary<int, StrikeState>();

        public Strike Add(Incident e)
        {
            if (e == null || !Finite(e.At) || !Finite(e.Loss) || e.Loss <= 0 || e.Actor < 0) return null;
            Valuables.Observe(e);
            Events.Add(e);
            // Keeps only the newest 2000 incidents; with 2001 stored, the single oldest is
            // removed.
            if (Events.Count > Capacity) Events.RemoveRange(0, Events.Count - Capacity);
            if (!e.Eligible || e.Actor == 0 || e.Item == 0 || e.Source == "client-report-only") return null;

            StrikeState state;
            if (!strikeStates.TryGetValue(e.Actor, out state))
            {
                strikeStates[e.Actor] = state = new StrikeState();
            }
            // An incident older than this actor's last accepted one is ignored, which keeps the
            // Recent queue in time order.
            if (e.At < state.LastAt) return null;

            state.LastAt = e.At;
            state.Recent.Enqueue(new Incident { At = e.At, Item = e.Item, Loss = e.Loss });
            while (state.Recent.Count > 0 && e.At - state.Recent.Peek().At > StrikeWindowSeconds) state.Recent.Dequeue();
            // After two strikes no more are issued, though the queue still updates.
            if (state.History.Count >= 2) return null;

            var observed = StrikeWindow(e.Actor, e.At);
            // A second strike needs the larger threshold; with the defaults, that is 1000 for the
            // first strike and then 5000.
            var required = state.History.Count == 0 ? FirstStrikeLoss : Math.Max(FirstStrikeLoss, SecondStrikeLoss);
            // Example: item 3 losing 600 and item 7 losing 500 within 60s give 1100 over 2 items,
            // enough for a first strike.
            if (observed.Items < 2 || observed.Loss < required) return null;
            var strike = new Strike {
                Actor = e.Actor, Number = state.History.Count + 1, At = e.At, Loss = observed.Loss, Name = e.Name,
                Reason = "Eligible loss across " + observed.Items + " items reached $" + observed.Loss.ToString("N0") + " within 60s; " + e.Reason
            };
            e.StrikeNumber = strike.Number;
            state.History.Add(strike);
            return strike;
        }
        public Assessment StrikeWindow(int actor, double now)
        {
            var result = new Assessment();
            StrikeState state;
            if (!Finite(now) || !strikeStates.TryGetValue(actor, out state)) return result;
            // Strikes summarize eligible observations; they never create new evidence.
            var items = new HashSet<int>();
            foreach (var e in state.Recent)
            {
                if (e.At > now || now - e.At > StrikeWindowSeconds) continue;
                result.Loss += e.Loss;
                items.Add(e.Item);
            }
            result.Items = items.Count;
            result.Band = state.History.Count >= 2
                ? "Manual review required"
                : state.History.Count == 1 ? "Monitoring flagged player" : "Collecting observations";
            return result;
        }
        public Strike[] Strikes(int actor)
        {
            StrikeState state;
            return strikeStates.TryGetValue(actor, out state) ? state.History.ToArray() : new Strike[0];
        }
        public void ClearStrikes(int actor) => strikeStates.Remove(actor);
        public Assessment Evaluate(int actor, double now)
        {
            var r = new Assessment(); var items = new HashSet<int>(); double previous = double.NegativeInfinity;
            foreach (var e in Events.Where(e => e.Actor == actor && actor > 0 && e.Eligible && e.At <= now && now - e.At <= WindowSeconds).OrderBy(e => e.At))
            {
                r.Loss += e.Loss; items.Add(e.Item);
                // previous starts at negative infinity, so the first incident always opens an
                // episode; times 0, 3 and 12 with a gap of 8 give 2 episodes.
                if (e.At - previous >= EpisodeGap) r.Episodes++;
                previous = e.At;
            }
            r.Items = items.Count;
            if (r.Episodes >= WatchEpisodes && r.Items >= 2 && r.Loss >= WatchLoss) r.Band = "Watch pattern";
            // Checked after the watch rule, so a review match replaces the watch band.
            if (r.Episodes >= ReviewEpisodes && r.Items >= 3 && r.Loss >= ReviewLoss) r.Band = "Review incidents";
            return r;
        }
        public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        /// <summary>
        /// Null becomes Unknown; otherwise control characters and angle brackets are removed and at
        /// most 48 characters are kept.
        /// </summary>
        public static string Clean(string value) => value == null ? "Unknown" : new string(value.Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(48).ToArray());
        public void Reset() { Events.Clear(); strikeStates.Clear(); Valuables.Reset(); }
    }
}
