/*
 * Scores a villager's mood out of 100 by adding signed points, each with its reason text, from
 * MoodInputs to a base of 40, then clamping. The same score drives the work, strike, arrival and
 * birth factors, which the Effects switch turns into a plain no-change value. Timed memories are
 * merged into a list by Remember, saved and loaded as text by Encode and Decode, and counted by
 * Compute only while their Until lies after the given game time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MELVINEX.Village.Core
{
    public static class MoodRules
    {
        // What is their mood, out of 100.
        public const int Base = 40;

        // Below this they stop working, and they go back to work at this.
        public const int StrikeBelow = 10, StrikeEndsAt = 20;

        /// <summary>
        /// Each comfort point is worth 1.5 mood, rounded down: comfort 7 gives 10, and comfort 9
        /// would give 13 but is capped at 12.
        /// </summary>
        public const double ComfortPoint = 1.5;
        public const int ComfortCap = 12, HungryPoints = -20,
                         CourtingPoints = 4, MarriedPoints = 6;

        // The comfort a home must have, per what the settlement is.
        public const int VillageExpects = 10, TownExpects = 14, Expectation = -5;

        /// <summary>
        /// Static but not const, so these values can be changed at run time.
        /// </summary>
        public static int FamilyDeath = -25, VillagerDeath = -8,
                          FamilyDown = -6, FamilyBirth = 15,
                          VillageBirth = 4, Raid = -6;

        /// <summary>
        /// HitCap is negative, so Remember caps repeated hits with Math.Max: three hits of -5 make
        /// -15, and a fourth leaves it at -15.
        /// </summary>
        public static int Hit = -5, HitCap = -15, FamilyHit = -3;

        // How long each kind of memory lasts, as days.
        public static double DeathDays = 3, VillagerDeathDays = 2,
                             DownDays = 1, BirthDays = 3,
                             VillageBirthDays = 1, RaidDays = 1;

        public static int Gift = 6, GiftCap = 15;
        public static double HitDays = 2, GiftDays = 2;

        public static double FireDays = 1;
        public static int FireCompany = 8, FireAlone = 4;

        // Whether mood has any effect on work, strikes, arrivals and births.
        public static bool Effects = true;

        /// <summary>
        /// Stored in MoodMemory.Kind; Remember merges only KindHit and KindGift by adding points,
        /// and every other kind replaces the old one.
        /// </summary>
        public const string KindDeath = "death", KindDown = "down", KindBirth = "birth",
                            KindRaid = "raid", KindHit = "hit", KindGift = "gift",
                            KindFire = "fire", KindArrived = "arrived";

        // The comfort a settlement of this level expects of its homes.
        public static int Expects(int level) => level >= 3 ? TownExpects :
            level == 2 ? VillageExpects : 0;

        public static MoodResult Compute(MoodInputs m, double now)
        {
            var r = new MoodResult();
            // Zero-point effects are dropped, so a capped or empty input adds no line to the Mood
            // section.
            void Add(int pts, string why) { if (pts != 0) r.Reasons.Add(new KeyValuePair<int, string>(pts, why)); }

            if (!m.Child)
            {
                if (!m.HasBed) Add(-15, "No bed of their own");
                else
                {
                    // Negative comfort counts as zero, which Add then drops.
                    Add(Math.Min((int)Math.Floor(Math.Max(0, m.Comfort) * ComfortPoint), ComfortCap),
                        string.Format("Comfortable home (comfort {0})", m.Comfort));
                    // Levels below 2 expect 0, so only negative comfort can trigger the shortfall
                    // there.
                    if (m.Comfort < Expects(m.VillageLevel))
                        Add(Expectation, m.VillageLevel >= 3 ? "Expected better of a town" : "Expected better of a village");
                }
            }
            if (m.Decor > 0) Add(Math.Min(m.Decor, 6), "A pretty home (decorations nearby)");

            if (m.Hungry) Add(HungryPoints, HungryText(m.HungryWhy));
            else if (m.Glutton) Add(4, "Fed, and loves their food");

            // Only others beyond the first count: 4 strangers cost (4-1)*4 = 12, or 6 for a
            // soldier, and 6 strangers would cost 20 but are held to 16.
            if (m.Strangers > 1)
                Add(-Math.Min(16, (m.Strangers - 1) * (m.Soldier ? 2 : 4)),
                    string.Format("A crowded house ({0} others who aren't family)", m.Strangers));
            if (m.FamilyAtHome > 0) Add(8, "Living with family");
            else if (!m.HasFamily && !m.Child) Add(-3, "Lives alone");

            if (m.VillageLevel >= 3) Add(6, "Proud of the town");
            else if (m.VillageLevel == 2) Add(3, "Proud of the village");

            if (m.Cheerful) Add(5, "Cheerful by nature");
            // Two points for each cheerful neighbour, at most 4, so two or more give the full 4.
            if (m.CheerfulOthers > 0) Add(Math.Min(4, m.CheerfulOthers * 2), "Cheerful neighbours");
            if (m.WiseElder) Add(3, "A wise elder in the village");

            if (m.Friends > 0)
                Add(SocialRules.FriendsMood(m.Friends),
                    m.Friends == 1 ? "A good friend in the village" : string.Format("{0} good friends in the village", m.Friends));

            if (!string.IsNullOrEmpty(m.Married)) Add(MarriedPoints, "Married to " + m.Married);
            else if (!string.IsNullOrEmpty(m.Courting)) Add(CourtingPoints, "Courting " + m.Courting);

            // And the happenings they still remember.
            foreach (var mem in m.Memories.Where(x => x.Until > now).OrderBy(x => x.Points)) Add(mem.Points, mem.Text);
            // The base plus every reason, clamped: 40 + 12 - 20 = 32.
            r.Score = Clamp(Base + r.Reasons.Sum(x => x.Key));
            // Largest effects first, whatever their sign; this sort does not keep the earlier
            // order among equal sizes.
            r.Reasons.Sort((a, b) => Math.Abs(b.Key).CompareTo(Math.Abs(a.Key)));
            return r;
        }

        public static int Clamp(int s) => Math.Max(0, Math.Min(100, s));

        // A factor of one is no change.
        public static float WorkFactor(int mood) =>
            Effects ? 0.85f + 0.3f * Clamp(mood) / 100 : 1;

        // Whether they stop working outright, with a gap between stopping and starting again.
        public static bool Striking(bool was, int mood)
        {
            if (!Effects) return false;
            // The two thresholds keep him from flipping each step: at mood 15 a striking villager
            // keeps striking, and a working one keeps working.
            return was ? mood < StrikeEndsAt : mood < StrikeBelow;
        }

        /// <summary>
        /// Below 30 no arrivals, from 70 up only three quarters as many, between them normal.
        /// </summary>
        public static double ArrivalFactor(double average) =>
            Effects ? (average < 30 ? 0 : average < 70 ? 1 : 0.75) : 1;

        // Read off the unhappier of the two parents.
        public static double BirthFactor(int motherMood, int fatherMood)
        {
            int m = Math.Min(motherMood, fatherMood);
            // From 70 up the factor is ComfortPoint, which is 1.5.
            return !Effects ? 1 : m < 30 ? 0 : m < 70 ? 1 : ComfortPoint;
        }

        // Another memory of the same kind about the same subject adds up for
        // hits and gifts, up to their caps, and replaces it otherwise.
        public static void Remember(List<MoodMemory> list, MoodMemory add, double now)
        {
            // Expired memories are dropped first, so an old match no longer blocks a fresh one
            // being added.
            list.RemoveAll(x => x.Until <= now);
            var was = list.FirstOrDefault(x => x.Kind == add.Kind && x.Subject == add.Subject);
            if (was == null) list.Add(add);
            else
            {
                // When a match exists, the passed memory itself is not stored; its points, end
                // time and text are folded into the existing entry.
                if (add.Kind == KindHit) was.Points = Math.Max(HitCap, was.Points + add.Points);
                else if (add.Kind == KindGift) was.Points = Math.Min(GiftCap, was.Points + add.Points);
                else was.Points = add.Points;
                // The later end time wins, so a weaker repeat never shortens a memory.
                was.Until = Math.Max(was.Until, add.Until);
                was.Text = add.Text;
            }
        }

        // Memories saved as plain text: records split by ; and fields by ~.
        static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("~", "%7E");
        /// <summary>
        /// Escapes are undone with %25 last, the reverse of Esc, which escapes % first: "50%;" is
        /// saved as "50%25%3B" and read back unchanged.
        /// </summary>
        static string Unesc(string s) => (s ?? "").Replace("%7E", "~").Replace("%3B", ";").Replace("%25", "%");

        public static string Encode(List<MoodMemory> list)
        {
            var b = new StringBuilder();
            foreach (var m in list)
            {
                if (b.Length > 0) b.Append(';');
                b.Append(Esc(m.Kind)).Append('~').Append(Esc(m.Subject)).Append('~')
                 .Append(m.Points.ToString(CultureInfo.InvariantCulture)).Append('~')
                 .Append(m.Until.ToString("R", CultureInfo.InvariantCulture)).Append('~')
                 .Append(Esc(m.Text));
            }
            return b.ToString();
        }

        public static List<MoodMemory> Decode(string s)
        {
            var list = new List<MoodMemory>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var part in s.Split(';'))
            {
                var f = part.Split('~');
                // Records with fewer than five fields or bad numbers are skipped without error;
                // because Esc escapes each ~, a saved record has exactly five fields.
                if (f.Length < 5 || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pts)
                    || !double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double until)) continue;
                list.Add(new MoodMemory { Kind = Unesc(f[0]), Subject = Unesc(f[1]), Points = pts, Until = until, Text = Unesc(f[4]) });
            }
            return list;
        }

        public static string HungryText(string why) => "Hungry. No meal for a whole day" +
            (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");

        /// <summary>
        /// 80 and up joyful, 60 content, 40 fine, 20 unhappy, and below 20 miserable.
        /// </summary>
        public static string Word(int mood) => mood >= 80 ? "joyful"
                                     : mood >= 60 ? "content"
                                     : mood >= Base ? "fine"
                                     : mood >= StrikeEndsAt ? "unhappy"
                                                             : "miserable";
    }
}
