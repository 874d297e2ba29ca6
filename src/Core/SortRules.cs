using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    /// <summary>A chest the sorter can see: where it is, what it holds, and what it is willing to keep.
    /// The world fills these in; every test here is pure numbers and strings, so the sorter can be
    /// checked without the game running.</summary>
    public class ChestView
    {
        /// <summary>
        /// The order they were built in, lower first, settles a tie.
        /// </summary>
        public int Index;           // the order they were built in, for ties
        public float X;
        public float Z;
        public bool Board;          // the message chest: never a destination
        public Dictionary<string, int> Items = new Dictionary<string, int>();
        /// <summary>
        /// By default a chest takes anything but has no room, so the world must fill in Room for it
        /// to receive.
        /// </summary>
        public Func<string, bool> Accepts = (p) => true;
        public Func<string, int> Room = (p) => 0;   // free stack slots for this prefab; 0 when none

        public int Count(string p)
        {
            int n; return Items.TryGetValue(p, out n) ? n : 0;
        }
    }

    /// <summary>
    /// The sorting rules. Everything that looks at the world stays in the game; here are the tests on
    /// what is and is not done.
    /// </summary>
    public static class SortRules
    {
        /// <summary>How long, in seconds, something a villager has delivered is left where it was left
        /// before the sorter may move it.</summary>
        public const double DeliveredHold = 60d;

        /// <summary>How long it is left while the villager who asked for it is in the village.</summary>
        public const double DeliveredHoldNear = 600d;

        /// <summary>How long a claim on leftovers holds.</summary>
        public const double ClaimFor = 95d;

        /// <summary>Boxes closer than this to one another are one pile.</summary>
        public const float PileLink = 3f;

        /// <summary>How close a tidier has to be to a pile to count as carrying for it.</summary>
        public const float CarrierNear = 15f;

        // -- leaving things where they are still wanted ---------------------------------------

        /// <summary>Leave it where it is? When a zone worker exists and it is that zone's product.</summary>
        public static bool LeaveInZone(bool zoneWorkerExists, bool isZoneProduct)
            => zoneWorkerExists && isZoneProduct;

        /// <summary>Leave it where it is? For a while after delivery, or longer while the villager who
        /// asked for it is in the village.</summary>
        public static bool LeaveDelivered(double secondsSince, bool askerInVillage)
            => secondsSince >= 0 &&
               (secondsSince < DeliveredHold || (askerInVillage && secondsSince < DeliveredHoldNear));

        // -- armories -------------------------------------------------------------------------

        /// <summary>An armory takes only gear; where there is an armory, other chests do not take gear.</summary>
        public static bool ArmoryTakes(bool isArmory, bool anyArmory, bool gear)
            => isArmory ? gear : !(anyArmory && gear);

        // -- choosing a destination -----------------------------------------------------------

        private static float D2(ChestView c, float x, float z)
            => (c.X - x) * (c.X - x) + (c.Z - z) * (c.Z - z);

        /// <summary>Where does this go? Another chest that accepts it and still has room, preferring
        /// one that already holds it (so like piles up), then the nearest to (x, z), then the one made
        /// first, so two of the same chest next to one another do not disagree; null if nowhere does,
        /// which is not an error, it only means there is no room to be had.</summary>
        public static ChestView Destination(IList<ChestView> chests, string prefab, float x, float z,
                                            ChestView except = null)
        {
            // Nearness is compared as squared distance, which orders the same as distance.
            ChestView best = null;
            foreach (var c in chests)
            {
                // The board, the excluded chest, chests that refuse the item and full chests are
                // never chosen.
                if (c == except || c.Board || !c.Accepts(prefab) || c.Room(prefab) <= 0) continue;
                if (best == null || Better(c, best, prefab, x, z)) best = c;
            }
            return best;
        }

        private static bool Better(ChestView a, ChestView b, string prefab, float x, float z)
        {
            int ca = a.Count(prefab), cb = b.Count(prefab);
            // A chest already holding some always beats one holding none.
            if ((ca > 0) != (cb > 0)) return ca > 0;
            if (ca > 0 && ca != cb) return ca > cb;
            float da = D2(a, x, z), db = D2(b, x, z);
            // Near-equal distances count as equal, so rounding does not decide; the build order
            // settles them.
            if (Math.Abs(da - db) > 0.0001f) return da < db;
            return a.Index < b.Index;
        }

        // -- what moves next ------------------------------------------------------------------

        /// <summary>Where does what is in `from` go? Not to `from` itself: the smaller stack moves to the
        /// chest holding the most of it. On a tie the later chest is the one that moves.</summary>
        private static ChestView MoveTo(IList<ChestView> chests, ChestView from, string prefab, int stack)
        {
            // An empty stack goes nowhere.
            if (stack <= 0) return null;
            // A stack in a chest that should not hold it goes wherever the usual rules say, even
            // to an empty chest.
            if (from.Board || !from.Accepts(prefab)) return Destination(chests, prefab, from.X, from.Z, from);
            ChestView best = null;
            foreach (var c in chests)
            {
                if (c == from || c.Board || !c.Accepts(prefab) || c.Room(prefab) <= 0) continue;
                int there = c.Count(prefab);
                // Only a bigger pile pulls: with 5 here and 5 in an earlier chest this one moves,
                // with 5 in a later chest it stays, so two equal piles never swap back and forth.
                if (!(there > stack || (there == stack && there > 0 && c.Index < from.Index))) continue;
                // The fullest eligible chest wins; on a tie the first one found stays.
                if (best == null || there > best.Count(prefab)) best = c;
            }
            return best;
        }

        /// <summary>The single move the sorter should make next, as (from, item, to); null when
        /// everything is as sorted as it is going to get. Nearest source first, so work happens
        /// where the player is rather than jumping about.</summary>
        public static Tuple<ChestView, string, ChestView> NextMove(IList<ChestView> chests, float x, float z,
                                                                   Func<ChestView, bool> fromOk = null)
        {
            Tuple<ChestView, string, ChestView> best = null;
            float bestd = float.MaxValue;
            foreach (var f in chests)
            {
                // Sources the caller rules out are skipped, though their contents still count as
                // destinations.
                if (fromOk != null && !fromOk(f)) continue;
                foreach (var kv in f.Items)
                {
                    var to = MoveTo(chests, f, kv.Key, kv.Value);
                    if (to == null) continue;
                    float d = D2(f, x, z);
                    // Strictly nearer only, so the first source found at a distance keeps it, and
                    // of its items the first one that can move.
                    if (d >= bestd) continue;
                    bestd = d;
                    best = Tuple.Create(f, kv.Key, to);
                }
            }
            return best;
        }

        /// <summary>Everything that would move from one chest to another on this pass, by name.</summary>
        public static List<string> MovesBetween(IList<ChestView> chests, ChestView from, ChestView to)
        {
            var names = new List<string>();
            foreach (var kv in from.Items)
                if (MoveTo(chests, from, kv.Key, kv.Value) == to) names.Add(kv.Key);
            // Ordinal sort, so the same moves always list the same way.
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        // -- what has been claimed from somewhere else ----------------------------------------

        /// <summary>Whether a claim made this long ago still holds.</summary>
        public static bool ClaimHolds(double secondsSince)
            => secondsSince >= 0 && secondsSince < ClaimFor;

        // -- piles ----------------------------------------------------------------------------

        /// <summary>Group the chests into piles: anything within PileLink of something already in a
        /// pile is that pile.</summary>
        public static int[] Piles(IList<float> xs, IList<float> zs, float link = PileLink)
        {
            // Union-find over every pair, so a chain of boxes each within reach of the next is one
            // pile even when its ends are far apart.
            int n = xs.Count;
            var root = new int[n];
            for (int i = 0; i < n; i++) root[i] = i;
            // Path halving keeps the finds short.
            int Find(int p) { while (root[p] != p) { root[p] = root[root[p]]; p = root[p]; } return p; }
            float link2 = link * link;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    float dx = xs[i] - xs[j], dz = zs[i] - zs[j];
                    if (dx * dx + dz * dz > link2) continue;
                    int a = Find(i), b = Find(j);
                    // The lower index always becomes the root, so the result does not depend on
                    // the order links are found.
                    if (a != b) root[Math.Max(a, b)] = Math.Min(a, b);
                }
            // dense numbering, in order of the first member of each pile: the same chests always come
            // out one way
            var seen = new Dictionary<int, int>();
            var piles = new int[n];
            for (int i = 0; i < n; i++)
            {
                int r = Find(i), p;
                // Numbers go 0, 1, 2 in order of each pile's lowest chest: three chests with piles
                // a, b, a come out 0, 1, 0.
                if (!seen.TryGetValue(r, out p)) { seen[r] = p = seen.Count; }
                piles[i] = p;
            }
            return piles;
        }

        /// <summary>What a pile is for: the item there is most of; `mostly` is true when that item is
        /// more than half of everything in it.</summary>
        public static string MainItem(IDictionary<string, int> counts, out bool mostly)
        {
            // Empty counts give an empty name with mostly false; equal counts go to the ordinal
            // first name.
            string best = ""; int bestN = 0, total = 0;
            foreach (var kv in counts)
            {
                total += kv.Value;
                if (kv.Value > bestN || (kv.Value == bestN && string.CompareOrdinal(kv.Key, best) < 0))
                { best = kv.Key; bestN = kv.Value; }
            }
            // Strictly more than half: 5 of 10 is not mostly, 6 of 10 is.
            mostly = bestN * 2 > total;
            return best;
        }

        public class TidierView
        {
            public float X, Z;
            /// <summary>
            /// Unlimited reach unless the world sets one.
            /// </summary>
            public float Reach = float.MaxValue;
            public Func<string, bool> Carries = (p) => false;   // whether this tidier wants what is in the pile
        }

        public class PileView
        {
            public float X, Z;
            public bool Mostly;         // more than half of it is the main item
            public string Main = "";
        }

        /// <summary>The index of the pile for each tidier, or -1, each pile used at most once. A tidier
        /// close by that carries a pile's main item comes first, then the nearest.</summary>
        public static int[] Assign(IList<TidierView> tidiers, IList<PileView> piles,
                                   Func<int, int, bool> may = null)
        {
            var edges = new List<Tuple<int, float, int, int>>();    // carrier, distance, tidier, pile
            for (int t = 0; t < tidiers.Count; t++)
                for (int p = 0; p < piles.Count; p++)
                {
                    if (may != null && !may(t, p)) continue;
                    float dx = tidiers[t].X - piles[p].X, dz = tidiers[t].Z - piles[p].Z;
                    float d = dx * dx + dz * dz;
                    if (d > tidiers[t].Reach * tidiers[t].Reach) continue;
                    // A carrier must be within CarrierNear, 15 m, of a pile that is mostly one
                    // named item and carry that item.
                    bool carrier = piles[p].Mostly && piles[p].Main.Length > 0 && d <= CarrierNear * CarrierNear
                                   && tidiers[t].Carries(piles[p].Main);
                    edges.Add(Tuple.Create(carrier ? 0 : 1, d, t, p));
                }
            // Carriers before non-carriers, then nearer, then lower tidier, then lower pile, so
            // the same input always gives the same plan.
            edges.Sort((a, b) => a.Item1 == b.Item1 ? a.Item2 == b.Item2 ? a.Item3 == b.Item3 ?
                a.Item4.CompareTo(b.Item4) : a.Item3.CompareTo(b.Item3) : a.Item2.CompareTo(b.Item2)
                : a.Item1.CompareTo(b.Item1));
            var assigned = new int[tidiers.Count];
            for (int i = 0; i < assigned.Length; i++) assigned[i] = -1;
            var took = new bool[piles.Count];
            foreach (var e in edges)
            {
                // Greedy: each tidier and each pile is taken once, by its best remaining pair.
                if (assigned[e.Item3] >= 0 || took[e.Item4]) continue;
                assigned[e.Item3] = e.Item4; took[e.Item4] = true;
            }
            return assigned;
        }

        // -- chests that already have some of an item ------------------------------------------

        /// <summary>Which stacks can be taken without exceeding the free slots, in the order given. Room
        /// left in partial stacks is used first; the rest needs free slots.</summary>
        public static bool[] TakeAsFits(int freeSlots, IList<string> prefabs, IList<int> stacks,
                                        IList<int> maxStacks, IDictionary<string, int> partialRoom)
        {
            // A copy, so the caller's room counts are not changed.
            var room = new Dictionary<string, int>(partialRoom ?? new Dictionary<string, int>());
            var fits = new bool[prefabs.Count];
            for (int i = 0; i < prefabs.Count; i++)
            {
                // A max stack under 1 is read as 1.
                int max = Math.Max(1, maxStacks[i]), total = stacks[i];
                int there; room.TryGetValue(prefabs[i], out there);
                int intoPartial = Math.Min(there, total);
                int rest = total - intoPartial;
                // Slots by ceiling: 25 left with stacks of 10 needs 3 slots.
                int slots = (rest + max - 1) / max;
                // A stack that does not fit is skipped and later, smaller ones may still fit.
                if (slots <= freeSlots)
                {
                    freeSlots -= slots;
                    // Leftover room becomes partial room for later stacks of the same item: in
                    // that example 3 slots of 10 hold 25, leaving 5.
                    room[prefabs[i]] = there - intoPartial + slots * max - rest;
                    fits[i] = true;
                }
            }
            return fits;
        }
    }
}
