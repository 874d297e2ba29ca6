/*
 * A village food chest whose ZDO holds its allowed foods, the cooks' shared orders and the fishing
 * rule. Every change goes through an RPC that only the ZDO owner acts on: the Request methods
 * send, the handlers registered in Awake check ownership, clamp and write. Villagers ask for food
 * with RequestTake; the owner picks dishes through TakeMeals and BestMeal and answers the body
 * with a routed RpcServed. Cooks on other machines return surplus with RequestPut, forwarded at
 * most once to the owner. A machine that asked for a food change overlays it on the ZDO list until
 * the owner's write shows up.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Food
{
    /// <summary>
    /// A food store the whole village draws from: villagers eat here, and shared orders ("at least N
    /// Smoked herring, kept topped up") live on it too. Food by default (Foods.IsFood); the allowed
    /// list, the orders and the fishing rule save in the pantry's ZDO.
    /// </summary>
    public class Pantry : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for the allowed list, the encoded orders and the fishing rule; pantries saved
        /// under other keys read their defaults.
        /// </summary>
        public const string PrefabName = "MELVINEX_Pantry";
        public const string DisplayName = "Village pantry";
        public const string KeyFoods = "txcv_foods";
        public const string KeyOrders = "txcv_orders";
        public const string KeyFishMode = "txcv_fishmode";
        public const string KeyFishKeep = "txcv_fishkeep";
        const string RpcFish = "TXCV_PantryFish";
        /// <summary>Owner: hand a villager food from this pantry.</summary>
        public const string RpcTake = "TXCV_PantryTake";
        /// <summary>Result: the items' prefabs, comma-separated (empty if nothing), and a reason.</summary>
        public const string RpcServed = "TXCV_Served";
        /// <summary>A cook hands surplus back in; hops is 1 once forwarded to the owner.</summary>
        public const string RpcPut = "TXCV_PantryPut";
        const string RpcFoods = "TXCV_PantryFoods";
        const string RpcFood = "TXCV_PantryFood";
        const string RpcSet = "TXCV_OrderSet";
        const string RpcMove = "TXCV_OrderMove";
        const string RpcMade = "TXCV_Made";

        /// <summary>
        /// Distinct powers of two, so they can be OR'd into one mode int that RpcTake receives and
        /// RpcServed echoes back.
        /// </summary>
        public const int TakePack = 1;
        public const int TakeSoldier = 2;
        public const int TakeForwarded = 4;
        public const int TakeCaughtUp = 8;

        /// <summary>
        /// Filled in Awake only for pantries with a ZDO and emptied in OnDestroy; In filters it per
        /// village.
        /// </summary>
        public static readonly List<Pantry> All = new List<Pantry>();

        ZNetView _nview;
        Container _container;

        /// <summary>
        /// Null when the view is missing or invalid; the getters below then fall back to their
        /// defaults.
        /// </summary>
        public ZDO Zdo
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null; }
        }

        public bool IsValid
        {
            get { return Zdo != null; }
        }

        public Container Container
        {
            get { return _container; }
        }

        public ZNetView View
        {
            get { return _nview; }
        }

        public Vector3 Position
        {
            get { return transform.position; }
        }

        /// <summary>
        /// Found by walking up the parents on every call.
        /// </summary>
        public VillageBanner Village
        {
            get { return GetComponentInParent<VillageBanner>(); }
        }

        /// <summary>Food edits sent to the owner but not yet seen in the ZDO, with the time they were sent.</summary>
        readonly Dictionary<string, KeyValuePair<bool, float>> _pending =
            new Dictionary<string, KeyValuePair<bool, float>>();

        /// <summary>
        /// An unset key returns the default sentinel, which means every known food, while without a
        /// ZDO the set starts empty. Pending edits are then laid over it: an entry is dropped once
        /// the ZDO agrees or after 5 seconds, otherwise it adds or removes its item. Unticking
        /// herring thus hides it at once, even while the owner's write is still on its way.
        /// </summary>
        public HashSet<string> Allowed
        {
            get
            {
                string s = Zdo != null ? Zdo.GetString(KeyFoods, "\x01") : "";
                HashSet<string> set = s == "\x01"
                    ? new HashSet<string>(Foods.All)
                    : new HashSet<string>(s.Split(',').Where(x => x.Length > 0));
                // Iterates a copy so entries can be removed inside the loop.
                foreach (KeyValuePair<string, KeyValuePair<bool, float>> p in _pending.ToList())
                {
                    if (set.Contains(p.Key) == p.Value.Key || Time.time - p.Value.Value > 5f)
                        _pending.Remove(p.Key);
                    else if (p.Value.Key) set.Add(p.Key);
                    else set.Remove(p.Key);
                }
                return set;
            }
        }

        /// <summary>The shared orders on this pantry, read from its ZDO each time (the list is tiny).</summary>
        public List<StationOrder> Orders
        {
            // Decoded fresh each call, so callers edit a copy that is stored only through Encode
            // and Zdo.Set.
            get { return StationOrderList.Decode(Zdo != null ? Zdo.GetString(KeyOrders, "") : ""); }
        }

        /// <summary>What the fishers are told to do with what comes in: eat anything, eat small ones, or just stock the pantry.</summary>
        public FishMode FishMode
        {
            // Clamped to 0..2, so any stored number still maps to a FishMode.
            get { return (FishMode)Mathf.Clamp(Zdo != null ? Zdo.GetInt(KeyFishMode, 0) : 0, 0, 2); }
        }

        public int FishKeep
        {
            // Defaults to 20 until a rule is set.
            get { return Zdo != null ? Zdo.GetInt(KeyFishKeep, 20) : 20; }
        }

        /// <summary>Asks the owner for a new fishing rule (from the panel). Mode: eat anything, eat small ones only, or just stock the pantry.</summary>
        public void RequestFish(FishMode mode, int keep)
        {
            if (!IsValid) return;
            _nview.InvokeRPC(RpcFish, (int)mode, keep);
        }

        void Awake()
        {
            // The view comes from the parents, the container from this object; without a ZDO the
            // pantry registers no RPCs and stays out of All.
            _nview = GetComponentInParent<ZNetView>();
            _container = GetComponent<Container>();
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);

            _nview.Register<int, int>(RpcFish, (s, mode, keep) =>
            {
                // Each handler starts with the owner check, so copies on other machines ignore the
                // call.
                if (!_nview.IsOwner()) return;
                Zdo.Set(KeyFishMode, Mathf.Clamp(mode, 0, 2));
                // keep is clamped to 1..9999 whatever the panel sent.
                Zdo.Set(KeyFishKeep, Mathf.Clamp(keep, 1, 9999));
            });
            _nview.Register<ZDOID, string, int>(RpcTake, OnTake);
            _nview.Register<ZDOID, string, int>(RpcPut, OnPut);
            _nview.Register<string, bool>(RpcFood, (s, item, on) =>
            {
                if (!_nview.IsOwner() || string.IsNullOrEmpty(item)) return;
                // Allowed here includes the owner's own pending edits; once written, the sentinel
                // is gone, so on a fresh pantry the whole food list is stored along with the
                // change.
                HashSet<string> set = Allowed;
                if (on) set.Add(item);
                else set.Remove(item);
                Zdo.Set(KeyFoods, string.Join(",", set.OrderBy(x => x).ToArray()));
            });
            _nview.Register<string>(RpcFoods, (s, list) =>
            {
                if (!_nview.IsOwner() || list == null) return;
                // Replaces the list in one write, dropping empty parts and duplicates and sorting
                // it.
                Zdo.Set(KeyFoods, string.Join(",", list.Split(',').Where(x => x.Length > 0).Distinct().OrderBy(x => x).ToArray()));
            });
            _nview.Register<int, int, string>(RpcSet, (s, mode, target, item) =>
            {
                if (!_nview.IsOwner() || string.IsNullOrEmpty(item)) return;
                List<StationOrder> o = Orders;
                // When Set returns false the list is full, and a notice is shown instead of a
                // write.
                if (!StationOrderList.Set(o, (OrderMode)Mathf.Clamp(mode, 0, 2), target, item))
                    VillageNet.Notice("The pantry already has " + 8 + " dishes on its list.", Position);
                else Zdo.Set(KeyOrders, StationOrderList.Encode(o));
            });
            _nview.Register<string, int>(RpcMove, (s, item, delta) =>
            {
                if (!_nview.IsOwner()) return;
                List<StationOrder> o = Orders;
                // Any delta is reduced to a single step up or down.
                if (StationOrderList.Move(o, item, delta < 0 ? -1 : 1)) Zdo.Set(KeyOrders, StationOrderList.Encode(o));
            });
            _nview.Register<string, int>(RpcMade, (s, item, n) =>
            {
                if (!_nview.IsOwner()) return;
                List<StationOrder> o = Orders;
                // The counted list is written back every time; the notice appears only when
                // AddMade returns an order.
                StationOrder hit = StationOrderList.AddMade(o, item, n);
                Zdo.Set(KeyOrders, StationOrderList.Encode(o));
                if (hit != null)
                    VillageNet.NoticeSmall("Cook's order done. " + hit.Made + " " + Stations.ItemName(hit.Output) + " made.", Position);
            });
        }

        /// <summary>
        /// Runs on the owner only. A pack takes twice the meals and only prefers a different dish,
        /// while a meal takes MealsToEat dishes, never the same twice in a row. A busy chest or an
        /// empty take sets the reason returned with the result.
        /// </summary>
        void OnTake(long sender, ZDOID body, string villagerId, int mode)
        {
            if (!_nview.IsOwner() || string.IsNullOrEmpty(villagerId)) return;
            bool pack = (mode & TakePack) != 0;
            bool soldier = (mode & TakeSoldier) != 0;
            string reason = "";
            List<ItemDrop.ItemData> grab = new List<ItemDrop.ItemData>();
            if (_container == null || Stations.ChestBusy(_container))
            {
                reason = "the pantry is in use";
            }
            else
            {
                grab = pack ? TakeMeals(2 * FoodRules.MealsToEat(soldier), false, soldier)
                    : TakeMeals(FoodRules.MealsToEat(soldier), true, false);
                if (grab.Count == 0) reason = "the pantry ran out";
            }
            VillageBanner v = Village;
            // Only a real meal, not a trip pack, records what the villager ate, passing its first
            // two dishes.
            if (!pack && grab.Count > 0 && v != null)
                VillagerRemote.SendOrApply(v.Id, villagerId, "ate", MealTask.MealArg(grab[0],
                    grab.Count > 1 ? grab[1] : null), Position);
            string items = string.Join(",", grab.Select(Stations.PrefabOf).ToArray());
            // The answer is routed back to the asking peer and aimed at the body's ZDO, with the
            // mode echoed and the items as comma-separated prefabs.
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, body, RpcServed, mode, items, reason);
            VillagePlugin.Debug("[meal] pantry gave " + (items.Length > 0 ? items : "nothing (" + reason + ")") +
                " to villager " + villagerId + " (" + (pack ? "trip" : "meal") + ").");
        }

        void OnPut(long sender, ZDOID body, string items, int hops)
        {
            if (string.IsNullOrEmpty(items)) return;
            // A first hop reaching a non-owner while someone owns the ZDO is sent on with hops 1,
            // so it moves at most once.
            if (!_nview.IsOwner() && hops == 0 && _nview.GetZDO().HasOwner())
            {
                _nview.InvokeRPC(RpcPut, body, items, 1); // the owner keeps it (one hop, no loop)
                return;
            }
            // Off the owner, after a forward or when nobody owns the ZDO, inv stays null and every
            // item is dropped beside the pantry.
            Inventory inv = _nview.IsOwner() && _container != null ? _container.GetInventory() : null;
            List<string> kept = new List<string>();
            int dropped = 0;
            foreach (string part in items.Split(','))
            {
                // Each part is prefab:count split at the last colon; "Herring:3" gives Herring and
                // 3, while parts with no prefab, no number or a count below 1 are skipped.
                int c = part.LastIndexOf(':');
                int n;
                if (c <= 0 || !int.TryParse(part.Substring(c + 1), out n) || n <= 0) continue;
                string pre = part.Substring(0, c);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pre) : null;
                ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                int placed = 0;
                if (inv != null)
                {
                    ItemDrop.ItemData proto = d.m_itemData.Clone();
                    proto.m_dropPrefab = prefab;
                    // Fits returns how many fit: sending 10 with room for 6 stores 6 and drops 4.
                    placed = TenderJob.Fits(inv, proto, n);
                    if (placed > 0)
                    {
                        proto.m_stack = placed;
                        // If adding fails, placed goes back to 0 so the whole count is dropped.
                        if (!TenderJob.AddExact(inv, proto)) placed = 0;
                    }
                }
                if (placed > 0) kept.Add(placed + " " + pre);
                int spare = n - placed;
                while (spare > 0)
                {
                    ItemDrop.ItemData it = d.m_itemData.Clone();
                    it.m_dropPrefab = prefab;
                    // Drops come in stacks no bigger than the item's max stack size, and at least
                    // 1 so the loop always ends.
                    int drop = Mathf.Min(spare, Mathf.Max(1, it.m_shared.m_maxStackSize));
                    it.m_stack = drop;
                    ItemDrop.DropItem(it, drop, Position + Vector3.up, Quaternion.identity);
                    spare -= drop;
                    dropped += drop;
                }
            }
            VillagePlugin.Debug("[cook] pantry took " + (kept.Count > 0 ? string.Join(", ", kept.ToArray()) : "nothing") +
                " from a cook on another machine" + (dropped > 0 ? " (" + dropped + " beside it, no room)" : "") + ".");
        }

        public void RequestPut(ZDOID body, string items)
        {
            // New puts start at hops 0 so the receiver may forward them once.
            if (IsValid && !string.IsNullOrEmpty(items))
                _nview.InvokeRPC(RpcPut, body, items, 0);
        }

        public void RequestTake(ZDOID body, string villagerId, int mode)
        {
            // A null villager id is sent as empty, which the owner ignores.
            if (IsValid) _nview.InvokeRPC(RpcTake, body, villagerId ?? "", mode);
        }

        /// <summary>
        /// Takes up to n dishes, one at a time, the best allowed food first.
        /// </summary>
        /// <param name="different">Never the same dish twice in a row; stops when nothing else is left.</param>
        /// <param name="alternate">Prefers a dish other than the last one, falling back to the repeat.</param>
        public List<ItemDrop.ItemData> TakeMeals(int n, bool different, bool alternate)
        {
            // Each round picks the best dish again and removes one unit of that very stack, adding
            // a one-unit clone. With different set, herring first means the next dish must be
            // something else, and the loop stops when nothing else is left. With alternate set, a
            // repeat is used only when nothing else is left; with neither, the best dish is taken
            // every time.
            List<ItemDrop.ItemData> got = new List<ItemDrop.ItemData>();
            Inventory inv = _container != null ? _container.GetInventory() : null;
            if (inv == null) return got;
            string skip = null;
            while (got.Count < n)
            {
                ItemDrop.ItemData item = skip != null
                    ? (different ? BestMeal(skip) : (alternate ? (BestMeal(skip) ?? BestMeal()) : BestMeal()))
                    : BestMeal();
                if (item == null) break;
                string pre = Stations.PrefabOf(item);
                ItemDrop.ItemData proto = item.Clone();
                proto.m_stack = 1;
                // Stops when the chosen unit could not be removed, so a dish it cannot take never
                // loops forever.
                if (TenderJob.RemoveExact(inv, pre, 1, x => x == item) < 1) break;
                got.Add(proto);
                skip = pre;
            }
            return got;
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>Asks the owner to allow/refuse one item for this pantry (from the panel).</summary>
        public void RequestFood(string item, bool allowed)
        {
            if (!IsValid || string.IsNullOrEmpty(item)) return;
            // Recorded before the RPC so Allowed shows the choice straight away.
            _pending[item] = new KeyValuePair<bool, float>(allowed, Time.time);
            _nview.InvokeRPC(RpcFood, item, allowed);
        }

        /// <summary>
        /// Asks the owner to replace the whole allowed list in one write (for "all" / "none").
        /// </summary>
        public void RequestFoods(IEnumerable<string> items)
        {
            if (!IsValid) return;
            HashSet<string> set = new HashSet<string>(items.Where(x => !string.IsNullOrEmpty(x)));
            HashSet<string> before = Allowed;
            // Pending entries are made only for items whose state actually changes.
            foreach (string item in before.Union(set).ToList())
                if (before.Contains(item) != set.Contains(item))
                    _pending[item] = new KeyValuePair<bool, float>(set.Contains(item), Time.time);
            _nview.InvokeRPC(RpcFoods, string.Join(",", set.OrderBy(x => x).ToArray()));
        }

        /// <summary>Sets or removes a shared order: mode, target count (Atleast), item prefab.</summary>
        public void RequestOrder(OrderMode mode, int target, string item)
        {
            if (IsValid) _nview.InvokeRPC(RpcSet, (int)mode, target, item ?? "");
        }

        /// <summary>Moves a shared order one step up or down the list.</summary>
        public void RequestMove(string item, int delta)
        {
            if (IsValid) _nview.InvokeRPC(RpcMove, item ?? "", delta);
        }

        /// <summary>Reports dishes a cook just made, so the shared orders count them toward their target.</summary>
        public void ReportMade(string item, int n)
        {
            // Counts of zero or less are never sent.
            if (IsValid && n > 0) _nview.InvokeRPC(RpcMade, item, n);
        }

        public static List<Pantry> In(VillageBanner v)
        {
            // A null banner gives an empty list; pantries belong to the banner they sit under.
            if (v == null) return new List<Pantry>();
            return All.Where(p => p != null && p.IsValid && p.Village == v).ToList();
        }

        /// <summary>
        /// The allowed food in this pantry with the highest food value, other than the given prefab, or null.
        /// </summary>
        public ItemDrop.ItemData BestMeal(string except = null)
        {
            // Returns the allowed food with the highest Foods.Value, with ties kept in inventory
            // order. It returns null with no inventory, nothing allowed or only the excepted
            // prefab left.
            HashSet<string> ok = Allowed;
            Inventory inv = _container != null ? _container.GetInventory() : null;
            if (inv == null || ok.Count == 0) return null;
            return inv.GetAllItems()
                .Where(i => ok.Contains(Stations.PrefabOf(i)) && Foods.IsFood(i) &&
                    (except == null || Stations.PrefabOf(i) != except))
                .OrderByDescending(Foods.Value)
                .FirstOrDefault();
        }
    }
}
