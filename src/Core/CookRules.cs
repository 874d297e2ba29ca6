using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    /// What a cook should do, carried with no game types in it. The host
    /// turns each answer into inventory moves and station statuses.
    public static class CookRules
    {
        /// How many cook times a dish that can burn may sit before it is urgent.
        public const float UrgentShare = 1.6f;

        /// What a cooking slot holds. Status 2 is burnt, 1 is done.
        public static CookSlot Slot(string item, int status)
            => string.IsNullOrEmpty(item) ? CookSlot.Empty
             : status == 2 ? CookSlot.Burnt
             : status == 1 ? CookSlot.Done : CookSlot.Cooking;

        /// <summary>
        /// A burnt dish is taken off too, so the slot is freed for new food.
        /// </summary>
        public static bool Collect(CookSlot s) => s == CookSlot.Done || s == CookSlot.Burnt;

        /// A dish that can burn and has been on the fire share times its cook time.
        public static bool Urgent(CookSlot s, float time, float cookTime,
                                  bool canOvercook, float share = UrgentShare)
            => canOvercook && cookTime > 0f
               && (s == CookSlot.Done || s == CookSlot.Cooking)
               && time >= share * cookTime;

        /// How many to put on the grill this trip: what is wanted, what the
        /// free slots can take, and enough of the raw food to make it.
        public static int RoastCount(int want, int freeSlots, int available)
            => Math.Max(0, Math.Min(want, Math.Min(freeSlots, available)));

        /// Batches of a dish — ceiling division, at least zero.
        public static int Batches(int want, int perBatch)
            => want <= 0 ? 0 : (want + Math.Max(1, perBatch) - 1) / Math.Max(1, perBatch);

        /// The batches the carried inputs allow.
        public static int BatchesCarried(IList<KeyValuePair<string, int>> inputs,
                                         Func<string, int> carried)
        {
            if (inputs == null || inputs.Count == 0) return 0;
            var n = int.MaxValue;
            foreach (var kv in inputs)
                n = Math.Min(n, kv.Value <= 0 ? int.MaxValue : carried(kv.Key) / kv.Value);
            return n == int.MaxValue ? 0 : n;
        }

        /// Food that should fill every pantry: food that is not a dish.
        public static bool IsStock(bool isFood, bool isDish) => isFood && !isDish;

        /// How many of a stock item a pantry wants brought: the target less
        /// what the pantries hold and what is carried.
        public static int StockWant(int target, int inPantries, int carried)
            => Math.Max(0, target - Math.Max(0, inPantries) - Math.Max(0, carried));

        /// How many of what a pantry wants one cook may fetch — 0..want, and
        /// only what the chests actually have.
        public static int StockFetch(int want, int inChests)
            => Math.Max(0, Math.Min(want, inChests));

        /// How much fuel to put in so a fire stays lit for the dish. Each fuel
        /// item buys secPerFuel seconds, and one more goes in as margin.
        public static int FuelToAdd(float fuel, int maxFuel, float cookTime, int secPerFuel)
            => maxFuel <= 0 || cookTime <= 0f ? 0
             : Math.Max(0, Math.Min(
                 (int)Math.Ceiling((Math.Ceiling(cookTime / Math.Max(1, secPerFuel)) + 1)
                                   - Math.Max(0f, fuel)),
                 (int)Math.Floor(maxFuel - Math.Max(0f, fuel))));

        /// Where a dish's ingredients can come from.
        public static CookSource Source(int carried, int inChests, bool stepPossible)
            => carried > 0 ? CookSource.Carried
             : inChests > 0 ? CookSource.Fetch
             : stepPossible ? CookSource.MakeStep
             : CookSource.Missing;

        /// Where a barrel is. Ready once the elapsed time passes the duration.
        public static FermentState Ferment(int content, double elapsed, float duration)
            => content == 0 ? FermentState.Empty
             : elapsed > duration ? FermentState.Ready : FermentState.Fermenting;

        /// Barrels that can be filled this trip — never more than the empty
        /// ones, and never more bases than the village has.
        public static int Barrels(int want, int perBarrel, int empty, int bases)
            => Math.Max(0, Math.Min(Batches(want, perBarrel), Math.Min(empty, bases)));

        /// The first ingredient line the village cannot meet, and how many
        /// short.
        public static string Missing(IList<KeyValuePair<string, int>> inputs,
                                     Func<string, int> have, out int shortBy)
        {
            shortBy = 0;
            if (inputs == null) return null;
            foreach (var kv in inputs)
            {
                var h = have(kv.Key);
                // The lines are checked in list order, so shortBy tells only about the first
                // shortfall, not the total.
                if (h >= kv.Value) continue;
                shortBy = kv.Value - h;
                return kv.Key;
            }
            return null;
        }
    }

    public enum CookSlot { Empty, Cooking, Done, Burnt }
    public enum CookSource { Carried, Fetch, MakeStep, Missing }
    public enum FermentState { Empty, Fermenting, Ready }
}
