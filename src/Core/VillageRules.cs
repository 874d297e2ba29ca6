using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    /// <summary>One shield colour: a name for the UI and its tint (0…1).</summary>
    public struct PaletteColor
    {
        public string Name;
        public float R, G, B;
        public PaletteColor(string name, float r, float g, float b) { Name = name; R = r; G = g; B = b; }
    }

    /// <summary>Pure logic behind the villages and the beds (game-independent, tested).</summary>
    public static class VillageRules
    {
        /// <summary>Shields, fences and canopies block about this share of the sky — below that the bed reads as exposed.</summary>
        public const float MinCover = 0.8f;

        /// <summary>Bed time: from 19:12 until 05:45 game time.</summary>
        public static bool BedTime(float dayFraction)
        {
            // The day fraction runs 0…1 over 24 h, with 0.8 = 19:12 and 0.24 = 05:45.36. The
            // window wraps past midnight, which is why it uses ||.
            return dayFraction >= MinCover || dayFraction < 0.24f;
        }

        /// <summary>BedTime that respects `Early riser`: up and about an hour sooner, at 04:48 instead of 05:45.</summary>
        public static bool BedTime(float dayFraction, bool earlyRiser)
        {
            if (!earlyRiser) return BedTime(dayFraction);
            // 0.76 is 18:14 and 0.20 is 04:48, so an early riser goes to bed earlier as well as
            // getting up earlier.
            return dayFraction >= 0.76f || dayFraction < 0.20f;
        }

        /// <summary>Morning 04:48–12:00: time to leave the bed for the day's work.</summary>
        public static bool EarlyWork(float dayFraction)
        {
            return dayFraction >= 0.2f && dayFraction < 0.5f;
        }

        /// <summary>Evening 16:48–19:12: time to head home (before BedTime, so a late departure is rare).</summary>
        public static bool Evening(float dayFraction)
        {
            return dayFraction >= 0.7f && dayFraction < MinCover;
        }

        /// <summary>Travel time for a distance — half a day per kilometre, at least 0.1 day.</summary>
        public static double TravelDays(double meters)
        {
            return Math.Max(0.1, meters / 1000.0 * 0.5);
        }

        /// <summary>The shield colours.</summary>
        public static readonly PaletteColor[] Palette =
        {
            new PaletteColor("Red", 0.70f, 0.12f, 0.10f),
            new PaletteColor("Blue", 0.15f, 0.30f, 0.70f),
            new PaletteColor("Green", 0.20f, 0.50f, 0.18f),
            new PaletteColor("Yellow", 0.90f, 0.75f, 0.15f),
            new PaletteColor("White", 0.92f, 0.90f, 0.85f),
            new PaletteColor("Black", 0.10f, 0.10f, 0.11f),
            new PaletteColor("Orange", 0.90f, 0.45f, 0.10f),
            new PaletteColor("Purple", 0.45f, 0.18f, 0.60f),
            new PaletteColor("Teal", 0.10f, 0.55f, 0.55f),
            new PaletteColor("Brown", 0.45f, 0.28f, 0.14f),
            new PaletteColor("Grey", 0.50f, 0.50f, 0.50f),
            new PaletteColor("Gold", 0.80f, 0.62f, 0.20f),
        };

        /// <summary>Wraps an index into [0, count).</summary>
        public static int WrapColor(int index)
        {
            int n = Palette.Length;
            // The double modulo keeps negative indexes in range. For example, −1 maps to 11 with
            // the 12 colours.
            return ((index % n) + n) % n;
        }

        /// <summary>Deterministic distinct second colour: 1…count-1 steps from the first.</summary>
        public static int SecondColor(int first, int seed)
        {
            int n = Palette.Length;
            // The step is always 1…n−1, even for a negative seed, so the second colour never
            // equals the first. For example, seed −1 gives 1 + 10 = 11 steps.
            int step = 1 + (seed % (n - 1) + (n - 1)) % (n - 1);
            return WrapColor(first + step);
        }

        /// <summary>Name for an index (wrapped).</summary>
        public static string ColorName(int index)
        {
            return Palette[WrapColor(index)].Name;
        }

        /// <summary>Parses a colour for the beacon command: a 1-based number or a name (case-insensitive). Returns the 0-based index, or -1.</summary>
        public static int ParseColor(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            int number;
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number))
                return number >= 1 && number <= Palette.Length ? number - 1 : -1;
            for (int i = 0; i < Palette.Length; i++)
                if (string.Equals(Palette[i].Name, text.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Name for a new shield, deterministic by seed (instance hash or counter).</summary>
        public static string DefaultName(int seed)
        {
            int i = ((seed % DefaultNames.Length) + DefaultNames.Length) % DefaultNames.Length;
            return DefaultNames[i];
        }

        /// <summary>Longest accepted name.</summary>
        public const int MaxNameLength = 24;

        /// <summary>
        /// Clean-up of a user-typed shield name down to a safe chat line: rich-text
        /// tags stripped (e.g. &lt;color=red&gt;&lt;b&gt;…), backslashes, control characters and
        /// tab/newline dropped — so a name can't hijack every player's hover text.
        /// Null result: the input was empty, so the caller keeps its old name.
        /// </summary>
        public static string SanitizeName(string raw)
        {
            if (raw == null) return null;
            var text = new System.Text.StringBuilder();
            bool pendingBlank = false;
            bool inTag = false;
            foreach (char c in raw)
            {
                // Everything from '<' to the next '>' is dropped, including an unclosed tag to the
                // end of the input. A lone '>' is also removed.
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (inTag) continue;
                // Whitespace runs collapse to one space, and leading and trailing whitespace is
                // dropped, because a space is only written before a following visible character.
                if (char.IsWhiteSpace(c)) { if (text.Length > 0) pendingBlank = true; continue; }
                if (c == '\\' || char.IsControl(c)) continue;
                if (pendingBlank) { text.Append(' '); pendingBlank = false; }
                text.Append(c);
            }
            string result = text.ToString();
            // Cut to 24 characters after cleaning. TrimEnd removes a space left at the cut.
            if (result.Length > MaxNameLength) result = result.Substring(0, MaxNameLength).TrimEnd();
            return result.Length == 0 ? null : result;
        }

        /// <summary>Status of a bed for the hover text and the log.</summary>
        public static BedStatus ClassifyBed(bool markedForVillagers, long playerOwner, bool underRoof, float cover, bool needFire, bool hasFire)
        {
            // The checks run in priority order, so a player-owned bed reports PlayerOwned even
            // when it has no roof.
            if (playerOwner != 0) return BedStatus.PlayerOwned;
            if (!markedForVillagers) return BedStatus.NotVillagerBed;
            if (!underRoof) return BedStatus.NoRoof;
            if (cover < MinCover) return BedStatus.TooExposed;
            if (needFire && !hasFire) return BedStatus.NoFire;
            return BedStatus.Ready;
        }

        /// <summary>Short text for a status, for the inspect log.</summary>
        public static string Describe(BedStatus s)
        {
            switch (s)
            {
                case BedStatus.Ready: return "ready for a villager";
                case BedStatus.NoRoof: return "needs a roof";
                case BedStatus.TooExposed: return "too exposed (close the walls)";
                case BedStatus.NoFire: return "needs a fire nearby";
                case BedStatus.PlayerOwned: return "a player's bed";
                default: return "not a villager bed";
            }
        }

        /// <summary>Distance on the ground (XZ).</summary>
        public static float DistanceXZ(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// The only village a point belongs to: the nearest within its radius, or
        /// -1 (wilderness). `centres` is (x,z) per village.
        /// </summary>
        public static int NearestVillage(float x, float z, System.Collections.Generic.IList<float[]> centres, float radius)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < centres.Count; i++)
            {
                float d = DistanceXZ(x, z, centres[i][0], centres[i][1]);
                // Ties keep the earlier index, because the test uses a strict <. A point exactly
                // on the radius still belongs to the village.
                if (d <= radius && d < bestDist) { best = i; bestDist = d; }
            }
            return best;
        }

        /// <summary>
        /// Distance from the nearest existing village, for the founding rule: a new
        /// village must keep at least `minDistance` away. Returns the index of the
        /// nearest too-close village, or -1.
        /// </summary>
        public static int TooCloseTo(float x, float z, System.Collections.Generic.IList<float[]> centres, float minDistance)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < centres.Count; i++)
            {
                float d = DistanceXZ(x, z, centres[i][0], centres[i][1]);
                // Here the test is strict: a village exactly minDistance away is not too close.
                if (d < minDistance && d < bestDist) { best = i; bestDist = d; }
            }
            return best;
        }

        /// <summary>Eight-way compass direction from one point to another, for the join message.</summary>
        public static string Compass(float fromX, float fromZ, float toX, float toZ)
        {
            // Atan2(dx, dz) measures the bearing from +Z, clockwise towards +X, so +Z is N and +X
            // is E. The "% 8" sends bearings from 337.5° up to 360° back to N.
            double bearing = Math.Atan2(toX - fromX, toZ - fromZ) * 180.0 / Math.PI;
            if (bearing < 0) bearing += 360;
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            return names[(int)Math.Round(bearing / 45.0) % 8];
        }

        /// <summary>Player-facing line about how many beds are ready.</summary>
        public static string BedSummary(int ready, int villagerBeds)
        {
            if (villagerBeds == 0) return "No villager beds yet";
            // When not every bed is ready, it shows "x of y". Otherwise it shows the ready count
            // with a singular or plural "bed".
            if (ready != villagerBeds) return string.Format("{0} of {1} villager beds ready", ready, villagerBeds);
            return string.Format("{0} villager bed{1} ready", ready, ready == 1 ? "" : "s");
        }

        /// <summary>Names for new shields.</summary>
        public static readonly string[] DefaultNames =
        {
            "Ulfheim", "Ravnsby", "Eikstad", "Grimsvik", "Hrafnsholt", "Skogheim", "Bjornsby", "Torvik", "Frostvik", "Lyngby",
            "Hjalmstad", "Solheim", "Vargdal", "Ormsvik", "Kolby", "Elgheim", "Haukstad", "Brimnes", "Sigrunsby", "Askheim",
            "Jarnvik", "Dimmudal", "Hrimby", "Mjodstad", "Gullvik", "Svartholt", "Ekeby", "Stormnes", "Isgard", "Tunheim"
        };

        /// <summary>Wanderer cap: the start setting plus `perBoss` for each boss defeated (negative inputs count as 0).</summary>
        public static int WandererLimit(int atStart, int perBoss, int bossesDefeated)
        {
            return Math.Max(0, atStart) + Math.Max(0, perBoss) * Math.Max(0, bossesDefeated);
        }
    }

    public enum BedStatus { Ready, NoRoof, TooExposed, NoFire, PlayerOwned, NotVillagerBed, Invalid = NotVillagerBed, Unusable = NotVillagerBed }
}
