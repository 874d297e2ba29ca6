/*
 * Builds, on first demand, a cached list of farmable crops by scanning every ObjectDB item whose
 * piece table belongs to a cultivator. During the same scan it takes the cultivate-painting
 * terrain op with the smallest paint radius and clones it into a shrunk, inactive brush. The list
 * is cached only once ZNetScene and ObjectDB have items, so early calls get a fresh empty list and
 * a later call builds it. The query helpers then filter that list by product, biome, stock at hand
 * and ground state. A Harmony postfix on ObjectDB.TryGetTerrainOp answers the clone's name hash,
 * so terrain ops keyed by BrushHash resolve although the clone sits in no piece table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Farming
{
    // The farming crops of this instance, read off the loaded prefabs rather than
    // off a list. A crop is a piece of a cultivator's piece table whose plant grows
    // into a Pickable, or which is a Pickable itself. The same tables are scanned
    // for the cultivate terrain brush, which is copied into a smaller one for farmers.
    internal static class Crops
    {
        /// <summary>
        /// One crop entry: Plan is what the rest of the farming code keys on, Cost lists every
        /// resource with amounts floored at 1, and GrowRadius comes from the plant's grow radius
        /// or, for a picked piece, its space requirement.
        /// </summary>
        public class Info
        {
            public GameObject Prefab;
            public Piece Piece;
            public bool NeedsCultivated;
            public Heightmap.Biome Biomes;
            public FarmPlan.Crop Plan = new FarmPlan.Crop();
            public float GrowRadius = 0.5f;
            public List<KeyValuePair<string, int>> Cost = new List<KeyValuePair<string, int>>();
        }

        /// <summary>
        /// Stays null until a build succeeds; nothing in this class resets it, so prefabs
        /// registered after the first build are not picked up.
        /// </summary>
        static List<Info> _all;
        /// <summary>
        /// Inactive parent for the cloned brushes, kept across scene loads.
        /// </summary>
        static GameObject _holder;
        public static List<Info> All
        {
            get
            {
                if (_all == null)
                {
                    if (ZNetScene.instance == null || ObjectDB.instance == null ||
                        ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
                        return new List<Info>(); // not ready - don't cache the empty list
                    _all = Build();
                }
                return _all;
            }
        }

        /// <summary>
        /// A new list on every call, but the Plan objects are the cached ones, so changing them
        /// changes the crop list itself.
        /// </summary>
        public static List<FarmPlan.Crop> Plans { get { return All.Select(i => i.Plan).ToList(); } }

        /// <summary>
        /// Null when no crop has this key, or while the list can't be built yet.
        /// </summary>
        public static Info ByKey(string key) { return All.FirstOrDefault(i => i.Plan.Key == key); }

        // Distinct yields of the crops that don't regrow.
        public static List<string> Products { get { return All.Where(i => !i.Plan.Regrows).Select(i => i.Plan.Product).Distinct().ToList(); } }

        // --- the Cultivator's terrain brush --------------------------------------

        public static GameObject CultivateOp { get; private set; }
        /// <summary>
        /// Keeps this default of 1 until a brush is made; after that it is never below 0.5.
        /// </summary>
        public static float CultivateRadius { get; private set; } = 1f;

        // Stable hash of the farmer brush's name, the key ObjectDB looks terrain ops up by.
        public static int BrushHash { get; private set; }

        /// <summary>
        /// Unshrunk paint radius of the op copied so far; it starts at MaxValue so the first
        /// cultivate op always wins, and a later one replaces it only with a smaller radius.
        /// </summary>
        static float _brushSource = float.MaxValue;

        // Copies the cultivate brush into a disabled holder, shrunk to a field cell.
        static void MakeBrush(GameObject pg, TerrainOp op)
        {
            var s = op.m_settings;
            VillagePlugin.Log.LogInfo(string.Format(
                "Cultivate brush {0}: paint {1} ({2}, strength {3}), level {4}/{5}, raise {6}/{7}, smooth {8}/{9}.",
                pg.name, s.m_paintRadius, s.m_paintType, s.m_paintStrength,
                s.m_level, s.m_levelRadius, s.m_raise, s.m_raiseRadius, s.m_smooth, s.m_smoothRadius));
            if (_holder == null)
            {
                _holder = new GameObject("MELVINEX_FarmerBrushes");
                _holder.SetActive(false); // a disabled prefab is never paired or applied
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // Only a clone under the holder is destroyed, never a prefab from a piece table.
            if (CultivateOp != null && CultivateOp.transform.parent == _holder.transform)
                UnityEngine.Object.Destroy(CultivateOp); // replaced by a tighter one
            var b = UnityEngine.Object.Instantiate(pg, _holder.transform);
            b.name = pg.name + "_farmer";
            var t = b.GetComponent<TerrainOp>();
            // Example: a paint radius of 3 gives shrink 0.5, so paint becomes 1.5 and the level,
            // raise and smooth radii are halved too; a radius of 1.2 is kept as is.
            float shrink = s.m_paintRadius > 1.5f ? 1.5f / s.m_paintRadius : 1f;
            t.m_settings.m_paintRadius *= shrink; // the crop has to play inside a field cell
            t.m_settings.m_levelRadius *= shrink;
            t.m_settings.m_raiseRadius *= shrink;
            t.m_settings.m_smoothRadius *= shrink;
            foreach (Transform child in b.transform)
                child.gameObject.SetActive(false); // markers, effects
            CultivateOp = b;
            // Hashed from the clone's "_farmer" name, so it never matches the source op's hash and
            // the lookup patch can tell them apart.
            BrushHash = StringExtensionMethods.GetStableHashCode(b.name);
            _brushSource = s.m_paintRadius;
            CultivateRadius = Mathf.Max(0.5f, t.m_settings.m_paintRadius);
        }

        static List<Info> Build()
        {
            var all = new List<Info>();
            // A set, so a table shared by several cultivators is scanned once.
            var tables = new HashSet<PieceTable>();
            if (ObjectDB.instance == null) return all; // not ready - don't cache
            foreach (var e in ObjectDB.instance.m_items)
            {
                var item = e != null ? e.GetComponent<ItemDrop>() : null;
                var pt = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
                if (pt != null && IsCultivator(item.m_itemData)) tables.Add(pt);
            }

            foreach (var table in tables)
                foreach (var pg in table.m_pieces)
                {
                    // The same prefab in two tables is listed only once.
                    if (pg == null || all.Any(x => x.Prefab == pg)) continue;
                    var top = pg.GetComponent<TerrainOp>();
                    // A clearing op that paints cultivated ground is treated as the brush, not as
                    // a crop.
                    if (top != null && top.m_settings.m_paintCleared &&
                        top.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate)
                    {
                        if (CultivateOp == null || top.m_settings.m_paintRadius < _brushSource) MakeBrush(pg, top);
                        continue;
                    }
                    var piece = pg.GetComponent<Piece>();
                    if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0 ||
                        piece.m_resources[0].m_resItem == null) continue;
                    var c = new Info();
                    c.Prefab = pg;
                    c.Piece = piece;
                    c.NeedsCultivated = piece.m_cultivatedGroundOnly;
                    c.Biomes = piece.m_onlyInBiome;
                    c.Plan.Key = pg.name;
                    // The first resource is the seed; the full Cost list is built below.
                    c.Plan.Seed = piece.m_resources[0].m_resItem.name;
                    foreach (var req in piece.m_resources)
                        if (req != null && req.m_resItem != null)
                            c.Cost.Add(new KeyValuePair<string, int>(req.m_resItem.name,
                                Mathf.Max(1, req.m_amount)));

                    var plant = pg.GetComponent<Plant>();
                    var pick = pg.GetComponent<Pickable>();

                    // Only the first grown variant is read; if it has no pickable item the piece
                    // is dropped.
                    if (plant != null && plant.m_grownPrefabs != null && plant.m_grownPrefabs.Length > 0)
                    {
                        // picking the grown plant gives the product
                        var grown = plant.m_grownPrefabs[0] != null ? plant.m_grownPrefabs[0].GetComponent<Pickable>() : null;
                        if (grown == null || grown.m_itemPrefab == null) continue;
                        c.Plan.Product = grown.m_itemPrefab.name;
                        c.Plan.Yield = Mathf.Max(1, grown.m_amount);
                        // A positive respawn time marks a crop that is picked again rather than
                        // replanted.
                        c.Plan.Regrows = grown.m_respawnTimeMinutes > 0f;
                        c.GrowRadius = plant.m_growRadius;
                        // The plant's own biome overrides the piece's only when it is set.
                        if (plant.m_biome != Heightmap.Biome.None) c.Biomes = plant.m_biome;
                        c.NeedsCultivated |= plant.m_needCultivatedGround;
                    }
                    else if (pick != null && pick.m_itemPrefab != null)
                    {
                        c.Plan.Product = pick.m_itemPrefab.name; // the piece itself is picked
                        c.Plan.Yield = Mathf.Max(1, pick.m_amount);
                        // A piece that is itself picked counts as regrowing, so For and Products
                        // leave it out.
                        c.Plan.Regrows = true;
                        c.GrowRadius = Mathf.Max(0.5f, piece.m_spaceRequirement);
                    }
                    else continue;

                    all.Add(c);
                }

            VillagePlugin.Log.LogInfo(CultivateOp != null
                ? string.Format("Farmer brush: {0}, radius {1:0.0} m.", CultivateOp.name, CultivateRadius)
                : "No cultivate brush found: farmers can't cultivate grass.");
            VillagePlugin.Log.LogInfo("Farm crops found: " + string.Join(", ", all.Select(i =>
                string.Format("{0} ({1} -> {2} {3}{4})", i.Plan.Key, i.Plan.Seed, i.Plan.Yield,
                    i.Plan.Product, i.Plan.Regrows ? ", regrows" : "")).ToArray()) + ".");
            return all;
        }

        // A crop whose product is the seed of another crop: the rules decide which
        // side of that pair is the seed side.
        public static bool IsSeedCrop(Info c)
        {
            // Regrowing crops and crops that yield their own seed are never the seed side.
            if (c == null || c.Plan.Regrows || c.Plan.Seed == c.Plan.Product) return false;
            // Looks for a non-regrowing crop planted from this crop's product. Example: crop A
            // yields X and crop B is planted from X and yields Y; SeedCropRules then weighs X
            // against Y by yield and by whether each is food.
            var food = All.FirstOrDefault(m => m.Plan.Seed == c.Plan.Product &&
                m.Plan.Product != c.Plan.Product && !m.Plan.Regrows);
            return food != null && SeedCropRules.IsSeedSide(c.Plan.Product, c.Plan.Yield,
                Food.Foods.IsFood(Food.Foods.DataOf(c.Plan.Product)), food.Plan.Product, food.Plan.Yield,
                Food.Foods.IsFood(Food.Foods.DataOf(food.Plan.Product)));
        }

        // Which crop makes this item here: among several, the one whose cost is at
        // hand first, then one not planted from the item itself, then saplings,
        // then the cheapest recipe.
        public static Info For(string product, Vector3 at, Func<string, int> have = null)
        {
            var biome = Biome(at);
            // A crop with no biome limit, or a spot whose biome is unknown, passes the biome test.
            var found = All.Where(c => c.Plan.Product == product && !c.Plan.Regrows &&
                (c.Biomes == Heightmap.Biome.None || biome == Heightmap.Biome.None ||
                 (c.Biomes & biome) != 0)).ToList();
            // Order: crops whose whole cost is in stock (or, with no cost, whose seed is), then
            // those not planted from the product itself, then sapling prefabs, then the fewest
            // cost entries. Without a have function the first key is false for all and has no
            // effect.
            return found.Count <= 1 ? found.FirstOrDefault() : found.OrderByDescending(i => have != null && (i.Cost.Count > 0
                ? i.Cost.All(c => have(c.Key) >= c.Value) : have(i.Plan.Seed) > 0)).ThenByDescending(i =>
                SeedOf(i) != product).ThenByDescending(i =>
                i.Prefab != null && i.Prefab.name.StartsWith("sapling_")).ThenBy(i => i.Cost.Count).First();
        }

        // The item a crop is planted from: its first cost, else its seed.
        internal static string SeedOf(Info i) { return i.Cost.Count > 0 ? i.Cost[0].Key : i.Plan.Seed; }

        public static bool IsCultivator(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // the tool's name first, then any table holding a plant
            if (item.m_shared.m_name == "$item_cultivator") return true;
            var t = item.m_shared.m_buildPieces;
            // Otherwise any piece table containing a Plant counts.
            return t != null && t.m_pieces.Any(p => p != null && p.GetComponent<Plant>() != null);
        }

        // Biome of a spot.
        public static Heightmap.Biome Biome(Vector3 p)
        {
            var h = Heightmap.FindHeightmap(p);
            // None when no heightmap is loaded at the spot.
            return h != null ? h.GetBiome(p) : Heightmap.Biome.None;
        }

        public static bool IsGrass(Vector3 p)
        {
            var h = Heightmap.FindHeightmap(p);
            if (h == null) return false;
            var d = h.GetPaintMask(p);
            // Without ZoneSystem the point's own height and a fixed water level are used.
            float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
            float w = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Passes the paint mask's red, green and blue channels and the biome as an int.
            return FieldGround.IsGrass(d.r, d.g, d.b, (int)h.GetBiome(p), g, w);
        }

        // Could this crop grow HERE: right biome, cultivated ground where it needs it.
        public static bool GrowsAt(Info c, Vector3 p)
        {
            // Unlike For, an unknown biome here fails a crop that has biome limits, since the
            // bitwise and is zero.
            if (c.Biomes != Heightmap.Biome.None && (Biome(p) & c.Biomes) == Heightmap.Biome.None) return false;
            if (c.NeedsCultivated)
            {
                var th = Heightmap.FindHeightmap(p);
                // With no heightmap at the spot, a crop that needs cultivated ground fails.
                if (th == null || !th.IsCultivated(p)) return false;
            }
            return true;
        }
    }

    // ObjectDB resolves a terrain op from its name hash; the farmer brush is in no
    // table, so it is answered here.
    [HarmonyPatch(typeof(ObjectDB), "TryGetTerrainOp", new Type[] { typeof(int), typeof(TerrainOp) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out })]
    internal static class FarmerBrushLookup
    {
        // Runs after the normal lookup and only steps in when that failed for a non-zero hash.
        static void Postfix(int hash, ref TerrainOp prefab, ref bool __result)
        {
            if (__result || hash == 0) return;
            // When no brush exists yet, reading Crops.All may build the list and create the brush;
            // the lookup stops only if that yields nothing.
            if (Crops.BrushHash == 0 && Crops.All.Count == 0) return;
            if (hash != Crops.BrushHash || Crops.CultivateOp == null) return;
            prefab = Crops.CultivateOp.GetComponent<TerrainOp>();
            __result = prefab != null;
        }
    }
}
