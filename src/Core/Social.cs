/*
 * Keeps villager friendships, courtship and marriage state, and a queue of village feasts as plain
 * strings and fields on VillagerRecord. Bonds are stored as a semicolon list of id=points: each
 * change decodes that list into a dictionary, edits it and encodes it back, and Grow applies the
 * same change to both villagers. A couple goes from Suited or CanCourt to StartCourting, then
 * ReadyToWed and Wed, while Widow clears one side; PartnerSince timestamps drive the waiting
 * periods. Feasts are queued as kind|subjects|ids entries that Enqueue merges by kind and Dequeue
 * pops by rank, and the text helpers turn a kind and subject into banner lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MELVINEX.Village.Core
{
    public static class SocialRules
    {
        /// <summary>
        /// Partner states kept in VillagerRecord.PartnerState; Suited requires StateNone on both
        /// sides before any courting starts.
        /// </summary>
        public const int StateNone = 0, StateCourting = 1, StateMarried = 2;
        /// <summary>
        /// Bond thresholds: Max caps every stored bond, Friend and Close split the words in Word,
        /// Friend also gates FriendsOf, and CourtFrom is the bond CanCourt needs, so a bond of 58
        /// counts as a friend who may court but not a close friend.
        /// </summary>
        public const int Max = 100, Friend = 30, Close = 60, CourtFrom = 55;
        public const int TalkPoints = 4, FirePoints = 3, FeastPoints = 5;
        /// <summary>
        /// CourtDays and WidowDays are multiplied by the caller's day length, so now and
        /// PartnerSince must be in the same time unit as that day; MaxAgeGap is compared with the
        /// raw age difference.
        /// </summary>
        public const double CourtDays = 2.0, MaxAgeGap = 40, WidowDays = 5;
        public const int FriendMood = 3, FriendMoodCap = 6, TalkMood = 2;
        public const double TalkDays = 0.25;

        /// <summary>
        /// Parses "id=points;..." into a dictionary, skipping pieces with no key, no '=', a
        /// non-integer value or a value of zero or less, and clamping the rest to Max; a repeated
        /// key keeps its last value, so "b=150;c=0;d" gives {b:100}.
        /// </summary>
        public static Dictionary<string, int> Decode(string s)
        {
            var d = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                int v;
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out v) && v > 0)
                    d[part.Substring(0, eq)] = Math.Min(Max, v);
            }
            return d;
        }

        public static string Encode(Dictionary<string, int> d)
        {
            // Drops zero or negative values and empty keys, then sorts keys ordinally, so the same
            // bonds always encode to the same string.
            return string.Join(";", d.Where(kv => kv.Value > 0 && kv.Key.Length > 0)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        public static int Bond(VillagerRecord a, VillagerRecord b)
        {
            // Reads only a's side of the bond; a missing entry or a null villager gives 0.
            return a != null && b != null && Decode(a.Bonds).TryGetValue(b.Id, out int v) ? v : 0;
        }

        public static void Grow(VillagerRecord a, VillagerRecord b, int points)
        {
            // Self-bonds and zero changes are ignored, so a villager never gains an entry for
            // their own id.
            if (a == null || b == null || a.Id == b.Id || points == 0) return;
            // Runs twice so that a's map gains b and b's map gains a by the same amount.
            foreach (var pair in new[] { new[] { a, b }, new[] { b, a } })
            {
                var d = Decode(pair[0].Bonds);
                // Clamps the sum to 0..Max, so 98+5 stores 100, and a negative change can bring a
                // bond to 0, which Encode then drops entirely.
                d[pair[1].Id] = Math.Max(0, Math.Min(Max, (d.TryGetValue(pair[1].Id, out int cur) ? cur : 0) + points));
                pair[0].Bonds = Encode(d);
            }
        }

        public static List<VillagerRecord> FriendsOf(VillagerRecord v, IEnumerable<VillagerRecord> living)
        {
            var d = Decode(v.Bonds);
            // Only villagers in the given collection are returned, judged by v's own bond toward
            // them.
            return living.Where(x => x.Id != v.Id && d.TryGetValue(x.Id, out int p) && p >= Friend).ToList();
        }

        public static string Word(int bond)
        {
            // 60 and up reads "close friend", 30 to 59 "friend", 1 to 29 "acquaintance", and 0
            // "stranger".
            return bond >= Close ? "close friend" : bond >= Friend ? "friend" : bond > 0 ? "acquaintance" : "stranger";
        }

        public static bool Related(VillagerRecord a, VillagerRecord b)
        {
            if (a == null || b == null) return false;
            // Parent and child, checked in both directions.
            if (a.MotherId == b.Id || a.FatherId == b.Id || b.MotherId == a.Id || b.FatherId == a.Id)
                return true;
            // An empty parent id is not treated as shared, so two villagers with unknown mothers
            // are not siblings; one shared parent is enough.
            bool Same(string x, string y) { return x.Length > 0 && x == y; }
            return Same(a.MotherId, b.MotherId) || Same(a.FatherId, b.FatherId);
        }

        public static bool Married(VillagerRecord a, VillagerRecord b)
        {
            // Both records must point at each other and both must be married; a one-sided record
            // counts as not married.
            return a != null && b != null
                && a.PartnerState == StateMarried && a.Partner == b.Id
                && b.PartnerState == StateMarried && b.Partner == a.Id;
        }

        public static bool CanCourt(VillagerRecord a, VillagerRecord b,
            double ageA, double ageB, bool childA, bool childB, double now, double day)
        {
            // Suited plus a's bond toward b reaching CourtFrom; b's bond toward a is not checked.
            return Suited(a, b, ageA, ageB, childA, childB, now, day)
                && Bond(a, b) >= CourtFrom;
        }

        // Same age/cooldown rules as CanCourt, WITHOUT the friendship gate.
        public static bool Suited(VillagerRecord a, VillagerRecord b,
            double ageA, double ageB, bool childA, bool childB, double now, double day)
        {
            // The two villagers must differ in sex.
            if (a == null || b == null || a.Id == b.Id || a.Female == b.Female) return false;
            if (!a.IsAlive || !b.IsAlive || childA || childB) return false;
            // A negative age means unknown and skips the elder and age-gap checks for that
            // villager.
            if ((ageA >= 0 && AgeRules.IsElder(ageA)) || (ageB >= 0 && AgeRules.IsElder(ageB))) return false;
            // A gap of exactly 40 is still allowed; 41 is not.
            if (ageA >= 0 && ageB >= 0 && Math.Abs(ageA - ageB) > MaxAgeGap) return false;
            if (a.PartnerState != StateNone || b.PartnerState != StateNone) return false;
            // PartnerSince of 0 counts as never partnered. Otherwise, with day 600 and a widowing
            // at 1000, courting stays blocked until now reaches 4000.
            if (a.PartnerSince > 0 && now - a.PartnerSince < WidowDays * day) return false;
            if (b.PartnerSince > 0 && now - b.PartnerSince < WidowDays * day) return false;
            return !Related(a, b);
        }

        public static void StartCourting(VillagerRecord a, VillagerRecord b, double now)
        {
            // Does not check Suited itself; callers must, because the fields are overwritten
            // unconditionally.
            a.Partner = b.Id; b.Partner = a.Id;
            a.PartnerState = b.PartnerState = StateCourting;
            a.PartnerSince = b.PartnerSince = now;
        }

        public static bool ReadyToWed(VillagerRecord a, VillagerRecord b, double now, double day)
        {
            return a != null && b != null
                && a.PartnerState == StateCourting && b.PartnerState == StateCourting
                && a.Partner == b.Id && b.Partner == a.Id
                && now - a.PartnerSince >= CourtDays * day;
        }

        public static void Wed(VillagerRecord a, VillagerRecord b, double now)
        {
            // Keeps the Partner ids set by StartCourting and does not check ReadyToWed; the new
            // PartnerSince marks the wedding time.
            a.PartnerState = b.PartnerState = StateMarried;
            a.PartnerSince = b.PartnerSince = now;
        }

        public static void Widow(VillagerRecord v, double now)
        {
            // Only the given villager is cleared; recording now in PartnerSince starts the
            // WidowDays cooldown that Suited enforces.
            v.Partner = ""; v.PartnerState = StateNone; v.PartnerSince = now;
        }

        public static string Prune(string bonds, ICollection<string> living)
        {
            var d = Decode(bonds);
            // The keys are copied first so entries can be removed while looping; a null collection
            // removes every bond.
            foreach (string key in d.Keys.ToList())
                if (living == null || !living.Contains(key)) d.Remove(key);
            return Encode(d);
        }

        public static int FriendsMood(int friends)
        {
            // A negative count is treated as 0: one friend gives 3 and two or more give the cap of
            // 6.
            return Math.Min(FriendMoodCap, Math.Max(0, friends) * FriendMood);
        }

        public static bool Fertile(double age)
        {
            // A negative (unknown) age counts as fertile.
            return age < 0 || !AgeRules.IsElder(age);
        }
    }

    // Village feasts: events queue here and are held one at a time by the
    // banner. Kinds rank: boss > wedding > level > birth.
    public static class FeastRules
    {
        public const string Wedding = "wedding", Boss = "boss", Birth = "birth", Level = "level";

        public class Planned
        {
            public string Kind = "";
            public List<string> Subjects = new List<string>();
            public List<string> Ids = new List<string>();
            public string Subject { get { return FeastRules.JoinSubjects(Subjects); } }
        }

        public static int Rank(string kind)
        {
            // Unknown kinds rank 0, below every named kind.
            return kind == Boss ? 4 : kind == Wedding ? 3 : kind == Level ? 2
                : kind == Birth ? 1 : 0;
        }

        public static List<Planned> DecodeQueue(string s)
        {
            var q = new List<Planned>();
            // Entries are split on ';', fields on '|', subjects on '+' and ids on ','; entries
            // with an empty kind are skipped.
            foreach (string part in (s ?? "").Split(';'))
            {
                string[] f = part.Split('|');
                if (f[0].Length == 0) continue;
                q.Add(new Planned
                {
                    Kind = f[0],
                    Subjects = f.Length > 1 ? f[1].Split('+').Where(x => x.Length > 0).ToList() : new List<string>(),
                    Ids = f.Length > 2 ? f[2].Split(',').Where(x => x.Length > 0).ToList() : new List<string>()
                });
            }
            return q;
        }

        public static string EncodeQueue(List<Planned> q)
        {
            // The inverse of DecodeQueue; Clean in Enqueue keeps these separators out of subjects
            // and ids.
            return string.Join(";", q.Select(p => p.Kind + "|" + string.Join("+", p.Subjects.ToArray())
                + "|" + string.Join(",", p.Ids.ToArray())).ToArray());
        }

        private static string Clean(string s)
        {
            // Swaps out each queue separator so a name cannot split an entry or field.
            return (s ?? "").Replace("|", "/").Replace(";", ",").Replace("+", "&");
        }

        // Queue one event; returns the new queue string.
        public static string Enqueue(string queue, string kind, string subject, IEnumerable<string> ids)
        {
            var q = DecodeQueue(queue);
            subject = Clean(subject);
            var newIds = (ids ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Clean(x).Replace(",", "")).ToList();
            // One entry per kind: queuing birth A and then birth B gives a single entry with
            // subjects A and B that keeps its original place in the queue.
            Planned slot = q.FirstOrDefault(p => p.Kind == kind);
            if (slot == null)
                q.Add(slot = new Planned { Kind = kind });
            else if (kind == Level)
            {
                // Only the latest level-up counts; stacking them would put an
                // unreadable wall of names in the banner line.
                slot.Subjects.Clear();
                slot.Ids.Clear();
            }
            // A subject or id already in the entry is not added again.
            if (subject.Length > 0 && !slot.Subjects.Contains(subject)) slot.Subjects.Add(subject);
            foreach (string id in newIds) if (!slot.Ids.Contains(id)) slot.Ids.Add(id);
            return EncodeQueue(q);
        }

        // Pop the highest-ranked event (FIFO within a kind); null when empty.
        public static Planned Dequeue(ref string queue)
        {
            List<Planned> q = DecodeQueue(queue);
            // An empty queue is reset to "" and nothing is returned.
            if (q.Count == 0) { queue = ""; return null; }
            Planned best = q[0];
            foreach (Planned p in q)
                if (Rank(p.Kind) > Rank(best.Kind)) best = p;
            q.Remove(best);
            queue = EncodeQueue(q);
            return best;
        }

        // "A", "A and B", "A, B and C".
        public static string JoinSubjects(List<string> s)
        {
            if (s == null || s.Count == 0) return "";
            if (s.Count == 1) return s[0];
            // A subject may already read "X and Y": never stack 'and' on 'and',
            // keep those as a series instead.
            if (s.Any(x => x.Contains(" and ")))
                return string.Join(", ", s.ToArray());
            // For ["Ana","Bo","Cy"] this yields "Ana, Bo and Cy".
            return string.Join(", ", s.Take(s.Count - 1).ToArray()) + " and " + s[s.Count - 1];
        }

        // Village-wide mood when the feast happens (per resident):
        // points for a number of days, plus a personal "special" mood.
        public static void Mood(string kind, out int points, out double days,
            out int special, out double specialDays)
        {
            // Unknown kinds get all zeros; only weddings and births carry a special mood.
            special = 0; specialDays = 0;
            if (kind == Wedding) { points = 6; days = 2; special = 12; specialDays = 3; }
            else if (kind == Boss) { points = 10; days = 3; }
            else if (kind == Level) { points = 6; days = 2; }
            else if (kind == Birth) { points = 4; days = 1; special = 6; specialDays = 1; }
            else { points = 0; days = 0; }
        }

        public static string MemoryText(string kind, string subject)
        {
            return kind == Wedding ? "Danced at the wedding of " + subject
                : kind == Boss ? "Feasted the fall of " + subject
                : kind == Level ? "Feasted the village becoming a " + subject
                : kind == Birth ? "Toasted the birth of " + subject
                : "A feast";
        }

        // Written in the present tense: the feast is about to happen.
        public static string Notice(string kind, string village, string subject)
        {
            return kind == Wedding ? subject + " are married! The village feasts by the banner tonight."
                : kind == Boss ? subject + (subject.Contains(" and ") ? " have" : " has")
                    + " fallen! " + village + " feasts by the banner tonight."
                : kind == Level ? village + " is now a " + subject + "! A feast by the banner tonight."
                : kind == Birth ? "Welcome, " + subject + "! " + village + " toasts the newborn tonight."
                : "A feast in " + village + " tonight.";
        }

        // A past-tense record of the feast.
        public static string Saga(string kind, string subject)
        {
            return kind == Wedding ? "A feast was held for the wedding of " + subject + "."
                : kind == Boss ? "A feast was held for the fall of " + subject + "."
                : kind == Level ? "A feast was held as the village became a " + subject + "."
                : kind == Birth ? "A feast was held to welcome " + subject + "."
                : "A feast was held.";
        }

        // A toast spoken at the banner: one line, rotated by 'pick'.
        public static string Toast(string kind, string subject, int pick)
        {
            string[] lines = kind == Wedding
                ? new[] { "Skål to " + subject + "!", "To many children!",
                    "May Frigg bless this house!", "Pour another horn!", "To the bride and groom!" }
                : kind == Boss
                ? new[] { subject + (subject.Contains(" and ") ? " are" : " is") + " dead! Drink!", "To the warriors!", "Odin is watching!",
                    "Tell the tale again!", "Skål!" }
                : kind == Level
                ? new[] { "To our village!", "More houses, more friends!",
                    "Skål to the chieftain!", "We will grow strong!" }
                : kind == Birth
                ? new[] { "Welcome, " + subject + "!", "A strong little one!", "To the mother!", "Skål!" }
                : new[] { "Skål!" };
            // Handles a negative pick: with 5 lines, a pick of -1 gives ((-1 % 5) + 5) % 5 = 4,
            // the last line.
            int n = ((pick % lines.Length) + lines.Length) % lines.Length;
            return lines[n];
        }
    }

    // Everything a 'talk' bubble may draw on, as plain data.
    public class TalkFacts
    {
        /// <summary>
        /// Defaults give empty names and a mood of 50 for any fact the caller leaves unset.
        /// </summary>
        public string Speaker = "", Listener = "";
        public bool SpeakerElder, ListenerElder;
        public int Bond;
        public int SpeakerMood = 50, ListenerMood = 50;
        public string SpeakerRole = "", ListenerRole = "";
        public List<string> SpeakerTraits = new List<string>();
        public List<string> ListenerTraits = new List<string>();
        public string SpeakerProblem = ""; // their own concern
        public List<string> RecentSaga = new List<string>(); // village news
        public List<MoodMemory> SpeakerMemories = new List<MoodMemory>(); // their own feelings
        public string Gossip = "";
    }
}
