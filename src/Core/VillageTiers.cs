using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// One level of a village.  Pure data, no Unity.
    /// </summary>
    public class VillageTier
    {
        public int Level;
        public string Name;
        public float ExtraRadius;          // added to the base claim radius
        public int MaxVillagers;
        /// <summary>
        /// Must stay non-zero: WandererDays divides by it.
        /// </summary>
        public double WandererSpeed = 1.0; // divisor of a wanderer's journey days
        public int ExtraWanderers;
        /// <summary>
        /// Counted against residents already living in the village, checked before any materials.
        /// </summary>
        public int MinVillagers;           // how many must already be living here to reach this tier
        public KeyValuePair<string, int>[] Cost = new KeyValuePair<string, int>[0];
    }

    /// <summary>
    /// The tier table (Hamlet 1, Village 2, Town 3) and the pure functions around
    /// upgrading a village.
    /// </summary>
    public static class VillageTiers
    {
        public static readonly VillageTier[] All = new VillageTier[]
        {
            new VillageTier { Level = 1, Name = "Hamlet",  ExtraRadius = 0f,  MaxVillagers = 6 },
            new VillageTier { Level = 2, Name = "Village", ExtraRadius = 15f, MaxVillagers = 12,
                              WandererSpeed = 1.5, ExtraWanderers = 2, MinVillagers = 4,
                              Cost = new[] { C("Wood", 100), C("Stone", 80), C("FineWood", 40), C("Bronze", 20) } },
            new VillageTier { Level = 3, Name = "Town",    ExtraRadius = 35f, MaxVillagers = 20,
                              WandererSpeed = 2.0, ExtraWanderers = 4, MinVillagers = 10,
                              Cost = new[] { C("RoundLog", 80), C("Stone", 150), C("Iron", 40), C("Silver", 20), C("Coins", 500) } },
        };

        private static KeyValuePair<string, int> C(string prefab, int amount)
        {
            return new KeyValuePair<string, int>(prefab, amount);
        }

        public static int MaxLevel { get { return All.Length; } }

        /// <summary>The tier at this level, clamped to the table.</summary>
        public static VillageTier Of(int level)
        {
            // Levels below 1 read as Hamlet and levels past the table as Town, so callers never
            // index out of range.
            int clamped = Math.Max(1, Math.Min(MaxLevel, level));
            return All[clamped - 1];
        }

        /// <summary>The claim radius at a level: the base radius plus that tier's margin.</summary>
        public static float Radius(int level, float baseRadius)
        {
            return baseRadius + Of(level).ExtraRadius;
        }

        /// <summary>
        /// Why this village cannot be upgraded to the next level, or "" if it can.  Every
        /// reason is a short phrase naming what is missing: "short of 38 Stone",
        /// "8 of 12 villagers living here".  Pure: the only world it sees are the
        /// callbacks, each taking a prefab name.  Resources in the pack count too.
        /// </summary>
        public static string CannotUpgrade(int level, int living, Func<string, int> inChests,
            float baseRadius, float nearestOther = float.MaxValue, float nearestOtherRadius = 0f,
            Func<string, string> itemName = null, Func<string, int> inPack = null)
        {
            // A level at or above the table's top cannot rise further; Of clamps it, so level 5
            // still reads as a town.
            if (level >= MaxLevel)
            {
                return "it is already a " + Of(level).Name.ToLowerInvariant();
            }
            VillageTier next = Of(level + 1);
            if (living < next.MinVillagers)
            {
                return string.Format("{0} of {1} villagers living here", living, next.MinVillagers);
            }
            // Checked before materials, so a site hemmed in by a neighbour reports that rather
            // than a shopping list. The gap must cover this village's next-tier radius plus the
            // neighbour's own radius: base 30, next Village, neighbour radius 40 needs 30 + 15 +
            // 40 = 85 m.
            if (nearestOther < Radius(level + 1, baseRadius) + nearestOtherRadius)
            {
                return string.Format(
                    "a neighbour is too close ({0:0} m away; a {1} needs {2:0} m)",
                    nearestOther, Of(level + 1).Name.ToLowerInvariant(),
                    Radius(level + 1, baseRadius) + nearestOtherRadius);
            }

            List<string> lacking = new List<string>();
            foreach (KeyValuePair<string, int> part in next.Cost)
            {
                // Chests and pack are added, so a cost of 80 Stone with 30 in chests and 12
                // carried reports "short of 38 Stone".
                int have = (inChests == null ? 0 : inChests(part.Key))
                         + (inPack == null ? 0 : inPack(part.Key));
                if (have < part.Value)
                {
                    string name = itemName == null ? part.Key : itemName(part.Key);
                    lacking.Add((part.Value - have) + " " + name);
                }
            }
            return lacking.Count == 0 ? "" : "short of " + string.Join(", ", lacking.ToArray());
        }

        /// <summary>
        /// What part of a cost a patrol needs to carry there, after what the chests
        /// already hold: each ingredient's deficit, nothing for an ingredient the
        /// chests cover, in the cost's order.  Pure.
        /// </summary>
        public static List<KeyValuePair<string, int>> PackShare(
            KeyValuePair<string, int>[] cost, Func<string, int> inChests)
        {
            List<KeyValuePair<string, int>> share = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<string, int> part in cost)
            {
                // A negative chest count is treated as zero, so a bad callback can never make the
                // patrol carry more than the cost itself.
                int need = part.Value - Math.Max(0, inChests == null ? 0 : inChests(part.Key));
                if (need > 0)
                {
                    share.Add(C(part.Key, need));
                }
            }
            return share;
        }

        /// <summary>
        /// What the chests still lack of a cost: the cost minus what comes from the
        /// pack minus what the chests already hold.  Pure.
        /// </summary>
        public static List<KeyValuePair<string, int>> ChestShort(
            KeyValuePair<string, int>[] cost,
            IEnumerable<KeyValuePair<string, int>> fromPack, Func<string, int> inChests)
        {
            Dictionary<string, int> carried = Sum(fromPack);
            List<KeyValuePair<string, int>> missing = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<string, int> part in cost)
            {
                int was;
                // Duplicate pack entries are summed first, so two "Stone:20" segments count as 40
                // carried.
                int need = part.Value - (carried.TryGetValue(part.Key, out was) ? was : 0);
                int have = inChests == null ? 0 : inChests(part.Key);
                // With 150 Stone needed, 100 carried and 30 in chests, 20 is still missing; a pack
                // surplus simply yields no entry.
                if (need > have)
                {
                    missing.Add(C(part.Key, need - have));
                }
            }
            return missing;
        }

        /// <summary>
        /// Resources encoded as "Wood:100,Stone:100"; empty names and non-positive
        /// amounts are left out.  Pure.
        /// </summary>
        public static string Encode(IEnumerable<KeyValuePair<string, int>> items)
        {
            List<string> parts = new List<string>();
            if (items != null)
            {
                foreach (KeyValuePair<string, int> item in items)
                {
                    // Dropping zero and negative amounts keeps every written segment one that
                    // Decode will accept back.
                    if (item.Value > 0 && !string.IsNullOrEmpty(item.Key))
                    {
                        parts.Add(item.Key + ":" + item.Value);
                    }
                }
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>Inverse of Encode; malformed segments are skipped.  Pure.</summary>
        public static List<KeyValuePair<string, int>> Decode(string text)
        {
            List<KeyValuePair<string, int>> items = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(text))
            {
                return items;
            }
            foreach (string part in text.Split(new char[] { ',' }))
            {
                // The last colon is used, so a name holding a colon keeps everything before the
                // final one; colon at 0 means an empty name and is skipped.
                int colon = part.LastIndexOf(':');
                int amount;
                // Non-positive and unparsable amounts are dropped, matching what Encode writes.
                if (colon > 0 && int.TryParse(part.Substring(colon + 1), out amount) && amount > 0)
                {
                    items.Add(C(part.Substring(0, colon), amount));
                }
            }
            return items;
        }

        /// <summary>One amount per ingredient, summing duplicate names.  Pure.</summary>
        public static Dictionary<string, int> Sum(IEnumerable<KeyValuePair<string, int>> items)
        {
            Dictionary<string, int> summed = new Dictionary<string, int>();
            if (items != null)
            {
                foreach (KeyValuePair<string, int> item in items)
                {
                    int was;
                    // A later entry with the same name adds to the earlier one rather than
                    // replacing it.
                    summed[item.Key] = (summed.TryGetValue(item.Key, out was) ? was : 0) + item.Value;
                }
            }
            return summed;
        }

        /// <summary>
        /// How many game days a wanderer takes to journey, at this tier.  Pure.
        /// </summary>
        public static double WandererDays(int level, double baseDays)
        {
            // Village speed 1.5 turns a 6-day journey into 4 days; Town speed 2.0 makes it 3.
            return baseDays / Of(level).WandererSpeed;
        }
    }
}
