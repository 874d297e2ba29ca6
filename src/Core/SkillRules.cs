using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// Villager skills on a 0–100 scale: a progress pool per skill, the level
    /// curve, and the factors a skill level applies to work (random range,
    /// extra output, station speed, time, share) and to injuries.
    /// </summary>
    public static class SkillRules
    {
        public class Skill
        {
            public float Level;   // 0…100
            public float Pool;    // progress toward the next level
        }

        // Combat skill names.
        public static readonly string[] Weapons = { "Swords", "Knives", "Clubs", "Polearms", "Spears", "Axes", "Bows", "Crossbows", "ElementalMagic", "BloodMagic", "Unarmed" };
        public const string Cooking = "Cooking";
        public const string Farming = "Farming";
        public const string Woodcutting = "WoodCutting";
        public static readonly string[] Own = new string[] { "Alchemy", "Smelting" };
        public const string Alchemy = "Alchemy";
        public const string Smelting = "Smelting";
        public const string Blocking = "Blocking";
        public const string Ranching = "Ranching";

        /// <summary>Best weapon level — the expedition bonus uses it.</summary>
        public static float CombatLevel(Dictionary<string, Skill> d)
        {
            return Weapons.Select(w => Level(d, w)).DefaultIfEmpty(0f).Max();
        }

        /// <summary>+0…+0.5 tier for the expeditions.</summary>
        public static float ExpeditionTierBonus(float combat) { return 0.5f * Clamp01(combat / 100f); }

        /// <summary>
        /// Format: "name=level:pool;…", where the ":pool" part is optional and defaults to 0. Pairs
        /// with no name, or whose level does not parse, are skipped. The level is clamped to 0…100
        /// and the pool floored at 0, and a later duplicate name overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, Skill> Decode(string s)
        {
            Dictionary<string, Skill> d = new Dictionary<string, Skill>();
            foreach (string pair in (s ?? "").Split(';'))
            {
                int eq = pair.IndexOf('=');
                // LastIndexOf is used so the pool comes after the last ':'. A ':' before the '='
                // leaves colon ≤ eq, and the whole tail is then read as the level.
                int colon = pair.LastIndexOf(':');
                if (eq <= 0) continue;
                string name = pair.Substring(0, eq);
                string lvl = colon > eq ? pair.Substring(eq + 1, colon - eq - 1) : pair.Substring(eq + 1);
                string pool = colon > eq ? pair.Substring(colon + 1) : "0";
                float level, pl;
                if (float.TryParse(lvl, NumberStyles.Float, CultureInfo.InvariantCulture, out level))
                {
                    // When the pool does not parse, TryParse sets pl to 0.
                    float.TryParse(pool, NumberStyles.Float, CultureInfo.InvariantCulture, out pl);
                    d[name] = new Skill { Level = Math.Max(0, Math.Min(100, level)), Pool = Math.Max(0, pl) };
                }
            }
            return d;
        }

        public static string Encode(Dictionary<string, Skill> d)
        {
            // Untouched skills (level 0 and pool 0) are left out, and names are sorted ordinally
            // so the output is stable. The level is written with 2 decimals and the pool with 3,
            // so they round on each save.
            return string.Join(";", d.Where(kv => kv.Value.Level > 0 || kv.Value.Pool > 0)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => string.Format(CultureInfo.InvariantCulture, "{0}={1:0.##}:{2:0.###}", kv.Key, kv.Value.Level, kv.Value.Pool)).ToArray());
        }

        /// <summary>Progress needed to leave this level: (floor(L)+1)^1.5 · 0.5 + 0.5.</summary>
        public static float Next(float level) { return (float)(Math.Pow(Math.Floor(level) + 1, 1.5) * 0.5 + 0.5); }

        /// <summary>Add progress; returns true when at least one level was gained.</summary>
        public static bool Raise(Dictionary<string, Skill> d, string name, float amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(name)) return false;
            Skill sk;
            if (!d.TryGetValue(name, out sk)) d[name] = sk = new Skill();
            if (sk.Level >= 100) return false;
            sk.Pool += amount;
            bool gained = false;
            // A large amount can raise several levels at once. Each gain snaps the level to the
            // next whole number, and any leftover pool is kept at level 100.
            while (sk.Level < 100 && sk.Pool >= Next(sk.Level)) { sk.Pool -= Next(sk.Level); sk.Level = (float)Math.Floor(sk.Level) + 1; gained = true; }
            return gained;
        }

        public static float Level(Dictionary<string, Skill> d, string name)
        {
            Skill sk;
            return d != null && name != null && d.TryGetValue(name, out sk) ? sk.Level : 0;
        }

        /// <summary>Random factor within ±0.15 around 0.4 + 0.6·(L/100), clamped to 0…1.</summary>
        public static float RandomFactor(float level, float rnd)
        {
            float skill = Clamp01(level / 100f);
            float factor = 0.4f + 0.6f * skill;
            // For example, L = 50 gives factor 0.7 and a range of 0.55…0.85. At L = 100 the range
            // is 0.85…1 because of the clamp.
            float min = Clamp01(factor - 0.15f), max = Clamp01(factor + 0.15f);
            return min + (max - min) * Clamp01(rnd);
        }

        /// <summary>Extra-output chance: 0.5×(L/100).</summary>
        public static float ExtraChance(float level) { return 0.5f * Clamp01(level / 100f); }

        /// <summary>Station speed ×(1 + L/100).</summary>
        public static float StationSpeed(float level) { return 1f + Clamp01(level / 100f); }

        /// <summary>Cooking time ×(1 − 0.5·L/100).</summary>
        public static float TimeFactor(float level) { return 1f - 0.5f * Clamp01(level / 100f); }

        /// <summary>Share factor 1.6 − 0.4·L/100.</summary>
        public static float UrgentShare(float level) { return 1.6f - 0.4f * Clamp01(level / 100f); }

        private static float Clamp01(float x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }

        /// <summary>Injury factor: 1 − 0.03·comfort, never below 0.5 (half the injury at the max).</summary>
        public static double InjuryFactor(int comfort) { return Math.Max(0.5, 1.0 - 0.03 * Math.Max(0, comfort)); }

        /// <summary>Skills at level 1 or more, highest first, each named by `name` with its whole level.</summary>
        public static string Describe(Dictionary<string, Skill> d, Func<string, string> name)
        {
            return string.Join(", ", d.Where(kv => kv.Value.Level >= 1).OrderByDescending(kv => kv.Value.Level)
                .Select(kv => name(kv.Key) + " " + Math.Floor(kv.Value.Level).ToString(CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
