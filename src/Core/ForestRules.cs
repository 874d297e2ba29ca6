using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MELVINEX.Village.Core
{
    // ----------------------------------------------------------- whole trees ---

    // Tree kinds, axe tiers and the lists of felled spots.
    public static class ForestRules
    {
        // the tree kind of a prefab name, without its size, stub, log and half
        // suffixes and trailing digits
        public static string KindOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return "";
            }
            string s = prefab;
            // Each suffix cuts everything after it, only past the first character; "Beech_small1"
            // gives "Beech".
            foreach (string part in new string[] { "_small", "_aut", "_Stub", "_stub", "_log", "_Log", "_half", "_Half" })
            {
                int i = s.IndexOf(part, StringComparison.Ordinal);
                if (i > 0)
                {
                    s = s.Substring(0, i);
                }
            }
            // The trailing underscores and digits go last: "Pinetree_01" gives "Pinetree".
            return Regex.Replace(s, "[_\\d]+$", "");
        }

        // display names of the tree kinds
        private static readonly Dictionary<string, string> Names =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Beech", "Beech" }, { "Birch", "Birch" }, { "Oak", "Oak" },
                { "Pinetree", "Pine" }, { "FirTree", "Fir" }, { "SwampTree", "Ancient tree" },
                { "YggaShoot", "Yggdrasil shoot" }, { "AshlandsTree", "Ashwood tree" }
            };

        public static string Name(string kind)
        {
            string v;
            // Unknown kinds are shown by their own name.
            return Names.TryGetValue(kind ?? "", out v) ? v : kind;
        }
        // Whether an axe of a given tier can cut a tree that needs a given one.
        public static bool CanCut(int axeTier, int treeTier)
        {
            return axeTier >= treeTier;
        }

        // what the tiers are called: flint, bronze, iron, black metal
        public static string TierName(int tier)
        {
            switch (tier)
            {
                case 1: return "flint";
                case 2: return "bronze";
                case 3: return "iron";
                case 4: return "black metal";
                case 0: return "stone";
                // Any other tier above 4 shows "better"; any below 0, "stone".
                default: return tier > 0 ? "better" : "stone";
            }
        }

        // The lists travel as one comma-separated string.
        public static List<string> Decode(string s)
        {
            // Trimmed, empties dropped and duplicates removed, first order kept.
            return (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        }

        public static string Encode(IEnumerable<string> items)
        {
            return string.Join(",", items.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray());
        }

        public static string Toggle(string list, string item, bool on)
        {
            List<string> l = Decode(list);
            if (on && !l.Contains(item))
            {
                l.Add(item);
            }
            if (!on)
            {
                l.Remove(item);
            }
            return Encode(l);
        }

        // Who works the spot: one of the zone's named men, or anyone when nobody is
        // named at all.
        public static bool Works(string villagerId, IList<string> zoneWorkers, bool namedAnywhere)
        {
            // Any villager may work the spot once nobody is named in any zone.
            return zoneWorkers.Contains(villagerId) || !namedAnywhere;
        }

        // `Kind@X:Z,...`: the spots kept in a list.
        // Append a spot, dropping the oldest beyond `max`.
        public static string AddSpot(string list, string kind, float x, float z, int max = 30)
        {
            List<string> l = Decode(list);
            l.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@{1:0.0}:{2:0.0}", kind, x, z));
            // The oldest spots sit first, so the front is trimmed until max remain.
            while (l.Count > max)
            {
                l.RemoveAt(0);
            }
            return Encode(l);
        }

        public static bool ParseSpot(string entry, out string kind, out float x, out float z)
        {
            kind = "";
            x = z = 0;
            int at = entry.IndexOf('@');
            // The last colon is used so a kind holding a colon still parses; a kind before "@" is
            // required.
            int colon = entry.LastIndexOf(':');
            if (at <= 0 || colon < at)
            {
                return false;
            }
            kind = entry.Substring(0, at);
            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
            return float.TryParse(entry.Substring(at + 1, colon - at - 1), System.Globalization.NumberStyles.Float, c, out x)
                && float.TryParse(entry.Substring(colon + 1), System.Globalization.NumberStyles.Float, c, out z);
        }
        public static string RemoveSpot(string list, string entry)
        {
            List<string> l = Decode(list);
            l.Remove(entry);
            return Encode(l);
        }
    }
}
