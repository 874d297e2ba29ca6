/*
 * Runs a villager's tidying work as a chain of single steps: Think, throttled to one scan every 2
 * s unless a step resets the timer, picks at most one step in priority order, and Steer walks to
 * that step's target and calls Do on arrival to carry it out. The priority order is a player
 * fetch, then a mend in progress, then picking up drops while carrying, then storing, then
 * picking, moving misplaced chest contents, taking worn gear to a station and finally repairing
 * damaged pieces. Sorters on one machine share static state: a per-village scan cache (Tidies), a
 * claims table keyed by job, the damaged-piece lists and the Here registry. Drops and chests also
 * carry marks in their ZDOs, so villagers simulated elsewhere can see them. What a villager
 * carries, its fetch and its mend are saved as strings on the body's ZDO and parsed back after a
 * relog. Sweep evicts stale static entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Jobs
{
    /// <summary>
    /// Tidies the village, one step at a time:
    ///
    ///   Gather: a drop lying outside a field plot or forest zone that works
    ///           with it is picked up, pile by pile, the piles shared out
    ///           between the sorters that are free.
    ///   Store : what is carried goes to the chest it belongs in; what no
    ///           chest takes stays in the pack for the next pass.
    ///   Move  : an item held in the wrong chest is taken to the chest that
    ///           takes it.
    ///
    /// Between those it fetches things players ask for, mends worn gear from
    /// the chests and repairs damaged pieces.
    ///
    /// Chests under a cart or inside a ship hull are never
    /// treated as village chests: the first is rolling stock, the second is
    /// an expedition crew's kit. Expedition boards ARE chests and count.
    /// </summary>
    internal class SorterJob : IVillagerJob
    {
        /// <summary>
        /// The step in progress. None means idle, which makes Active false, and lets Think choose
        /// new work.
        /// </summary>
        private enum Step
        {
            None,
            Pick,
            Take,
            Store,
            FetchTake,
            Deliver,
            TakeWorn,
            Mend,
            PutBack,
            RepairPiece
        }

        /// <summary>
        /// One drop found by FindLoose. Key is "p" plus the drop's instance id and is the Claims
        /// key for picking it. Placed is true when SortRules.Destination found some chest for the
        /// prefab. Pile stays -1 for unplaced drops; placed drops get a pile index from
        /// SortRules.Piles.
        /// </summary>
        private sealed class LooseItem
        {
            public ItemDrop Drop;
            public ZNetView View;
            public string Key;
            public int Stack;
            public bool Placed;
            public string Prefab = "";
            public int Max = 1;
            public int Pile = -1;
        }

        /// <summary>
        /// One village's cached scan, shared by every sorter of that village on this machine. At
        /// starts at -100, so the first TidyOf finds Time.time - At of at least 100, well past
        /// TidyEvery, and scans at once. Dirty forces a rescan before the 2 s are up.
        /// </summary>
        private sealed class VillageTidy
        {
            public bool Dirty;
            public int Piles;
            public float At = -100f;
            public List<Container> Chests = new List<Container>();
            public List<ChestView> Views = new List<ChestView>();
            public readonly List<LooseItem> Loose = new List<LooseItem>();
            /// <summary>
            /// Drop instance id mapped to the time FindLoose first saw it. It is cleared in one go
            /// once it holds more than 500 entries, which just restarts the 10 s wait for drops
            /// still lying about.
            /// </summary>
            public readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();
            /// <summary>
            /// Body instance id mapped to the time and job of each sorter that recently looked for
            /// piles. TryPick shares the piles out among these sorters and drops entries older than
            /// FreeFor or whose job is busy.
            /// </summary>
            public readonly Dictionary<int, KeyValuePair<float, SorterJob>> Free
                = new Dictionary<int, KeyValuePair<float, SorterJob>>();
        }

        private readonly VillagerBody _body;
        private Step _step;
        private Vector3 _target;
        private GameObject _object;
        private Container _chest;
        private int _tries;
        private int _sideTry;
        private float _stepStarted;
        private float _nextScan;
        /// <summary>
        /// Think cancels any step older than this with "took too long", which puts the object on
        /// the avoid list and counts a failure against its spot.
        /// </summary>
        private const float StepTimeout = 90f;
        private const float PickReach = 1.8f;
        /// <summary>
        /// Used once walking to a drop has failed within this distance: the pick is then done from
        /// where the villager stands.
        /// </summary>
        private const float PickReachBlocked = 2.6f;
        private bool _pickBlocked;
        private Vector3 _pickOffset;
        /// <summary>
        /// Gear in chests counts as worn below 75 % of its maximum durability. DamagedBelow is the
        /// health fraction below which a building piece is listed for repair.
        /// </summary>
        private const float WornBelow = 0.75f;
        private const float DamagedBelow = 0.8f;

        /// <summary>
        /// ZDO keys. Carry, fetch and mend are written on the villager's own body. The "for",
        /// "pick" and "move" pairs are written on drops and chests, each with a matching timestamp
        /// key.
        /// </summary>
        public const string KeyCarry = "txcv_carry";
        public const string KeyFetch = "txcv_fetch";
        public const string KeyFor = "txcv_for";
        public const string KeyForAt = "txcv_forat";
        public const string KeyPick = "txcv_pick";
        public const string KeyPickAt = "txcv_pickat";
        public const string KeyMove = "txcv_move";
        public const string KeyMoveAt = "txcv_moveat";

        /// <summary>
        /// The single Claims key this job holds through Claim, such as a chest being emptied or a
        /// piece being repaired. Pile drops are claimed separately through _pile.
        /// </summary>
        private string _claim;
        private ZNetView _moveFrom;
        /// <summary>
        /// Another sorter's pile claim only blocks a drop for 10 s. KeepPile refreshes this
        /// sorter's own pile claims on every Think, so a held pile stays blocked while its holder
        /// is alive.
        /// </summary>
        private const float PileHold = 10f;
        private const float AvoidFor = 120f;
        private const float TidyEvery = 2f;
        private bool _movedLast;
        private const float DamagedEvery = 10f;
        private bool _yielded;
        private const float CarryReach = 15f;
        private const float FreeFor = 3f;
        /// <summary>
        /// This sorter's pick reach as given to SortRules.Assign: 15 m while it already carries
        /// something, unlimited otherwise. Other sorters read it through the Free table.
        /// </summary>
        private float _reach = float.MaxValue;
        /// <summary>
        /// Every prefab the current move step takes from its chest, not only the one named in
        /// _item.
        /// </summary>
        private List<string> _moveItems = new List<string>();

        public bool Active => _step != Step.None;

        /// <summary>Where a step is heading.</summary>
        public Vector3 Target => _target;

        /// <summary>Ask a villager to fetch <paramref name="amount"/>
        /// <paramref name="prefab"/> for <paramref name="player"/>.</summary>
        public static void RequestFetch(VillagerBody b, long player, string prefab,
            int amount)
        {
            // Does nothing when the body has no valid network view.
            var nv = b != null ? b.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid())
                nv.InvokeRPC("TXCV_Fetch", player, prefab, amount);
        }

        /// <summary>The fetch in progress: by, what, how many, how many so far.</summary>
        public static bool Fetching(VillagerBody b, out long player, out string prefab,
            out int amount, out int got)
        {
            // Reads the "player|prefab|amount|got" string that SetFetch writes; for example
            // "42|Wood|20|5" means player 42 asked for 20 Wood and 5 are already in the pack. An
            // empty or malformed value, an empty prefab or an amount of zero or less returns
            // false.
            player = 0L; prefab = ""; amount = 0; got = 0;
            var v = b?.Zdo?.GetString(KeyFetch, "") ?? "";
            var p = v.Split('|');
            if (p.Length != 4
                || !long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out player)
                || !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)
                || !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out got))
                return false;
            prefab = p[1];
            return prefab.Length > 0 && amount > 0;
        }

        public string Status { get; private set; } = "";

        private string _item = "";
        /// <summary>
        /// -1 means the target has not been reached yet. Steer sets it on arrival and waits 0.6 s
        /// past it before calling Do.
        /// </summary>
        private float _arrivedAt = -1f;
        /// <summary>
        /// Prefab mapped to how many of it this job counts as its own load. Only these counts are
        /// stored, so other things in the pack stay where they are.
        /// </summary>
        private readonly Dictionary<string, int> _carry = new Dictionary<string, int>();

        // The worn item being mended and the chest it came from. Saved on the
        // body, so a relog doesn't lose track of it.
        public const string KeyMend = "txcv_mend";
        private ItemDrop.ItemData _mend;
        private Container _mendFrom;
        private Vector3 _mendFromPos;
        private bool _hasMendFrom, _mendLoaded;
        /// <summary>
        /// Instance id mapped to the time it was given up. An entry is ignored after AvoidFor, so
        /// the object is tried again after 120 s.
        /// </summary>
        private readonly Dictionary<int, float> _avoid = new Dictionary<int, float>();
        // A spot we had to give up on twice. Keyed by place (a 2 m grid)
        // rather than by object, so anything else lying there is left too.
        private readonly Dictionary<string, float> _avoidSpots = new Dictionary<string, float>();
        /// <summary>
        /// Failures per 2 m spot. A second failure moves the spot into _avoidSpots and clears its
        /// count.
        /// </summary>
        private readonly Dictionary<string, int> _spotFails = new Dictionary<string, int>();
        /// <summary>
        /// _mendFails counts failed mend or put-back trips; at two, Think gives the mend up.
        /// _wornStuck counts worn items that no station at all could mend, for the status line.
        /// </summary>
        private int _mendFails, _wornStuck;
        private string _wornNeed = "";

        private readonly List<LooseItem> _pile = new List<LooseItem>();

        public SorterJob(VillagerBody body)
        {
            // The saved carry string looks like "Wood:12,Stone:3". LastIndexOf splits at the final
            // colon. Pairs with no colon, a bad number or a count of zero or less are skipped, and
            // that includes the single empty pair an empty string gives.
            _body = body;
            // What we carry survives a relog: prefab:count pairs on the body.
            foreach (var pair in (body.Zdo?.GetString(KeyCarry, "") ?? "").Split(','))
            {
                int colon = pair.LastIndexOf(':');
                int n;
                if (colon > 0 && int.TryParse(pair.Substring(colon + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out n) && n > 0)
                    _carry[pair.Substring(0, colon)] = n;
            }
        }

        private void SaveCarry()
        {
            // Written after every change to _carry, so a relog finds the same load.
            _body.Zdo?.Set(KeyCarry, string.Join(",",
                _carry.Select(kv => kv.Key + ":" + kv.Value.ToString()).ToArray()));
        }

        private Inventory Pack => _body.Pack != null ? _body.Pack.GetInventory() : null;

        // ------------------------------------------------------ mend bookkeeping

        private void SaveMend()
        {
            // Saved as "prefab|quality|durability|x,y,z". The chest position falls back to the
            // saved _mendFromPos when the chest object itself has not been found yet.
            if (_body.Zdo == null) return;
            if (_mend == null)
            {
                _body.Zdo.Set(KeyMend, "");
                return;
            }
            var ci = CultureInfo.InvariantCulture;
            var from = _mendFrom != null ? _mendFrom.transform.position : _mendFromPos;
            _body.Zdo.Set(KeyMend, string.Format("{0}|{1}|{2}|{3},{4},{5}",
                Stations.PrefabOf(_mend), _mend.m_quality, _mend.m_durability.ToString("0.###", ci),
                from.x.ToString("0.##", ci), from.y.ToString("0.##", ci), from.z.ToString("0.##", ci)));
        }

        private void LoadMend()
        {
            // Set first, so the saved mend is read only once per job even when nothing matches.
            _mendLoaded = true;
            var pack = Pack;
            var f = (_body.Zdo?.GetString(KeyMend, "") ?? "").Split('|');
            if (pack == null || f.Length != 4) return;
            var ci = CultureInfo.InvariantCulture;
            int q;
            float dur;
            if (!int.TryParse(f[1], out q) || !float.TryParse(f[2], NumberStyles.Float, ci, out dur)) return;
            // The item itself isn't saved, only what it looked like: the same
            // kind and quality, closest in durability, is the one.
            _mend = pack.GetAllItems()
                .Where(i => Stations.PrefabOf(i) == f[0] && i.m_quality == q)
                .OrderBy(i => Mathf.Abs(i.m_durability - dur))
                .FirstOrDefault();
            // The chest is not looked up here. Think later matches _mendFromPos against the
            // village chests to within 0.5 m.
            var at = f[3].Split(',');
            _hasMendFrom = at.Length == 3
                && float.TryParse(at[0], NumberStyles.Float, ci, out _mendFromPos.x)
                && float.TryParse(at[1], NumberStyles.Float, ci, out _mendFromPos.y)
                && float.TryParse(at[2], NumberStyles.Float, ci, out _mendFromPos.z);
            // No matching item in the pack: the saved mend is cleared so it isn't looked for
            // again.
            if (_mend == null)
            {
                _body.Zdo?.Set(KeyMend, "");
                return;
            }
            VillagePlugin.Debug("[caretaker] " + _body.VillagerName + ": still carrying the worn "
                + _mend.m_shared.m_name + " to mend.");
        }

        private void GiveUpMend(string why)
        {
            var pack = Pack;
            // The item is added to the carry only if the pack still holds it, so the Store step
            // takes it to the chest where it belongs.
            if (_mend != null && pack != null && pack.GetAllItems().Contains(_mend))
            {
                // Counted into the carry, so it goes to a chest with the rest.
                Carry(Stations.PrefabOf(_mend), 1);
                VillagePlugin.Debug("[caretaker] " + _body.VillagerName + ": " + _mend.m_shared.m_name
                    + " goes back with the rest (" + why + ").");
            }
            _mend = null;
            _mendFrom = null;
            _hasMendFrom = false;
            _mendFails = 0;
            SaveMend();
        }

        // ------------------------------------------------------------- fetching

        private void SetFetch(long player, string prefab, int amount, int got)
        {
            // An empty prefab writes an empty string, which Fetching reads as no fetch.
            _body.Zdo?.Set(KeyFetch, prefab.Length == 0 ? ""
                : string.Format("{0}|{1}|{2}|{3}", player, prefab, amount, got));
        }

        private static Player PlayerById(long id)
        {
            return Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == id);
        }

        private static bool InVillage(Player pl, VillageBanner v)
        {
            // A player counts as present within 20 m beyond the village radius. A dead or unknown
            // player counts as gone.
            return pl != null && !pl.IsDead()
                && VillageRules.DistanceXZ(pl.transform.position.x, pl.transform.position.z,
                    v.Position.x, v.Position.z) <= v.Radius + 20f;
        }

        // A drop handed to a player is his; sorters leave it lying for a while.
        private static void MarkDelivered(ItemDrop d, long player)
        {
            // Stamps the drop with the player's id and the server time in ticks. HeldForPlayer
            // reads both back.
            var nv = d != null ? d.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || ZNet.instance == null) return;
            nv.GetZDO().Set(HashFor, player);
            nv.GetZDO().Set(HashForAt, ZNet.instance.GetTime().Ticks);
        }

        private static bool HeldForPlayer(ZDO z, VillageBanner v, ref Dictionary<long, bool> around)
        {
            // Drops without the player key are never held.
            long player = z.GetLong(HashFor, 0L);
            if (player == 0L || ZNet.instance == null) return false;
            // Ticks are 100 ns, so dividing by 1e7 gives the age in seconds. The around cache asks
            // each player's presence only once per scan, however many drops were delivered to
            // them.
            double age = (ZNet.instance.GetTime().Ticks - z.GetLong(HashForAt, 0L)) / 1e7;
            if (around == null) around = new Dictionary<long, bool>();
            bool here;
            if (!around.TryGetValue(player, out here))
                around[player] = here = InVillage(PlayerById(player), v);
            return SortRules.LeaveDelivered(age, here);
        }

        // --------------------------------------------------------------- claims

        private bool ClaimedByOther(string key, float holdFor = 95f)
        {
            // A claim blocks only when another live body made it less than holdFor seconds ago: 95
            // s by default, PileHold for pile drops.
            KeyValuePair<VillagerBody, float> c;
            return Claims.TryGetValue(key, out c) && c.Key != null && c.Key != _body
                && Time.time - c.Value < holdFor;
        }

        private void Claim(string key)
        {
            // Releasing first keeps at most one claim key per job. Release also unmarks any chest
            // being emptied.
            Release();
            _claim = key;
            Claims[key] = new KeyValuePair<VillagerBody, float>(_body, Time.time);
        }

        private void Release()
        {
            KeyValuePair<VillagerBody, float> c;
            // The entry is removed only if it is still this body's, since another sorter may have
            // taken the key over.
            if (_claim != null && Claims.TryGetValue(_claim, out c) && c.Key == _body)
                Claims.Remove(_claim);
            _claim = null;
            if (_moveFrom != null)
            {
                Unmark(_moveFrom, false);
                _moveFrom = null;
            }
        }

        private static string MoveKey(Container c)
        {
            return "m" + c.GetInstanceID().ToString();
        }

        /// <summary>
        /// Only the reasons "took too long" and "stuck" count as failures. They avoid the object
        /// for 120 s, count a mend failure during Mend or PutBack, and count a failure against the
        /// spot.
        /// </summary>
        public void Cancel(string why = "")
        {
            if (_step != Step.None && why.Length > 0)
            {
                VillagePlugin.Debug("[sorter] " + _body.VillagerName + ": stopped " + _step + " (" + why + ").");
                if (_object != null && (why == "took too long" || why == "stuck"))
                    _avoid[_object.GetInstanceID()] = Time.time;
                if (_mend != null && (why == "took too long" || why == "stuck")
                    && (_step == Step.Mend || _step == Step.PutBack))
                    _mendFails++;
                if (why == "took too long" || why == "stuck")
                {
                    // A pick is charged to the drop's own position, any other step to its approach
                    // point. For example, drops at (3.2, 8.2) and (4.4, 7.6) both fall in cell
                    // "2,4", so a second failure there avoids the whole cell.
                    var sk = SpotKey(_step == Step.Pick && _object != null
                        ? _object.transform.position : _target);
                    int n; var fails = 1 + (_spotFails.TryGetValue(sk, out n) ? n : 0);
                    _spotFails[sk] = fails;
                    if (fails >= 2) { _avoidSpots[sk] = Time.time; _spotFails.Remove(sk); }
                }
            }
            // Changing job gives up the mend; the worn item goes back with the
            // rest of what is carried.
            if (why == "job changed")
            {
                // Loading first makes sure a mend saved before a relog is also returned to the
                // carry.
                if (!_mendLoaded) LoadMend();
                if (_mend != null) GiveUpMend(why);
            }
            // End drops the step and the single claim. ReleasePile then unclaims and unmarks the
            // held pile too.
            End(why);
            ReleasePile();
        }

        /// <summary>
        /// Marks waiting for ownership of their object. The bool is true for a pick mark and false
        /// for a move mark.
        /// </summary>
        private readonly List<KeyValuePair<ZNetView, bool>> _unwritten
            = new List<KeyValuePair<ZNetView, bool>>();

        private void End(string why = "")
        {
            _step = Step.None;
            _object = null;
            _chest = null;
            _arrivedAt = -1f;
            _tries = 0;
            Release();
        }

        private void Begin(Step step, Vector3 target, GameObject obj, string status)
        {
            // A held pile is only for picking; any other step lets it go.
            if (step != Step.Pick) ReleasePile();
            // The timers, retry counters and side tries all start afresh with each step.
            _step = step;
            _target = target;
            _object = obj;
            _stepStarted = Time.time;
            _arrivedAt = -1f;
            _tries = 0;
            _sideTry = 0;
            _pickBlocked = false;
            _pickOffset = Vector3.zero;
            Status = status;
            VillagePlugin.Debug("[sorter] " + _body.VillagerName + ": " + status + ".");
        }

        private static string SpotKey(Vector3 p)
        {
            // Cells are 2 m wide on the ground plane; height is ignored.
            return Mathf.RoundToInt(p.x / 2f).ToString() + "," + Mathf.RoundToInt(p.z / 2f).ToString();
        }

        private bool AvoidedSpot(Vector3 p)
        {
            float at;
            return _avoidSpots.Count > 0 && _avoidSpots.TryGetValue(SpotKey(p), out at)
                && Time.time - at < AvoidFor;
        }

        private bool Avoided(UnityEngine.Object o)
        {
            float at;
            return o != null && _avoid.TryGetValue(o.GetInstanceID(), out at) && Time.time - at < AvoidFor;
        }

        // ------------------------------------------------------- chests, drops

        private static List<Container> SortChests(VillageBanner v)
        {
            // The list is rebuilt on each tidy scan, so a chest loaded onto a cart drops out at
            // the next scan.
            return Stations.Chests(v)
                .Where(c => c.GetComponentInParent<Vagon>() == null && c.GetComponentInParent<Ship>() == null)
                .ToList();
        }

        private static List<ChestView> Views(List<Container> chests)
        {
            var views = new List<ChestView>();
            // Computed once for all chests, so each Accepts closure only tests its own flag.
            var armory = chests.Select(x => Armory.Is(x)).ToArray();
            bool anyArmory = armory.Any(x => x);
            for (int n = 0; n < chests.Count; n++)
            {
                var c = chests[n];
                bool isArmory = armory[n];
                var inv = c.GetInventory();
                // Example: with an armory present, a sword is accepted only by the armory, and
                // Wood only by the other chests. With no armory, ChestFilter decides alone. A busy
                // chest reports no room.
                var view = new ChestView
                {
                    Index = n,
                    X = c.transform.position.x,
                    Z = c.transform.position.z,
                    Board = c.GetComponent<ExpeditionBoard>() != null,
                    // An armory takes gear only; once there is one, the other
                    // chests take no gear.
                    Accepts = p => ChestFilter.Accepts(c, p)
                        && (isArmory ? Armory.IsGear(p) : !anyArmory || !Armory.IsGear(p)),
                    Room = p => Stations.ChestBusy(c) ? 0 : RoomFor(inv, p)
                };
                // Items holds the chest's total per prefab, counting every stack of it.
                foreach (var it in inv.GetAllItems())
                {
                    var prefab = Stations.PrefabOf(it);
                    if (prefab.Length != 0) view.Items[prefab] = view.Count(prefab) + it.m_stack;
                }
                views.Add(view);
            }
            return views;
        }

        private static int RoomFor(Inventory inv, string prefab)
        {
            // An unknown prefab has no room. Otherwise the room is free slots times stack size
            // plus the headroom on partial stacks of that prefab; for example 2 free slots, a
            // stack size of 50 and one stack of 30 give 100 + 20 = 120.
            if ((ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null) == null) return 0;
            int room = TenderJob.FreeSlots(inv) * TenderJob.StackSize(prefab);
            foreach (var it in inv.GetAllItems().Where(i => Stations.PrefabOf(i) == prefab))
                room += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            return room;
        }

        /// <summary>
        /// A fish whose check throws counts as in water, so FindLoose leaves it.
        /// </summary>
        private static bool OutOfWater(Fish f)
        { try { return f.IsOutOfWater(); } catch { return false; } }

        private static VillageTidy TidyOf(VillageBanner v)
        {
            VillageTidy t;
            if (!Tidies.TryGetValue(v.Id, out t)) Tidies[v.Id] = t = new VillageTidy();
            // The cache is reused for 2 s unless Dirty. A timestamp later than the current time
            // also forces a rescan.
            if (!t.Dirty && Time.time >= t.At && Time.time - t.At < TidyEvery) return t;
            var since = Perf.Now;
            t.Chests = SortChests(v);
            t.Views = Views(t.Chests);
            FindLoose(v, t);
            t.At = Time.time;
            t.Dirty = false;
            Perf.Add("scan/tidy", since);
            return t;
        }

        // A chest changed: the village's picture of them is looked at again.
        private void Changed()
        {
            // Marks the village's cache dirty, so the next TidyOf rescans chests and drops instead
            // of waiting out the 2 s.
            var v = VillageBanner.ById(_body.VillageId);
            VillageTidy t;
            if (v != null && Tidies.TryGetValue(v.Id, out t)) t.Dirty = true;
        }

        private static void FindLoose(VillageBanner v, VillageTidy t)
        {
            float r = v.Radius;
            var forests = FieldMarker.All.Where(f => f != null && f.IsValid && f.IsForest).ToList();
            var living = VillageHome.Peek(v).Where(x => x.IsAlive).ToList();
            bool farmer = living.Any(x => x.Role == "farmer");
            bool lumberjack = living.Any(x => x.Role == "lumberjack");
            // Carts are gathered once per scan, with 5 m beyond the radius so carts on the edge
            // still cover drops inside it.
            var carts = SceneCache.All<Vagon>(2f).Where(c => c != null
                && VillageRules.DistanceXZ(c.transform.position.x, c.transform.position.z,
                    v.Position.x, v.Position.z) <= r + 5f).ToList();
            if (t.FirstSeen.Count > 500) t.FirstSeen.Clear();
            Dictionary<long, bool> around = null;
            t.Loose.Clear();
            foreach (var drop in SceneCache.All<ItemDrop>(1f))
            {
                if (drop == null) continue;
                var p = drop.transform.position;
                if (VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z) > r) continue;
                var fish = drop.GetComponent<Fish>();
                if (fish != null && !OutOfWater(fish)) continue;
                var nv = drop.GetComponent<ZNetView>();
                // A drop parented to another object, such as one held in something, or one lying
                // under a cart is not loose.
                if (nv == null || !nv.IsValid() || drop.transform.parent != null || UnderCart(p, carts)) continue;
                int id = drop.GetInstanceID();
                float first;
                // A fresh drop is left alone for a few seconds.
                if (!t.FirstSeen.TryGetValue(id, out first))
                {
                    t.FirstSeen[id] = Time.time;
                    continue;
                }
                if (Time.time - first < 10f || HeldForPlayer(nv.GetZDO(), v, ref around)) continue;
                var prefab = Utils.GetPrefabName(drop.gameObject);
                // Drops inside a forest zone that its lumberjack deals with stay put.
                // FieldMarker.All is filtered to forest zones above, so farm zones are handled by
                // the cultivated-ground check below.
                if (forests.Any(f => f.Contains(p) && LeaveInZone(f, prefab, farmer, lumberjack))) continue;
                if (FieldWork.Cultivated(p) && SortRules.LeaveInZone(farmer, Crops.All.Any(i =>
                        i.Plan.Product == prefab || i.Cost.Any(c => c.Key == prefab))))
                    continue;
                t.Loose.Add(new LooseItem
                {
                    Drop = drop,
                    View = nv,
                    Key = "p" + id.ToString(),
                    Prefab = prefab,
                    Stack = drop.m_itemData.m_stack,
                    Max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize),
                    Placed = SortRules.Destination(t.Views, prefab, p.x, p.z, null) != null
                });
            }
            // Only what has somewhere to go is gathered into piles.
            var placed = t.Loose.Where(x => x.Placed).ToList();
            var piles = SortRules.Piles(placed.Select(x => x.Drop.transform.position.x).ToList(),
                placed.Select(x => x.Drop.transform.position.z).ToList(), SortRules.PileLink);
            // Pile indices are 0-based, so the count is the highest index plus one.
            t.Piles = 0;
            for (int i = 0; i < placed.Count; i++)
            {
                placed[i].Pile = piles[i];
                t.Piles = Mathf.Max(t.Piles, piles[i] + 1);
            }
        }

        private static bool UnderCart(Vector3 p, List<Vagon> carts)
        {
            foreach (var cart in carts)
            {
                // Only carts within 4 m (16 squared) are tested. Solid colliders are widened by
                // 0.4 m sideways and 1 m up and down.
                if ((cart.transform.position - p).sqrMagnitude > 16f) continue;
                foreach (var col in cart.GetComponentsInChildren<Collider>())
                {
                    if (col == null || col.isTrigger) continue;
                    var bounds = col.bounds;
                    bounds.Expand(new Vector3(0.4f, 1f, 0.4f));
                    if (bounds.Contains(p)) return true;
                }
            }
            return false;
        }

        private static bool LeaveInZone(FieldMarker f, string prefab, bool farmer, bool lumberjack)
        {
            if (f.IsForest)
                return SortRules.LeaveInZone(lumberjack,
                    Trees.Kinds.Count > 0 && Trees.AllProducts.Contains(prefab));
            bool crop = Crops.All.Any(i => i.Plan.Product == prefab || i.Cost.Any(c => c.Key == prefab));
            return SortRules.LeaveInZone(farmer, crop);
        }

        // ---------------------------------------------------------------- think

        public void Think()
        {
            // Both run on every call, even during a step, so pile claims stay fresh and queued
            // marks are written as soon as ownership arrives.
            KeepPile();
            WriteMarks();
            if (Active)
            {
                if (Time.time - _stepStarted > StepTimeout) Cancel("took too long");
                return;
            }
            var v = VillageBanner.ById(_body.VillageId);
            var pack = Pack;
            if (v == null || pack == null)
            {
                Status = "";
                return;
            }
            // Scans run at most every 2 s. Steps that finish set _nextScan to 0 to look again at
            // once.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 2f;
            var me = _body.transform.position;
            var tidy = TidyOf(v);
            var chests = tidy.Chests;
            var views = tidy.Views;

            long player;
            string fetchItem;
            int amount, got;
            if (Fetching(_body, out player, out fetchItem, out amount, out got))
            {
                var pl = PlayerById(player);
                if (!InVillage(pl, v))
                {
                    // The one who asked is gone: what was already taken, capped by what the pack
                    // still holds, becomes ordinary carry and goes back to a chest.
                    Carry(fetchItem, Mathf.Min(got, Stations.Count(pack, fetchItem)));
                    SetFetch(0L, "", 0, 0);
                    Status = "the one who asked has gone; putting it back";
                }
                else
                {
                    int left = amount - got;
                    var data = ObjectDB.instance.GetItemPrefab(fetchItem)?.GetComponent<ItemDrop>()?.m_itemData;
                    bool fits = data != null && pack.CanAddItem(data, 1);
                    // No chest is sought once the amount is reached or the pack can't take one
                    // more item. Otherwise the nearest usable chest holding the item is the
                    // source.
                    var source = left <= 0 || !fits ? null : chests
                        .Where(c => !Stations.ChestBusy(c) && !Avoided(c) && Stations.Count(c.GetInventory(), fetchItem) > 0)
                        .OrderBy(c => (c.transform.position - me).sqrMagnitude)
                        .FirstOrDefault();
                    if (source != null)
                    {
                        _chest = source;
                        _item = fetchItem;
                        Begin(Step.FetchTake, TenderJob.ApproachPoint(source.gameObject, me), source.gameObject,
                            "fetching " + Stations.ItemName(fetchItem) + " for " + pl.GetPlayerName());
                        return;
                    }
                    // Nothing more to take: whatever was gathered is brought to the player, even
                    // short of the amount.
                    if (got > 0 && Stations.Count(pack, fetchItem) > 0)
                    {
                        Begin(Step.Deliver, pl.transform.position, pl.gameObject,
                            string.Format("bringing {0} {1} to {2}", got, Stations.ItemName(fetchItem), pl.GetPlayerName()));
                        return;
                    }
                    // Neither taking nor delivering is possible, so the fetch ends with a message.
                    // "Pack full" is only chosen when more was wanted and the item is known. After
                    // this, Think carries on with other work in the same scan.
                    SetFetch(0L, "", 0, 0);
                    pl.Message(MessageHud.MessageType.Center, left > 0 && !fits && data != null
                        ? _body.VillagerName + ". My pack is full."
                        : _body.VillagerName + ". No " + Stations.ItemName(fetchItem) + " left in the chests.",
                        0, null, false);
                }
            }

            if (!_mendLoaded) LoadMend();
            // The worn item left the pack some other way, so the mend is dropped.
            if (_mend != null && !pack.GetAllItems().Contains(_mend))
            {
                _mend = null;
                _mendFrom = null;
                SaveMend();
            }
            if (_mend != null)
            {
                if (_mendFrom == null && _hasMendFrom)
                    _mendFrom = chests.FirstOrDefault(c => c != null
                        && (c.transform.position - _mendFromPos).sqrMagnitude < 0.25f);
                if (_mendFails >= 2)
                {
                    GiveUpMend("couldn't get to the station or the chest");
                }
                else
                {
                    // Still short of full durability, so it needs a station. A mended item skips
                    // straight to PutBack.
                    if (Worn(_mend, 0.999f))
                    {
                        string need;
                        var station = FarmerJob.RepairStation(v, _mend, out need, x => Avoided(x));
                        if (station != null)
                        {
                            Begin(Step.Mend, TenderJob.ApproachPoint(station.gameObject, me), station.gameObject,
                                "mending " + ItemLabel(_mend) + " at the " + Localized(station.m_name));
                            return;
                        }
                    }
                    // No station is reachable, or the item is already mended.
                    var home = PlaceFor(v, chests, _mend);
                    if (home != null)
                    {
                        _chest = home;
                        Begin(Step.PutBack, TenderJob.ApproachPoint(home.gameObject, me), home.gameObject,
                            "putting " + ItemLabel(_mend) + " back in its place");
                        return;
                    }
                    GiveUpMend("nowhere to put it back");
                }
            }

            // Entries whose items are no longer in the pack at all are dropped.
            foreach (var prefab in _carry.Keys.ToList())
            {
                if (Stations.Count(pack, prefab) <= 0)
                {
                    _carry.Remove(prefab);
                    SaveCarry();
                }
            }
            // One free slot will do for a sorter; anyone else standing in keeps three.
            int pickSlots = ReferenceEquals(_body.Job, this) ? 1 : 3;
            // While carrying, picking is tried first but limited to 15 m and to more free slots.
            // When it starts nothing, the load is stored.
            if (_carry.Count > 0 && TryPick(tidy, me, pack, pickSlots, true))
            {
                _movedLast = false;
                return;
            }
            var open = views.Where(c => chests[c.Index] != null && !Avoided(chests[c.Index])).ToList();
            // The first carried prefab with a destination among the chests not avoided is stored.
            // Chests are chosen from where the villager stands.
            foreach (var kv in _carry)
            {
                var dest = SortRules.Destination(open, kv.Key, me.x, me.z, null);
                if (dest == null) continue;
                _chest = chests[dest.Index];
                _item = kv.Key;
                Begin(Step.Store, TenderJob.ApproachPoint(_chest.gameObject, me), _chest.gameObject,
                    "putting away " + Stations.ItemName(kv.Key));
                return;
            }
            if (_carry.Count > 0)
                Status = "no chest takes " + Stations.ItemName(_carry.Keys.First()) + " (or no room)";

            // Picking, moving and mending all need a free slot. Repairing a piece does not.
            bool room = TenderJob.FreeSlots(pack) > 0;
            if (room)
            {
                if (TryPick(tidy, me, pack, pickSlots, false))
                {
                    _movedLast = false;
                    return;
                }
                if (TryMove(tidy, me))
                {
                    _movedLast = true;
                    return;
                }
                if (_carry.Count == 0 && TryMendGear(v, chests, me)) return;
            }
            if (_carry.Count == 0 && TryRepairPiece(v, me)) return;
            if (_carry.Count == 0)
            {
                // nowhere counts drops with no chest to take them. others counts drops held by
                // other sorters, or all placed ones when this sorter gave way in the last TryPick.
                int nowhere = 0, others = 0;
                if (room)
                {
                    foreach (var it in tidy.Loose)
                    {
                        if (it.Drop == null || !it.View.IsValid()) continue;
                        if (!it.Placed) nowhere++;
                        else if (_yielded || PickedByOther(it)) others++;
                    }
                }
                Status = !room ? "my pack is full"
                    : nowhere > 0 ? string.Format("the chests are full. {0} things lie about with nowhere to go (build another chest)", nowhere)
                    : others > 0 ? "the others are picking up the rest"
                    : _wornStuck > 0 ? (_wornStuck == 1 ? "1 worn item needs " + _wornNeed
                        : string.Format("{0} worn items need {1}", _wornStuck, _wornNeed))
                    : "everything is in its place";
            }
        }

        // ------------------------------------------------------ worn equipment

        private static bool Worn(ItemDrop.ItemData i, float below)
        {
            // Only items that use durability, can be repaired and have a positive maximum can be
            // worn. The below argument is a fraction of that maximum.
            return i != null && i.m_shared.m_useDurability && i.m_shared.m_canBeReparied
                && i.GetMaxDurability() > 0f && i.m_durability < i.GetMaxDurability() * below;
        }

        private static string Localized(string s)
        {
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }

        private static string ItemLabel(ItemDrop.ItemData i)
        {
            return Localized(i.m_shared.m_name).ToLowerInvariant();
        }

        // A mended item goes back where it belongs, not in whichever chest
        // happens to be nearest.
        private Container PlaceFor(VillageBanner v, List<Container> chests, ItemDrop.ItemData item)
        {
            // Gear has a home: the armory first, else the chest it came from.
            var armoury = chests.FirstOrDefault(c => c != null && Armory.Is(c) && !Stations.ChestBusy(c)
                && !Avoided(c) && c.GetInventory().CanAddItem(item, item.m_stack));
            if (armoury != null) return armoury;
            return _mendFrom != null && !Stations.ChestBusy(_mendFrom) && !Avoided(_mendFrom)
                && _mendFrom.GetInventory().CanAddItem(item, item.m_stack) ? _mendFrom : null;
        }

        private bool TryMendGear(VillageBanner v, List<Container> chests, Vector3 me)
        {
            _wornStuck = 0;
            if (TenderJob.FreeSlots(Pack) < 1) return false;
            // Only idle villagers and sorters take gear to stations.
            if (_body.Role != "idle" && _body.Role != "sorter") return false;
            // Chests are searched nearest first, and the first worn item that can be claimed and
            // has a reachable station is taken.
            foreach (var chest in chests.Where(x => x != null).OrderBy(x => (x.transform.position - me).sqrMagnitude))
            {
                if (chest.GetComponent<ExpeditionBoard>() != null || Stations.ChestBusy(chest) || Avoided(chest)) continue;
                foreach (var item in chest.GetInventory().GetAllItems())
                {
                    if (!Worn(item, WornBelow)) continue;
                    // The claim key is the chest and grid slot, so two villagers never go for the
                    // same item.
                    var key = "w" + chest.GetInstanceID().ToString() + ":" + item.m_gridPos.ToString();
                    if (ClaimedByOther(key)) continue;
                    string need;
                    var station = FarmerJob.RepairStation(v, item, out need, x => Avoided(x));
                    if (station == null)
                    {
                        // Counted only when no station at all could mend it.
                        string any;
                        // The second lookup ignores avoidance, so items whose station is only out
                        // of reach for now aren't counted. _wornNeed keeps the need text of the
                        // first stuck item.
                        if (FarmerJob.RepairStation(v, item, out any, null) == null && _wornStuck++ == 0)
                            _wornNeed = need;
                        continue;
                    }
                    Claim(key);
                    _chest = chest;
                    _item = Stations.PrefabOf(item);
                    _mend = item;
                    _mendFrom = chest;
                    Begin(Step.TakeWorn, TenderJob.ApproachPoint(chest.gameObject, me), chest.gameObject,
                        "taking the worn " + ItemLabel(item) + " to the " + Localized(station.m_name));
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------- damaged buildings

        // Damaged pieces per village, with when they were listed.
        private static readonly Dictionary<string, KeyValuePair<float, List<WearNTear>>>
            DamagedLists = new Dictionary<string, KeyValuePair<float, List<WearNTear>>>();

        private static bool NeedsRepair(WearNTear w)
        {
            float p;
            // A piece whose health check throws is not listed. Health exactly zero isn't listed
            // either.
            try { p = w.GetHealthPercentage(); } catch { return false; }
            return p > 0f && p < DamagedBelow;
        }

        private static List<WearNTear> DamagedIn(VillageBanner v)
        {
            KeyValuePair<float, List<WearNTear>> c;
            // The cached list is reused for 10 s. TryRepairPiece checks each piece again, since it
            // may have been repaired since.
            if (DamagedLists.TryGetValue(v.Id, out c) && Time.time >= c.Key && Time.time - c.Key < DamagedEvery)
                return c.Value;
            var since = Perf.Now;
            var damaged = new List<WearNTear>();
            // A piece is only listed if the station it needs stands in the village.
            var stations = SceneCache.All<CraftingStation>(5f);
            foreach (var w in SceneCache.All<WearNTear>(5f))
            {
                if (w == null) continue;
                var at = w.transform.position;
                if (VillageRules.DistanceXZ(at.x, at.z, v.Position.x, v.Position.z) > v.Radius) continue;
                if (!NeedsRepair(w)) continue;
                if (w.GetComponentInParent<Ship>() != null
                    || w.GetComponentInParent<Vagon>() != null) continue;
                var piece = w.GetComponent<Piece>();
                var need = piece != null ? piece.m_craftingStation : null;
                // A piece that needs a crafting station is skipped unless a station of the same
                // name stands within the village radius.
                if (need != null && !stations.Any(s => s != null && s.m_name == need.m_name
                    && VillageRules.DistanceXZ(s.transform.position.x, s.transform.position.z,
                        v.Position.x, v.Position.z) <= v.Radius)) continue;
                damaged.Add(w);
            }
            DamagedLists[v.Id] = new KeyValuePair<float, List<WearNTear>>(Time.time, damaged);
            Perf.Add("scan/damaged", since);
            return damaged;
        }

        private bool TryRepairPiece(VillageBanner v, Vector3 me)
        {
            WearNTear best = null;
            float bestDist = float.MaxValue;
            foreach (var w in DamagedIn(v))
            {
                // Pieces claimed by someone else or avoided are passed over, and the nearest of
                // the rest is taken.
                if (w == null || Avoided(w) || !NeedsRepair(w)) continue;
                if (ClaimedByOther("r" + w.GetInstanceID().ToString())) continue;
                float d = (w.transform.position - me).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = w;
                }
            }
            if (best == null) return false;
            Claim("r" + best.GetInstanceID().ToString());
            var piece = best.GetComponent<Piece>();
            Begin(Step.RepairPiece, TenderJob.ApproachPoint(best.gameObject, me), best.gameObject,
                "repairing the " + (piece != null ? Localized(piece.m_name).ToLowerInvariant() : "building"));
            return true;
        }

        // ------------------------------------------------------- TTL eviction

        internal static void Sweep(bool reset)
        {
            // reset empties all four tables at once. Otherwise only stale entries go: damaged
            // lists after 60 s, tidy caches after 60 s, claims past SortRules.ClaimFor, and
            // registrations whose body is gone. Entries stamped later than the current time are
            // dropped too.
            if (reset)
            {
                DamagedLists.Clear();
                Tidies.Clear();
                Claims.Clear();
                Here.Clear();
                return;
            }
            StaticSweep.DropWhere(DamagedLists, (id, c) =>
                Time.time < c.Key || Time.time - c.Key > DamagedEvery * 6);
            StaticSweep.DropWhere(Tidies, (id, t) => Time.time < t.At || Time.time - t.At > TidyEvery * 30);
            // Older than the longest hold a claim is measured against, so an
            // entry never outlives the job it stands for.
            StaticSweep.DropWhere(Claims, (k, c) => c.Key == null || Time.time < c.Value
                || Time.time - c.Value > SortRules.ClaimFor);
            // A dead body's registration, or an id a relog left behind.
            StaticSweep.DropWhere(Here, (id, b) => b == null);
        }

        // One job, one villager: whoever takes it claims it, and a claim is
        // honoured for 95 s unless asked for less.
        private static readonly Dictionary<string, KeyValuePair<VillagerBody, float>> Claims
            = new Dictionary<string, KeyValuePair<VillagerBody, float>>();

        private static readonly Dictionary<string, VillageTidy> Tidies
            = new Dictionary<string, VillageTidy>();

        /// <summary>
        /// Hashed once, so ZDO reads and writes on drops avoid hashing the key each time.
        /// </summary>
        private static readonly int HashFor = KeyFor.GetStableHashCode();
        private static readonly int HashForAt = KeyForAt.GetStableHashCode();

        // A drop being picked up, or a chest being emptied, is marked on the
        // object itself, so villagers on other machines leave it alone too.
        private static readonly int HashPick = KeyPick.GetStableHashCode();
        private static readonly int HashPickAt = KeyPickAt.GetStableHashCode();
        private static readonly int HashMove = KeyMove.GetStableHashCode();
        private static readonly int HashMoveAt = KeyMoveAt.GetStableHashCode();

        private string _id = "";

        // Villagers on this machine by id, registered the first time they
        // need their id.
        private static readonly Dictionary<string, VillagerBody> Here
            = new Dictionary<string, VillagerBody>();

        /// <summary>
        /// An empty VillagerId isn't cached or registered, so it is asked again next time.
        /// </summary>
        private string MyId
        {
            get
            {
                if (_id.Length == 0)
                {
                    _id = _body.VillagerId;
                    if (_id.Length > 0) Here[_id] = _body;
                }
                return _id;
            }
        }

        /// <summary>Someone else's mark is on this object and still holds.
        /// A villager on this machine that owns its body is left to the
        /// claims instead.</summary>
        private bool MarkedByOther(ZNetView nv, bool pick)
        {
            if (nv == null || !nv.IsValid() || ZNet.instance == null) return false;
            var z = nv.GetZDO();
            var who = z.GetString(pick ? HashPick : HashMove, "");
            // No mark, or this villager's own mark, never blocks.
            if (who.Length == 0 || who == MyId) return false;
            VillagerBody other;
            // The marker is a villager on this machine that owns its body, so the Claims table
            // already covers it and the mark is ignored.
            if (Here.TryGetValue(who, out other) && other != null && other.Zdo != null && other.Zdo.IsOwner())
                return false;
            double age = (ZNet.instance.GetTime().Ticks
                - z.GetLong(pick ? HashPickAt : HashMoveAt, 0L)) / 1e7;
            return SortRules.ClaimHolds(age);
        }

        private void Mark(ZNetView nv, bool pick)
        {
            if (nv == null || !nv.IsValid() || MyId.Length == 0) return;
            // Only the owner of an object may write its ZDO. When this machine already owns it,
            // the mark is written at once.
            if (nv.IsOwner()) { WriteMark(nv, pick, true); return; }
            // Only the owner may write; ask for it, and WriteMarks writes the
            // mark once it has arrived.
            nv.ClaimOwnership();
            // Ownership is asked for, and the mark is queued once; repeated calls for the same
            // object and kind add nothing.
            foreach (var u in _unwritten)
                if (u.Key == nv && u.Value == pick) return;
            _unwritten.Add(new KeyValuePair<ZNetView, bool>(nv, pick));
        }

        private void WriteMarks()
        {
            // Walks backwards so entries can be removed mid-loop. Entries for vanished objects are
            // dropped, and entries still waiting for ownership stay queued.
            for (int i = _unwritten.Count - 1; i >= 0; i--)
            {
                var nv = _unwritten[i].Key;
                if (nv == null || !nv.IsValid()) { _unwritten.RemoveAt(i); continue; }
                if (!nv.IsOwner()) continue;
                WriteMark(nv, _unwritten[i].Value, true);
                _unwritten.RemoveAt(i);
            }
        }

        private void Unmark(ZNetView nv, bool pick)
        {
            _unwritten.RemoveAll(u => u.Key == nv && u.Value == pick);
            // Only a mark holding this villager's id is cleared, and only when this machine owns
            // the object. The queue entry goes in any case.
            if (nv != null && nv.IsValid() && nv.IsOwner()
                && nv.GetZDO().GetString(pick ? HashPick : HashMove, "") == MyId)
                WriteMark(nv, pick, false);
        }

        private void WriteMark(ZNetView nv, bool pick, bool on)
        {
            var z = nv.GetZDO();
            // Clearing writes an empty id and a zero time. MarkedByOther treats the empty id as no
            // mark.
            z.Set(pick ? HashPick : HashMove, on ? MyId : "");
            z.Set(pick ? HashPickAt : HashMoveAt,
                on && ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }

        /// <summary>Another villager is picking this drop up: claimed here
        /// within the pile hold, or marked on the drop.</summary>
        private bool PickedByOther(LooseItem it)
        {
            return ClaimedByOther(it.Key, PileHold) || MarkedByOther(it.View, true);
        }

        /// <summary>Claim and mark every drop of the pile we are about to pick up.</summary>
        private void HoldPile(List<LooseItem> items)
        {
            foreach (var it in items)
            {
                // Each drop is claimed in Claims and marked on its ZDO, so sorters on this machine
                // and on others both skip it.
                _pile.Add(it);
                Claims[it.Key] = new KeyValuePair<VillagerBody, float>(_body, Time.time);
                Mark(it.View, true);
            }
        }

        private void KeepPile()
        {
            for (int i = _pile.Count - 1; i >= 0; i--)
            {
                var it = _pile[i];
                // Drops that are gone, or that another sorter has claimed within the pile hold,
                // leave the pile. The rest get a fresh claim time.
                if (it.Drop == null || ClaimedByOther(it.Key, PileHold)) { _pile.RemoveAt(i); continue; }
                Claims[it.Key] = new KeyValuePair<VillagerBody, float>(_body, Time.time);
            }
        }

        private void Unhold(int i)
        {
            var it = _pile[i];
            KeyValuePair<VillagerBody, float> mine;
            // The claim is removed only if it is still this body's.
            if (Claims.TryGetValue(it.Key, out mine) && mine.Key == _body) Claims.Remove(it.Key);
            if (it.Drop != null) Unmark(it.View, true);
            _pile.RemoveAt(i);
        }

        private void ReleasePile()
        {
            for (int i = _pile.Count - 1; i >= 0; i--) Unhold(i);
        }

        // ------------------------------------------------------------- picking

        private bool TryPick(VillageTidy t, Vector3 me, Inventory pack, int pickSlots, bool carrying)
        {
            _yielded = false;
            foreach (var it in t.Loose)
            {
                // Any placed drop lying about keeps the body marked as having work pending for 6
                // s.
                if (it.Placed && it.Drop != null)
                {
                    _body.WorkPendingUntil = Time.time + 6f;
                    break;
                }
            }

            // The pile already held is finished first, nearest drop next.
            LooseItem next = null;
            float nextDist = float.MaxValue;
            // A held pile is finished before a new one is assigned. Drops that vanished, got
            // picked up, are avoided or were taken by another sorter leave the pile, and the
            // nearest remaining one is next.
            for (int i = _pile.Count - 1; i >= 0; i--)
            {
                var it = _pile[i];
                if (it.Drop == null || !it.View.IsValid() || it.Drop.transform.parent != null
                    || Avoided(it.Drop) || PickedByOther(it))
                {
                    Unhold(i);
                    continue;
                }
                float d = (it.Drop.transform.position - me).sqrMagnitude;
                if (d < nextDist)
                {
                    nextDist = d;
                    next = it;
                }
            }
            if (next != null && pack.CanAddItem(next.Drop.m_itemData, next.Drop.m_itemData.m_stack))
            {
                BeginPick(next);
                return true;
            }
            // The pile is empty or the pack can't take its nearest drop, so it is let go and a new
            // one is assigned.
            ReleasePile();

            int free = TenderJob.FreeSlots(pack);
            // Example: a sorter (pickSlots 1) needs at least 2 free slots while carrying and 1
            // otherwise. Anyone else (pickSlots 3) needs 3 in both cases, since Max(1, 2) is 2.
            if (carrying ? free <= Mathf.Max(1, pickSlots - 1) : free < pickSlots) return false;
            _reach = carrying ? CarryReach : float.MaxValue;
            // Registers this sorter as free right now, so other sorters include it when they share
            // out the piles.
            t.Free[_body.GetInstanceID()] = new KeyValuePair<float, SorterJob>(Time.time, this);

            var open = new List<LooseItem>[t.Piles];
            for (int p = 0; p < t.Piles; p++) open[p] = new List<LooseItem>();
            foreach (var it in t.Loose)
            {
                // Drops with no pile, already gone, picked up, or held by another sorter are not
                // offered.
                if (it.Pile >= 0 && it.Drop != null && it.View.IsValid()
                    && it.Drop.transform.parent == null && !PickedByOther(it))
                    open[it.Pile].Add(it);
            }

            // Every sorter that was free here in the last few seconds shares out the piles.
            var who = new List<SorterJob> { this };
            foreach (var kv in t.Free.ToList())
            {
                var other = kv.Value.Value;
                if (other == this) continue;
                if (Time.time - kv.Value.Key > FreeFor || other._body == null || other.Active)
                    t.Free.Remove(kv.Key);
                else
                    who.Add(other);
            }
            var tidiers = new List<SortRules.TidierView>();
            foreach (var s in who)
            {
                var at = s._body.transform.position;
                var carry = s._carry;
                tidiers.Add(new SortRules.TidierView
                {
                    X = at.x,
                    Z = at.z,
                    Reach = s._reach,
                    Carries = x => carry.ContainsKey(x)
                });
            }
            var piles = new List<SortRules.PileView>();
            for (int p = 0; p < t.Piles; p++)
            {
                float sumX = 0f, sumZ = 0f;
                var counts = new Dictionary<string, int>();
                foreach (var it in open[p])
                {
                    var pos = it.Drop.transform.position;
                    sumX += pos.x;
                    sumZ += pos.z;
                    int n;
                    counts[it.Prefab] = (counts.TryGetValue(it.Prefab, out n) ? n : 0) + it.Stack;
                }
                // The count is at least 1 so an empty pile divides by one instead of zero. Its
                // centre is then (0, 0) and MainItem gets no counts.
                int count = Mathf.Max(1, open[p].Count);
                bool mostly;
                var main = SortRules.MainItem(counts, out mostly);
                piles.Add(new SortRules.PileView { X = sumX / count, Z = sumZ / count, Main = main, Mostly = mostly });
            }

            // A sorter can reach a pile when at least one of its drops is neither avoided by it
            // nor lying on a spot it avoids.
            Func<int, int, bool> reachable = (ti, pi) => open[pi].Any(x =>
                !who[ti].Avoided(x.Drop) && !who[ti].AvoidedSpot(x.Drop.transform.position));
            int mine = SortRules.Assign(tidiers, piles, reachable)[0];
            if (mine < 0)
            {
                // None for us: note whether one we could have had went to another.
                for (int p = 0; p < piles.Count && !_yielded; p++) _yielded = reachable(0, p);
                return false;
            }

            // Nearest first, each next one nearest the last.
            var batch = open[mine].Where(x => !Avoided(x.Drop) && !AvoidedSpot(x.Drop.transform.position)).ToList();
            var order = new List<LooseItem>();
            var last = me;
            while (batch.Count > 0)
            {
                int best = 0;
                for (int i = 1; i < batch.Count; i++)
                {
                    if ((batch[i].Drop.transform.position - last).sqrMagnitude
                        < (batch[best].Drop.transform.position - last).sqrMagnitude)
                        best = i;
                }
                order.Add(batch[best]);
                last = batch[best].Drop.transform.position;
                batch.RemoveAt(best);
            }

            // Room left on the stacks already in the pack.
            var stackRoom = new Dictionary<string, int>();
            foreach (var item in pack.GetAllItems())
            {
                var prefab = Stations.PrefabOf(item);
                if (prefab.Length == 0) continue;
                int n;
                stackRoom[prefab] = (stackRoom.TryGetValue(prefab, out n) ? n : 0)
                    + Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
            }
            // A reserve of 1 slot for a sorter and 2 for anyone else is kept free, but at least 1
            // slot is used. For example, 5 free slots give a sorter 4.
            int slots = Mathf.Max(1, free - (pickSlots == 1 ? 1 : 2));
            var fits = SortRules.TakeAsFits(slots,
                order.Select(x => x.Prefab).ToList(),
                order.Select(x => x.Stack).ToList(),
                order.Select(x => x.Max).ToList(),
                stackRoom);
            // Only drops that SortRules.TakeAsFits judged to fit are taken, still in visiting
            // order.
            var take = order.Where((x, i) => fits[i]).ToList();
            if (take.Count == 0) return false;
            HoldPile(take);
            BeginPick(take[0]);
            return true;
        }

        private void BeginPick(LooseItem it)
        {
            foreach (var held in _pile)
            {
                // Rewrites the marks on held drops this machine owns, which refreshes their
                // timestamps before the next drop is walked to.
                if (held.Drop != null && held.View.IsValid() && held.View.IsOwner())
                    WriteMark(held.View, true, true);
            }
            var at = it.Drop.transform.position;
            Begin(Step.Pick, at, it.Drop.gameObject,
                string.Format("picking up {0} at ({1:0}, {2:0})", Stations.ItemName(it.Prefab), at.x, at.z));
        }

        // -------------------------------------------------------------- moving

        private bool TryMove(VillageTidy t, Vector3 me)
        {
            var chests = t.Chests;
            var open = t.Views.Where(c => chests[c.Index] != null && !Avoided(chests[c.Index])).ToList();
            // NextMove gives the source chest view, the prefab and a destination view.
            // MovesBetween then lists every prefab going from that source to the same destination,
            // so one trip takes them all.
            var move = SortRules.NextMove(open, me.x, me.z,
                c => !Stations.ChestBusy(chests[c.Index]) && !EmptiedByOther(chests[c.Index]));
            if (move == null) return false;
            var source = chests[move.Item1.Index];
            // Claimed here and marked on the chest's ZDO, so no other sorter empties the same
            // chest. Release clears both.
            Claim(MoveKey(source));
            _moveFrom = Stations.ViewOf(source);
            Mark(_moveFrom, false);
            _chest = source;
            _item = move.Item2;
            _moveItems = SortRules.MovesBetween(open, move.Item1, move.Item3);
            if (!_moveItems.Contains(_item)) _moveItems.Add(_item);
            Begin(Step.Take, TenderJob.ApproachPoint(_chest.gameObject, me), _chest.gameObject,
                "taking " + Names(_moveItems) + " to "
                + (move.Item1.Board ? "the chests" : _moveItems.Count == 1 ? "where it belongs" : "where they belong"));
            return true;
        }

        private bool EmptiedByOther(Container c)
        {
            return ClaimedByOther(MoveKey(c)) || MarkedByOther(Stations.ViewOf(c), false);
        }

        private static string Names(List<string> items)
        {
            var names = items.Select(i => Stations.ItemName(i)).ToList();
            if (names.Count == 1) return names[0];
            // Joins with commas and a final "and": three names give "a, b and c".
            return string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        // ------------------------------------------------------------ steering

        public bool Steer(BaseAI ai)
        {
            if (!Active) return false;
            // The target object is gone. For a pick, the next scan runs at once so the next drop
            // is chosen without waiting.
            if (_object == null)
            {
                // Gone - most likely picked up by someone else. Look again at once.
                bool picking = _step == Step.Pick;
                End();
                if (picking)
                {
                    _nextScan = 0f;
                    _body.ThinkSoon();
                }
                return false;
            }
            var pos = _body.transform.position;
            // Drops and players can move, so their position is followed every call.
            if (_step == Step.Pick || _step == Step.Deliver) _target = _object.transform.position;
            var goal = _step == Step.Pick ? _target + _pickOffset : _target;
            // A delivery walks straight to the player until within 2.2 m, with no side tries.
            if (_step == Step.Deliver && VillageRules.DistanceXZ(pos.x, pos.z, _target.x, _target.z) > 2.2f)
            {
                _body.Mover.Toward(ai, _target);
                if (_body.Mover.GaveUp)
                {
                    Cancel("stuck");
                    return false;
                }
                return true;
            }
            // Picks and deliveries measure to the object's position on the ground. Chests,
            // stations and pieces are measured to their edge, since their centre may be out of
            // reach.
            float dist = _step == Step.Pick || _step == Step.Deliver
                ? VillageRules.DistanceXZ(pos.x, pos.z, _target.x, _target.z)
                : TenderJob.EdgeDistance(_object, pos);
            // Standing within 0.7 m of the approach point and within 2.2 m of the object's edge
            // counts as arrived, even outside the 1.3 m reach.
            bool onSpot = _step != Step.Pick
                && VillageRules.DistanceXZ(pos.x, pos.z, _target.x, _target.z) < 0.7f && dist < 2.2f;
            float reach = _step == Step.Pick ? PickReach : _step == Step.Deliver ? 2.2f : 1.3f;
            if (dist > reach && !onSpot && !(_step == Step.Pick && _pickBlocked && dist < PickReachBlocked))
            {
                _body.Mover.Toward(ai, goal);
                // Walking failed within 2.6 m of a drop: the pick is done from here, since
                // _pickBlocked widens the reach for the check above.
                if (_body.Mover.GaveUp && _step == Step.Pick && dist < PickReachBlocked)
                {
                    // Close enough to reach over whatever is in the way.
                    _pickBlocked = true;
                    return true;
                }
                // Up to three other sides are tried, 1.4 m out from the drop and turned 90°, 180°
                // and 270° from the side the villager came from. Approaching from +x, the first
                // try aims at the drop's -z side.
                if (_body.Mover.GaveUp && _step == Step.Pick && _sideTry < 3)
                {
                    _sideTry++;
                    var away = pos - _target;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                    _pickOffset = Quaternion.Euler(0f, 90f * _sideTry, 0f) * away.normalized * 1.4f;
                    VillagePlugin.Debug("[sorter] " + _body.VillagerName + ": trying another side of " + _object.name + ".");
                    return true;
                }
                if (_body.Mover.GaveUp)
                {
                    // Other steps pick a new approach point from a spot 3 m out on a turned side
                    // of the object.
                    if (_step != Step.Pick && _sideTry < 3)
                    {
                        _sideTry++;
                        var at = _object.transform.position;
                        var away = pos - at;
                        away.y = 0f;
                        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                        _target = TenderJob.ApproachPoint(_object,
                            at + Quaternion.Euler(0f, 90f * _sideTry, 0f) * away.normalized * 3f);
                        VillagePlugin.Debug("[sorter] " + _body.VillagerName + ": trying another side of " + _object.name + ".");
                        return true;
                    }
                    // After three side tries the step is cancelled as stuck, which avoids the
                    // object and counts a failure against its spot.
                    Cancel("stuck");
                    return false;
                }
                return true;
            }
            ai.StopMoving();
            _body.Humanoid.SetLookDir(_object.transform.position - pos, 0.5f);
            // The first call on arrival only records the time. Do runs once 0.6 s have passed.
            if (_arrivedAt < 0f)
            {
                _arrivedAt = Time.time;
                return true;
            }
            if (Time.time - _arrivedAt < 0.6f) return true;
            bool again = false;
            // A step that throws is logged and treated as over, so a bad object can't stall the
            // villager.
            try
            {
                again = Do();
            }
            catch (Exception e)
            {
                VillagePlugin.Log.LogWarning(string.Format("[sorter] {0}: {1} failed: {2}",
                    _body.VillagerName, _step, e.Message));
            }
            // True means ownership was asked for. Do runs again after another 0.6 s, and _tries
            // limits how often.
            if (again)
            {
                _arrivedAt = Time.time;
            }
            else
            {
                End();
                _nextScan = 0f;
                _body.ThinkSoon();
            }
            return true;
        }

        private void Carry(string prefab, int n)
        {
            // Zero or negative counts add nothing, so the saved carry never holds empty entries.
            if (n <= 0) return;
            int had;
            _carry[prefab] = (_carry.TryGetValue(prefab, out had) ? had : 0) + n;
            SaveCarry();
        }

        /// <summary>Does the step on arrival. True to try again shortly
        /// (ownership is on its way), false when the step is over.</summary>
        private bool Do()
        {
            var pack = Pack;
            if (pack == null) return false;
            switch (_step)
            {
                case Step.Pick:
                {
                    var drop = _object != null ? _object.GetComponent<ItemDrop>() : null;
                    var nv = drop != null ? drop.GetComponent<ZNetView>() : null;
                    if (nv == null || !nv.IsValid()) return false;
                    if (!nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                        // Ownership was asked for. The first three attempts return true to try
                        // again; the fourth gives the step up.
                        return ++_tries < 4;
                    }
                    var prefab = Utils.GetPrefabName(drop.gameObject);
                    // The pack gets a copy, and its drop prefab is set from the object database by
                    // the drop's prefab name, so it drops again as the right object.
                    var item = drop.m_itemData.Clone();
                    item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab) ?? item.m_dropPrefab;
                    if (!TenderJob.AddExact(pack, item))
                    {
                        // The pack couldn't take it exactly, so the drop is avoided for 120 s.
                        _avoid[drop.GetInstanceID()] = Time.time;
                        return false;
                    }
                    // The drop is unheld while it still exists, so its mark can be cleared before
                    // it is destroyed.
                    for (int i = _pile.Count - 1; i >= 0; i--)
                        if (_pile[i].Drop == drop) Unhold(i);
                    // Destroyed through ZNetScene, which removes the drop from the networked
                    // world.
                    ZNetScene.instance.Destroy(drop.gameObject);
                    Carry(prefab, item.m_stack);
                    VillagePlugin.Debug(string.Format("[sorter] {0}: picked up {1} {2}.",
                        _body.VillagerName, item.m_stack, prefab));
                    return false;
                }
                case Step.Take:
                {
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    var nv = Stations.ViewOf(_chest);
                    if (!nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                        return ++_tries < 4;
                    }
                    int moved = 0;
                    var took = new List<string>();
                    var items = _moveItems.Count > 0 ? _moveItems : new List<string> { _item };
                    foreach (var prefab in items)
                    {
                        // Moves every unit of each listed prefab the chest holds. Only what
                        // actually moved counts as carry.
                        int n = TenderJob.Move(_chest.GetInventory(), pack, prefab,
                            Stations.Count(_chest.GetInventory(), prefab));
                        if (n <= 0) continue;
                        Carry(prefab, n);
                        moved += n;
                        took.Add(n.ToString() + " " + prefab);
                    }
                    // Nothing moved, so the chest is avoided for 120 s. Otherwise the village's
                    // cache is marked dirty so the next scan sees the changed chest.
                    if (moved <= 0) _avoid[_chest.GetInstanceID()] = Time.time;
                    else Changed();
                    VillagePlugin.Debug("[sorter] " + _body.VillagerName + ": took " + string.Join(", ", took.ToArray())
                        + " from " + _chest.name + ".");
                    return false;
                }
                case Step.FetchTake:
                {
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    var nv = Stations.ViewOf(_chest);
                    if (!nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                        return ++_tries < 4;
                    }
                    long player;
                    string prefab;
                    int amount, got;
                    if (!Fetching(_body, out player, out prefab, out amount, out got)) return false;
                    // Takes no more than is still wanted. A chest that gives nothing is avoided,
                    // and the next fetch scan then looks at other chests.
                    int n = TenderJob.Move(_chest.GetInventory(), pack, prefab,
                        Mathf.Min(amount - got, Stations.Count(_chest.GetInventory(), prefab)));
                    if (n <= 0)
                    {
                        _avoid[_chest.GetInstanceID()] = Time.time;
                        return false;
                    }
                    SetFetch(player, prefab, amount, got + n);
                    Changed();
                    VillagePlugin.Debug(string.Format("[sorter] {0}: took {1} {2} for a player ({3}/{4}).",
                        _body.VillagerName, n, prefab, got + n, amount));
                    // The next Think runs its scan at once, to take more or to deliver.
                    _nextScan = 0f;
                    return false;
                }
                case Step.Deliver:
                {
                    long player;
                    string prefab;
                    int amount, got;
                    if (!Fetching(_body, out player, out prefab, out amount, out got)) return false;
                    var pl = _object != null ? _object.GetComponent<Player>() : null;
                    if (pl == null) return false;
                    // Hands over at most what was gathered, capped by what the pack still holds,
                    // stack by stack.
                    int left = Mathf.Min(got, Stations.Count(pack, prefab));
                    foreach (var it in pack.GetAllItems().Where(i => Stations.PrefabOf(i) == prefab).ToList())
                    {
                        if (left <= 0) break;
                        int n = Mathf.Min(left, it.m_stack);
                        var part = it.Clone();
                        part.m_stack = n;
                        pack.RemoveItem(it, n);
                        // Each part is dropped just in front of the player and marked as theirs,
                        // so sorters leave it lying.
                        MarkDelivered(ItemDrop.DropItem(part, n,
                            pl.transform.position + Vector3.up * 0.5f + pl.transform.forward * 0.4f,
                            Quaternion.identity), player);
                        left -= n;
                    }
                    SetFetch(0L, "", 0, 0);
                    VillageNet.Notice(string.Format("{0} brought {1} {2} to {3}.",
                        _body.VillagerName, got, Stations.ItemName(prefab), pl.GetPlayerName()), pl.transform.position);
                    _nextScan = 0f;
                    return false;
                }
                case Step.TakeWorn:
                {
                    // Any early failure clears _mend so the next scan doesn't carry on with an
                    // item never taken.
                    if (_chest == null || _mend == null || Stations.ChestBusy(_chest))
                    {
                        _mend = null;
                        return false;
                    }
                    var nv = Stations.ViewOf(_chest);
                    if (!nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                        return ++_tries < 4;
                    }
                    var inv = _chest.GetInventory();
                    // _mend is still the chest's own item here, so Contains checks that it hasn't
                    // been taken or moved meanwhile.
                    if (!inv.GetAllItems().Contains(_mend))
                    {
                        _mend = null;
                        return false;
                    }
                    var worn = _mend.Clone();
                    if (!pack.CanAddItem(worn, worn.m_stack))
                    {
                        _mend = null;
                        return false;
                    }
                    // The item leaves the chest before the copy goes into the pack. If the pack
                    // refuses the copy, the copy goes back into the chest.
                    inv.RemoveItem(_mend);
                    if (!TenderJob.AddExact(pack, worn))
                    {
                        TenderJob.AddExact(inv, worn);
                        _mend = null;
                        return false;
                    }
                    // From here _mend is the copy in the pack, which SaveMend describes for a
                    // relog.
                    _mend = worn;
                    _mendFrom = _chest;
                    _mendFails = 0;
                    SaveMend();
                    Changed();
                    VillagePlugin.Debug(string.Format("[caretaker] {0}: took the worn {1} ({2:0}/{3:0}) from {4}.",
                        _body.VillagerName, worn.m_shared.m_name, worn.m_durability, worn.GetMaxDurability(), _chest.name));
                    _nextScan = 0f;
                    return false;
                }
                case Step.Mend:
                {
                    if (_mend == null || !pack.GetAllItems().Contains(_mend)) return false;
                    // Durability is set to the item's maximum at the station, and the new state is
                    // saved.
                    _mend.m_durability = _mend.GetMaxDurability();
                    FarmerJob.InventoryChanged(pack);
                    SaveMend();
                    _body.RaiseSkill("Crafting", 0.5f);
                    VillagePlugin.Debug("[caretaker] " + _body.VillagerName + ": mended " + _mend.m_shared.m_name + ".");
                    _nextScan = 0f;
                    return false;
                }
                case Step.PutBack:
                {
                    if (_chest == null || _mend == null || Stations.ChestBusy(_chest)) return false;
                    var nv = Stations.ViewOf(_chest);
                    if (!nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                        return ++_tries < 4;
                    }
                    if (!pack.GetAllItems().Contains(_mend))
                    {
                        _mend = null;
                        return false;
                    }
                    var mended = _mend.Clone();
                    // The chest refused the item: it is avoided, and the failure counts toward the
                    // two after which Think gives the mend up.
                    if (!TenderJob.AddExact(_chest.GetInventory(), mended))
                    {
                        _avoid[_chest.GetInstanceID()] = Time.time;
                        _mendFails++;
                        return false;
                    }
                    // Removed from the pack only once the chest has taken the copy, so the item is
                    // never lost between them.
                    pack.RemoveItem(_mend);
                    Changed();
                    VillagePlugin.Debug("[caretaker] " + _body.VillagerName + ": put " + mended.m_shared.m_name
                        + " in " + _chest.name + ".");
                    _mend = null;
                    _mendFrom = null;
                    _hasMendFrom = false;
                    SaveMend();
                    return false;
                }
                case Step.RepairPiece:
                {
                    var w = _object != null ? _object.GetComponent<WearNTear>() : null;
                    if (w == null) return false;
                    // A repair that returns false avoids the piece for 120 s, so it is not chosen
                    // again right away.
                    bool done = w.Repair();
                    if (!done) _avoid[w.GetInstanceID()] = Time.time;
                    _body.RaiseSkill("Crafting", 0.2f);
                    VillagePlugin.Debug("[caretaker] " + _body.VillagerName + ": repaired " + w.name
                        + " (" + (done ? "done" : "not needed") + ").");
                    return false;
                }
                case Step.Store:
                {
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    var nv = Stations.ViewOf(_chest);
                    if (!nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                        return ++_tries < 4;
                    }
                    var v = VillageBanner.ById(_body.VillageId);
                    // The same cached scan Think used, read again in case the chests have changed.
                    var tidy = v != null ? TidyOf(v) : null;
                    var chests = tidy != null ? tidy.Chests : new List<Container>();
                    var views = tidy != null ? tidy.Views : new List<ChestView>();
                    var at = _chest.transform.position;
                    var put = new List<string>();
                    // The item we came for, and anything else whose place is this chest.
                    foreach (var kv in _carry.ToList())
                    {
                        var dest = SortRules.Destination(views, kv.Key, at.x, at.z, null);
                        // A carried prefab goes in when it is the one the step came for, or when
                        // its destination seen from this chest is this chest, and only if the
                        // chest's filter takes it.
                        if ((kv.Key == _item || (dest != null && chests[dest.Index] == _chest))
                            && ChestFilter.Accepts(_chest, kv.Key))
                        {
                            int n = TenderJob.Move(pack, _chest.GetInventory(), kv.Key,
                                Mathf.Min(kv.Value, Stations.Count(pack, kv.Key)));
                            if (n > 0)
                            {
                                put.Add(n.ToString() + " " + kv.Key);
                                // Carry entries shrink by what was put away, and go when they
                                // reach zero. What stays is stored on a later trip.
                                if (kv.Value - n <= 0) _carry.Remove(kv.Key);
                                else _carry[kv.Key] = kv.Value - n;
                            }
                        }
                    }
                    SaveCarry();
                    if (put.Count == 0)
                    {
                        // Nothing was put away, so the chest is avoided for 120 s and the next
                        // Store picks another chest.
                        _avoid[_chest.GetInstanceID()] = Time.time;
                        return false;
                    }
                    Changed();
                    VillagePlugin.Debug("[sorter] " + _body.VillagerName + ": put " + string.Join(", ", put.ToArray())
                        + " in " + _chest.name + ".");
                    return false;
                }
                default:
                    return false;
            }
        }
    }
}
