/*
 * Catches a village up on the meals its villagers had while no player was near, and builds the
 * report lines for that. Run gathers the allowed food from every pantry of the banner into one
 * stock list and makes one eater per living record. Each eater's last meal is the later of the
 * record's and the body's ZDO. Both go to OfflineMealRules.Plan. Only with apply set, and only on
 * the banner's owner, does Run then take the eaten food out of the pantries, copy outcomes into
 * the records, message each loaded body and log the hungry to the saga.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Food
{
    /// <summary>
    /// Meals the villagers had while nobody was near the village. Each eater's last meal is split from
    /// what the live village saw, the meals are planned from the pantries' stock, and, when asked to
    /// apply, the banner's owner takes the eaten food out of the pantries, updates the records, tells
    /// the bodies what they ate and notes who went hungry.
    /// </summary>
    internal static class MealsOffline
    {
        /// <summary>
        /// Matches on both villager id and village id and skips destroyed or ZDO-less bodies; null
        /// means the villager has no loaded body.
        /// </summary>
        private static VillagerBody BodyOf(VillageBanner b, VillagerRecord v)
        {
            return VillagerBody.All.FirstOrDefault(x => x != null && x.Zdo != null && x.VillagerId == v.Id && x.VillageId == b.Id);
        }

        private static List<PantryFood> FoodIn(List<Pantry> pantries)
        {
            // Sums stack counts per prefab across all pantries, so 3 herring in one pantry and 2
            // in another give one entry with Count 5; health, stamina and eitr are rounded from
            // the first stack seen.
            Dictionary<string, PantryFood> by = new Dictionary<string, PantryFood>();
            // Keeps first-seen order, so foods of equal value come out in pantry order after the
            // stable descending sort.
            List<string> order = new List<string>();
            foreach (Pantry p in pantries)
            {
                // Each pantry filters with its own allowed list, so a food refused in one pantry
                // counts only from pantries that allow it.
                HashSet<string> ok = p.Allowed;
                Inventory inv = p.Container != null ? p.Container.GetInventory() : null;
                if (inv == null) continue;
                foreach (ItemDrop.ItemData i in inv.GetAllItems())
                {
                    string pre = Stations.PrefabOf(i);
                    if (pre.Length == 0 || !ok.Contains(pre) || !Foods.IsFood(i)) continue;
                    PantryFood f;
                    if (!by.TryGetValue(pre, out f))
                    {
                        f = by[pre] = new PantryFood
                        {
                            Prefab = pre,
                            Value = Foods.Value(i),
                            Health = Mathf.RoundToInt(i.m_shared.m_food),
                            Stamina = Mathf.RoundToInt(i.m_shared.m_foodStamina),
                            Eitr = Mathf.RoundToInt(i.m_shared.m_foodEitr),
                        };
                        order.Add(pre);
                    }
                    f.Count += i.m_stack;
                }
            }
            return order.Select(x => by[x]).OrderByDescending(x => x.Value).ToList();
        }

        /// <summary>
        /// noted maps villager ids to meal times passed to SplitLastMeal as what was seen;
        /// villagers without an entry pass -1.
        /// </summary>
        internal static OfflineMealPlan Run(VillageBanner b, List<VillagerRecord> list, double simAt, double now,
            bool apply, Dictionary<string, double> noted = null)
        {
            // Only pantries with an inventory are kept, which lets the apply loop below call
            // GetInventory without checking again.
            List<Pantry> pantries = Pantry.In(b).Where(p => p.Container != null && p.Container.GetInventory() != null).ToList();
            List<PantryFood> stock = FoodIn(pantries);
            List<MealEater> eaters = new List<MealEater>();
            foreach (VillagerRecord v in list.Where(x => x.IsAlive))
            {
                VillagerBody body = BodyOf(b, v);
                double meal = v.LastMeal;
                // The body's ZDO may hold a meal the record has not caught up with yet, so the
                // later of the two is used.
                if (body != null) meal = Math.Max(meal, body.Zdo.GetLong(MealTask.KeyMeal, 0L));
                double saw = -1;
                double sv;
                if (noted != null && noted.TryGetValue(v.Id, out sv)) saw = sv;
                double last;
                double live;
                OfflineMealRules.SplitLastMeal(meal, saw, simAt, out last, out live);
                // Since is the later of joining and birth; Glutton and Soldier come from the trait
                // list and the role string.
                eaters.Add(new MealEater
                {
                    Id = v.Id,
                    Name = v.Name,
                    State = v.State,
                    StateUntil = v.StateUntil,
                    Following = v.Following,
                    Glutton = v.Traits.Contains("Glutton"),
                    Soldier = v.Role == "soldier",
                    LastMeal = last,
                    LiveMeal = live,
                    Since = Math.Max(v.JoinedAt, v.BornAt),
                });
            }
            OfflineMealPlan plan = OfflineMealRules.Plan(eaters, stock, simAt, now,
                VillageHome.DayLength);
            // Without apply, or with no meals planned, the plan is only returned, as the report
            // uses it.
            if (!apply || plan.Meals.Count == 0) return plan;
            // Only the banner's owner changes pantries and records; anyone else gets the plan back
            // untouched after a warning.
            if (b.Zdo == null || !b.Zdo.IsOwner())
            {
                VillagePlugin.Log.LogWarning("[meal] " + b.VillageName + ": not the banner's owner, the meals while nobody was near are not taken.");
                return plan;
            }
            foreach (KeyValuePair<string, int> take in plan.Eaten)
            {
                // Pantries are drained in list order: with 5 herring eaten and 3 in the first
                // pantry, RemoveExact returns 3 and the second is asked for 2; anything still
                // wanted is only logged.
                int want = take.Value;
                foreach (Pantry p in pantries)
                {
                    if (want <= 0) break;
                    want -= TenderJob.RemoveExact(p.Container.GetInventory(), take.Key, want);
                }
                if (want > 0)
                    VillagePlugin.Log.LogWarning("[meal] " + b.VillageName + ": " + want + " " + take.Key + " eaten while nobody was near were not in the pantry after all.");
            }
            foreach (EaterOutcome o in plan.Eaters)
            {
                // Skipped eaters and outcomes with no eaten or missed meals leave their record and
                // body alone.
                if (o.Skip.Length > 0 || o.Ate + o.Missed == 0) continue;
                VillagerRecord v = list.FirstOrDefault(x => x.Id == o.Id);
                if (v == null) continue;
                // The record changes only when the villager ate and the planned meal is later, so
                // a newer live meal is never overwritten.
                if (o.Ate > 0 && o.LastMeal > v.LastMeal)
                {
                    v.LastMeal = o.LastMeal;
                    v.MealValue = o.Value;
                    v.MealHealth = o.Health;
                    v.MealStamina = o.Stamina;
                    v.MealEitr = o.Eitr;
                }
                string why = o.Missed > 0 ? "the pantry ran out while nobody was near" : "";
                string foods = string.Join(",", o.LastFoods.ToArray());
                VillagerBody body = BodyOf(b, v);
                if (body == null) continue;
                ZNetView mv = body.GetComponent<ZNetView>();
                if (mv == null || !mv.IsValid()) continue;
                // A body owned here is told directly; otherwise the served RPC carries the
                // TakeCaughtUp flag as its mode.
                if (mv.IsOwner())
                    body.Meal?.CaughtUp(o.LastMeal, foods, why);
                else
                    mv.InvokeRPC(Pantry.RpcServed, Pantry.TakeCaughtUp,
                        foods, MealTask.CaughtUpArg(o.LastMeal, why));
            }
            VillagePlugin.Log.LogInfo("[meal] " + OfflineMealRules.Summary(plan, Stations.ItemName));
            foreach (EaterOutcome o in plan.Eaters.Where(x => x.Skip.Length == 0 && x.Planned > 0))
                VillagePlugin.Debug("[meal]   " + o.Name + " ate " + o.Ate + " of " + o.Planned +
                    " meals" + (o.Missed > 0 ? ", missed " + o.Missed : "") +
                    (o.WentHungry ? ", hungry" : "") + ".");
            // A saga entry is written only when at least one villager went hungry.
            List<string> hungry = plan.Hungry.Select(x => x.Name).ToList();
            if (hungry.Count > 0)
                VillageSaga.Add(b, "food", OfflineMealRules.Names(hungry) +
                    " went hungry when the pantry ran out while nobody was near.");
            return plan;
        }

        /// <summary>Report lines for a plan, one per eater.</summary>
        internal static IEnumerable<string> Lines(OfflineMealPlan plan)
        {
            // Invariant culture keeps the dot as decimal separator in the report.
            var ci = CultureInfo.InvariantCulture;
            double day = VillageHome.DayLength;
            foreach (EaterOutcome o in plan.Eaters)
            {
                if (o.Skip.Length > 0) { yield return "  " + o.Name + ". no meals here (" + o.Skip + ")"; continue; }
                var mine = plan.Meals.Where(m => m.Id == o.Id).ToList();
                // At % day / day is the fraction of the day: with a 1800 s day and At 4050, 450 /
                // 1800 gives 0.25.
                string hrs = string.Join(", ", mine.Select(m => m.Window + " " +
                    (m.At % day / day).ToString("0.00", ci) + (m.Served ? " " + string.Join("+", m.Foods.ToArray()) : " nothing")).ToArray());
                // Hours hungry are (Now - HungryFrom) / day * 24, so 900 s of a 1800 s day reads
                // 12 h.
                string hung = o.WentHungry ? ", hungry " + ((VillageHome.Now - o.HungryFrom) / day * 24).ToString("0.#", ci) + " h ago"
                    : o.Missed > 0 ? ", missed meals, hungry soon" : "";
                yield return "  " + o.Name + ". " + o.Ate + " of " + o.Planned + " meals" + hung + (hrs.Length > 0 ? " (" + hrs + ")" : "");
            }
        }
    }
}
