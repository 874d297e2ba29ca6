/*
 * Discovers tree kinds from every prefab with a TreeBase and merges prefabs that share a key from
 * ForestRules.KindOf. Products are gathered from the tree's drops, its chain of logs and its
 * stump; a later pass links each kind to a sapling and its seed. Kinds builds once the scene and
 * ObjectDB exist, and AllProducts is refilled as a side effect of that build, so it stays empty
 * until then. Woodcutters use the axe picker and ScanOf, which sorts colliders around a zone into
 * trees, logs, stumps, saplings and loose products, caching each zone's result for three seconds.
 * KindsIn counts the scanned trees by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;
using UnityEngine;

namespace MELVINEX.Village.Forestry
{
internal static class Trees
{
    /// <summary>
    /// One tree kind merged over all prefabs with the same key; Tier keeps the highest minimum tool
    /// tier among them.
    /// </summary>
    internal class Kind
    {
        public string Key, Name;
        public int Tier;
        public GameObject Sapling;
        public readonly HashSet<string> Products = new HashSet<string>();
        public string Seed = "";
        /// <summary>
        /// Stays 2 until a sapling is found, then takes the plant's grow radius, floored at 0.5.
        /// </summary>
        public float GrowRadius = 2f;
    }
    /// <summary>
    /// Until both instances exist, callers get a new empty dictionary and nothing is cached.
    /// </summary>
    public static Dictionary<string, Kind> Kinds
    {get{if (_kinds == null && ZNetScene.instance != null && ObjectDB.instance != null) _kinds = Build(); return _kinds ?? new Dictionary<string, Kind>();}}
    private static Dictionary<string, Kind> _kinds;

    /// <summary>
    /// A kind with no sapling, or a sapling without a Plant, never grows; Biome.None on the plant
    /// means any biome, otherwise the position's biome flags must overlap the plant's mask.
    /// </summary>
    public static bool GrowsAt(Kind k, Vector3 at)
    {
        Plant p = k != null && k.Sapling != null? k.Sapling.GetComponent<Plant>() : null;
        return p != null && (p.m_biome == Heightmap.Biome.None || (Farming.Crops.Biome(at) & p.m_biome) != 0);
    }
    /// <summary>
    /// A null or unknown key gives null rather than an exception.
    /// </summary>
    public static Kind Of(string key) { return key != null && Kinds.TryGetValue(key, out var k) ? k : null; }
    public static Kind Of(GameObject tree) { return tree != null? Of(Core.ForestRules.KindOf(Utils.GetPrefabName(tree))) : null; }

    /// <summary>Adds the names of every item a drop table can drop.</summary>
    private static void AddDrops(DropTable t, HashSet<string> into)
    {
        if (t?.m_drops == null) return;
        // Drop entries without an item are skipped.
        foreach (var d in t.m_drops) if (d.m_item) into.Add(d.m_item.name);
    }
    private static void AddLog(GameObject log, HashSet<string> into, int depth)
    {
        // The depth cap of five log levels stops the recursion even if a sub-log chain points back
        // to itself.
        if (log == null || depth > 4) return;
        TreeLog tl = log.GetComponent<TreeLog>();
        if (tl == null) return;
        AddDrops(tl.m_dropWhenDestroyed, into);
        AddLog(tl.m_subLogPrefab, into, depth + 1);
    }

    private static Dictionary<string, Kind> Build()
    {
        Dictionary<string, Kind> kinds = new Dictionary<string, Kind>();
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            TreeBase tb = go != null? go.GetComponent<TreeBase>() : null;
            if (tb == null) continue;
            string key = Core.ForestRules.KindOf(go.name);
            if (key.Length == 0) continue;
            // The first prefab with a key creates its Kind; later ones only raise the tier and add
            // products.
            if (!kinds.TryGetValue(key, out Kind k)) kinds[key] = k = new Kind {Key = key, Name = Core.ForestRules.Name(key)};
            k.Tier = Mathf.Max(k.Tier, tb.m_minToolTier);
            AddDrops(tb.m_dropWhenDestroyed, k.Products);
            AddLog(tb.m_logPrefab, k.Products, 0);
            if (tb.m_stubPrefab != null)
            {   // the stump is what's left behind: chop it.
                DropOnDestroyed st = tb.m_stubPrefab.GetComponent<DropOnDestroyed>();
                if (st != null) AddDrops(st.m_dropWhenDestroyed, k.Products);
            }
        }
        // Saplings: a Plant whose grown form is one of the kinds above; the piece that planted it
        // supplies the seed.
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            Plant pl = go != null? go.GetComponent<Plant>() : null;
            if (pl == null || pl.m_grownPrefabs == null) continue;
            foreach (var grown in pl.m_grownPrefabs)
            {
                Kind k = grown != null && kinds.TryGetValue(Core.ForestRules.KindOf(grown.name), out Kind kk) ? kk : null;
                // The first sapling found for a kind wins; later plants growing into the same kind
                // are ignored.
                if (k == null || k.Sapling != null) continue;
                // The seed is the first planting requirement that names an item; plants without a
                // Piece or such a requirement are skipped.
                Piece.Requirement seedReq = go.GetComponent<Piece>()?.m_resources?.FirstOrDefault(r => r != null && r.m_resItem != null);
                if (seedReq == null) continue;
                k.Sapling = go;
                k.Seed = seedReq.m_resItem.name;
                k.GrowRadius = Mathf.Max(0.5f, pl.m_growRadius);
                k.Products.Add(k.Seed);       // and the seed it grows from
            }
        }
        // Cleared and refilled from every kind on each build, so loose-drop matching in ScanOf
        // reflects the latest discovery.
        AllProducts.Clear();
        foreach (var k in kinds.Values) AllProducts.UnionWith(k.Products);
        VillagePlugin.Log.LogInfo("Tree kinds found: " + string.Join(", ", kinds.Values.Select(k =>
            $"{k.Key} (tier {k.Tier}{(k.Sapling != null? ", sapling " + k.Sapling.name : "")}: {string.Join("/", k.Products.ToArray())})").ToArray()) + ".");
        return kinds;
    }

    // ---- the woodcutter's tools ----
    public static bool IsAxe(ItemDrop.ItemData i)
    { return i != null && i.m_shared.m_skillType == Skills.SkillType.Axes && i.m_shared.m_damages.m_chop > 0f; }
    /// <summary>
    /// A tool that doesn't wear out is always usable; otherwise it needs durability above 0.5. The
    /// item is not null-checked, and BestAxe only passes items that passed IsAxe.
    /// </summary>
    public static bool Usable(ItemDrop.ItemData i) { return !i.m_shared.m_useDurability || i.m_durability > 0.5f; }
    public static ItemDrop.ItemData BestAxe(Inventory inv)
    {
        if (inv == null) return null;
        // Higher tool tier wins first; between equal tiers, the higher chop damage wins.
        return inv.GetAllItems().Where(i => IsAxe(i) && Usable(i)).OrderByDescending(i => i.m_shared.m_toolTier).ThenByDescending(i => i.GetDamage().m_chop).FirstOrDefault();
    }
    public static string KindOfSapling(GameObject sapling)
    {
        string name = Utils.GetPrefabName(sapling);
        // Matches the plant's prefab name against each kind's sapling prefab name; no match gives
        // "".
        Kind k = Kinds.Values.FirstOrDefault(x => x.Sapling != null && x.Sapling.name == name);
        return k != null ? k.Key : "";
    }

    // ---- the woodcutters' zone scans (cached for a few seconds) ----
    public const float Spill = 10f;
    internal class Scan
    {
        public float At;
        public readonly List<TreeBase> Trees = new List<TreeBase>();
        public readonly List<TreeLog> Logs = new List<TreeLog>();
        public readonly List<Destructible> Stumps = new List<Destructible>();
        public readonly List<ItemDrop> Drops = new List<ItemDrop>();
        public readonly List<Plant> Saplings = new List<Plant>();
    }
    /// <summary>
    /// Filled only by Build.
    /// </summary>
    public static readonly HashSet<string> AllProducts = new HashSet<string>();   // every reusable drop, any kind
    /// <summary>
    /// Entries are replaced on rescan or removed by Invalidate; nothing else clears them.
    /// </summary>
    private static readonly Dictionary<Farming.FieldMarker, Scan> Scans = new Dictionary<Farming.FieldMarker, Scan>();

    public static Scan ScanOf(Farming.FieldMarker zone)
    {
        // A zone's scan is reused while it is under three seconds old.
        if (Scans.TryGetValue(zone, out Scan s) && Time.time - s.At < 3f) return s;
        s = new Scan {At = Time.time};
        // The scan is stored before it is filled, so with no known kinds an empty scan is cached
        // for three seconds.
        Scans[zone] = s;
        HashSet<Object> seen = new HashSet<Object>();
        Vector3 c = zone.Position;
        float r = zone.Radius;
        if (Kinds.Count == 0) return s;
        // The sphere reaches Spill beyond the zone, but trees and saplings must lie within the
        // radius horizontally and stumps within radius plus 2; logs and loose drops count anywhere
        // in the sphere.
        foreach (Collider col in Physics.OverlapSphere(c, r + Spill))
        {
            if (col == null) continue;
            Vector3 p = col.transform.position;
            float d = Core.VillageRules.DistanceXZ(p.x, p.z, c.x, c.z);

            TreeBase tree = col.GetComponentInParent<TreeBase>();
            // Each collider is classed by the first match in the order tree, log, stump, plant,
            // drop; seen stops an object with several colliders being listed twice.
            if (tree != null) { if (d <= r && seen.Add(tree)) s.Trees.Add(tree); continue; }

            TreeLog log = col.GetComponentInParent<TreeLog>();
            if (log != null) { if (seen.Add(log)) s.Logs.Add(log); continue; }

            Destructible stub = col.GetComponentInParent<Destructible>();
            // A stump is any Destructible whose prefab name contains "stub", ignoring case.
            if (stub != null && Utils.GetPrefabName(stub.gameObject).IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0)
            { if (d <= r + 2f && seen.Add(stub)) s.Stumps.Add(stub); continue; }

            Plant plant = col.GetComponentInParent<Plant>();
            if (plant != null) { if (d <= r && seen.Add(plant) && KindOfSapling(plant.gameObject).Length > 0) s.Saplings.Add(plant); continue; }

            // Tree products lying nearby that no one has gathered yet.
            ItemDrop it = col.GetComponentInParent<ItemDrop>();
            // Only items whose prefab name is a known tree product are collected.
            if (it != null && AllProducts.Contains(Utils.GetPrefabName(it.gameObject)) && seen.Add(it)) s.Drops.Add(it);
        }
        return s;
    }
    public static void Invalidate(Farming.FieldMarker zone)
    { if (zone != null) Scans.Remove(zone); }

    /// <summary>How many of each kind the zone holds (by tree count).</summary>
    public static Dictionary<string, int> KindsIn(Farming.FieldMarker zone)
    {
        Dictionary<string, int> counts = new Dictionary<string, int>();
        foreach (TreeBase t in ScanOf(zone).Trees)
        {
            if (t == null) continue;
            string key = Core.ForestRules.KindOf(Utils.GetPrefabName(t.gameObject));
            // Three trees of one key in the scan give that key a count of 3.
            counts[key] = (counts.TryGetValue(key, out int n) ? n : 0) + 1;
        }
        return counts;
    }
}
}
