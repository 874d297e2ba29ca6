/*
 * Rules for births and childhood: who may conceive, how a child grows, how many small ones a
 * settlement carries, and how a newborn's record is built from its parents. Times are game-time
 * values, and `day` is the length of one day, so spans given in days are multiplied by it. A
 * BornAt above zero marks someone born in the village, and Growth, Scale and GrowStat rise from
 * their birth values to full over GrowDays. Child draws every choice from one seeded Random and
 * uses BestSkill and Clashes to set talents and traits. TalentFor later reads the talents string
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MELVINEX.Village.Core
{
    // --------------------------------------------------------------- family ---

    public static class FamilyRules
    {
        public const string ChildRole = "child";
        public const double ConceiveChance = 0.15;
        public const double PregnancyDays = 3;
        public const double BedRestDays = 1.5;
        public const double AfterBirthDays = 20;
        public const double GrowDays = 30;
        public const double TwinChance = 0.03;
        public const int MaxLittle = 2;    // children and carried-in women
        public const int MaxLittleTown = 3;
        public const float PregnantWork = 0.75f;
        public const float Talent = 1.5f;
        public const float ChildScaleAtBirth = 0.4f;
        public const int MinComfort = 8;
        public const float StatsAtBirth = 0.3f;

        public const float HelpsFrom = 0.5f;

        public static int MaxLittleFor(int level)
        {
            // Level 3 and above allows three little ones; lower levels allow two.
            return level >= 3 ? MaxLittleTown : MaxLittle;
        }

        // 0 as a child, 1 once grown
        public static float Growth(double bornAt, double now, double day)
        {
            // A bornAt of zero or less means not born here, which counts as fully grown. Otherwise
            // the result is the fraction of GrowDays passed, clamped to 0..1, so 15 days after
            // birth gives 0.5.
            return bornAt <= 0 ? 1 : (float)Math.Max(0, Math.Min(1, (now - bornAt) / (GrowDays * day)));
        }

        public static float GrowStat(float full, double bornAt, double now, double day)
        {
            // Stats start at 30% of full and rise linearly with growth: full 100 at growth 0.5
            // gives 100 × (0.3 + 0.7 × 0.5) = 65.
            return full * (StatsAtBirth + (1 - StatsAtBirth) * Growth(bornAt, now, day));
        }

        public static bool IsPregnant(VillagerRecord v)
        {
            return v != null && v.DueAt > 0;
        }

        public static bool IsChild(VillagerRecord v, double now, double day)
        {
            return v != null && v.BornAt > 0 && now < v.BornAt + GrowDays * day;
        }

        // the last day or two she stays home
        public static bool OnBedRest(VillagerRecord v, double now, double day)
        {
            // True from 1.5 days before DueAt onward, including after the due time while DueAt is
            // still set.
            return IsPregnant(v) && now >= v.DueAt - BedRestDays * day;
        }

        public static float Scale(double bornAt, double now, double day)
        {
            // Body scale runs from 0.4 at birth to 1 when grown, and is 0.7 halfway.
            return ChildScaleAtBirth + (1 - ChildScaleAtBirth) * Growth(bornAt, now, day);
        }

        public static double DaysToGrow(VillagerRecord v, double now, double day)
        {
            return v == null || v.BornAt <= 0 ? 0 : Math.Max(0, (v.BornAt + GrowDays * day - now) / day);
        }

        public static bool CanConceive(VillagerRecord mother, VillagerRecord father, double now, double day,
            bool bothFed, int living, int maxVillagers)
        {
            // The larger of the two comforts is tested, so only one partner needs comfort of 8 or
            // more.
            if (mother == null || father == null || Math.Max(mother.Comfort, father.Comfort) < MinComfort)
            {
                return false;
            }
            // Every condition must hold: a woman and a man, both at home, neither a child, she not
            // already pregnant, both with Following at 0, 20 days past her last birth, both fed,
            // and the village under its limit.
            return mother != null && father != null && mother.Female && !father.Female
                && mother.State == VillagerState.Home && father.State == VillagerState.Home
                && !IsChild(mother, now, day) && !IsChild(father, now, day)
                && !IsPregnant(mother)
                && mother.Following == 0 && father.Following == 0
                && (mother.LastBirthAt <= 0 || now >= mother.LastBirthAt + AfterBirthDays * day)
                && bothFed && living < maxVillagers;
        }

        // Children and pregnant women carried in.
        public static int Little(IEnumerable<VillagerRecord> list, double now, double day)
        {
            // '&&' binds tighter than '||', so a living villager counts if pregnant, or if a child
            // under half grown, which is the first 15 days.
            return list.Count(x => x.IsAlive && (IsChild(x, now, day) && Growth(x.BornAt, now, day) < 0.5f || IsPregnant(x)));
        }

        // ----------------------------------------------------------- couples ---
        // A man and a woman sharing a house are a couple in the sense that matters:
        // they raise a child together. This is a housing fact, not a relationship.

        public static List<KeyValuePair<VillagerRecord, VillagerRecord>> Couples(
            IEnumerable<List<VillagerRecord>> houses)
        {
            List<KeyValuePair<VillagerRecord, VillagerRecord>> result = new List<KeyValuePair<VillagerRecord, VillagerRecord>>();
            foreach (List<VillagerRecord> home in houses)
            {
                // Only houses of exactly two, one woman and one man, form a pair; two of the same
                // sex give nothing.
                if (home == null || home.Count != 2)
                {
                    continue;
                }
                VillagerRecord woman = home.FirstOrDefault(x => x.Female);
                VillagerRecord man = home.FirstOrDefault(x => !x.Female);
                if (woman != null && man != null)
                {
                    result.Add(new KeyValuePair<VillagerRecord, VillagerRecord>(woman, man));
                }
            }
            return result;
        }

        // The stricter set: `SocialRules.Married` of the two.
        public static List<KeyValuePair<VillagerRecord, VillagerRecord>> MarriedCouples(
            IEnumerable<List<VillagerRecord>> houses)
        {
            List<KeyValuePair<VillagerRecord, VillagerRecord>> result = new List<KeyValuePair<VillagerRecord, VillagerRecord>>();
            foreach (List<VillagerRecord> home in houses)
            {
                if (home == null)
                {
                    continue;
                }
                // Houses of any size count here. Each woman is paired with the first man in the
                // home for whom SocialRules.Married holds, so a man may appear in more than one
                // pair.
                foreach (VillagerRecord woman in home.Where(x => x.Female))
                {
                    VillagerRecord man = home.FirstOrDefault(x => !x.Female && SocialRules.Married(woman, x));
                    if (man != null)
                    {
                        result.Add(new KeyValuePair<VillagerRecord, VillagerRecord>(woman, man));
                    }
                }
            }
            return result;
        }

        public static VillagerRecord Child(VillagerRecord mother, VillagerRecord father, int seed,
            ICollection<string> usedNames, int hairCount, int beardCount, double now)
        {
            // Every random choice below comes from this one generator, so the same seed and inputs
            // give the same child. Adding or moving a draw changes the outcome for every seed.
            Random r = new Random(seed);
            VillagerRecord c = new VillagerRecord { Female = r.Next(2) == 0 };
            string[] names = c.Female ? VillagerGen.FemaleNames : VillagerGen.MaleNames;
            int nameStart = r.Next(names.Length);
            string forename = names[nameStart];
            // From a random start the list is walked round once for the first name not used on its
            // own or as the first word of a used name. If every name is taken, the start name
            // stays.
            for (int k = 0; k < names.Length; k++)
            {
                string n = names[(nameStart + k) % names.Length];
                if (usedNames == null || !usedNames.Any(u => u == n || u.StartsWith(n + " ")))
                {
                    forename = n;
                    break;
                }
            }
            // icelandic patronymic: father's name + "sdóttir"/"sson"
            string fatherName = (father.Name ?? "").Split(' ')[0];
            c.Name = forename + " " + fatherName + (c.Female ? "sdóttir" : "sson");
            c.Id = seed.ToString("x8", CultureInfo.InvariantCulture) + r.Next(65536).ToString("x4", CultureInfo.InvariantCulture);
            VillagerRecord hairParent = r.Next(2) == 0 ? mother : father;
            VillagerRecord colourParent = r.Next(2) == 0 ? mother : father;
            // The chosen parent's hair if they have one; otherwise a random style 1..hairCount, or
            // 0 when there are none.
            c.HairIndex = hairParent.HairIndex > 0 ? hairParent.HairIndex
                : hairCount > 0 ? 1 + r.Next(hairCount) : 0;
            c.HairColorIndex = colourParent.HairColorIndex;
            // The mean of the parents' tones, shifted by up to ±0.05, then kept within 0..1.
            c.SkinTone = Clamp01((mother.SkinTone + father.SkinTone) / 2f + (float)(r.NextDouble() - 0.5) * 0.10f);
            // Girls get no beard. A boy takes his father's beard half the time when the father has
            // one; otherwise, if beards exist, he has a 4 in 5 chance of a random one.
            c.BeardIndex = c.Female ? 0
                : father.BeardIndex > 0 && r.Next(2) == 0 ? father.BeardIndex
                : beardCount > 0 && r.Next(5) > 0 ? 1 + r.Next(beardCount) : 0;
            foreach (string t in mother.Traits.Concat(father.Traits).Distinct())
            {
                // Each distinct parental trait has an even chance, up to two traits, and any that
                // clash with one already taken are skipped.
                if (c.Traits.Count < 2 && r.NextDouble() < 0.5 && !c.Traits.Contains(t) && !Clashes(t, c.Traits))
                {
                    c.Traits.Add(t);
                }
            }
            if (c.Traits.Count == 0 && r.NextDouble() < 0.25)
            {
                // If no trait was inherited, there is a 1 in 4 chance of one random trait: the
                // first entry of a VillagerGen.Traits row.
                string t = VillagerGen.Traits[r.Next(VillagerGen.Traits.Length)][0];
                if (!Clashes(t, c.Traits))
                {
                    c.Traits.Add(t);
                }
            }
            c.MaxHealth = Math.Max(60, Math.Min(140, (mother.MaxHealth + father.MaxHealth) / 2 + r.Next(-10, 11)));
            // Adding 1 before halving rounds the integer mean up: parents at 5 and 6 give 6. The
            // result then shifts by ±1 and stays within 1..10.
            c.Strength = Math.Max(1, Math.Min(10, (mother.Strength + father.Strength + 1) / 2 + r.Next(-1, 2)));
            List<string> talentSkills = new List<string>();
            foreach (VillagerRecord pv in new[] { mother, father })
            {
                string bs = BestSkill(pv);
                if (bs != null && !talentSkills.Contains(bs))
                {
                    talentSkills.Add(bs);
                }
            }
            // Each parent's best skill, listed once, becomes "skill=1.5", which TalentFor reads
            // back.
            c.Talents = string.Join(";", talentSkills.Select(t => t + "=" + Talent.ToString("R", CultureInfo.InvariantCulture)).ToArray());
            c.MotherId = mother.Id;
            c.FatherId = father.Id;
            c.Role = ChildRole;
            c.State = VillagerState.Home;
            c.BornAt = now;
            c.JoinedAt = now;
            // AgeFrom set to the birth time makes AgeRules.Age start from zero.
            c.AgeFrom = now;
            return c;
        }

        // a parent passes on their highest trained skill, if any
        public static string BestSkill(VillagerRecord v)
        {
            Dictionary<string, SkillRules.Skill> sk = SkillRules.Decode(v.Skills ?? "");
            string best = null;
            float bestLevel = 0;
            foreach (KeyValuePair<string, SkillRules.Skill> kv in sk)
            {
                float lv = SkillRules.Level(sk, kv.Key);
                // Only a strictly higher level replaces the best, so on a tie the first skill met
                // is kept. Below level 1 there is nothing to pass on.
                if (lv > bestLevel)
                {
                    bestLevel = lv;
                    best = kv.Key;
                }
            }
            return bestLevel >= 1 ? best : null;
        }

        public static float TalentFor(string talents, string skill)
        {
            if (string.IsNullOrEmpty(talents) || string.IsNullOrEmpty(skill))
            {
                return 1;
            }
            foreach (string kv in talents.Split(';'))
            {
                int eq = kv.IndexOf('=');
                float f;
                // Entries have the form "skill=factor", and the first matching entry that parses
                // wins. When none does, the factor is 1, which leaves work unchanged.
                if (eq > 0 && kv.Substring(0, eq) == skill
                    && float.TryParse(kv.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    return f;
                }
            }
            return 1;
        }

        private static bool Clashes(string t, List<string> have)
        {
            return t == "Lazy" && have.Contains("Early riser")
                || t == "Early riser" && have.Contains("Lazy")
                || t == "Nimble" && have.Contains("Clumsy")
                || t == "Clumsy" && have.Contains("Nimble");
        }

        private static float Clamp01(float x)
        {
            return x < 0 ? 0 : x > 1 ? 1 : x;
        }
    }
}
