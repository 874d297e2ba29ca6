using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// What counts as plain grass for a field patch, by the game's biome bits.
    /// </summary>
    public static class FieldGround
    {
        public const int Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16;
        public const int AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512;
        public const int GrassBiomes = Meadows | BlackForest | Plains;

        public const float MaxBrushRadius = 1.5f;

        /// <summary>
        /// Whether the ground here is plain grass: only grass biomes, not dirt, cultivated or paved,
        /// and above the water.
        /// </summary>
        public static bool IsGrass(float dirt, float cultivated, float paved, int biome, float groundY, float waterLevel)
        {
            // Every biome bit set must be a grass one; a mixed mask such as Meadows with Swamp is
            // rejected.
            if ((biome & GrassBiomes) == 0 || (biome & ~GrassBiomes) != 0) return false;
            if (dirt >= 0.5f || cultivated >= 0.5f || paved >= 0.5f) return false;

            // The ground must be over 0.3 above the water level.
            return groundY > waterLevel + 0.3f;
        }

        /// <summary>
        /// Whether a patch's whole disc is inside the field it was placed for: inside the field,
        /// with a little slack for the grid's rounding and for how the height was sampled.
        /// </summary>
        public static bool InsideField(float distFromCentre, float fieldRadius, float patchRadius)
        {
            const float slack = 0.25f;

            // A 1 radius patch 4 from the centre fits a field of radius 4.75, but not one of 4.5.
            return distFromCentre + patchRadius <= fieldRadius + slack + 1e-4f;
        }
    }

    /// <summary>Which crop a farm's spot is sown with: the first order a farmer is working, provided seeds exist.</summary>
    public static class FarmPlan
    {
        public class Crop
        {
            public string Key = "";
            public string Seed = "";
            public string Product = "";
            public int Yield = 1;
            /// <summary>A regrowing crop (berries) is never chosen for sowing.</summary>
            public bool Regrows;
        }

        /// <summary>For the first order still wanted that has a crop growing here: the crop that makes its seeds, while seeds held and growing are at most the reserve and that crop can be sown, else the crop itself if it has seeds; null when none.</summary>
        /// <param name="growing">Seeds of that crop growing on its fields, counted against the reserve too.</param>
        public static Crop Choose(IList<StationOrder> orders, IList<Crop> crops, Func<StationOrder, int> want, Func<string, int> seeds, Func<Crop, bool> growsHere, int seedReserve, Func<string, int> growing = null)
        {
            foreach (var o in orders)
            {
                if (want(o) <= 0) continue;

                Crop main = null;
                foreach (var c in crops)
                    if (c.Product == o.Output && !c.Regrows && growsHere(c)) { main = c; break; }
                if (main == null) continue;

                // A crop that is its own seed, like a carrot-style crop, never gets a separate
                // seed crop.
                if (main.Seed != main.Product && seeds(main.Seed) + (growing != null ? growing(main.Seed) : 0) <= seedReserve)
                {
                    foreach (var c in crops)
                        if (c.Product == main.Seed && !c.Regrows && growsHere(c) && seeds(c.Seed) > 0) return c;
                }

                // An order with no seeds moves on to the next order instead of returning null.
                if (seeds(main.Seed) > 0) return main;
            }

            return null;
        }
    }

    /// <summary>Pure policy for what a village plants next when it hoes.</summary>
    public static class FarmRules
    {
        /// <summary>The crop whose count of plants and young plants together is lowest, ties to the earlier entry; crops the pick does not allow are skipped. Null on an empty or all-disallowed list.</summary>
        public static string Next(IList<string> list, Func<string, int> growing, Func<string, bool> canPlant)
        {
            string best = null;
            int bestCount = int.MaxValue;
            // The null check comes after the locals are set up but before the loop, so a null list
            // gives null.
            if (list == null) return null;

            foreach (var key in list)
            {
                if (string.IsNullOrEmpty(key) || !canPlant(key)) continue;

                int count = growing(key);
                // Strict less-than gives ties to the earlier entry.
                if (count < bestCount)
                {
                    best = key;
                    bestCount = count;
                }
            }

            return best;
        }

        /// <summary>Whether the seed crop gets sown first: seeds held and growing are fewer than the main crop's plants plus <paramref name="emptyShare"/> empty spots, at least one.</summary>
        public static bool SeedCropFirst(int mainPlants, int seeds, int seedsGrowing, int emptyShare = 0)
        {
            // With no main plants and no empty spots the bar is still 1, so zero seeds always sows
            // the seed crop first.
            return seeds + seedsGrowing < System.Math.Max(1, mainPlants + System.Math.Max(0, emptyShare));
        }

        /// <summary>Whether the chests hold more seeds than are <paramref name="growing"/>.</summary>
        public static bool CanUseOwnSeed(int inChests, int growing)
        {
            return inChests > System.Math.Max(0, growing);
        }

        /// <summary>Distinct non-empty keys joined by commas.</summary>
        public static string Encode(IEnumerable<string> list)
        {
            // A null list gives an empty string; duplicates keep their first place.
            return string.Join(",", (list ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray());
        }

        /// <summary>Trimmed non-empty distinct entries, original order.</summary>
        public static List<string> Decode(string s)
        {
            return (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        }
    }

    /// <summary>Where plants go in a field: grid spots and the spacing between them.</summary>
    public static class FieldGrid
    {
        /// <summary>Grid positions <paramref name="spacing"/> apart within <paramref name="radius"/> of the centre, nearest the centre first.</summary>
        public static List<float[]> Spots(float radius, float spacing)
        {
            var spots = new List<float[]>();
            // Very small spacings give no spots, which keeps the grid loop bounded.
            if (radius <= 0f || spacing <= 0.05f) return spots;

            int reach = (int)Math.Floor(radius / spacing);
            for (int x = -reach; x <= reach; x++)
                for (int z = -reach; z <= reach; z++)
                {
                    float px = x * spacing, pz = z * spacing;
                    // The small tolerance keeps spots exactly on the rim that float rounding would
                    // put just outside.
                    if (px * px + pz * pz <= radius * radius + 1e-4f) spots.Add(new float[] { px, pz });
                }

            // List.Sort is not stable, so the order among spots at equal distance is not fixed.
            spots.Sort((a, b) => (a[0] * a[0] + a[1] * a[1]).CompareTo(b[0] * b[0] + b[1] * b[1]));
            return spots;
        }

        /// <summary>One plant per cell: the grow radius a wild plant of the kind covers, with 0.25 m between two plants at least, never below 0.5 m.</summary>
        public static float Spacing(float growRadius)
        {
            return Math.Max(0.5f, growRadius + 0.25f);
        }
    }
}
