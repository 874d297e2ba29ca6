/*
 * Works out, for the time nobody was near the village, when each villager would have eaten and
 * what the pantry gave them. Plan checks each villager with Eats, gives those who eat a start
 * time, and hands that to Schedule, which walks the meal windows and hunger times up to now. All
 * villagers' meals are then sorted by time and served one by one with TakeMeal, which takes food
 * out of the shared pantry list, so whoever comes first in time eats first. After that each
 * villager's hunger is worked out, and Summary turns the plan into one line of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    // One villager as the pantry sees them.
    public class MealEater
    {
        public string Id = "", Name = "";
        public VillagerState State;
        // Until when.
        public double StateUntil;
        /// <summary>
        /// Zero means they follow nobody; anything else keeps a Home or Injured villager from
        /// eating at the village.
        /// </summary>
        public long Following;
        public bool Glutton, Soldier;
        /// <summary>
        /// Schedule counts the gap between meals from LastMeal and hunger from the later of
        /// LastMeal and Since; LiveMeal is a meal it stops one gap short of.
        /// </summary>
        public double LastMeal, LiveMeal, Since;
    }

    // What the chests had in them, and what one of each is worth.
    public class PantryFood
    {
        public string Prefab = "";
        public int Count, Value, Health, Stamina, Eitr;
    }

    public class OfflineMeal
    {
        public string Id = "", Window = "";
        public double At;
        public List<string> Foods = new List<string>();

        /// <summary>
        /// A meal with no food is one the pantry could not give.
        /// </summary>
        public bool Served => Foods.Count > 0;
    }

    // What happened to one villager while nobody was near.
    public class EaterOutcome
    {
        public string Id = "", Name = "";
        /// <summary>
        /// Not before the plan's start, nor before the end of a Home state.
        /// </summary>
        public double EatFrom;
        /// <summary>
        /// Stays -1 for those who skip the pantry.
        /// </summary>
        public double HungryFrom = -1;
        public double FirstMissed = -1;
        public int Planned, Ate, Missed;
        public double LastMeal;
        public List<string> LastFoods = new List<string>();
        public int Value, Health, Stamina, Eitr;        // What their last meal had in it.
        public bool WentHungry;
        public string Skip = "";                          // Why they did not eat at the village.
    }

    public class OfflineMealPlan
    {
        public double From, To, Hours;
        /// <summary>
        /// True when more than MaxDays had passed, so From was moved forward.
        /// </summary>
        public bool Capped;
        public List<OfflineMeal> Meals = new List<OfflineMeal>();  // In time order.
        /// <summary>
        /// How many of each prefab were eaten, over all villagers.
        /// </summary>
        public Dictionary<string, int> Eaten = new Dictionary<string, int>();
        public int Served => Meals.Count(m => m.Served);
        public int Missed => Meals.Count(m => !m.Served);
        public double RanOutAt = -1;                        // When the pantry first had nothing; -1 if never.
        /// <summary>
        /// Built anew from Eaters on each read.
        /// </summary>
        public List<EaterOutcome> Hungry => Eaters.Where(e => e.WentHungry).ToList();
        public List<EaterOutcome> Eaters = new List<EaterOutcome>();
    }

    public static class OfflineMealRules
    {
        /// <summary>
        /// LiveAfter is how far past simAt a known meal may be and still count as one from before;
        /// see SplitLastMeal.
        /// </summary>
        public const double MaxDays = 3,        // How many days are counted at most.
                            LiveAfter = 60;
        public const string RanOutWhy = "the pantry ran out while nobody was near";

        /// <summary>
        /// Index 0 is morning, 1 midday and 2 evening; Schedule skips index 1 for all but gluttons.
        /// </summary>
        static readonly string[] WindowNames = { "morning", "midday", "evening" };
        static readonly double[] WindowFrom = { FoodRules.MorningFrom, FoodRules.MiddayFrom, FoodRules.EveningFrom };
        static readonly double[] WindowTo = { FoodRules.MorningTo, FoodRules.MiddayTo, FoodRules.EveningTo };

        // Why someone does not eat from the pantry, or empty if they do.
        public static string Eats(VillagerState state, long following)
        {
            switch (state)
            {
                case VillagerState.Away: return "away on an expedition";
                case VillagerState.Travelling: return "travelling";
                case VillagerState.Dead: return "dead";
                case VillagerState.Home:
                // Home and Injured eat only when following nobody; any state not named here is
                // taken as still on the way.
                case VillagerState.Injured: return following == 0 ? "" : "out with a player";
                default: return "on the way to the village";
            }
        }

        /// <summary>
        /// Someone Home with time left in that state starts eating when it ends, e.g. stateUntil
        /// 900 and simAt 500 gives 900; otherwise simAt.
        /// </summary>
        public static double EatFrom(VillagerState state, double stateUntil, double simAt) =>
            state == VillagerState.Home && stateUntil > simAt ? stateUntil : simAt;

        /// <summary>
        /// With a 1200 day, simAt 0 and now 5000, the start moves to 5000 - 3600 = 1400.
        /// </summary>
        public static double CapFrom(double simAt, double now, double dayLength) =>
            Math.Max(simAt, now - MaxDays * Day(dayLength));

        /// <summary>
        /// A known meal no later than simAt + 60 counts as before and live is 0; a later one is
        /// live, and the snapshot is used as before only if it is 0 or more and not later than
        /// simAt + 60, else 0.
        /// </summary>
        public static void SplitLastMeal(double known, double snapshot, double simAt, out double before, out double live)
        {
            if (known <= simAt + LiveAfter)
            {
                before = Math.Max(0, known);
                live = 0;
                return;
            }
            live = known;
            before = snapshot >= 0 && snapshot <= simAt + LiveAfter ? snapshot : 0;
        }

        /// <summary>
        /// A day length of zero or less counts as 1200.
        /// </summary>
        static double Day(double dayLength) => dayLength > 0 ? dayLength : 1200;

        public static double HungerSpan(bool glutton, double dayLength) => Day(dayLength) * (glutton ? FoodRules.GluttonHungry : 1);

        public static double MinGap(bool glutton, double dayLength) => Day(dayLength) * (glutton ? FoodRules.GluttonMinMealGap : FoodRules.MinMealGap);

        // The meals one villager would have sat down to between from and to:
        // the next meal window after the gap since the last meal, or sooner
        // once they got hungry.
        public static List<OfflineMeal> Schedule(string id, bool glutton, double lastMeal, double since, double from, double to, double dayLength, double live = 0)
        {
            var list = new List<OfflineMeal>();
            double day = Day(dayLength), span = HungerSpan(glutton, dayLength), gap = MinGap(glutton, dayLength);
            // With a live meal nothing may be planned later than one gap before it; if that falls
            // before from, nothing is planned.
            if (live > 0) to = Math.Min(to, live - gap);
            if (to < from) return list;

            // The gap to a window meal counts from eaten, hunger counts from surely; both 0 mean
            // no meal is known.
            double eaten = Math.Max(0, lastMeal), surely = Math.Max(eaten, Math.Max(0, since));
            double at = from;
            // At most 64 meals per villager.
            for (int n = 0; n < 64; n++)
            {
                double best = double.MaxValue; string window = "";
                // Days are walked from the one holding at, and the walk stops at the first day
                // with a usable window or once past to.
                for (long d = (long)Math.Floor(at / day); best == double.MaxValue && d * day <= to; d++)
                    for (int w = 0; w < WindowNames.Length; w++)
                    {
                        if (w == 1 && !glutton) continue;
                        double f = d * day + WindowFrom[w] * day, t = d * day + WindowTo[w] * day;
                        if (t <= at || f > to) continue;
                        // A window that starts at or before the last meal is not eaten in again.
                        if (eaten > 0 && eaten >= f - 0.001) continue;
                        double when = Math.Max(f, at);
                        // The meal falls at the window start, at, or one gap after the last meal,
                        // whichever is latest, and must still be inside the window.
                        if (eaten > 0) when = Math.Max(when, eaten + gap);
                        if (when < t && when <= to && when < best) { best = when; window = WindowNames[w]; }
                    }

                // When they got hungry anyway.
                double hungry = surely > 0 ? Math.Max(at, surely + span) : at;
                if (hungry < best) { best = hungry; window = "hungry"; }
                // best stays MaxValue when nothing is found, which also ends the loop.
                if (best > to) break;
                list.Add(new OfflineMeal { Id = id, At = best, Window = window });
                // Each planned meal counts as eaten for the next turn, whether or not the pantry
                // later serves it.
                eaten = surely = best;
                at = best;
            }
            return list;
        }

        // The best foods to hand, one of each kind, as many as one meal takes.
        public static List<string> TakeMeal(List<PantryFood> pantry, bool soldier)
        {
            var taken = new List<string>();
            // The number of different foods a meal takes depends on whether they are a soldier.
            for (int n = 0; n < FoodRules.MealsToEat(soldier); n++)
            {
                PantryFood best = null;
                foreach (var f in pantry)
                    if (f != null && f.Count > 0 && !taken.Contains(f.Prefab) && (best == null || f.Value > best.Value))
                        best = f;
                if (best == null) break;
                // This lowers the count in the caller's pantry list.
                best.Count--;
                taken.Add(best.Prefab);
            }
            return taken;
        }

        public static OfflineMealPlan Plan(List<MealEater> eaters, List<PantryFood> pantry, double simAt, double now, double dayLength)
        {
            // Hours covers the whole time away; only From is capped.
            var p = new OfflineMealPlan
            {
                From = CapFrom(simAt, now, dayLength), To = now,
                Hours = LumberRules.GameHours(now - simAt, dayLength),
                Capped = CapFrom(simAt, now, dayLength) > simAt
            };

            var byPrefab = new Dictionary<string, PantryFood>();
            // With two entries for one prefab, the later one is looked up.
            foreach (var f in pantry ?? new List<PantryFood>())
                if (f != null) byPrefab[f.Prefab] = f;

            var outcome = new Dictionary<string, KeyValuePair<MealEater, EaterOutcome>>();
            var all = new List<OfflineMeal>();

            foreach (var e in eaters ?? new List<MealEater>())
            {
                // A villager whose Id was seen already is left out; the first one counts.
                if (e == null || outcome.ContainsKey(e.Id)) continue;
                var o = new EaterOutcome { Id = e.Id, Name = e.Name, Skip = Eats(e.State, e.Following) };
                p.Eaters.Add(o);
                outcome[e.Id] = new KeyValuePair<MealEater, EaterOutcome>(e, o);
                // Those who skip, or a plan with no time passed, get an outcome with no meals.
                if (o.Skip.Length > 0 || now <= simAt) continue;

                o.EatFrom = Math.Max(p.From, EatFrom(e.State, e.StateUntil, simAt));
                var list = Schedule(e.Id, e.Glutton, e.LastMeal, e.Since, o.EatFrom, now, dayLength, e.LiveMeal);
                o.Planned = list.Count;
                all.AddRange(list);
            }

            // Everyone's meals in time order, ties kept in the order they were planned.
            p.Meals = all.Select((m, i) => new { m, i }).OrderBy(x => x.m.At).ThenBy(x => x.i).Select(x => x.m).ToList();

            foreach (var x in p.Meals)
            {
                var e = outcome[x.Id].Key;
                var o = outcome[x.Id].Value;
                // The earliest meals take the best food and later ones get what is left.
                x.Foods = TakeMeal(pantry ?? new List<PantryFood>(), e.Soldier);

                // The first empty meal of all sets RanOutAt.
                if (!x.Served) { o.Missed++; if (o.FirstMissed < 0) o.FirstMissed = x.At; if (p.RanOutAt < 0) p.RanOutAt = x.At; continue; }

                o.Ate++;
                o.LastMeal = x.At;
                o.LastFoods = x.Foods.ToList();
                foreach (var fo in x.Foods)
                {
                    int k;
                    p.Eaten[fo] = p.Eaten.TryGetValue(fo, out k) ? k + 1 : 1;
                }

                // The first food taken has the highest Value, so Value, Stamina and Eitr come from
                // it, while Health comes from all foods.
                PantryFood f = byPrefab[x.Foods[0]];
                o.Value = f.Value;
                o.Stamina = f.Stamina;
                o.Eitr = f.Eitr;
                o.Health = FoodRules.MealHealth(x.Foods.Select(pp => byPrefab[pp].Health), x.Foods.Count > 1);
            }

            foreach (EaterOutcome i in p.Eaters)
            {
                // Skipped villagers keep HungryFrom at -1.
                if (i.Skip.Length == 0)
                {
                    MealEater e = outcome[i.Id].Key;
                    // Hunger counts from the latest of the meal eaten here, the known and live
                    // meals and Since; with last 3000 and a 1200 day a non-glutton is hungry from
                    // 4200.
                    double last = Math.Max(Math.Max(i.LastMeal, Math.Max(e.LastMeal, e.LiveMeal)), Math.Max(0, e.Since));
                    i.HungryFrom = last > 0 ? last + HungerSpan(e.Glutton, dayLength) : i.EatFrom;
                    // Only a missed meal together with hunger before now counts as going hungry.
                    i.WentHungry = i.Missed > 0 && i.HungryFrom < now;
                }
            }
            return p;
        }

        public static string Names(IList<string> names)
        {
            if (names == null || names.Count == 0) return "";
            if (names.Count == 1) return names[0];
            // Three names give "A, B and C".
            return string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        public static string Describe(Dictionary<string, int> eaten, Func<string, string> name = null)
        {
            if (eaten == null || eaten.Count == 0) return "nothing";
            // Counts of zero or less are left out; larger counts come first, ties by prefab in
            // ordinal order, as "3 X, 1 Y".
            return string.Join(", ", eaten.Where(kv => kv.Value > 0)
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Value.ToString() + " " + (name != null ? name(kv.Key) : kv.Key))
                .ToArray());
        }

        public static string Summary(OfflineMealPlan plan, Func<string, string> name = null)
        {
            // Hours are shown with at most one decimal, and Capped adds that only the last MaxDays
            // days were counted.
            string s = string.Format("While nobody was near ({0:0.#} h{1}) the village ate {2} meal{3} ({4}).",
                plan.Hours, plan.Capped ? string.Format(", the last {0:0} days counted", MaxDays) : "",
                plan.Served, plan.Served == 1 ? "" : "s", Describe(plan.Eaten, name));
            var hungry = plan.Hungry.Select(o => o.Name).ToList();
            // Hungry names are shown in place of a plain count of missed meals.
            if (hungry.Count > 0)
                s = s + " " + Names(hungry) + " went hungry when the pantry ran out.";
            else if (plan.Missed > 0)
                s += string.Format(" The pantry ran out, {0} meal{1} missed, nobody hungry yet.", plan.Missed, plan.Missed == 1 ? "" : "s");
            return s;
        }
    }
}
