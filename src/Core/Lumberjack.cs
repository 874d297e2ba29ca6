using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    // The rule half of the lumberjack, apart from the game and from the timing. What he chopped while his
    // daily work ran is read off the gap since then and what happened in it (whether he was free to go, what
    // he'd learnt, what was standing and what his axe reaches); from those he brings back as many logs per
    // game-hour as he learnt, and no more; how many he can is cut a day and wears the axe out.
    //
    // The daily work never runs when the gap is under five minutes.
    public class LumberTrees
    {                                                   // what's standing in one forest kind
        public int Tier;
        public int Count;
        public string Kind = "";
        public List<string> Products = new List<string>();  // what felling one yields (wood, usually)
    }

    public class LumberCase
    {
        public VillagerState State;
        public double StateUntil;                       // when a returning villager is home again
        public bool Striking;                           // too unhappy, at that moment, to work
        public long Following;                          // the player he was out with at that moment, or 0
        public double SimAt;                            // game time he was last read as settled at home
        public double Now;                              // game time now
        public bool HasAxe;
        public int AxeTier;
        public float AxeDurability;
        public double DayLength = 1800;                 // the world's day length, in seconds
        public bool AxeWears = true;                    // whether the axe loses durability
        public float AxeDrain = 1f;                     // the world's per-trunk cut against an axe, raw
        public List<LumberTrees> Trees = new List<LumberTrees>();
        public LumberLearn Learnt = new LumberLearn();
    }

    // What a watched daily work did (and, when he was kept from going, why), not what was already in him when it ran.
    public class LumberPlan
    {
        public readonly Dictionary<string, int> Wood = new Dictionary<string, int>();   // what he brought back
        public readonly Dictionary<string, int> Lost = new Dictionary<string, int>();   // what chests had no room for
        public double Hours;
        public string Stop = "";                        // in full when he went nowhere: what kept him home
        public readonly List<string> Limits = new List<string>();   // the cuts and swaps to work with
        public float Wear;                              // how far the day's chopping wore the axe
        public int Total => Wood.Values.Sum();
        public int Chopped => Wood.Values.Sum() + Lost.Values.Sum();// axe strokes: what he brought, and what no chest had room for
    }

    public static class LumberRules
    {
        public const double Factor = 0.5;
        public const double MinGapSeconds = 300;       // seconds, in game time, under which the day's work never runs
        public const double SimAtEverySeconds = 30;
        public const double DefaultRatePerHour = 10;
        public const string DefaultPrefab = "Wood";
        public const int MaxPerDay = 60;
        public const double MaxDays = 3;
        public const double MinLearnHours = 1;
        public const double LearnTauHours = 48;
        public const double MaxSampleRate = 200;
        public const double MaxWorkStepHours = 0.25;
        public const double MaxPendingHours = 24;
        public const float WaitLoadSeconds = 20f;      // wait this long for a world, then count him home
        public const float GiveUpLoadSeconds = 60f;    // and give his timing up after this, to find him by ground
        static readonly string[] Woods = { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };

        // What he carries back is wood, rough or worked. What else something gives up is no timber to put in
        // a chest: resin, dyes, glue, barley, pinecones.
        public static bool IsWood(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && (Array.IndexOf(Woods, prefab) >= 0 || prefab.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // How many game-hours a stretch of seconds is, the world's day split into 24 of them.
        public static double GameHours(double seconds, double dayLength)
        {
            return Math.Max(0, seconds) / HourSeconds(dayLength);
        }

        /// <summary>
        /// A game-hour is a 24th of the day. A 1800 s day gives 75 s an hour. A zero or negative
        /// day length falls back to 1800.
        /// </summary>
        public static double HourSeconds(double dayLength) => (dayLength > 0 ? dayLength : 1800) / MaxPendingHours;

        // The time he was last read as settled at home, 0 when he wasn't: less than five minutes since
        // then is no gap, and he is read at home from then.
        public static double Gap(double simAt, double now)
        {
            // 299 s since the last read gives 0. A simAt of 0 or less, meaning never read, also
            // gives 0.
            return (simAt <= 0 || now - simAt < MinGapSeconds) ? 0 : now - simAt;
        }

        // Whether the timing of his day is to be rewritten now: no before, every half-minute since.
        public static bool WriteSimAt(double simAt, double now)
        {
            // A clock that runs backwards (now before simAt) rewrites straight away instead of
            // waiting out the half-minute.
            return simAt <= 0 || now < simAt || now - simAt >= SimAtEverySeconds;
        }

        // Where he is when it's called: "" when he's where the gap's standing count was taken, else
        // why he wasn't (his villager struck, on an expedition or in the infirmary in the gap) or where he is now.
        public static string AtHome(VillagerState state, double stateUntil, bool striking, long following, double simAt)
        {
            // Within Home, the checks run in order: following, then striking, then a state that
            // lasted past simAt. Only the first reason found is reported.
            switch (state)
            {
                case VillagerState.Home:
                    if (following != 0) return "out with a player";
                    if (striking)       return "too unhappy to work";
                    if (stateUntil > simAt) return "away or hurt during the gap";
                    return "";
                case VillagerState.Travelling: return "travelling";
                case VillagerState.Away:       return "away on an expedition";
                case VillagerState.Injured:    return "injured";
                case VillagerState.Dead:       return "dead";
                default:                       return "not settled in yet";
            }
        }

        // Whether the axe can work. Close to broken he leaves off.
        public static string AxeOk(bool hasAxe, bool wears, float durability)
        {
            if (!hasAxe) return "no axe in the pack";
            // Anything at or under 0.5 durability counts as worn out. A non-wearing axe is never
            // refused here.
            if (wears && durability <= 0.5f) return "the axe is worn out";
            return "";
        }

        // How many trees are standing in the forest zones.
        public static int Standing(IEnumerable<LumberTrees> trees)
        {
            return trees == null ? 0 : trees.Where(t => t != null).Sum(t => Math.Max(0, t.Count));
        }

        // The part of those the axe's tier reaches.
        public static List<LumberTrees> Cuttable(IEnumerable<LumberTrees> trees, int axeTier)
        {
            return (trees ?? Enumerable.Empty<LumberTrees>()).Where(t => t != null && t.Count > 0 && ForestRules.CanCut(axeTier, t.Tier)).ToList();
        }

        // The wood one felling brings: a tree gives up every product its kind has (wood and what else it
        // holds), and only the wood items are timber for the chest; a zone of nothing else gives no wood.
        public static HashSet<string> WoodFrom(IEnumerable<LumberTrees> trees)
        {
            var found = new HashSet<string>();
            foreach (LumberTrees t in trees ?? Enumerable.Empty<LumberTrees>())
                if (t?.Products != null) foreach (string p in t.Products) if (IsWood(p)) found.Add(p);
            return found;
        }

        // What he logs for a day: what's been learnt, read to rates on the wood in the forest; or, when
        // nothing's been learnt yet, the default rate, on the default wood if it grows here else the
        // best wood there is. Never wood nothing cut: his ash fields grow no pine, his pine fields no ash.
        public static Dictionary<string, double> RatesFor(LumberLearn learnt, ICollection<string> allowed, out bool usedDefault)
        {
            usedDefault = false;
            var rates = new Dictionary<string, double>();
            Dictionary<string, double> fromLearning = (learnt ?? new LumberLearn()).Rates();
            if (fromLearning.Count == 0)
            {
                // The default wood is picked by its place in Woods, then by ordinal name, with
                // names outside the list sorted last. An empty allowed set gives no rate and
                // leaves usedDefault false. allowed must not be null.
                string pick = allowed.Contains(DefaultPrefab) ? DefaultPrefab
                    : allowed.OrderBy(x => Array.IndexOf(Woods, x) < 0 ? 99 : Array.IndexOf(Woods, x)).ThenBy(x => x, StringComparer.Ordinal).FirstOrDefault();
                if (pick != null) { rates[pick] = DefaultRatePerHour; usedDefault = true; }
                return rates;
            }
            foreach (KeyValuePair<string, double> kv in fromLearning)
                if (allowed.Contains(kv.Key) && kv.Value > 0) rates[kv.Key] = kv.Value;
            return rates;
        }

        // How many logs a gap is worth fetching at all: MaxPerDay for each day in it, and never
        // more than MaxDays' worth for a belated catch-up.
        public static int Cap(double hours) => (int)Math.Floor(MaxPerDay * Math.Min(Math.Max(0, hours) / MaxPendingHours, MaxDays));

        // The wear one log costs.
        public const double HitsPerWood = 1;
        /// <summary>
        /// With a drain of 1, each log costs 0.5 durability.
        /// </summary>
        public static double WearPerWood(float drainPerHit) => Math.Max(0, drainPerHit) * HitsPerWood * Factor;

        // How many logs an axe can still cut before it's worn all the way off. Infinite when it doesn't wear.
        public static int AxeLeft(bool wears, float durability, float drainPerHit)
        {
            double per = WearPerWood(drainPerHit);
            // A durability of 20 at 0.5 a log gives 40 logs.
            return wears && per > 0 ? (int)Math.Floor(Math.Max(0, durability) / per) : int.MaxValue;
        }

        // What fits of a wanted count in the room left for it, marked used when it does. null room: any.
        public static int Fit(IDictionary<string, int> room, string prefab, int want)
        {
            if (want <= 0) return 0;
            if (room == null) return want;
            // A prefab missing from room counts as no room. The room left is written back, so
            // later prefabs in the same plan see what earlier ones took.
            int left = room.TryGetValue(prefab, out int l) ? Math.Max(0, l) : 0;
            int take = Math.Min(left, want);
            room[prefab] = left - take;
            return take;
        }

        // The day's chopping. `room` is what the chests left over for it have room for, `null` if unknown.
        public static LumberPlan Plan(LumberCase c, IDictionary<string, int> room)
        {
            // The checks run in a fixed order, and the first failing one sets Stop. The letter
            // prefixes on Stop and Limits tag which rule applied.
            var plan = new LumberPlan { Hours = GameHours(Gap(c.SimAt, c.Now), c.DayLength) };
            if (plan.Hours <= 0) { plan.Stop = "no gap to catch up on"; return plan; }
            string home = AtHome(c.State, c.StateUntil, c.Striking, c.Following, c.SimAt);
            if (home.Length > 0) { plan.Stop = "a. " + home; return plan; }
            string axe = AxeOk(c.HasAxe, c.AxeWears, c.AxeDurability);
            if (axe.Length > 0) { plan.Stop = "b. " + axe; return plan; }
            if (Standing(c.Trees) == 0) { plan.Stop = "c. no trees standing in the forest zones"; return plan; }
            List<LumberTrees> cut = Cuttable(c.Trees, c.AxeTier);
            // Lists every standing kind the axe's tier cannot reach, even when other kinds can
            // still be cut.
            foreach (LumberTrees t in (c.Trees ?? new List<LumberTrees>()).Where(t => t?.Count > 0 && !cut.Contains(t)))
                plan.Limits.Add($"h. {ForestRules.Name(t.Kind)} needs a {ForestRules.TierName(t.Tier)} axe");
            if (cut.Count == 0) { plan.Stop = "h. his axe cuts none of the trees here"; return plan; }
            HashSet<string> allowed = WoodFrom(cut);
            Dictionary<string, double> rates = RatesFor(c.Learnt, allowed, out bool usedDefault);
            if (usedDefault) plan.Limits.Add($"g. nothing learnt yet, {DefaultRatePerHour:0} {rates.Keys.First()} an hour");
            if (rates.Count == 0) { plan.Stop = allowed.Count == 0 ? "c. the trees here give no wood" : "g. the wood he was seen to bring doesn't grow here"; return plan; }

            // Asked logs are rate × hours × Factor. For 12 hours at 10 an hour, that is 60 × 0.5 =
            // 30.
            var want = rates.ToDictionary(kv => kv.Key, kv => kv.Value * plan.Hours * Factor);
            double sum = want.Values.Sum();
            int cap = Cap(plan.Hours); double scale = 1;
            // Both the cap and the axe limit scale every wood by one common factor, so the mix
            // between woods is kept. The smaller scale wins.
            if (sum > cap) { scale = sum > 0 ? cap / sum : 0; plan.Limits.Add(plan.Hours / LumberRules.MaxPendingHours > LumberRules.MaxDays ? $"e. at most {LumberRules.MaxDays:0} days' worth ({cap})" : $"e. at most {LumberRules.MaxPerDay} a day ({cap})"); }
            int axeLeft = AxeLeft(c.AxeWears, c.AxeDurability, c.AxeDrain);
            if (Math.Min(sum, cap) > axeLeft) { scale = sum > 0 ? Math.Min(scale, axeLeft / sum) : 0; plan.Limits.Add($"f. the axe wears out after {axeLeft}"); }

            int asked = 0;
            // The largest wants are placed first, so they claim chest room ahead of smaller ones.
            // Ties go by ordinal name.
            foreach (KeyValuePair<string, double> kv in want.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal))
            {
                // The 1e-9 stops a product such as 2.9999999 from flooring to 2.
                int n = (int)Math.Floor(kv.Value * scale + 1e-9);
                if (n <= 0) continue;
                asked += n;
                int got = Fit(room, kv.Key, n);
                if (got > 0) plan.Wood[kv.Key] = got;
                if (n - got > 0) plan.Lost[kv.Key] = n - got;
            }
            if (plan.Lost.Count > 0) plan.Limits.Add($"d. no room in the chests for {plan.Lost.Values.Sum()}");
            // Wear counts every log chopped, including those lost for lack of room, and never
            // exceeds the durability left.
            plan.Wear = c.AxeWears ? (float)Math.Min(c.AxeDurability, asked * WearPerWood(c.AxeDrain)) : 0;
            if (asked == 0) plan.Stop = "too little to bring"; else if (plan.Total == 0) plan.Stop = "d. no room in the chests";
            return plan;
        }

        // "12 Wood, 3 Resin and 1 Coal"
        public static string Describe(IDictionary<string, int> wood, Func<string, string> name)
        {
            // Larger counts come first. Ties keep the dictionary's order. A null name function
            // prints prefab names as they are.
            var parts = wood.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
                .Select(kv => kv.Value + " " + (name != null ? name(kv.Key) : kv.Key)).ToList();
            if (parts.Count == 0) return "nothing";
            if (parts.Count == 1) return parts[0];
            return string.Join(", ", parts.Take(parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
        }
    }
}
