using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    // Meal times and how well a villager is fed.

    public static class FoodRules
    {
        // Meal times as fractions of a day.
        public const double MorningFrom = 0.25, MorningTo = 0.45;   // six to eleven
        public const double EveningFrom = 0.60, EveningTo = 0.75;   // two to six
        public const double MiddayFrom = 0.47, MiddayTo = 0.57;     // a glutton only

        public const double GluttonHungry = 0.7;
        public const int WellFedValue = 40;  // a meal this good and more is a feast

        public static int MealValue(float health, float stamina, float eitr)
        {
            // Health counts in full, stamina and eitr at half: 30, 20, 0 gives 40, a feast.
            return (int)Math.Round(Math.Max(0, health) + Math.Max(0, stamina) * 0.5f + Math.Max(0, eitr) * 0.5f);
        }

        public static FedLevel Level(double now, double lastMeal, int mealValue, double dayLength,
            bool glutton = false)
        {
            // A glutton goes hungry after 70% of a day rather than a whole day; no meal yet is
            // always hungry.
            if (lastMeal <= 0 || now - lastMeal > dayLength * (glutton ? GluttonHungry : 1))
            {
                return FedLevel.Hungry;
            }
            return mealValue >= WellFedValue ? FedLevel.WellFed : FedLevel.Fed;
        }

        // Defer the meal while the villager is busy, but not forever: less long
        // when hungry.
        public static bool MealWaits(bool busy, bool hungry, float waited)
        {
            return busy && waited < (hungry ? MealDeferHungry : MealDeferFed);
        }

        // A man who hasn't eaten works at 80%, a fed one faster with more stamina,
        // up to `MaxWorkBonus`.
        public static float WorkSpeed(FedLevel l, int stamina)
        {
            // Stamina 60 gives 1.15; stamina 100 and more reaches the 1.25 cap.
            return l == FedLevel.Hungry ? 0.8f : 1f + Math.Min(MaxWorkBonus, Math.Max(0, stamina) / 400f);
        }

        // The soldier's own use of it too: a well-fed one fights a little harder, a hungry one a lot less.
        public static float FightFactor(FedLevel l)
        {
            return l == FedLevel.WellFed ? 1.15f : l == FedLevel.Hungry ? 0.8f : 1f;
        }

        // What a man eats in a sitting: one meal, a soldier two.
        public static int MealsToEat(bool soldier)
        {
            return soldier ? 2 : 1;
        }

        // The health that counts: only the best meals he ate.
        public static int MealHealth(IEnumerable<int> healths, bool soldier)
        {
            List<int> heal = new List<int>();
            foreach (int h in healths)
            {
                heal.Add(Math.Max(0, h));
            }
            // Sorted highest first so only the best meals count; a soldier's two best, other
            // villagers' one.
            heal.Sort(delegate(int a, int b) { return b.CompareTo(a); });
            int total = 0;
            for (int i = 0; i < heal.Count && i < MealsToEat(soldier); i++)
            {
                total += heal[i];
            }
            return total;
        }

        // The health an eater counts: a hungry one gets none.
        public static int HealthBonus(FedLevel l, int mealHealth)
        {
            return l == FedLevel.Hungry ? 0 : Math.Max(0, mealHealth);
        }

        // After a miss, how long till the next go: 30 s, then two minutes, then five.
        public static float PantryRetryAfter(int fails)
        {
            // Zero or one miss waits 30 s.
            return fails <= 1 ? 30f : fails == 2 ? 120f : 300f;
        }
        // A walk to the food: longer with distance, at most 90 s.
        public static float MealTimeout(float distance)
        {
            // 30 units gives 45 s; from 97.5 units on the cap holds.
            return Math.Min(90f, 25f + Math.Max(0f, distance) / 1.5f);
        }

        public const float MealIdleLimit = 60f, MealDeferHungry = 60f, MealDeferFed = 180f,
            MaxWorkBonus = 0.25f;

        // The least time between two meals, as a fraction of a day.
        public const double MinMealGap = 0.25, GluttonMinMealGap = 0.1;

        // The meal window a time of day falls in: "morning", "midday" (a glutton
        // only) or "evening"; empty outside all of them.
        public static string MealWindow(double dayFraction, bool glutton = false)
        {
            if (dayFraction >= MorningFrom && dayFraction < MorningTo)
            {
                return "morning";
            }
            if (glutton && dayFraction >= MiddayFrom && dayFraction < MiddayTo)
            {
                return "midday";
            }
            if (dayFraction >= EveningFrom && dayFraction < EveningTo)
            {
                return "evening";
            }
            return "";
        }

        // Due when inside a meal window, not yet eaten since it opened, and the
        // last meal is far enough back. `dayFraction` below 0 means it is taken
        // from `now`.
        public static bool MealDue(double now, double lastMeal, double dayLength, bool glutton = false,
            double dayFraction = -1)
        {
            if (dayLength <= 0)
            {
                return false;
            }
            // A dayFraction outside 0 to 1 is worked out from now.
            double fraction = dayFraction >= 0 && dayFraction < 1
                ? dayFraction
                : now / dayLength - Math.Floor(now / dayLength);
            string window = MealWindow(fraction, glutton);
            if (window.Length == 0)
            {
                return false;
            }
            double from = window == "morning" ? MorningFrom : window == "midday" ? MiddayFrom : EveningFrom;
            // The game time this window opened today; a meal since then, within 0.001 for float
            // drift, already fills it.
            double windowStart = now - (fraction - from) * dayLength;
            if (lastMeal >= windowStart - 0.001)
            {
                return false;
            }
            // Also keeps a gap from the last meal, so an evening meal cannot follow a late morning
            // meal too soon.
            return lastMeal <= 0 || now - lastMeal >= (glutton ? GluttonMinMealGap : MinMealGap) * dayLength;
        }

        public static string MealGiveUp(float walked, float timeout, float sinceSteered)
        {
            return walked > timeout ? "took too long" : sinceSteered > MealIdleLimit ? "kept busy" : "";
        }
    }

    public enum FedLevel { Hungry, Fed, WellFed, Fair = Fed }
}
