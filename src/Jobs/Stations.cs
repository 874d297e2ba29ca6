using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Gui;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Jobs;

/// <summary> Industry's basics: pieces that refine ore and the orders that drive them, read from game data. </summary>
internal static class Stations
{
    /// <summary> Every smelter that has woken up, registered from its Awake. </summary>
    public static readonly List<Smelter> All = new();

    // Legacy orders: the one-order reads stay alive so older worlds keep their intent.
    public const string KeyMode = "txcv_order";
    public const string KeyTarget = "txcv_ordern";
    public const string KeyItem = "txcv_orderitem";
    public const string KeyMade = "txcv_made";
    public const string KeyOrders = "txcv_orders";
    public const string RpcOrder = "TXCV_Order";
    public const string RpcMade = "TXCV_Made";
    public const string RpcSet = "TXCV_OrderSet";
    public const string RpcMove = "TXCV_OrderMove";

    public static ZDO Zdo(Smelter s)
    {
        ZNetView nv = s ? s.GetComponent<ZNetView>() : null;
        return nv && nv.IsValid() ? nv.GetZDO() : null;
    }

    public static void RequestMove(Smelter s, string output, int delta)
    {
        ZNetView nv = s.GetComponent<ZNetView>();
        if (nv && nv.IsValid()) nv.InvokeRPC(RpcMove, output ?? "", delta);
    }

    /// <summary> The station's queue, in saved order. Reads through the legacy single order when the
    /// new key is absent, so no world re-saves anything by merely loading. </summary>
    public static List<StationOrder> Orders(Smelter s)
    {
        ZDO z = Zdo(s);
        if (z == null) return new List<StationOrder>();
        string encoded = z.GetString(KeyOrders, "");
        // A saved queue always wins; the legacy keys are read only while the queue key is still
        // empty.
        if (encoded.Length > 0) return StationOrderList.Decode(encoded);

        // No queue saved yet: read the legacy single order.
        List<StationOrder> list = new();
        OrderMode mode = (OrderMode)z.GetInt(KeyMode, (int)OrderMode.Off);
        if (mode != OrderMode.Off)
        {
            string item = z.GetString(KeyItem, "");
            // A legacy order with no item falls back to the station's first output; if the station
            // has no outputs, the order is dropped.
            if (item.Length == 0) item = Outputs(s).FirstOrDefault() ?? "";
            if (item.Length > 0)
                list.Add(new StationOrder { Mode = mode, Target = z.GetInt(KeyTarget, 20), Output = item, Made = z.GetInt(KeyMade, 0) });
        }
        return list;
    }

    public static bool HasOrders(Smelter s) => Orders(s).Count > 0;

    private static void SaveOrders(ZDO z, List<StationOrder> list)
    {
        z.Set(KeyOrders, StationOrderList.Encode(list));
        // Writing the queue also turns the legacy mode off, so a later read with an empty queue
        // key cannot bring an old single order back.
        z.Set(KeyMode, (int)OrderMode.Off);   // one lever now; the legacy value can only be stale
    }

    /// <summary> Units of an input currently waiting inside the station, including the one roasting. </summary>
    public static int QueuedOf(Smelter s, string input)
    {
        ZDO z = Zdo(s);
        if (z == null) return 0;
        int n = z.GetInt(ZDOVars.s_queued);
        int count = 0;
        // Each queued slot is stored under "item" plus its index, so matching slots 0 to n-1
        // counts how many units of this input wait.
        for (int i = 0; i < n; i++) if (z.GetString("item" + i) == input) count++;
        return count;
    }

    // ---------- Reading the conversion table ----------

    public static List<string> Outputs(Smelter s)
        => s.m_conversion.Where(c => c.m_to).Select(c => c.m_to.name).Distinct().ToList();

    public static string InputFor(Smelter s, string output)
        => s.m_conversion.Where(c => c.m_to && c.m_to.name == output && c.m_from)
                         .Select(c => c.m_from.name).FirstOrDefault() ?? "";

    public static bool IsOutput(Smelter s, string prefab) => s.m_conversion.Any(c => c.m_to && c.m_to.name == prefab);
    public static bool IsInput(Smelter s, string prefab) => s.m_conversion.Any(c => c.m_from && c.m_from.name == prefab);
    public static string FuelName(Smelter s) => s.m_fuelItem ? s.m_fuelItem.name : "";

    // ---------- Live state, from the ZDO ----------

    public static int Queued(Smelter s) => Zdo(s)?.GetInt(ZDOVars.s_queued) ?? 0;
    public static float Fuel(Smelter s) => Zdo(s)?.GetFloat(ZDOVars.s_fuel) ?? 0f;

    /// <summary> True while a spawn is waiting and it is ours: the waiting name matches either the
    /// input or the output prefab. </summary>
    public static bool WaitingIs(Smelter s, string input, string output)
    {
        string w = Zdo(s)?.GetString(ZDOVars.s_spawnOre) ?? "";
        // An empty waiting name means nothing is waiting, so it never matches.
        return w.Length > 0 && (w == input || w == output);
    }

    public static int Waiting(Smelter s) => Zdo(s)?.GetInt(ZDOVars.s_spawnAmount) ?? 0;

    public static string Name(Smelter s) => Localization.instance != null ? Localization.instance.Localize(s.m_name) : s.m_name;

    public static string ItemName(string prefab)
    {
        GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
        ItemDrop d = go ? go.GetComponent<ItemDrop>() : null;
        return d != null && Localization.instance != null
            ? Localization.instance.Localize(d.m_itemData.m_shared.m_name)
            : prefab;
    }

    // ---------- Scanning ----------

    public static IEnumerable<Smelter> In(VillageBanner v) =>
        All.Where(s => s && Zdo(s) != null && VillageRules.DistanceXZ(s.transform.position.x, s.transform.position.z, v.Position.x, v.Position.z) <= v.Radius);

    /// <summary> Output items lying beside the station's output point. </summary>
    public static List<ItemDrop> Spilled(Smelter s, float radius = 2.5f)
    {
        Vector3 p = s.m_outputPoint ? s.m_outputPoint.position : s.transform.position;
        List<ItemDrop> found = new();
        foreach (Collider c in Physics.OverlapSphere(p, radius))
        {
            ItemDrop d = c ? c.GetComponentInParent<ItemDrop>() : null;
            // Several colliders of one drop are reported once.
            if (d == null || found.Contains(d)) continue;
            if (!IsOutput(s, Utils.GetPrefabName(d.gameObject))) continue;
            found.Add(d);
        }
        return found;
    }

    /// <summary> Chests in the village the village may use, cached per village for a second. </summary>
    private static readonly Dictionary<string, KeyValuePair<float, List<Container>>> ChestCache = new();

    public static List<Container> Chests(VillageBanner v)
    {
        // The cache entry is reused only within one second of its stamp; an entry stamped ahead of
        // the current time (the clock went back) is rescanned rather than trusted.
        if (ChestCache.TryGetValue(v.Id, out var hit) && Time.time - hit.Key < 1f && Time.time >= hit.Key)
            return new List<Container>(hit.Value.Where(x => x != null));

        long t0 = Perf.Now;
        try
        {
            List<Container> found = ChestsNow(v);
            // The cached list is kept private and callers get a copy, so a caller editing its
            // result never changes what the next caller sees within the second.
            ChestCache[v.Id] = new KeyValuePair<float, List<Container>>(Time.time, found);
            return new List<Container>(found);
        }
        finally { Perf.Add("scan/chests", t0); }
    }

    /// <summary> The given chest list plus the containers of the village's pantries. </summary>
    public static List<Container> SeedChests(VillageBanner v, List<Container> chests)
    {
        List<Container> all = new List<Container>(chests);
        foreach (MELVINEX.Village.Food.Pantry p in MELVINEX.Village.Food.Pantry.In(v))
            if (p != null && p.Container != null && !all.Contains(p.Container)) all.Add(p.Container);
        return all;
    }

    private static List<Container> ChestsNow(VillageBanner v)
    {
        List<Container> found = new();
        float r = v.Radius;
        Piece vp = v.GetComponent<Piece>();
        long founder = vp ? vp.GetCreator() : 0L;

        // The wards in the world, to check each chest against.
        List<PrivateArea> areas = null;
        // Failing to read the ward list leaves it null, which lets every chest through the ward
        // check rather than skipping chests.
        try { areas = AllAreas?.Invoke(); } catch { }

        foreach (Container c in SceneCache.All<Container>(2f))
        {
            if (c == null) continue;
            Vector3 p = c.transform.position;
            if (VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z) > r) continue;
            Piece piece = c.GetComponent<Piece>();
            if (piece == null || c.GetInventory() == null) continue;
            // A pantry's chest is never fetched from here.
            if (c.GetComponent<MELVINEX.Village.Food.Pantry>() != null) continue;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            if (!VillageMayUse(c, piece, founder, areas)) continue;
            found.Add(c);
        }
        return found;
    }

    /// <summary> May the founder use this chest? Non-public chests belong to whoever raised them, and
    /// an enabled ward of someone else that covers the chest must permit the founder. </summary>
    private static bool VillageMayUse(Container c, Piece piece, long founder, List<PrivateArea> areas)
    {
        long creator = piece.GetCreator();
        // A private or guarded chest is usable only when the founder raised it; a public chest
        // passes this step whatever its creator.
        if (c.m_privacy != Container.PrivacySetting.Public && creator != founder) return false;
        // With no ward list, or a banner of unknown creator (0), only the privacy rule applies.
        if (areas == null || founder == 0L) return true;
        foreach (PrivateArea area in areas)
        {
            if (area == null) continue;
            Vector3 p = area.transform.position, q = c.transform.position;
            // A ward covers the chest only strictly inside its radius, measured flat on X and Z; a
            // chest exactly on the edge is outside.
            if (VillageRules.DistanceXZ(p.x, p.z, q.x, q.z) >= area.m_radius) continue;
            bool enabled;
            // A missing enabled check counts every ward as on, while an enabled check that throws
            // counts the ward as off.
            try { enabled = WardEnabled == null || WardEnabled(area); }
            catch { enabled = false; }
            if (!enabled) continue;
            Piece wp = area.GetComponent<Piece>();
            // The founder's own wards never block the founder.
            if (wp != null && wp.GetCreator() == founder) continue;
            bool permitted;
            // A missing or throwing permission check lets the founder through; only an explicit
            // refusal from an enabled foreign ward blocks the chest.
            try { permitted = WardPermits == null || WardPermits(area, founder); }
            catch { permitted = true; }
            if (!permitted) return false;
        }
        return true;
    }

    // PrivateArea is the game's own ward; its members are reached reflectively.
    static readonly AccessTools.FieldRef<List<PrivateArea>> AllAreas =
        AccessTools.Field(typeof(PrivateArea), "m_allAreas") is FieldInfo f
            ? AccessTools.StaticFieldRefAccess<List<PrivateArea>>(f) : null;
    static readonly System.Func<PrivateArea, bool> WardEnabled =
        AccessTools.Method(typeof(PrivateArea), "IsEnabled") is MethodInfo e
            ? AccessTools.MethodDelegate<System.Func<PrivateArea, bool>>(e, null, true) : null;
    static readonly System.Func<PrivateArea, long, bool> WardPermits =
        AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) }) is MethodInfo p
            ? AccessTools.MethodDelegate<System.Func<PrivateArea, long, bool>>(p, null, true) : null;

    /// <summary> The chest's network view: its root override when set, else its own. </summary>
    internal static ZNetView ViewOf(Container c)
        => c == null ? null : (c.m_rootObjectOverride != null ? c.m_rootObjectOverride : c.GetComponent<ZNetView>());

    internal static bool ChestBusy(Container c)
    {
        if (c == null) return true;
        if (c.IsInUse()) return true;
        ZNetView nv = ViewOf(c);
        // A chest whose view is gone or invalid counts as busy, so nothing is taken from a chest
        // whose state cannot be read.
        return nv == null || !nv.IsValid() || nv.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    }

    public static int CountInChests(VillageBanner v, string prefab) => CountInChests(Chests(v), prefab);

    /// <summary> Everything the chests hold whose prefab matches, by stack — not peeked one by one. </summary>
    public static int CountInChests(List<Container> chests, string prefab)
        => chests.Sum(c => c != null && c.GetInventory() != null ? Count(c.GetInventory(), prefab) : 0);

    public static int Count(Inventory inv, string prefab)
        => inv.GetAllItems().Where(i => PrefabOf(i) == prefab).Sum(i => i.m_stack);

    public static string PrefabOf(ItemDrop.ItemData i)
        => i.m_dropPrefab != null ? i.m_dropPrefab.name : "";

    // ---------- Orders (owner performs the state change) ----------

    public static void RequestOrder(Smelter s, OrderMode mode, int target, string output)
    {
        ZNetView nv = s.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.InvokeRPC(RpcSet, (int)mode, target, output ?? "");
    }

    public static void ReportMade(Smelter s, string output, int n)
    {
        ZNetView nv = s.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && n > 0) nv.InvokeRPC(RpcMade, output, n);
    }

    public static void Prune() => All.RemoveAll(s => s == null);

    internal static void Sweep(bool reset)
    {
        if (reset)
        {
            All.Clear();
            return;
        }
        Prune();
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    private static class SmelterAwake
    {
        private static void Postfix(Smelter __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Stations with no ZDO yet are neither tracked nor wired for RPCs.
            if (nv == null || nv.GetZDO() == null) return;
            // The contains check keeps a station from being listed twice if Awake runs again.
            if (!All.Contains(__instance)) All.Add(__instance);

            // Owner performs state changes.
            nv.Register<int, int, string>(RpcSet, (long sender, int mode, int target, string item) =>
            {
                // Only the owner applies the change, so every peer sends the request but the ZDO
                // is written once; an unknown or empty item is ignored.
                if (!nv.IsOwner() || string.IsNullOrEmpty(item) || !IsOutput(__instance, item)) return;
                var list = Orders(__instance);
                // Modes outside 0 to 2 are clamped before being cast, so a bad sender cannot store
                // an undefined mode.
                if (!StationOrderList.Set(list, (OrderMode)Mathf.Clamp(mode, 0, 2), target, item))
                {
                    // Set refuses once the queue is full, and the queue is left unsaved; the
                    // notice names a limit of 8.
                    VillageNet.Notice($"The {Name(__instance)} already has {8} orders.",
                        __instance.transform.position);
                    return;
                }
                SaveOrders(nv.GetZDO(), list);
            });

            // Moves an order one step up or down the queue.
            nv.Register<string, int>(RpcMove, (long sender, string item, int delta) =>
            {
                if (!nv.IsOwner()) return;
                var list = Orders(__instance);
                // Any negative delta moves the order one step up and any other value one step
                // down, however large the request.
                if (StationOrderList.Move(list, item, delta < 0 ? -1 : 1))
                    SaveOrders(nv.GetZDO(), list);
            });

            nv.Register<string, int>(RpcMade, (long sender, string item, int n) =>
            {
                if (!nv.IsOwner()) return;
                var list = Orders(__instance);
                // The queue is saved even when no order finishes, since the made count still rose.
                StationOrder hit = StationOrderList.AddMade(list, item, n);
                SaveOrders(nv.GetZDO(), list);
                if (hit != null)
                    VillageNet.NoticeSmall(
                        $"Order done. {hit.Made} {ItemName(hit.Output)} made at the {Name(__instance)}.",
                        __instance.transform.position);
            });
        }
    }

    /// <summary> On the owner, each finished unit of an output with a make order is reported back. </summary>
    [HarmonyPatch(typeof(Smelter), "QueueProcessed")]
    private static class SmelterMade
    {
        private static void Postfix(Smelter __instance, string ore)
        {
            // Only the owner reports, so each finished unit is counted once and not once per peer
            // watching the station.
            if (Zdo(__instance) == null || !__instance.GetComponent<ZNetView>().IsOwner()) return;
            string output = __instance.m_conversion
                .Where(c => c.m_from && c.m_from.name == ore && c.m_to)
                .Select(c => c.m_to.name).FirstOrDefault();
            // The first conversion from this ore decides the output; units are counted only while
            // a make order for that output is queued.
            if (output == null || !Orders(__instance).Any(o => o.Output == output && o.Mode == OrderMode.Make)) return;
            // The report goes through the RPC even on the owner, so counting and saving stay in
            // the one handler.
            ReportMade(__instance, output, 1);
        }
    }

    // ---------- Memory, and the player's front door ----------

    [HarmonyPatch(typeof(Smelter), "OnDestroyed")]
    private static class SmelterGone { private static void Postfix(Smelter __instance) => All.Remove(__instance); }

    /// <summary> Announce the village orders on the station's switch hover text. </summary>
    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    private static class SwitchHover
    {
        private static void Postfix(Switch __instance, ref string __result)
        {
            Smelter s = __instance.GetComponentInParent<Smelter>();
            // Stations outside any village keep their vanilla hover text.
            if (s == null || Zdo(s) == null || VillageBanner.FindAt(s.transform.position) == null) return;
            var list = Orders(s);
            string state = list.Count == 0 ? "no village orders"
                : "village orders " + string.Join(", ", list.Select(o => StationOrderList.Describe(o, ItemName)).ToArray());
            __result += Localization.instance.Localize(
                $"\n{state}\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Village orders");
        }
    }

    /// <summary> Alt + Use opens the work page, or the station panel when no page opens; a plain Use
    /// keeps its vanilla behaviour. </summary>
    [HarmonyPatch(typeof(Switch), "Interact")]
    private static class SwitchInteract
    {
        private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Plain use, hold use and other players' interactions fall through to the vanilla
            // switch.
            if (!alt || hold || character != Player.m_localPlayer) return true;
            Smelter s = __instance.GetComponentInParent<Smelter>();
            if (s == null || Zdo(s) == null) return true;
            VillageBanner v = VillageBanner.FindAt(s.transform.position);
            if (v == null) return true;
            // The station panel opens only when the work page does not.
            if (!Pages.Open(v, "work", s)) StationPanel.Open(s);
            __result = true;
            // Returning false skips the vanilla interact once a page or panel has opened.
            return false;
        }
    }
}
