/*
 * Works out how busy a village is and stores that number, with its breakdown and a time stamp, on
 * the banner's ZDO. Tick throttles the work per banner id through the Last map. It then calls
 * Compute, which builds one part per working villager and puts the station parts from StationParts
 * in front. WorkScoreRules turns those parts into a total and a breakdown, and decides whether the
 * saved values get overwritten. Report rebuilds the same parts for the console and sets them
 * beside what the banner already holds.
 */
using System;
using System.Collections.Generic;
using MELVINEX.Village.Village;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    // How busy a village is, from what its people and stations are doing now. Written onto the
    // banner so every machine reads one agreed number instead of each counting separately.
    internal static class VillageWork
    {
        public const string KeyScore = "txcv_workscore";
        public const string KeyScoreAt = "txcv_workscoreat";
        public const string KeyWhy = "txcv_workwhy";
        /// <summary>
        /// Seconds this machine must have owned the banner before it computes any score.
        /// </summary>
        private const float FirstAfter = 25f;

        // When this machine last computed a score, per village, and how long it had owned the
        // banner then. Keyed by the banner's own id.
        private static readonly Dictionary<string, Seen> Last = new Dictionary<string, Seen>();
        private struct Seen { public float At; public float OwnedFor; }

        public static void Tick(VillageBanner b, float ownedFor)
        {
            if (b == null || b.Zdo == null || ownedFor < FirstAfter) return;
            var id = b.Id; if (id.Length == 0) return;
            var now = Time.time;
            Seen was;
            // Settled is true on a first sighting, or when ownership has restarted since the last
            // run. Example: last At=100 with OwnedFor=40, and now=200 with ownedFor=30; 30 < 40,
            // so the run counts as settled.
            var settled = !Last.TryGetValue(id, out was) || ownedFor < was.OwnedFor || now - was.At > ownedFor;
            if (!settled && now - was.At < 30f) return;              // nothing new to say this soon
            // The time is recorded before computing, so a Compute that throws also waits out the
            // next 30 s.
            Last[id] = new Seen { At = now, OwnedFor = ownedFor };

            var t0 = Perf.Now;
            try
            {
                var parts = Compute(b);
                var total = WorkScoreRules.Total(parts);
                var why = WorkScoreRules.Breakdown(parts);
                var z = b.Zdo;
                var stamp = VillageHome.Now;
                // The -1 and "" defaults mean nothing is saved yet; ShouldWrite sees them along
                // with settled.
                var saved = z.GetInt(KeyScore, -1);
                var savedWhy = z.GetString(KeyWhy, "");
                if (WorkScoreRules.ShouldWrite(total, why, saved, savedWhy, stamp,
                    z.GetLong(KeyScoreAt, 0L), settled))
                {
                    z.Set(KeyScore, total);
                    z.Set(KeyWhy, why);
                    // The stamp is kept at 1 or more, because Report treats 0 or less as "no score
                    // yet".
                    z.Set(KeyScoreAt, Math.Max(1L, (long)stamp));
                }
            }
            catch (Exception e) { VillagePlugin.Log.LogWarning("[keepalive] " + b.VillageName + ": the work score failed. " + e.Message); }
            finally { Perf.Add("village/workscore", t0); }
        }

        private static bool CanWork(VillagerBody body)
        {
            // Anyone downed, following, striking or kept off work by night adds nothing.
            return body != null && body.Zdo != null && !body.Downed && !body.Following
                && !body.Striking && !body.NightForWork;
        }

        // One part per villager able to work and per tended station, stations first.
        public static List<WorkPart> Compute(VillageBanner b)
        {
            var parts = new List<WorkPart>();
            if (b == null) return parts;
            var me = b.Id;

            var tenders = new List<VillagerBody>();
            foreach (var o in VillagerBody.All)
            {
                if (o == null || o.VillageId != me || !CanWork(o)) continue;
                var role = o.Role;
                // Tenders score nothing by themselves; they only feed the station check below.
                if (role == "tender") { tenders.Add(o); continue; }
                // A role with no score yields no part.
                var score = WorkScoreRules.Worker(role, o.HasRoleWork(60d));
                if (score > 0) parts.Add(new WorkPart(WorkScoreRules.WorkerLabel(role), score));
            }

            // Inserting at index 0 keeps station parts ahead of villager parts.
            if (tenders.Count > 0) parts.InsertRange(0, StationParts(b, tenders));
            return parts;
        }

        // One part per station that has orders: working, or able to work from ore and fuel found
        // in this village's chests or in its tenders' packs.
        static List<WorkPart> StationParts(VillageBanner b, List<VillagerBody> tenders)
        {
            var parts = new List<WorkPart>();
            Stations.Prune();
            List<Container> chests = null;
            var stocked = new Dictionary<string, int>();     // in this village's chests, counted once
            var given = new Dictionary<string, int>();       // in the tenders' packs, counted once

            // The chest list is fetched only when the first item is looked up. Each prefab's count
            // is then cached for this one call.
            int Have(string prefab)
            {
                if (string.IsNullOrEmpty(prefab)) return 0;
                if (chests == null) chests = Stations.Chests(b);
                int n; if (!stocked.TryGetValue(prefab, out n)) stocked[prefab] = n = Stations.CountInChests(chests, prefab);
                return n;
            }
            int Carried(string prefab)
            {
                // Sums the prefab over every tender's pack and caches the result, zero included.
                int n; if (given.TryGetValue(prefab, out n)) return n;
                foreach (var t in tenders)
                {
                    var pack = t.Pack != null ? t.Pack.GetInventory() : null;
                    if (pack != null) n += Stations.Count(pack, prefab);
                }
                return (given[prefab] = n);
            }

            foreach (var s in Stations.In(b))
            {
                var orders = Stations.Orders(s);
                if (orders.Count == 0) continue;
                var queued = Stations.Queued(s);
                var waiting = Stations.Waiting(s);
                // Already able when items are waiting and either five or more are waiting or
                // nothing is queued. Waiting 3 with queued 2 gives false; waiting 3 with queued 0
                // gives true.
                var can = waiting > 0 && (waiting >= 5 || queued == 0);

                var room = s.m_maxOre - queued;
                // Otherwise, when there is room, any order still short whose input is held in
                // chests or packs makes the station able.
                if (!can && room > 0)
                    foreach (var order in orders)
                    {
                        var input = Stations.InputFor(s, order.Output); if (input.Length == 0) continue;
                        // For a Keep order, the waiting items count as queued when they are this
                        // input for this output.
                        var queuedOf = Stations.QueuedOf(s, input)
                            + (order.Mode == OrderMode.Keep && Stations.WaitingIs(s, input, order.Output) ? waiting : 0);
                        // Only Keep orders count the output already stocked toward the target.
                        var had = order.Mode == OrderMode.Keep ? Have(order.Output) : 0;
                        if (StationOrders.Deficit(order.Mode, order.Target, had, order.Made, queuedOf) <= 0) continue;
                        if (Have(input) + Carried(input) > 0) { can = true; break; }
                    }

                var fuel = Stations.FuelName(s);
                // A station with queued ore but too little fuel for one product is also able when
                // fuel can be found.
                if (!can && queued > 0 && fuel.Length > 0 && Stations.Fuel(s) < s.m_fuelPerProduct
                    && Have(fuel) + Carried(fuel) > 0) can = true;

                // The first two flags are always true here, since only stations that have orders
                // reach this point.
                var score = WorkScoreRules.Station(true, true, can, queued > 0);
                if (score > 0) parts.Add(new WorkPart(Stations.Name(s), score));
            }
            return parts;
        }

        // Console report, for checking a town's number without waiting for the banner.
        public static List<string> Report(VillageBanner b)
        {
            var lines = new List<string>();
            if (b == null) { lines.Add("Not in a village."); return lines; }
            var parts = Compute(b);
            var total = WorkScoreRules.Total(parts);
            lines.Add(b.VillageName + " now has " + WorkScoreRules.Describe(total, WorkScoreRules.Breakdown(parts)) + ".");

            var z = b.Zdo;
            if (z != null)
            {
                var written = z.GetLong(KeyScoreAt, 0L);
                var saved = z.GetInt(KeyScore, -1);
                // A stamp of 0 or less, or a negative score, reads as nothing written.
                lines.Add(written <= 0L || saved < 0
                    ? "Its banner has no work score yet."
                    : "Its banner says " + WorkScoreRules.Describe(saved, z.GetString(KeyWhy, ""))
                        + ", written " + Ago(VillageHome.Now - written) + " ago" + (OwnedHere(b) ? " by this machine" : "") + ".");
            }
            // These weights are printed as fixed numbers here.
            lines.Add(string.Format(
                "Weights. Station with work {0}, station processing {1}, cook or alchemist {2}, farmer {3}, keeper {4}, caretaker {5}, fisher {6}, lumberjack {7}.",
                5, 3, 3, 2, 1, 1, 1, 0));
            return lines;
        }

        private static bool OwnedHere(VillageBanner b)
        {
            var nv = b.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner();
        }

        private static string Ago(double s)
        {
            // Under 90 s the age is shown in whole seconds, clamped at zero. Otherwise it is shown
            // in minutes, so 45 gives "45 s" and 300 gives "5 min".
            return s < 90d ? string.Format("{0:0} s", Math.Max(0d, s)) : string.Format("{0:0} min", s / 60d);
        }
    }
}
