/*
 * Converts the villager roster to and from versioned line-based text, and generates new villagers.
 * Encode writes a version line, then one line per record of 43 escaped fields joined by "|",
 * followed by any fields the record carried in Extra and then the raw lines a VillagerList could
 * not read. Decode reverses this: it skips the version line, parses each line with DecodeLine, and
 * keeps every line that fails as raw text in VillagerList.Unreadable, so the next Encode writes it
 * back. VillagerGen derives a villager's name, looks, traits and stats from a seed, and prices
 * recruits and injuries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// Text codec for the villager roster. Format:
    ///   v1
    ///   id|name|sex(1/0)|hair|beard|skin|hairColor|traits(,)|maxHealth|strength|tier|role|state|until|bed|body|joined|pack|following|lastMeal|mealValue|mealHealth|mealStamina|skills|comfort|mealEitr|mother|father|due|pregnantBy|bornAt|talents|lastBirthAt|memories|mood|striking|decor|ageFrom|bonds|partner|partnerState|partnerSince|lumber
    /// </summary>
    public static class VillagerCodec
    {
        public const int Version = 1;                     // in this format's line

        // 43 known fields joined with |, then unknown trailing fields
        // (a newer version's, one we don't understand) are captured verbatim in
        // Extra and written back — downgrade never deletes a villager.
        public const int KnownFields = 43;

        /// <summary>
        /// Escapes the four characters that would break the format: "|" (field separator), newline
        /// (record separator), "," (trait separator) and "%" itself. "%" must be replaced first,
        /// otherwise the "%" in a freshly written "%7C" would be escaped again.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("%", "%25").Replace("|", "%7C").Replace("\n", "%0A").Replace(",", "%2C");
        }
        /// <summary>
        /// Undoes Esc in reverse order, with "%25" last. For example, a literal "%7C" is stored as
        /// "%257C"; none of the first three replacements match it, and the last one turns it back
        /// into "%7C" rather than "|".
        /// </summary>
        private static string Unesc(string s)
        {
            return (s ?? "").Replace("%2C", ",").Replace("%0A", "\n").Replace("%7C", "|").Replace("%25", "%");
        }

        public static string UnescField(string s)
        {
            return Unesc(s);
        }

        /// <summary>
        /// The "R" round-trip format with invariant culture lets a double or float parse back to
        /// the same value, and it never writes a comma decimal separator, which would clash with
        /// the trait list.
        /// </summary>
        private static string F(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        private static string F(float d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The order of values in this array defines the field index that DecodeLine reads. A new
        /// field has to go at the end, and KnownFields and DecodeLine have to be updated with it.
        /// </summary>
        public static string Encode(IList<VillagerRecord> list)
        {
            StringBuilder b = new StringBuilder();
            b.Append('v').Append(Version).Append('\n');
            foreach (VillagerRecord v in list)
            {
                List<string> traits = new List<string>();
                // Each trait is escaped before the comma join, so a comma inside a trait name
                // becomes "%2C" and does not split the trait on reading.
                foreach (string t in v.Traits) traits.Add(Esc(t));
                b.Append(string.Join("|", new string[] {
                    Esc(v.Id), Esc(v.Name), v.Female ? "1" : "0",
                    v.HairIndex.ToString(CultureInfo.InvariantCulture), v.BeardIndex.ToString(CultureInfo.InvariantCulture),
                    F(v.SkinTone), v.HairColorIndex.ToString(CultureInfo.InvariantCulture),
                    string.Join(",", traits),
                    v.MaxHealth.ToString(CultureInfo.InvariantCulture), v.Strength.ToString(CultureInfo.InvariantCulture),
                    v.Level.ToString(CultureInfo.InvariantCulture), Esc(v.Role),
                    ((int)v.State).ToString(CultureInfo.InvariantCulture), F(v.StateUntil),
                    Esc(v.BedId), Esc(v.BodyId), F(v.JoinedAt), Esc(v.Pack),
                    v.Following.ToString(CultureInfo.InvariantCulture), F(v.LastMeal),
                    v.MealValue.ToString(CultureInfo.InvariantCulture), v.MealHealth.ToString(CultureInfo.InvariantCulture),
                    v.MealStamina.ToString(CultureInfo.InvariantCulture), Esc(v.Skills),
                    v.Comfort.ToString(CultureInfo.InvariantCulture), v.MealEitr.ToString(CultureInfo.InvariantCulture),
                    Esc(v.MotherId), Esc(v.FatherId), F(v.DueAt), Esc(v.PregnantBy), F(v.BornAt),
                    Esc(v.Talents), F(v.LastBirthAt), Esc(v.Memories),
                    v.Mood.ToString(CultureInfo.InvariantCulture), v.Striking ? "1" : "0",
                    v.Decor.ToString(CultureInfo.InvariantCulture), F(v.AgeFrom), Esc(v.Bonds),
                    Esc(v.Partner), v.PartnerState.ToString(CultureInfo.InvariantCulture), F(v.PartnerSince),
                    Esc(v.Lumber)
                }));
                // Extra is appended as it was read, without escaping, because DecodeLine stored
                // those fields still in their encoded form.
                if (!string.IsNullOrEmpty(v.Extra)) b.Append('|').Append(v.Extra);
                b.Append('\n');
            }
            // Only a VillagerList carries unreadable lines. A plain list of records writes just
            // its own records.
            VillagerList set = list as VillagerList;
            if (set != null) foreach (string raw in set.Unreadable) b.Append(raw).Append('\n');
            return b.ToString();
        }

        /// <summary>File format version from a v1 stream ("v1" → 1); 0 for an unversioned file or a broken version line.</summary>
        public static int StoredVersion(string text)
        {
            // Reads the digits between the leading "v" and the first newline. "v1\n…" gives 1. A
            // file that doesn't start with "v", or a bare "v", gives 0.
            if (string.IsNullOrEmpty(text) || text[0] != 'v') return 0;
            int end = text.IndexOf('\n');
            string number = end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
            int v;
            return int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>True when the stream was written by a newer mod version; those lines are kept verbatim.</summary>
        public static bool IsNewer(string text)
        {
            return StoredVersion(text) > Version;
        }

        /// <summary>
        /// Parsing helpers that all use invariant culture. The Opt variants return a default when
        /// the field is missing or unparsable, which is how shorter lines from older saves still
        /// load.
        /// </summary>
        private static bool I(string s, out int v) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }
        private static bool D(string s, out double v) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
        /// <summary>
        /// Mood is the only caller that passes a default other than 0 here (40).
        /// </summary>
        private static int OptI(string[] f, int i, int def) { int v; return f.Length > i && I(f[i], out v) ? v : def; }
        private static double OptD(string[] f, int i) { double v; return f.Length > i && D(f[i], out v) ? v : 0; }
        private static string OptS(string[] f, int i) { return f.Length > i ? Unesc(f[i]) : ""; }

        /// <summary>
        /// The returned object is a VillagerList, so callers can cast it to reach Unreadable and
        /// StoredVersion.
        /// </summary>
        public static List<VillagerRecord> Decode(string text)
        {
            VillagerList list = new VillagerList();
            if (string.IsNullOrEmpty(text)) return list;
            string[] lines = text.Split('\n');
            int start = 0;
            // Any first line starting with "v" is treated as the version marker and skipped.
            if (lines[0].StartsWith("v")) start = 1;        // version marker
            list.StoredVersion = StoredVersion(text);
            for (int li = start; li < lines.Length; li++)
            {
                // Skips empty lines, such as the one produced by the trailing newline that Encode
                // writes.
                if (lines[li].Length == 0) continue;
                VillagerRecord rec = null;
                // An exception while parsing a line only marks that line unreadable. It does not
                // abort the whole roster.
                try
                {
                    rec = DecodeLine(lines[li]);
                }
                catch (Exception)
                {
                    rec = null;
                }
                if (rec != null) list.Add(rec);
                else list.Unreadable.Add(lines[li]);
            }
            return list;
        }

        /// <summary>
        /// Returns null when the line is unusable. Fields 0–16 are required and must parse; fields
        /// 17–42 are optional and fall back to defaults.
        /// </summary>
        private static VillagerRecord DecodeLine(string line)
        {
            string[] f = line.Split('|');
            if (f.Length < 17) return null;
            int hair, beard, hairColor, maxHealth, strength, level, state;
            float skin;
            double until, joined;
            // The state must be a defined VillagerState value, so an unknown state number makes
            // the whole line unreadable instead of producing a record with an undefined state.
            if (!I(f[3], out hair) || !I(f[4], out beard) || !float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out skin) ||
                !I(f[6], out hairColor) || !I(f[8], out maxHealth) || !I(f[9], out strength) || !I(f[10], out level) ||
                !I(f[12], out state) || !System.Enum.IsDefined(typeof(VillagerState), state) || !D(f[13], out until) || !D(f[16], out joined))
                return null;
            VillagerRecord v = new VillagerRecord
            {
                Id = Unesc(f[0]), Name = Unesc(f[1]), Female = f[2] == "1",
                HairIndex = hair, BeardIndex = beard, SkinTone = skin, HairColorIndex = hairColor,
                MaxHealth = maxHealth, Strength = strength, Level = level, Role = Unesc(f[11]),
                State = (VillagerState)state, StateUntil = until,
                BedId = Unesc(f[14]), BodyId = Unesc(f[15]), JoinedAt = joined,
                Pack = OptS(f, 17), Following = f.Length > 18 && long.TryParse(f[18], NumberStyles.Integer, CultureInfo.InvariantCulture, out long fol) ? fol : 0,
                LastMeal = OptD(f, 19), MealValue = OptI(f, 20, 0), MealHealth = OptI(f, 21, 0), MealStamina = OptI(f, 22, 0), Skills = OptS(f, 23), Comfort = OptI(f, 24, 0), MealEitr = OptI(f, 25, 0),
                MotherId = OptS(f, 26), FatherId = OptS(f, 27), DueAt = OptD(f, 28), PregnantBy = OptS(f, 29),
                BornAt = OptD(f, 30), Talents = OptS(f, 31), LastBirthAt = OptD(f, 32), Memories = OptS(f, 33), Mood = OptI(f, 34, 40), Striking = f.Length > 35 && f[35] == "1",
                Decor = OptI(f, 36, 0), AgeFrom = OptD(f, 37), Bonds = OptS(f, 38),
                // Trailing fields (older saves keep their defaults).
                Partner = OptS(f, 39), PartnerState = OptI(f, 40, 0), PartnerSince = OptD(f, 41),
                Lumber = OptS(f, 42)
            };
            // Keep whatever trailing fields this version doesn't know, verbatim.
            v.Extra = f.Length > KnownFields ? string.Join("|", f, KnownFields, f.Length - KnownFields) : "";
            // An empty field 7 means no traits; without this check, Split would produce a single
            // empty trait.
            if (f[7].Length > 0) foreach (string t in f[7].Split(','))
                v.Traits.Add(Unesc(t));
            return v;
        }
    }

    /// <summary>
    /// The villager list with its manners: unreadable villagers are KEPT (never deleted), and
    /// the format version is remembered.
    /// </summary>
    public class VillagerList : List<VillagerRecord>
    {
        /// <summary>Raw lines of villagers this version could not parse — kept so they are not lost permanently.</summary>
        public readonly List<string> Unreadable = new List<string>();

        /// <summary>Format version of the file these came from (VillagerCodec.StoredVersion).</summary>
        public int StoredVersion;

        /// <summary>Written by a NEWER mod version: this version reads them but must not rewrite the file.</summary>
        public bool IsNewer { get { return StoredVersion > VillagerCodec.Version; } }

        /// <summary>
        /// Both lists read a raw field (0 for id, 14 for bed) from each unreadable line, skipping
        /// empty ones, so these values can still be taken into account although the records
        /// themselves did not parse.
        /// </summary>
        public List<string> UnreadableIds { get { return Field(0); } }
        public List<string> UnreadableBeds { get { return Field(14); } }

        /// <summary>
        /// Counts unreadable lines not known to be dead. A line with 12 or fewer fields has no
        /// state field, so it counts as alive.
        /// </summary>
        public int UnreadableAlive
        {
            get
            {
                int n = 0;
                foreach (string raw in Unreadable)
                {
                    string[] f = raw.Split('|');
                    if (f.Length > 12 && f[12] == ((int)VillagerState.Dead).ToString(System.Globalization.CultureInfo.InvariantCulture)) continue;
                    n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Splits on "|" and unescapes the field, matching how Encode wrote it.
        /// </summary>
        private List<string> Field(int i)
        {
            List<string> r = new List<string>();
            foreach (string raw in Unreadable)
            {
                string[] f = raw.Split('|');
                if (f.Length > i && f[i].Length > 0) r.Add(VillagerCodec.UnescField(f[i]));
            }
            return r;
        }
    }

    /// <summary>Names and looks from a seed (pure, testable).</summary>
    public static class VillagerGen
    {
        public static readonly string[] MaleNames = { "Bjorn", "Ulf", "Harald", "Sigurd", "Leif", "Ragnar", "Gunnar", "Halvar", "Eirik", "Torstein", "Asbjorn", "Knut", "Ivar", "Hakon", "Orm", "Sven", "Arne", "Egil", "Gorm", "Ketil", "Trygve", "Vidar", "Yngvar", "Hrolf" };
        public static readonly string[] FemaleNames = { "Astrid", "Freydis", "Gudrun", "Helga", "Ingrid", "Sigrid", "Thyra", "Ragnhild", "Solveig", "Gunnhild", "Ylva", "Brynja", "Hild", "Tove", "Liv", "Runa", "Eira", "Asa", "Dagny", "Gyda", "Ragna", "Svala", "Vigdis", "Aud" };
        /// <summary>
        /// Each entry is a pair: the trait name, then its description text.
        /// </summary>
        public static readonly string[][] Traits =
        {
            new[] { "Brave", "takes on monsters when armed and hits 10% harder" },
            new[] { "Hardy", "more health, recovers faster" },
            new[] { "Strong", "carries more on expeditions" },
            new[] { "Nimble", "takes less damage, a little quicker" },
            new[] { "Lazy", "works slower" },
            new[] { "Early riser", "up and working an hour sooner, a little faster" },
            new[] { "Glutton", "eats three times a day, cheered by food" },
            new[] { "Cheerful", "keeps the village happy" },
            new[] { "Clumsy", "takes more damage, hurt more often" },
            new[] { "Keen-eyed", "finds more on expeditions" },
        };
        /// <summary>
        /// RGB triples in the 0–1 range; a villager's HairColorIndex selects one of these rows.
        /// </summary>
        public static readonly float[][] HairColors =
        {
            new float[]{0.80f,0.68f,0.45f}, new float[]{0.55f,0.40f,0.25f}, new float[]{0.35f,0.22f,0.12f},
            new float[]{0.20f,0.13f,0.08f}, new float[]{0.06f,0.05f,0.05f}, new float[]{0.55f,0.20f,0.08f},
            new float[]{0.55f,0.55f,0.55f}, new float[]{0.85f,0.85f,0.82f}
        };

        /// <summary>
        /// Returns an empty string for a name not in Traits.
        /// </summary>
        public static string TraitDescription(string trait)
        {
            foreach (string[] pair in Traits) if (pair[0] == trait) return pair[1];
            return "";
        }

        /// <summary>
        /// The same seed, usedNames, hairCount and beardCount always give the same villager,
        /// because every value is drawn from one Random seeded here. The order of the r.Next calls
        /// is part of that result: reordering them changes every villager a given seed produces.
        /// </summary>
        public static VillagerRecord Create(int seed, System.Collections.Generic.ICollection<string> usedNames, int hairCount, int beardCount)
        {
            System.Random r = new System.Random(seed);
            VillagerRecord v = new VillagerRecord { Female = r.Next(2) == 0 };
            string[] pool = v.Female ? FemaleNames : MaleNames;
            int fi = r.Next(pool.Length);
            v.Name = pool[fi];
            // Walks forward, wrapping around, from the random pick to the first unused name. If
            // all names in the pool are used, the first pick is kept as it is.
            for (int step = 0; step < pool.Length; step++)
            {
                string candidate = pool[(fi + step) % pool.Length];
                if (usedNames == null || !usedNames.Contains(candidate)) { v.Name = candidate; break; }
            }
            // The id is the seed as eight hex digits followed by four random hex digits. For
            // example, seed 255 gives "000000ff" plus something like "3a1c".
            v.Id = seed.ToString("x8", System.Globalization.CultureInfo.InvariantCulture) + r.Next(0x10000).ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
            // Gives 1…hairCount, or 0 when no hair styles are available.
            v.HairIndex = hairCount > 0 ? 1 + r.Next(hairCount) : 0;
            // Only males get a beard, with a 4 in 5 chance. The short-circuit means a female
            // villager makes no r.Next(5) call, so her later draws come from a different point in
            // the random sequence.
            v.BeardIndex = !v.Female && beardCount > 0 && r.Next(5) > 0 ? 1 + r.Next(beardCount) : 0;
            v.SkinTone = (float)r.NextDouble();
            v.HairColorIndex = r.Next(HairColors.Length);
            // One villager in three gets two traits. The loop rejects duplicates and clashing
            // pairs, and draws again until it has enough.
            int want = r.Next(3) == 0 ? 2 : 1;
            while (v.Traits.Count < want)
            {
                string t = Traits[r.Next(Traits.Length)][0];
                if (!v.Traits.Contains(t) && !Clashes(t, v.Traits)) v.Traits.Add(t);
            }
            // Base health is 70…110 and strength 3…7. Hardy adds 25 health (up to 135) and Strong
            // adds 2 strength, with strength capped at 10.
            v.MaxHealth = 70 + r.Next(41);
            v.Strength = 3 + r.Next(5);
            if (v.Traits.Contains("Hardy")) v.MaxHealth += 25;
            if (v.Traits.Contains("Strong")) v.Strength += 2;
            v.Strength = Math.Min(10, v.Strength);
            return v;
        }

        /// <summary>
        /// Lazy with Early riser and Nimble with Clumsy are the pairs that may not appear together.
        /// </summary>
        private static bool Clashes(string t, List<string> have)
        {
            if (t == "Lazy" && have.Contains("Early riser") || t == "Early riser" && have.Contains("Lazy")) return true;
            if (t == "Nimble" && have.Contains("Clumsy") || t == "Clumsy" && have.Contains("Nimble")) return true;
            return false;
        }

        /// <summary>Recruit cost: base × (1,2,3,5,7,9,12,15), then +4 per villager beyond the table.</summary>
        public static int RecruitCost(int population, int baseCost)
        {
            // The population is clamped into the table. For example, population 3 gives 5 × base,
            // and 7 gives 15 × base.
            int[] steps = { 1, 2, 3, 5, 7, 9, 12, 15 };
            int i = Math.Max(0, Math.Min(population, steps.Length - 1));
            // Past the table, each extra villager adds 4: population 8 gives (15 + 4) × base, and
            // population 10 gives (15 + 12) × base.
            int extra = population >= steps.Length ? (population - steps.Length + 1) * 4 : 0;
            return baseCost * (steps[i] + extra);
        }

        /// <summary>Injury duration: 1–3 days, short for hardy. `roll` in [0,1] keeps it deterministic in tests.</summary>
        public static double InjuryDays(VillagerRecord v, double roll01)
        {
            // The roll is clamped to 0…1, so the time spans 1 to 3 days. A roll of 0.5 gives 2
            // days, and 1.2 days for a Hardy villager.
            double days = 1.0 + 2.0 * Math.Max(0, Math.Min(1, roll01));
            if (v.Traits.Contains("Hardy")) days *= 0.6;
            return days;
        }
    }
}
