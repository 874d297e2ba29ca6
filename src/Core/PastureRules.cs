using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// The part of the pasture keeper that doesn't know what a pasture or a creature
    /// is — just counts, ages and one flood fill, so it can be proved without the game.
    /// </summary>
    public static class PastureRules
    {
        /// <summary>Two animals is one pair.</summary>
        public const int BreedingPair = 2;

        /// <summary>
        /// What our animals caught, as one string so the ledger can carry it:
        /// "day:Prefab:n;day:Prefab:n". Days run back keepDays-1 .. today.
        /// </summary>
        public static string AddCollected(string log, int day, string prefab, int n, int keepDays = 3)
        {
            // The result is discarded, so this call changes nothing here.
            Collected(log, day, keepDays);
            var rebuilt = new List<string>();
            bool added = false;
            foreach (string part in (log ?? "").Split(';'))
            {
                var p = part.Split(':');
                // Malformed parts, including the empty one from an empty log, are skipped and so
                // vanish on rebuild.
                if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pd) ||
                    !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pn)) continue;
                // Entries older than the window are dropped from the stored string, so it never
                // grows past keepDays of entries per prefab.
                if (day - pd >= keepDays) continue;          // a day no longer counted
                // Only today's entry for this prefab is merged; the same prefab on an earlier day
                // stays a separate entry.
                if (pd == day && p[1] == prefab) { pn += n; added = true; }
                rebuilt.Add(pd + ":" + p[1] + ":" + pn);
            }
            // A zero or negative catch with no entry to merge into adds nothing.
            if (!added && n > 0) rebuilt.Add(day + ":" + prefab + ":" + n);
            return string.Join(";", rebuilt.ToArray());
        }

        /// <summary>Prefab to its catch over the days still counted.</summary>
        public static Dictionary<string, int> Collected(string log, int day, int days = 3)
        {
            var d = new Dictionary<string, int>();
            foreach (string part in (log ?? "").Split(';'))
            {
                var p = part.Split(':');
                if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pd) ||
                    !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pn) ||
                    day - pd >= days || pd > day) continue;
                d[p[1]] = (d.TryGetValue(p[1], out int c) ? c : 0) + pn;
            }
            return d;
        }

        /// <summary>
        /// A flood fill from (sx,sy) over free cells. Null if it leaks past the edge of
        /// the grid or finds more than max cells — cheaper than deciding whether the
        /// ground is enclosed any other way, and it stops once so many cells are found.
        /// </summary>
        public static List<int> Fill(int w, int h, Func<int, int, bool> blocked, int sx, int sy, int max = 20000)
        {
            if (sx < 0 || sy < 0 || sx >= w || sy >= h || blocked(sx, sy)) return null;
            var seen = new bool[w * h];
            var cells = new List<int>();
            var stack = new Stack<int>();
            stack.Push(sy * w + sx);
            seen[sy * w + sx] = true;

            void Try(int x, int y)
            {
                int i = y * w + x;
                // Cells are marked when pushed, not when popped, so each cell enters the stack at
                // most once.
                if (seen[i] || blocked(x, y)) return;
                seen[i] = true;
                stack.Push(i);
            }

            while (stack.Count > 0)
            {
                int i = stack.Pop();
                int x = i % w, y = i / w;
                // Reaching any border cell counts as a leak, so the outermost ring can never be
                // inside a pen.
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1) return null; // escaped the grid
                cells.Add(i);
                // Stops as soon as max+1 cells are found, so a large open field costs at most
                // about max pops.
                if (cells.Count > max) return null;
                Try(x + 1, y); Try(x - 1, y); Try(x, y + 1); Try(x, y - 1);
            }
            return cells;
        }

        /// <summary>How many animals a herd could be before its ground is too full for any of them.</summary>
        public static int Capacity(int maxCreatures, float range, float area)
        {
            if (maxCreatures <= 0) return 0;
            // floor(pi*r²) of ground per animal, at least one.
            double perAnimal = Math.PI * Math.Max(1f, range) * Math.Max(1f, range);
            // Example: range 2 gives about 12.57 per animal; area 50 floors to 3 slots, times
            // maxCreatures 4 gives 12.
            return maxCreatures * Math.Max(1, (int)Math.Floor(area / perAnimal));
        }

        /// <summary>
        /// The adult the herd best spares: the lowest level, then by id. A pair is two
        /// and is never touched.
        /// </summary>
        public static PastureAnimal NextCull(List<PastureAnimal> animals)
        {
            if (animals == null) return null;
            var adults = animals.Where(a => a.Adult).ToList();
            // With only two adults or fewer nothing is culled, keeping the breeding pair.
            if (adults.Count <= BreedingPair) return null;
            return adults
                .OrderBy(a => a.Level)
                .ThenBy(a => a.Id, StringComparer.Ordinal)
                .First();
        }

        /// <summary>The most food the herd needs, up to what one run may hold.</summary>
        public static int FoodToBring(int hungry, int foodLying)
        {
            // Example: 8 hungry and 1 lying gives 7, capped at 5; more food lying than hungry
            // gives 0.
            return Math.Max(0, Math.Min(5, hungry - foodLying));
        }

        /// <summary>Whether a hive holds at least half of what it can.</summary>
        public static bool HiveReady(int honey, int max)
        {
            // Half is rounded up: max 5 needs 3; max 0 or less still needs 1.
            return honey > 0 && honey >= Math.Max(1, (max + 1) / 2);
        }

        /// <summary>A name with its biome in brackets, or the name alone.</summary>
        public static string KindLabel(string name, string biome)
        {
            return string.IsNullOrEmpty(biome) ? name : name + " (" + biome + ")";
        }

        /// <summary>The biome a pasture animal belongs to, or empty.</summary>
        public static string BiomeOf(string prefab)
        {
            switch (prefab)
            {
                case "Boar":
                    return "Meadows";
                case "Wolf":
                    return "Mountains";
                case "Lox":
                    return "Plains";
                case "Hen":
                case "Chicken":
                    return "Mistlands";
                case "Asksvin":
                    return "Ashlands";
                default:
                    return "";
            }
        }
    }
}
