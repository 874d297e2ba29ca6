using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// How much of what is earned buys seed — kept whole by itself so it can be
    /// proved without the game. The blob is "Prefab=value;...".
    /// </summary>
    public static class ReinvestRules
    {
        public const int Default = 50;   // percent reinvested when nothing is set
        public const int Step = 10;

        static Dictionary<string, int> Raw(string s)
        {
            var d = new Dictionary<string, int>();
            foreach (string p in (s ?? "").Split(';'))
            {
                int eq = p.IndexOf('=');
                // A part without '=' or with nothing before it is skipped; a repeated key keeps
                // its last value.
                if (eq > 0 && int.TryParse(p.Substring(eq + 1), out var n)) d[p.Substring(0, eq)] = n;
            }
            return d;
        }

        /// <summary>
        /// Values equal to skip are left out, so the default percent or a zero budget is not
        /// stored.
        /// </summary>
        static string Join(Dictionary<string, int> d, int skip) =>
            string.Join(";", d.Where(kv => kv.Key.Length > 0 && kv.Value != skip)
                              .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                              .Select(kv => kv.Key + "=" + kv.Value).ToArray());

        public static Dictionary<string, int> Decode(string s) =>
            Raw(s).ToDictionary(kv => kv.Key, kv => Clamp(kv.Value));

        public static string Encode(Dictionary<string, int> d) => Join(d, Default);

        public static string With(string encoded, string request)
        {
            var d = Decode(encoded);
            // The request's entries override, so setting a crop back to Default removes it on
            // encode.
            foreach (var kv in Decode(request)) d[kv.Key] = kv.Value;
            return Encode(d);
        }

        public static int Of(string encoded, string crop)
        {
            return Decode(encoded).TryGetValue(crop ?? "", out int v) ? v : Default;
        }

        public static int Clamp(int pct) => pct < 0 ? 0 : pct > 100 ? 100 : pct;

        /// <summary>The budget held for this crop, never below zero.</summary>
        public static int Budget(string encoded, string crop)
        {
            // Budgets use the raw value, unclamped, because they are units, not percentages.
            return Raw(encoded).TryGetValue(crop ?? "", out int v) ? Math.Max(0, v) : 0;
        }

        /// <summary>
        /// Adds units to a crop's budget, never below zero; crops left at zero drop
        /// out of the blob.
        /// </summary>
        public static string AddBudget(string encoded, string crop, int units)
        {
            var d = Raw(encoded);
            d[crop ?? ""] = Math.Max(0, (d.TryGetValue(crop ?? "", out int v) ? v : 0) + units);
            return Join(d, 0);
        }

        /// <summary>Units earned: the count times the percentage.</summary>
        public static int Earned(int n, int pct) => Math.Max(0, n) * Clamp(pct);

        /// <summary>Whole items from units, 100 units to one item.</summary>
        public static int Items(int units) => Math.Max(0, units) / 100;

        /// <summary>
        /// The share of the stock to start with: at least one when there is stock and
        /// a share, otherwise zero.
        /// </summary>
        public static int Start(int stock, int pct)
        {
            // Example: stock 3 at 10% rounds down to 0, so the minimum of 1 applies.
            return stock > 0 && Clamp(pct) > 0 ? Math.Max(1, stock * Clamp(pct) / 100) : 0;
        }
    }
}
