using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Food;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// The village's catching-up on time that passed while it was not simulated.
    ///
    /// This is the orchestration; the decisions behind it are in MELVINEX.Village.Core
    /// (CatchUpRules, LumberRules). When a new turn of ownership begins and a gap is found since
    /// the last simulated moment, the gap is remembered together with each villager's last meal,
    /// and settled once the village has been owned for 20 s and has loaded: the lumberjack
    /// first, then the meals.
    /// </summary>
    internal static class OfflineCatchUp
    {
        public const string KeySimAt = "txcv_simat";

        /// <summary>The last moment this village's own villagers were simulated through.</summary>
        public static double SimAt(VillageBanner? b)
        {
            // The stamp is stored as whole seconds in a long; 0 is returned when there is no ZDO.
            return b?.Zdo != null ? b.Zdo.GetLong(KeySimAt, 0L) : 0L;
        }

        /// <summary>The moment a gap waiting to be settled began, or -1 when none is waiting.</summary>
        public static double PendingFrom(VillageBanner? b)
        {
            // -1 means no gap is waiting; any value of zero or more is the start of a gap.
            return b != null && Sessions.TryGetValue(b.Id, out Session s) ? s.PendingFrom : -1d;
        }

        /// <summary>A gap is waiting to be settled for this village.</summary>
        public static bool Waiting(string villageId)
        {
            return !string.IsNullOrEmpty(villageId) && Sessions.TryGetValue(villageId, out Session s)
                   && s.PendingFrom >= 0d;
        }

        /// <summary>Each villager's latest recorded meal (game seconds), noted when the gap was
        /// found.</summary>
        public static Dictionary<string, double>? NotedMeals(VillageBanner? b)
        {
            return b != null && Sessions.TryGetValue(b.Id, out Session s) ? s.Meals : null;
        }

        /// <summary>Drops the pending gap and the noted meals of this village.</summary>
        public static void Forget(VillageBanner? b)
        {
            if (b != null && Sessions.TryGetValue(b.Id, out Session s))
            {
                s.PendingFrom = -1d;
                s.Meals.Clear();
            }
        }

        /// <summary>Called from the banner's tick by the owner.
        /// True when the village's own accounting changed.</summary>
        public static bool Tick(VillageBanner? b, List<VillagerRecord> list, float ownedFor)
        {
            // Only the ZDO owner settles catch-up, so two clients never apply the same gap.
            if (b?.Zdo == null || !b.Zdo.IsOwner())
            {
                return false;
            }

            LumberOffline.Tick(b);

            double now = VillageHome.Now;
            double simAt = SimAt(b);

            bool had = Sessions.TryGetValue(b.Id, out Session? session);
            // A new turn of ownership is decided from whether a session existed, its last
            // ownedFor, and the current one.
            if (CatchUpRules.NewTurn(had, had ? session!.OwnedFor : 0f, ownedFor))
            {
                // The gap's start is remembered only when LumberRules.Gap finds a positive gap;
                // otherwise -1 marks none pending.
                session = new Session { PendingFrom = LumberRules.Gap(simAt, now) > 0d ? simAt : -1d };
                Sessions[b.Id] = session;
                if (session.PendingFrom >= 0d)
                {
                    foreach (VillagerRecord m in list)
                    {
                        // The meals are noted at the moment the gap is found, before live
                        // simulation can move LastMeal forward.
                        session.Meals[m.Id] = m.LastMeal;
                    }
                    VillagePlugin.Debug(
                        $"[catch-up] {b.VillageName} was not simulated for " +
                        $"{LumberRules.GameHours(now - simAt, VillageHome.DayLength):0.#} game hours; " +
                        "catching up once it has loaded.");
                }
            }

            // OwnedFor is stored every tick so the next call can tell a continued turn from a new
            // one.
            session.OwnedFor = ownedFor;
            if (session.PendingFrom >= 0d)
            {
                // The gap waits until ownership has lasted at least 20 s and the lumberjack
                // reports the village loaded.
                if (!CatchUpRules.Ready(ownedFor, ownedFor >= 20f && LumberOffline.Loaded(b, list)))
                {
                    return false;
                }

                double from = session.PendingFrom;
                // Cleared before Run, so a throw inside it cannot settle the same gap twice.
                session.PendingFrom = -1d;
                bool changed = Run(b, list, from, now, session.Meals);
                session.Meals = new Dictionary<string, double>();
                // The stamp moves to now even when nothing changed, closing the gap.
                b.Zdo.Set(KeySimAt, (long)now);
                return changed;
            }

            // No gap pending: move the stamp forward when the rules say so.
            if (LumberRules.WriteSimAt(simAt, now))
            {
                b.Zdo.Set(KeySimAt, (long)now);
            }
            return false;
        }

        /// <summary>Settles the gap: the lumberjack first, then the meals. Each guards its own
        /// work, so a thrown error only logs a warning.</summary>
        private static bool Run(VillageBanner b, List<VillagerRecord> list,
            double simAt, double now, Dictionary<string, double>? noted)
        {
            bool changed = false;

            try
            {
                // The lumberjack runs first, as the meals are settled after it.
                changed |= LumberOffline.Run(b, list, simAt, now, true).Any(r => r.Changed);
            }
            catch (System.Exception e)
            {
                VillagePlugin.Log.LogWarning($"[lumberjack] {b.VillageName}: the catch-up failed. {e}");
            }

            try
            {
                OfflineMealPlan meals = MealsOffline.Run(b, list, simAt, now, true, noted);
                // A plan with no served and no missed meals is not counted as a change.
                if (meals != null && meals.Served + meals.Missed > 0)
                {
                    VillageHome.MarkStructural(b);
                    changed = true;
                }
            }
            catch (System.Exception e)
            {
                VillagePlugin.Log.LogWarning($"[meal] {b.VillageName}: the catch-up failed. {e}");
            }

            return changed;
        }

        /// <summary>Runs the catch-up for a given number of game hours away. Without `apply` only
        /// the meal accounting is computed; with it the lumberjack and the meals are applied, the
        /// record saved or marked, and the simulated moment stamped.</summary>
        internal static OfflineMealPlan Away(VillageBanner b, double gameHours, bool apply,
            out List<LumberOffline.Result> lumber)
        {
            lumber = new List<LumberOffline.Result>();
            double now = VillageHome.Now;
            // Example: for 2 game hours the start is now minus 2 × HourSeconds(DayLength).
            double simAt = now - gameHours * LumberRules.HourSeconds(VillageHome.DayLength);

            // The work copy is loaded when applying or when this client owns the ZDO; otherwise
            // the plain record.
            List<VillagerRecord> list = apply || b.Zdo.IsOwner()
                ? VillageHome.LoadWork(b) : VillageHome.Load(b);
            if (!apply)
            {
                // A dry run: nothing is saved or stamped, and the lumberjack list stays empty.
                return MealsOffline.Run(b, list, simAt, now, false, null);
            }

            // Any session gap is dropped first so the tick does not settle this stretch again.
            Forget(b);
            lumber = LumberOffline.Run(b, list, simAt, now, true);
            OfflineMealPlan plan = MealsOffline.Run(b, list, simAt, now, true, null);
            if (plan.Served + plan.Missed > 0)
            {
                // Meals changed the records, so the full list is saved.
                VillageHome.Save(b, list);
            }
            else if (lumber.Any(r => r.Changed))
            {
                // The wood alone is a real change: one ordinary publication of the record.
                VillageHome.MarkMinor(b);
            }
            b.Zdo.Set(KeySimAt, (long)now);
            return plan;
        }

        /// <summary>Clears all sessions when asked to reset.</summary>
        public static void Sweep(bool reset)
        {
            if (reset)
            {
                Sessions.Clear();
            }
        }

        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();

        private class Session
        {
            public float OwnedFor;
            public double PendingFrom = -1d;
            public Dictionary<string, double> Meals = new Dictionary<string, double>();
        }
    }
}
