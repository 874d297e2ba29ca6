using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    /// <summary>What traits mean when the village works. Pure; `Lazy`
    /// works at −15 % — a snapshot with `Lazy` reads 0.85.</summary>
    public static class TraitRules
    {
        public const float LazyFactor = 0.85f;

        /// <summary>Work-speed factor of a trait list (names trimmed, matched exactly).</summary>
        public static float WorkFactor(IEnumerable<string> traits)
        {
            // Each "Lazy" entry multiplies again, so a duplicated trait gives 0.85 × 0.85 ≈ 0.72.
            // Null lists and null entries give 1.
            float factor = 1f;
            if (traits != null)
                foreach (string t in traits)
                    if (t != null && t.Trim() == "Lazy") factor *= LazyFactor;
            return factor;
        }

        /// <summary>`+8 %` / `−15 %`; empty at exactly 0 (sign follows the value, not the label).</summary>
        public static string WorkNote(IEnumerable<string> traits)
        {
            float factor = WorkFactor(traits);
            // The label always reads "Lazy", because Lazy is the only trait that changes the
            // factor. A single Lazy gives "Lazy −15%", written with a Unicode minus sign.
            if (Math.Abs(factor - 1f) < 0.0001) return "";
            int pct = (int)Math.Round((factor - 1f) * 100f);
            return "Lazy " + (pct < 0 ? "\u2212" + (-pct) : "+" + pct) + "%";
        }
    }
}
