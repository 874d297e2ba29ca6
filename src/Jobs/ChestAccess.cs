using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Food;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Jobs
{
    /// <summary>
    /// Who may work a chest: a villager claims a chest before taking from it, except a banner chest that someone else
    /// already holds.
    /// </summary>
    internal static class ChestAccess
    {
        public static bool Owned(Container c)
        {
            ZNetView nv = Stations.ViewOf(c);
            if (nv == null || !nv.IsValid()) return false;
            if (nv.IsOwner()) return true;
            // A banner chest held elsewhere is left to its holder; any other chest is claimed for the next try.
            if (IsBannerChest(c, nv) && nv.GetZDO().HasOwner()) return false;
            // Claiming is not immediate: this call still reports false and the chest counts as
            // owned on a later try.
            nv.ClaimOwnership();
            return false;
        }

        /// <summary>A pantry chest, or a chest on a village banner.</summary>
        public static bool IsBannerChest(Container c)
        {
            return IsBannerChest(c, Stations.ViewOf(c));
        }

        private static bool IsBannerChest(Container c, ZNetView nv)
        {
            return c != null && (c.GetComponent<Pantry>() != null || (nv != null && nv.GetComponent<VillageBanner>() != null));
        }

        /// <summary>
        /// A banner chest that is not loaded here or that someone else holds: a keeper is not sent to it, because walking to it
        /// would claim it away from its holder. An unclaimed one is free to use.
        /// </summary>
        public static bool BannerElsewhere(Container c)
        {
            if (!IsBannerChest(c)) return false;
            ZNetView nv = Stations.ViewOf(c);
            // An unloaded or invalid view counts as elsewhere, so a keeper is never sent to a
            // banner chest this client can't see.
            return nv == null || !nv.IsValid() || !nv.IsOwner() && nv.GetZDO().HasOwner();
        }

        /// <summary>Whether a chest takes an item: its own filter, then the armory rule (Core.SortRules).</summary>
        public static bool Takes(Container c, string prefab, bool anyArmory)
        {
            // The chest filter is checked first; the armory rule then decides gear, knowing
            // whether any armory is among the chests.
            return ChestFilter.Accepts(c, prefab) && SortRules.ArmoryTakes(Villagers.Armory.Is(c), anyArmory, Villagers.Armory.IsGear(prefab));
        }

        /// <summary>Whether any chest in a list is an armory.</summary>
        public static bool AnyArmory(IEnumerable<Container> chests)
        {
            return chests.Any(x => x != null && Villagers.Armory.Is(x));
        }

        /// <summary>A filter for one item over the given chests.</summary>
        public static Func<Container, bool> TakesFn(List<Container> chests, string prefab)
        {
            // The armory check is done once here, not again for each chest the returned filter is
            // called on.
            return TakesFn(prefab, AnyArmory(chests));
        }

        /// <summary>For callers that already know whether an armory is among the chests.</summary>
        public static Func<Container, bool> TakesFn(string prefab, bool anyArmory)
        {
            return c => Takes(c, prefab, anyArmory);
        }
    }

    /// <summary>
    /// How much of an item a village keeps back: seed for its farm's crops and fodder for its herds (Core.ReserveRules).
    /// Worked out again at most every ten seconds.
    /// </summary>
    internal static class Reserves
    {
        private const float Every = 10f;
        private static readonly Dictionary<string, KeyValuePair<float, Dictionary<string, int>>> Cache =
            new Dictionary<string, KeyValuePair<float, Dictionary<string, int>>>();
        private static readonly Dictionary<string, string> Why = new Dictionary<string, string>();

        public static int Of(VillageBanner v, string prefab)
        {
            int n;
            // A null village keeps nothing back; an item with no entry returns 0.
            return v != null && For(v).TryGetValue(prefab, out n) ? n : 0;
        }

        /// <summary>What an item is kept back for. "" when nothing is set aside for it (reserves are per village).</summary>
        public static string For(VillageBanner v, string prefab)
        {
            string s;
            // The reason is only given while the amount is above zero, so a stale entry in Why is
            // not shown.
            return v != null && Of(v, prefab) > 0 && Why.TryGetValue(v.Id + "|" + prefab, out s) ? s : "";
        }

        public static Dictionary<string, int> For(VillageBanner v)
        {
            KeyValuePair<float, Dictionary<string, int>> hit;
            // The cached result serves for ten seconds; a stamp in the future (time went
            // backwards) also forces a fresh count.
            if (Cache.TryGetValue(v.Id, out hit) && Time.time >= hit.Key && Time.time - hit.Key < Every) return hit.Value;
            var res = new Dictionary<string, int>();
            try
            {
                // Villagers who are away don't count, so a village whose only farmer is away keeps
                // no seed.
                List<VillagerRecord> living = VillageHome.Peek(v).Where(x => x.IsAlive && x.State != VillagerState.Away).ToList();
                List<Container> chests = Stations.Chests(v);
                if (living.Any(x => x.Role == "farmer"))
                {
                    Farming.Farm farm = Farming.Farm.Of(v);
                    var plants = Farming.FieldWork.PlantsPerCrop(v);
                    // Seed for each crop: as much as the chests hold, up to what the farm will sow.
                    foreach (string c in farm != null ? farm.Crops : new List<string>())
                        Add(c, Mathf.Min(Stations.CountInChests(chests, c), farm.SeedBudget(c)), "sowing");
                }

                if (living.Any(x => x.Role == "keeper"))
                    // Each pasture as it was last seen.
                    foreach (Pasture pt in Pasture.In(v))
                    {
                        Pasture.Shape ps = pt.Seen;
                        // Pastures with no last-seen shape, or an open one, keep no fodder.
                        if (ps == null || !ps.Closed) continue;
                        int belly = pt.Herd(ps, pt.Kind).Count;
                        if (belly == 0) continue;
                        List<string> foods = pt.FoodsToGive(pt.Kind);
                        // The first food the chests hold, else the first food the herd eats.
                        string fodder = foods.FirstOrDefault(f => Stations.CountInChests(chests, f) > 0) ?? foods.FirstOrDefault();
                        if (fodder != null) Add(fodder, ReserveRules.ForHerd(belly), "the animals");
                    }
            }
            catch (Exception ex)
            {
                // A failure leaves whatever was added before it, and that partial result is still
                // cached for ten seconds.
                VillagePlugin.Debug("[reserve] " + v.VillageName + ": " + ex.Message);
            }

            void Add(string p, int n, string why)
            {
                if (n <= 0 || p.Length == 0) return;
                int was;
                // Two herds eating the same fodder add their amounts together.
                res[p] = (res.TryGetValue(p, out was) ? was : 0) + n;
                // The last reason written wins when one item is kept for sowing and for animals.
                Why[v.Id + "|" + p] = why;
            }

            Cache[v.Id] = new KeyValuePair<float, Dictionary<string, int>>(Time.time, res);
            // Past 64 villages both tables are emptied at once, keeping Why in step with Cache.
            if (Cache.Count > 64) { Cache.Clear(); Why.Clear(); }
            return res;
        }
    }

    /// <summary>
    /// The scene's chests, pieces, crafting stations, carts and dropped items, read at most every couple of seconds.
    /// </summary>
    /// <remarks>
    /// Invalidate drops one kind, so the next read of it is fresh.
    /// </remarks>
    internal static class SceneCache
    {
        /// <summary>
        /// These read private static lists of the game through Harmony, avoiding a scene search on
        /// each read.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Piece>> AllPieces = AccessTools.StaticFieldRefAccess<List<Piece>>(AccessTools.Field(typeof(Piece), "s_allPieces"));
        private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations = AccessTools.StaticFieldRefAccess<List<CraftingStation>>(AccessTools.Field(typeof(CraftingStation), "m_allStations"));
        private static readonly AccessTools.FieldRef<List<Vagon>> AllCarts = AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));
        private static readonly AccessTools.FieldRef<List<ItemDrop>> AllDrops = AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        // the components the piece index reads off each built piece
        private static readonly Type[] PieceKinds = { typeof(Container), typeof(Bed), typeof(CookingStation), typeof(Fermenter), typeof(Beehive), typeof(WearNTear) };
        private static readonly Dictionary<Type, UnityEngine.Object[]> PieceIndex = new Dictionary<Type, UnityEngine.Object[]>();
        private static float _pieceIndexAt = -100f;

        private static readonly Dictionary<Type, KeyValuePair<float, UnityEngine.Object[]>> Cache =
            new Dictionary<Type, KeyValuePair<float, UnityEngine.Object[]>>();

        /// <summary>How many built pieces the last index read; -1 when the game's list couldn't be read.</summary>
        public static int PieceCount;

        public static T[] All<T>(float maxAge = 2f) where T : UnityEngine.Object
        {
            Type type = typeof(T);
            if (Array.IndexOf(PieceKinds, type) >= 0)
            {
                // All six piece kinds share one index, so reading any of them refreshes them all
                // together.
                if (Time.time - _pieceIndexAt >= maxAge || Time.time < _pieceIndexAt) IndexPieces();
                UnityEngine.Object[] hit;
                // The stored array was created with the exact element type, so this cast back to
                // T[] holds.
                return PieceIndex.TryGetValue(type, out hit) ? (T[])(object)hit : new T[0];
            }
            KeyValuePair<float, UnityEngine.Object[]> row;
            // A stamp later than Time.time is treated as stale rather than fresh.
            if (Cache.TryGetValue(type, out row) && Time.time - row.Key < maxAge && Time.time >= row.Key) return (T[])(object)row.Value;
            long t0 = Perf.Now;
            T[] found = Lookup<T>();
            Perf.Add("scan/" + type.Name, t0);
            Cache[type] = new KeyValuePair<float, UnityEngine.Object[]>(Time.time, found);
            return found;
        }

        /// <summary>One pass over the built pieces, sorted by the components in PieceKinds.</summary>
        private static void IndexPieces()
        {
            long t0 = Perf.Now;
            _pieceIndexAt = Time.time;
            var groups = new Dictionary<Type, List<UnityEngine.Object>>();
            foreach (Type k in PieceKinds) groups[k] = new List<UnityEngine.Object>();
            List<Piece> all = null;
            // A failing read is only logged, and the index then falls back to a full scene search.
            try { all = AllPieces.Invoke(); }
            catch (Exception ex) { VillagePlugin.Log.LogWarning("[scan] the game's piece list can't be read: " + ex.Message); }
            if (all != null)
            {
                foreach (Piece p in all)
                {
                    if (p == null) continue;
                    // Every kind a piece carries is indexed.
                    foreach (Type k in PieceKinds)
                    {
                        Component c = p.GetComponent(k);
                        if (c != null) groups[k].Add(c);
                    }
                }
            }
            else
                foreach (Type k in PieceKinds) groups[k].AddRange(UnityEngine.Object.FindObjectsByType(k, FindObjectsSortMode.None));
            foreach (Type k in PieceKinds)
            {
                // An array of the exact type, so the reader's cast holds.
                Array typed = Array.CreateInstance(k, groups[k].Count);
                for (int i = 0; i < groups[k].Count; i++) typed.SetValue(groups[k][i], i);
                // A typed array such as Container[] converts to Object[] by array covariance.
                PieceIndex[k] = (UnityEngine.Object[])typed;
            }
            Perf.Add("scan/pieces", t0);
            // -1 marks that the game's list was not read and the counts came from a scene search.
            PieceCount = all != null ? all.Count : -1;
        }

        private static T[] Lookup<T>() where T : UnityEngine.Object
        {
            Type type = typeof(T);
            try
            {
                // Only these three types have a game list; any other type, or a failing read,
                // searches the scene.
                if (type == typeof(CraftingStation)) return (T[])(object)Clean(AllStations.Invoke());
                if (type == typeof(Vagon)) return (T[])(object)Clean(AllCarts.Invoke());
                if (type == typeof(ItemDrop)) return (T[])(object)Clean(AllDrops.Invoke());
            }
            catch (Exception ex)
            {
                VillagePlugin.Log.LogWarning("[scan] the game's list of " + type.Name + " can't be read (" + ex.Message + "); searching the scene.");
            }
            return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        }

        // The game's lists can still hold destroyed objects.
        private static T[] Clean<T>(List<T> list) where T : UnityEngine.Object
        {
            if (list == null) return new T[0];
            var kept = new List<T>(list.Count);
            foreach (T x in list) if (x != null) kept.Add(x);
            return kept.ToArray();
        }

        public static void Invalidate<T>() where T : UnityEngine.Object
        {
            Cache.Remove(typeof(T));
            // Setting the stamp far in the past makes the next read rebuild the whole piece index.
            if (Array.IndexOf(PieceKinds, typeof(T)) >= 0) _pieceIndexAt = -100f;
        }
    }

    /// <summary>Which items a chest takes.</summary>
    public static class ChestFilter
    {
        /// <summary>The chest's ZDO key for what it takes: comma separated prefabs, or empty for everything.</summary>
        public const string KeyAccepts = "melvinex_accepts";

        /// <summary>A rule kept somewhere else; null falls back to the chest's own list.</summary>
        public static Func<Container, string, bool?> External;

        public static bool Accepts(Container c, string prefab)
        {
            if (c == null) return false;
            // An external rule that answers true or false overrides the chest's own list; null
            // defers to it.
            if (External != null)
            {
                bool? ext = External(c, prefab);
                if (ext != null) return (bool)ext;
            }
            ZNetView nv = Stations.ViewOf(c);
            // An invalid or missing view reads as an empty list, so the chest takes everything.
            string list = nv != null && nv.IsValid() ? nv.GetZDO().GetString(KeyAccepts, "") : "";
            // Entries are trimmed, so "Wood, Stone" matches Stone; the match is case-sensitive.
            return string.IsNullOrEmpty(list) || list.Split(',').Any(x => x.Trim() == prefab);
        }
    }
}
