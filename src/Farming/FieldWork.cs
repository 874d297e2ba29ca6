/*
 * Answers questions about a village's farm field from a cached scan of the physics objects inside
 * it. These include what is growing or ripe, which loose farm items lie there, and where something
 * could still be planted. Each scan is kept for two seconds per farm and discarded early if the
 * farm moves or is resized. Empty planting spots are worked out from a grid around the field and
 * cached inside the same scan, per crop. A Harmony transpiler lets Pickable.RPC_Pick run when
 * there is no local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;


namespace MELVINEX.Village.Farming
{
    internal static class FieldWork
    {
        /// <summary>
        /// One physics scan of a field, with the time, position and radius it was taken at, so
        /// later calls can tell whether it is stale. Spots holds EmptySpots results for the life of
        /// the scan.
        /// </summary>
        private class Snapshot
        {
            public float At;
            public Vector3 Pos;
            public float Radius;
            public List<Plant> Plants = new List<Plant>();
            public List<Pickable> Picks = new List<Pickable>();
            public List<ItemDrop> Loose = new List<ItemDrop>();
            public readonly Dictionary<string, List<Vector3>> Spots = new Dictionary<string, List<Vector3>>();
        }

        private static readonly Dictionary<Farm, Snapshot> Snaps = new Dictionary<Farm, Snapshot>();
        /// <summary>
        /// Seconds a scan is reused before Snap scans again.
        /// </summary>
        private const float CacheFor = 2f;
        /// <summary>
        /// 0 means not computed yet. EmptySpots fills it on first use.
        /// </summary>
        private static int _blockMask;

        public static List<Farm> Fields(MELVINEX.Village.Village.VillageBanner v)
            => v != null ? new[] { Farm.Of(v) }.Where(f => f != null).ToList() : new List<Farm>() ;

        public static List<FieldMarker> Forests(MELVINEX.Village.Village.VillageBanner v)
            => v != null ? FieldMarker.All.Where(f => f != null && f.IsValid && f.IsForest && f.Village == v).ToList() : new List<FieldMarker>();

        /// <summary>
        /// Forces the next Snap for this farm to scan again, dropping its cached spots as well.
        /// </summary>
        public static void Invalidate(Farm f)
        {
            if (f != null)
                Snaps.Remove(f);
        }

        private static Snapshot Snap(Farm f)
        {
            // Reused only while younger than CacheFor and while the farm has neither moved nor
            // changed radius.
            if (Snaps.TryGetValue(f, out var s) && Time.time - s.At < CacheFor
                && s.Pos == f.Position && s.Radius == f.Radius)
                return s;
            // The whole cache is dropped once it holds more than 64 farms, which bounds its size.
            if (Snaps.Count > 64)
                Snaps.Clear();

            s = new Snapshot { At = Time.time, Pos = f.Position, Radius = f.Radius };
            var plants = new HashSet<Plant>();
            var picks = new HashSet<Pickable>();
            var loose = new HashSet<ItemDrop>();
            // The sphere is half a unit wider than the field. Each find is then checked with
            // f.Contains.
            foreach (var c in Physics.OverlapSphere(f.Position, f.Radius + 0.5f))
            {
                if (c == null) continue;
                // Colliders often sit on child objects, hence the parent lookup. Each set's Add
                // lets an object with several colliders be tested only once.
                var p = c.GetComponentInParent<Plant>();
                // Only plants whose prefab is a known crop are kept.
                if (p != null && plants.Add(p) && f.Contains(p.transform.position) && Crops.ByKey(Utils.GetPrefabName(p.gameObject)) != null)
                    s.Plants.Add(p);
                var pk = c.GetComponentInParent<Pickable>();
                // Pickables and loose drops count only on cultivated ground inside the field.
                if (pk != null && picks.Add(pk) && f.Contains(pk.transform.position) && Cultivated(pk.transform.position))
                    s.Picks.Add(pk);
                var d = c.GetComponentInParent<ItemDrop>();
                if (d != null && loose.Add(d) && f.Contains(d.transform.position) && Cultivated(d.transform.position))
                    s.Loose.Add(d);
            }
            Snaps[f] = s;
            return s;
        }

        // Whether this harvest belongs to the field: a crop grown there, or the product of any crop that does not regrow.
        public static bool IsFieldCrop(Farm f, Pickable p)
        {
            // A null pickable or one without an item gives false.
            if (p == null || p.m_itemPrefab == null)
                return false;
            var item = p.m_itemPrefab.name;
            if (f.Crops.Contains(item))
                return true;
            // The product of any crop that does not regrow is accepted in any field, even if not
            // planted there.
            return Crops.All.Any(c => !c.Plan.Regrows && c.Plan.Product == item);
        }

        public static bool IsFarmItem(string prefab)
            => prefab == "Stone" || prefab == "Flint" || prefab == "Wood"
                || Crops.All.Any(c => c.Plan.Product == prefab || c.Plan.Seed == prefab);

        public static bool IsPicked(Pickable p)
        {
            var nv = p.GetComponent<ZNetView>();
            // A missing or invalid network view counts as picked, so callers skip the object.
            return nv == null || !nv.IsValid() || nv.GetZDO().GetBool(ZDOVars.s_picked);
        }

        public static bool Healthy(Plant p)
        {
            // If the status check throws, the plant is treated as healthy and still counted.
            try { return p.GetStatus() == Plant.Status.Healthy; }
            catch { return true; }
        }

        // What the fields hold: product name to total. Healthy plants count with their yield, ripe field crops with
        // their amount.
        public static Dictionary<string, int> Census(MELVINEX.Village.Village.VillageBanner v)
            => Census(Fields(v));

        /// <summary>
        /// The seen set spans every field, so an object found by two scans counts once. For
        /// example, two healthy plants with Yield 3 and one unpicked harvest with m_amount 0 of the
        /// same product give 3 + 3 + 1 = 7.
        /// </summary>
        private static Dictionary<string, int> Census(List<Farm> fields)
        {
            var had = new Dictionary<string, int>();
            var seen = new HashSet<UnityEngine.Object>();
            void Add(string product, int n)
            {
                had[product] = had.TryGetValue(product, out var c) ? c + n : n;
            }
            foreach (var f in fields)
            {
                var s = Snap(f);
                foreach (var p in s.Plants)
                    if (p != null && seen.Add(p) && Healthy(p))
                    {
                        var crop = Crops.ByKey(Utils.GetPrefabName(p.gameObject));
                        if (crop != null) Add(crop.Plan.Product, crop.Plan.Yield);
                    }
                foreach (var p in s.Picks)
                    if (p != null && seen.Add(p) && IsFieldCrop(f, p) && !IsPicked(p))
                        Add(p.m_itemPrefab.name, Mathf.Max(1, p.m_amount));
            }
            return had;
        }

        // How many plants are out there, per crop: healthy growing plants and ripe harvests still standing.
        public static Dictionary<string, int> PlantsPerCrop(MELVINEX.Village.Village.VillageBanner v)
        {
            // Counts objects, not yield: each healthy plant or ripe harvest adds 1 to its product.
            var n = new Dictionary<string, int>();
            var f = Farm.Of(v);
            if (f == null || !f.IsValid) return n;
            var s = Snap(f);
            foreach (var p in s.Plants)
                if (p != null && Healthy(p))
                {
                    var crop = Crops.ByKey(Utils.GetPrefabName(p.gameObject));
                    if (crop != null) n[crop.Plan.Product] = n.TryGetValue(crop.Plan.Product, out var c) ? c + 1 : 1;
                }
            foreach (var p in s.Picks)
                if (p != null && IsFieldCrop(f, p) && !IsPicked(p))
                {
                    var item = p.m_itemPrefab.name;
                    n[item] = n.TryGetValue(item, out var c) ? c + 1 : 1;
                }
            return n;
        }

        // The growing plants, the ripe pickables there, and the spots in the field where something could be planted.
        public static void Counts(MELVINEX.Village.Village.VillageBanner v, out int growing, out int ready, out int empty)
        {
            // All three stay 0 when the village has no valid farm.
            growing = ready = empty = 0;
            var f = Farm.Of(v);
            if (f == null || !f.IsValid) return;
            {
                var s = Snap(f);
                foreach (var p in s.Plants)
                    if (p != null && Healthy(p) && Crops.ByKey(Utils.GetPrefabName(p.gameObject)) != null) growing++;
                foreach (var p in s.Picks)
                    if (p != null && IsFieldCrop(f, p) && !IsPicked(p)) ready++;
            }
            // Counted for any crop (null), which caps the count at the default max of 999.
            empty = EmptySpots(f, null).Count;
        }

        // Harvests in the field, nearest first.
        public static List<Pickable> Ripe(MELVINEX.Village.Village.VillageBanner v, Vector3 from)
        {
            // Takes every unpicked pickable with an item in the scan, without the IsFieldCrop test
            // the counts use. Sorted by squared distance to `from`.
            var ripe = new List<Pickable>();
            foreach (var f in Fields(v))
                ripe.AddRange(Snap(f).Picks.Where(x => x != null && x.m_itemPrefab != null && !IsPicked(x) && !ripe.Contains(x)));
            return ripe.OrderBy(p => (p.transform.position - from).sqrMagnitude).ToList();
        }

        public static List<ItemDrop> Loose(MELVINEX.Village.Village.VillageBanner v, Vector3 from)
        {
            // Only drops with a valid network view and a farm item prefab, nearest first.
            var drops = new List<ItemDrop>();
            foreach (var f in Fields(v))
                foreach (var d in Snap(f).Loose)
                    if (d != null && !drops.Contains(d))
                    {
                        var nv = d.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid() && IsFarmItem(Utils.GetPrefabName(d.gameObject)))
                            drops.Add(d);
                    }
            return drops.OrderBy(d => (d.transform.position - from).sqrMagnitude).ToList();
        }

        // The spacing plants go in at: the widest growth radius planted there, so the trees get room to grow.
        public static float Spacing(Farm f)
        {
            // Starts at 0.5. Crops match by product, or by the seed of a non-regrowing crop with
            // that product. FieldGrid.Spacing turns the largest radius into the grid step.
            var r = 0.5f;
            foreach (var name in f.Crops)
                foreach (var c in Crops.All.Where(c => c.Plan.Product == name || c.Plan.Product == SeedOf(name)))
                    r = Mathf.Max(r, c.GrowRadius);
            return FieldGrid.Spacing(r);
        }

        private static string SeedOf(string product)
            => Crops.All.FirstOrDefault(c => c.Plan.Product == product && !c.Plan.Regrows)?.Plan.Seed ?? "";

        // Where planting is not worth trying: around every grown plant and every ripe pickable, clear of the block
        // radius so a plant does not stunt the next one.
        private static List<Vector4> Taken(Snapshot s, float spacing)
            => s.Plants.Where(p => p != null).Select(p => new Vector4(p.transform.position.x, 0f, p.transform.position.z, Mathf.Max(spacing, p.m_growRadius + 0.25f)))
                .Concat(s.Picks.Where(p => p != null).Select(p => new Vector4(p.transform.position.x, 0f, p.transform.position.z, spacing)))
                .ToList();

        private static bool IsTaken(List<Vector4> taken, Vector3 p)
            => taken.Any(t => VillageRules.DistanceXZ(t.x, t.z, p.x, p.z) < t.w * 0.97f);

        // The spots in the field where `crop` would go. null means any of them, as when counting what the field holds.
        public static List<Vector3> EmptySpots(Farm f, Crops.Info crop, int max = 999)
        {
            if (f == null || !f.IsValid) return new List<Vector3>();
            var s = Snap(f);
            // Cache key per crop plan, with one shared key for "any crop".
            var key = "e:" + (crop != null ? crop.Plan.Key : "");
            if (!s.Spots.TryGetValue(key, out var spots))
            {
                spots = new List<Vector3>();
                if (_blockMask == 0)
                    _blockMask = LayerMask.GetMask("Default", "static_solid", "piece");
                var spacing = Spacing(f);
                var taken = Taken(s, spacing);

                // Offsets come as x, z pairs around the field centre.
                foreach (var offset in FieldGrid.Spots(f.Radius, spacing))
                {
                    var sp = f.Position + new Vector3(offset[0], 0f, offset[1]);
                    if (!Cultivated(sp)) continue;
                    // The height is set to the ground before the later checks, which test at that
                    // point.
                    if (ZoneSystem.instance != null) sp.y = ZoneSystem.instance.GetGroundHeight(sp);
                    if (IsTaken(taken, sp)) continue;
                    // With a crop, the spot must suit that crop. Without one, it only has to still
                    // be cultivated at ground height.
                    if (crop != null ? !Crops.GrowsAt(crop, sp) : !Cultivated(sp))
                        continue;
                    if (Blocked(sp)) continue;
                    spots.Add(sp);
                }
                s.Spots[key] = spots;
            }
            // Take and ToList hand out a copy, so callers can't change the cached list.
            return spots.Take(max).ToList();
        }

        public static bool Cultivated(Vector3 p)
        {
            var hm = Heightmap.FindHeightmap(p);
            return hm != null && hm.IsCultivated(p);
        }

        private static bool Blocked(Vector3 p)
        {
            // A thin capsule from 0.3 to 1.2 above the spot. Triggers, characters and field
            // markers do not block; any other collider on the mask does.
            foreach (var c in Physics.OverlapCapsule(p + Vector3.up * 0.3f, p + Vector3.up * 1.2f, 0.2f, _blockMask))
                if (c != null && !c.isTrigger && c.GetComponentInParent<Character>() == null && c.GetComponentInParent<FieldMarker>() == null)
                    return true;
            return false;
        }
    }

    // Pickable.RPC_Pick asks Player.m_localPlayer for its id, and on a server with no local player there is none to
    // ask. The call goes through a null-safe method instead, which gives ZDOID.None when there is no player.
    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    internal static class PickWithoutPlayer
    {
        public static ZDOID LocalPlayerId()
        {
            var p = Player.m_localPlayer;
            // Gives ZDOID.None instead of failing when there is no local player.
            return p != null ? p.GetZDOID() : ZDOID.None;
        }

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var list = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            var localPlayer = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
            var getZdoId = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));
            var ours = AccessTools.Method(typeof(PickWithoutPlayer), nameof(LocalPlayerId));
            int n = 0;
            // Looks for a load of Player.m_localPlayer directly followed by a call to GetZDOID.
            // Stopping one short keeps i + 1 in range.
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (list[i].opcode != System.Reflection.Emit.OpCodes.Ldsfld || !Equals(list[i].operand, localPlayer))
                    continue;
                var next = list[i + 1];
                if (next.opcode != System.Reflection.Emit.OpCodes.Callvirt && next.opcode != System.Reflection.Emit.OpCodes.Call)
                    continue;
                if (!Equals(next.operand, getZdoId))
                    continue;
                // The field load becomes the static call, and the instance call goes.
                list[i].opcode = System.Reflection.Emit.OpCodes.Call;
                list[i].operand = ours;
                next.opcode = System.Reflection.Emit.OpCodes.Nop;
                next.operand = null;
                n++;
            }
            // With nothing replaced, the method is returned unchanged and a warning is logged.
            if (n == 0)
                VillagePlugin.Log.LogWarning("Pickable.RPC_Pick no longer looks as expected. Villagers can't harvest on a server with no player near.");
            return list;
        }
    }
}
