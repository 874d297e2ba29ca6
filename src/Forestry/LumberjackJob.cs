using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Forestry
{
    // A lumberjack: works the village's forest zones. He picks up the wood lying in them, cuts up
    // logs and stumps, replants the spots of felled trees and plants new trees of the zone's chosen
    // kinds, fells grown trees of the kinds not skipped, stores the wood in the village chests and
    // takes his worn axe to a station to repair it.
    //
    // He can use a cargo cart of his village: he pulls it to a spot at the edge of his zone, loads
    // it with what he carries, and pulls it to the chests to unload it once it is full.
    internal class LumberjackJob : IVillagerJob
    {
        /// <summary>
        /// Busy while any step is set; Cancel always puts it back to None, so every path out of a
        /// step ends here.
        /// </summary>
        public bool Active { get { return _step != Step.None; } }

        // Hitched and on his way somewhere with it.
        public bool Hauling { get { return _step == Step.Hitch || _step == Step.Haul || Hitched; } }

        // Where he is walking; while clearing away from a falling tree, where he stands.
        public Vector3 Target { get { return _step == Step.Clear ? _body.transform.position : _target; } }

        /// <summary>
        /// The tree kind key for the spot or sapling being worked; empty until a chop or plant step
        /// sets it.
        /// </summary>
        private string _kind = "";
        private string _item = "";
        public string Status { get; private set; } = "";

        private readonly VillagerBody _body;
        private Step _step = Step.None;
        private Vector3 _target;
        private GameObject _object;   // the tree or log he is working on
        private FieldMarker _zone;
        private string _spot = "";
        private Container _chest;     // the chest he is going to
        private int _amount;
        private bool _isTree;         // a grown tree (not a fallen log)
        private Vector3 _treeAt;      // where the tree he felled stood
        /// <summary>
        /// Below zero until he first stands within reach for the current step; Begin and Cancel
        /// reset it.
        /// </summary>
        private float _arrivedAt = -1f;
        private float _stepStarted;
        private float _clearFor = 3f;       // seconds to walk off after a tree came down
        private float _waitClearSince = -1f; // first time he had to wait for someone else to get off the tree
        private float _nextSwing;
        private int _tries;
        /// <summary>
        /// Seconds a step may run before Think cancels it as "took too long", which also marks its
        /// target spot to be avoided.
        /// </summary>
        private const float StepTimeout = 60f;
        private const float SwingEvery = 1.6f;
        private const float Reach = 1.6f;   // close enough to work on it
        private const float TrunkRadius = 0.45f;
        /// <summary>
        /// Keyed by Key(position), so spots less than about a quarter metre apart share one entry.
        /// Avoided treats an entry as live for 120 seconds.
        /// </summary>
        private readonly Dictionary<string, float> _avoid = new Dictionary<string, float>(); // chest or tree spot he gave up on lately

        // The seeds of the kinds his zones plant, kept in his pack instead of stored.
        private readonly HashSet<string> _keepSeeds = new HashSet<string>();

        // What he has storeable in his pack: wood products, not an axe or a cultivator, and not the
        // seeds he keeps for planting.
        private bool Storable(ItemDrop.ItemData i)
        {
            // An item with no prefab name is never storable.
            string name = Stations.PrefabOf(i);
            return name.Length > 0 && !Trees.IsAxe(i) && !Farming.Crops.IsCultivator(i)
                && Trees.AllProducts.Contains(name) && !_keepSeeds.Contains(name);
        }

        private static bool CultivatorOk(ItemDrop.ItemData i)
        {
            // A cultivator with 0.5 durability or less counts as worn out. The same limit is used
            // for the axe in Swing.
            return Farming.Crops.IsCultivator(i) && (!i.m_shared.m_useDurability || i.m_durability > 0.5f);
        }

        // The cargo cart he pulls, marked with his id in its ZDO so it stays his.
        public const string KeyCartBy = "txcv_cartby"; // the lumberjack a cargo cart belongs to (ZDO string)
        /// <summary>
        /// Set by FindCart. Whether it can be used is always checked through CartOk, because the
        /// object may be destroyed, lose its view or tip over.
        /// </summary>
        private Vagon _cart;                // his cargo cart, hitched or not
        /// <summary>
        /// Set after two failures in a row with one cart. FindCart skips it until _badCartUntil.
        /// </summary>
        private Vagon _badCart;             // a cart he could not get moving, left alone for a while
        private float _badCartUntil;        // when that stops being true
        private int _hitchFails;
        private float _cartLookAt;
        /// <summary>
        /// A cart within 9 m (measured flat) of its parking spot counts as parked. The zone choice
        /// in Think uses the same radius.
        /// </summary>
        private const float ParkNear = 9f;  // how close the cart must be to its parking spot
        private Vector3 _haulTo;            // the spot the cart is being pulled to
        private Vector3 _haulCheck;         // where he is since the last check, to notice he is not moving
        private int _haulIdx;               // how far along his path he has got
        /// <summary>
        /// Counts four-second spells with no movement. At three while 4 m or more from the goal,
        /// hauling is given up. Once it is nonzero and he is within 4 m, the cart is left where it
        /// stands.
        /// </summary>
        private int _haulWedged;            // times caught before reaching his goal
        private int _loose;                 // times the cart came loose during this haul
        private float _haulSince;           // when this haul first got under way
        private float _repathAt;            // when to find the way again
        private float _haulCheckAt;
        /// <summary>
        /// Set when a haul begins. When the cart is left at its goal, this turns on _unloading.
        /// </summary>
        private bool _unloadAfter;          // unload the cart once it is where he pulls it
        /// <summary>
        /// While true, Think runs the unload loop before anything else: cart to pack, then pack to
        /// chests.
        /// </summary>
        private bool _unloading;            // emptying the cart into the chests
        private readonly List<Vector3> _haulPath = new List<Vector3>();
        private string _haulAgent = "";
        /// <summary>
        /// Layer masks are built on first use and cached. Zero means not built yet.
        /// </summary>
        private static int _clutterMask;
        private static int _spaceMask;

        // What he has learnt: worked time and stored wood, kept in his ZDO.
        public const string KeyLearn = "txcv_lumber";
        /// <summary>
        /// Time in VillageHome.Now units; 0 means nothing has been counted yet.
        /// </summary>
        private double _workAt;             // when he last did something
        private double _pendingWork;        // worked time since he last wrote down
        private float _learnFlushAt;
        private void CountWork()
        {
            // A gap over 10 between calls, or a clock running backwards, is left out of the count.
            // Time spent away or idle is not counted as work; only the clock is moved on.
            double now = VillageHome.Now;
            double apart = now - _workAt;
            if (_workAt > 0 && apart > 0 && apart <= 10)
                _pendingWork += LumberRules.GameHours(apart, VillageHome.DayLength);
            _workAt = now;
            // Pending time goes to the ZDO at most every 120 seconds of real time, so the ZDO is
            // not rewritten on every tick.
            if (_pendingWork > 0 && Time.time >= _learnFlushAt)
            {
                _learnFlushAt = Time.time + 120f;
                Learn(null);
            }
        }

        // Adds the worked time and what he stored to what his ZDO has learnt.
        private void Learn(Dictionary<string, int> stored)
        {
            var zdo = _body.Zdo;
            // Only the owner of the view writes. On other clients _pendingWork keeps growing until
            // this body is owned.
            if (zdo == null || !_body.GetComponent<ZNetView>().IsOwner()) { return; } // the owner saves it

            LumberLearn learnt = LumberLearn.Decode(zdo.GetString(KeyLearn, ""));
            learnt.AddWork(_pendingWork);
            // Cleared only after it has been added to the decoded record. When the early return
            // skips this, the time is kept for the next flush.
            _pendingWork = 0;
            if (stored != null && learnt.Learn(stored))
            {
                var counts = string.Join(", ", stored.Select(kv => kv.Value + " " + kv.Key).ToArray());
                var rates = string.Join(", ", learnt.Rates().Select(kv => string.Format("{0:0.0} {1}",
                    kv.Value, kv.Key)).ToArray());
                VillagePlugin.Debug("[lumberjack] " + _body.VillagerName + ": learnt " + counts + "; rates now " + rates + " an hour.");
            }
            string after = learnt.Encode();
            // The ZDO is set only when the encoded text changed, so no network update is sent for
            // nothing.
            if (after != zdo.GetString(KeyLearn, ""))
            {
                zdo.Set(KeyLearn, after);
            }
        }

        // Adds done to what tally records for a prefab.
        private static void Count(Dictionary<string, int> tally, string prefab, int done)
        {
            // A zero or negative count adds nothing and leaves no key behind.
            if (done <= 0) { return; }
            int had;
            tally[prefab] = (tally.TryGetValue(prefab, out had) ? had : 0) + done;
        }

        // The cart's own methods to hitch, check and unhitch.
        private static readonly System.Action<Vagon, GameObject> AttachTo =
            AccessTools.MethodDelegate<System.Action<Vagon, GameObject>>(AccessTools.Method(typeof(Vagon), "AttachTo"));
        /// <summary>
        /// Private members of Vagon, bound once through Harmony. If the game renames them, these
        /// binds fail when the type is first loaded.
        /// </summary>
        private static readonly System.Func<Vagon, GameObject, bool> CanAttach =
            AccessTools.MethodDelegate<System.Func<Vagon, GameObject, bool>>(AccessTools.Method(typeof(Vagon), "CanAttach"));
        private static readonly System.Action<Vagon> Detach =
            AccessTools.MethodDelegate<System.Action<Vagon>>(AccessTools.Method(typeof(Vagon), "Detach"));

        // The village's forest zones.
        public static List<FieldMarker> ZonesOf(VillageBanner v, string villagerId)
        {
            var forests = FieldWork.Forests(v);
            bool named = forests.Any(f => f.Workers.Count > 0);
            return forests.Where(f => ForestRules.Works(villagerId, f.Workers, named)).ToList();
        }

        public LumberjackJob(VillagerBody body) { _body = body; }

        private Inventory Pack { get { return _body.Pack != null ? _body.Pack.GetInventory() : null; } }

        public void Cancel(string why = "")
        {
            if (_step != Step.None && why.Length > 0)
            {
                VillagePlugin.Debug(string.Format("[lumberjack] {0}: stopped {1} ({2}).", _body.VillagerName, _step, why));
                // Only these two reasons mark the current target as avoided. Other cancels can be
                // retried at once.
                if (why == "took too long" || why == "stuck")
                {
                    _avoid[Key(_object != null ? _object.transform.position : _target)] = Time.time; // give up on this spot for a while
                }
            }
            // Any cancel during a hitch or haul lets go of the cart, so he never walks off still
            // attached.
            if (_step == Step.Hitch || _step == Step.Haul)
            {
                Unhitch();
                // The second failure in a row with the same cart: leave it for a while and say so.
                if ((why == "stuck" || why == "can't hitch the cart" || why == "stuck with the cart"
                    || why == "the cart keeps coming loose") && _cart != null)
                {
                    // Counted across cancels and reset only by a completed haul. Two failures of
                    // the listed kinds in a row lose the cart for 600 seconds.
                    if (++_hitchFails >= 2)
                    {
                        _hitchFails = 0;
                        _badCart = _cart;
                        _badCartUntil = Time.time + 600f;
                        var at = _cart.transform.position;
                        VillageNet.Notice(string.Format("{0} can't get the cart at ({1:0}, {2:0}) moving (stuck, or no way to its shafts). Move it somewhere open. Working without it for now.", _body.VillagerName, at.x, at.z), at);
                        _cart = null;
                        // With the timer cleared, FindCart looks again on its next call and may
                        // pick another cart.
                        _cartLookAt = 0f;
                    }
                }
            }
            else if (Hitched) { Unhitch(); }
            // _unloading and _cart are kept on purpose, so an unload that is cut off goes on after
            // the cancel.
            _step = Step.None; _object = null; _chest = null; _zone = null; _isTree = false;
            _arrivedAt = -1f; _tries = 0;
        }

        // A spot to leave the cart near chest, on the side he comes from, with nothing built or
        // standing on it.
        private Vector3 ByChest(Container chest, Vector3 from)
        {
            var here = chest.transform.position;
            // The spot lies on the line from the chest toward where he comes from. If he is right
            // on the chest, it falls back to world forward.
            var away = from - here;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f) { away = Vector3.forward; }
            away.Normalize();
            if (_clutterMask == 0)
                _clutterMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "Default_small");
            // From 6 to 20 m out his way, the first clear spot; else 8 m his way.
            var fallback = here + away * 8f;
            // Tried every 2 m: 6, 8, ..., 20 m, eight spots in all. Each is tested with a 2.5 m
            // sphere lifted 0.8 m off the ground.
            for (float d = 6f; d <= 20f; d += 2f)
            {
                var at = here + away * d;
                if (ZoneSystem.instance != null) { at.y = ZoneSystem.instance.GetGroundHeight(at); }
                bool free = true;
                foreach (var c in Physics.OverlapSphere(at + Vector3.up * 0.8f, 2.5f, _clutterMask))
                {
                    if (c == null || c.isTrigger) { continue; }
                    // People, dropped items and his own cart do not count as blocking, since they
                    // move or are what he is bringing.
                    if (c.GetComponentInParent<Character>() != null) { continue; }
                    if (c.GetComponentInParent<ItemDrop>() != null) { continue; }
                    if (_cart != null && c.GetComponentInParent<Vagon>() == _cart) { continue; }
                    free = false; break;
                }
                if (free) { return at; }
            }
            if (ZoneSystem.instance != null) { fallback.y = ZoneSystem.instance.GetGroundHeight(fallback); }
            return fallback;
        }

        // The cart's network view, or null.
        private static ZNetView ViewOf(Vagon c) { return c == null ? null : c.GetComponent<ZNetView>(); }
        /// <summary>
        /// Tipped over means less than 0.3 of up pointing up, about 73 degrees or more from
        /// upright. Such a cart is treated as unusable.
        /// </summary>
        private bool CartOk { get { return _cart != null && ViewOf(_cart) != null && ViewOf(_cart).IsValid() && _cart.transform.up.y > 0.3f; } }
        // Hitched to him, and still upright.
        private bool Hitched { get { return CartOk && _cart.IsAttached(_body.Humanoid); } }

        // His cart's inventory, or null if there is no usable cart.
        private Inventory CartInv { get { return CartOk && _cart.m_container != null ? _cart.m_container.GetInventory() : null; } }

        // The cart he uses: the one marked his if it is still there and free, else the first free cart
        // in the village or by his zones that no other lumberjack has. Looked for every ten seconds.
        private void FindCart(VillageBanner v, List<FieldMarker> zones)
        {
            // && binds tighter than ||. He keeps a cart that is his and idle, or any cart he is
            // hitched to, and then no search is made.
            if (CartOk && ViewOf(_cart).GetZDO().GetString(KeyCartBy, "") == _body.VillagerId && !_cart.InUse() || Hitched)
                return;                                              // keeping the one from before
            // Another puller has it, so let it go without waiting for the ten-second search timer.
            if (_cart != null && CartOk && _cart.InUse() && !Hitched) { _cart = null; } // someone else has it
            if (Time.time < _cartLookAt) { return; }
            _cartLookAt = Time.time + 10f;
            _cart = null;
            float range = v.Radius;
            // Takes the first match in cache order, not the nearest. The whole village radius
            // counts, plus each zone's radius and 10 m more.
            foreach (var c in SceneCache.All<Vagon>(2f))
            {
                if (c == null) { continue; }
                var view = ViewOf(c);
                if (c == null || view == null || !view.IsValid() || c.transform.up.y < 0.3f || c.InUse()) { continue; }
                if (c == _badCart && Time.time < _badCartUntil) { continue; }
                var q = c.transform.position;
                bool near = VillageRules.DistanceXZ(q.x, q.z, v.Position.x, v.Position.z) <= range;
                near = near || zones.Any(z => z.Contains(q) || VillageRules.DistanceXZ(q.x, q.z, z.Position.x, z.Position.z) <= z.Radius + 10f);
                if (!near) { continue; }
                var by = view.GetZDO().GetString(KeyCartBy, "");
                bool mine = by == _body.VillagerId;
                // His own, or one no present lumberjack has marked (free to take, and marked his).
                bool free = by.Length <= 0 || mine || !VillagerBody.All.Any(b =>
                    b != null && b.VillagerId == by && b.Role == "lumberjack");
                if (!free) { continue; }
                _cart = c;
                if (!mine)
                {
                    // Ownership is claimed before the mark is written, so this client's write to
                    // the ZDO holds.
                    view.ClaimOwnership();
                    view.GetZDO().Set(KeyCartBy, _body.VillagerId);
                }
                VillagePlugin.Debug(string.Format("[lumberjack] {0}: using the cart at ({1:0.0}, {2:0.0}).", _body.VillagerName, q.x, q.z));
                return;
            }
        }

        // Where the cart waits by a zone: from the zone's centre toward the village, part of the way
        // to its edge.
        private static Vector3 ParkAt(FieldMarker z, VillageBanner v)
        {
            // Example: zone radius 20 with the village 50 m away puts the spot 12 m from the
            // centre toward the village. If the village is 5 m away, it sits on the village point.
            // If the zone centre is the village, it is the centre.
            var toward = v.Position - z.Position;
            toward.y = 0;
            float d = toward.magnitude;
            var at = d < 0.1f ? z.Position
                : z.Position + toward / d * Mathf.Min(d, Mathf.Max(2f, z.Radius * 0.6f));
            if (ZoneSystem.instance != null) { at.y = ZoneSystem.instance.GetGroundHeight(at); }
            return at;
        }
        private bool CartNear(Vector3 at, float within)
        {
            if (!CartOk) { return false; }
            return VillageRules.DistanceXZ(_cart.transform.position.x, _cart.transform.position.z, at.x, at.z) <= within;
        }

        // Where he stands to hitch the cart: its attach point less the cart's attach offset.
        private Vector3 HitchSpot()
        {
            var tip = _cart.m_attachPoint != null ? _cart.m_attachPoint.position : _cart.transform.position;
            // The tongue meets him when his position plus m_attachOffset reaches the attach point,
            // so he stands at the point minus the offset.
            var p = tip - _cart.m_attachOffset; // how far he stands off for the tongue to meet him
            if (ZoneSystem.instance != null) { p.y = ZoneSystem.instance.GetGroundHeight(p); }
            return p;
        }
        // Lets go of his cart if he is hitched to it.
        private void Unhitch()
        {
            if (_cart != null && CartOk && _cart.IsAttached(_body.Humanoid))
            {
                Detach(_cart);
                VillagePlugin.Debug("[lumberjack] " + _body.VillagerName + ": unhitched the cart.");
            }
        }

        // Starts pulling the cart to a spot, unloading it there if asked.
        private void HaulStep(Vector3 to, bool unload, string status)
        {
            _haulTo = to; _unloadAfter = unload; _loose = 0;
            // The cart object is the step's target, but SteerCart handles the walk up to it, not
            // the generic reach check.
            Begin(Step.Hitch, HitchSpot(), _cart.gameObject, status); // walking to the tongue, then hitching up
        }

        // The chest to take the cart's load to: one outside the houses if there is room, else any.
        private Container UnloadChest(List<Container> chests, Vector3 from)
        {
            var inv = CartInv;
            // Chooses by the first named item in the cart; an empty or missing cart is chosen for
            // as "Wood".
            string want = inv == null ? null
                : inv.GetAllItems().Select(Stations.PrefabOf).FirstOrDefault(x => x.Length > 0);
            if (want == null) { want = "Wood"; }
            var free = chests.Where(x => !Avoided(x.transform.position)).ToList();
            // Chests outside houses (Locate gives 0) are tried first; any chest he is not avoiding
            // comes second.
            var forHouse = free.Where(x => VillagerHouses.Locate(x.transform.position) == 0).ToList();
            bool armory = ChestAccess.AnyArmory(chests);
            return TenderJob.BestChestFor(forHouse, want, from, armory)
                ?? TenderJob.BestChestFor(free, want, from, armory);
        }

        private void Begin(Step step, Vector3 target, GameObject obj, string status)
        {
            _step = step; _target = target; _object = obj;
            _stepStarted = Time.time; _arrivedAt = -1f; _tries = 0;
            Status = status;
            VillagePlugin.Debug("[lumberjack] " + _body.VillagerName + ": " + status + ".");
        }

        private static string Key(Vector3 p)
        {
            // The position is rounded to half a metre, and height is ignored.
            return string.Format("{0}:{1}", Mathf.RoundToInt(p.x * 2), Mathf.RoundToInt(p.z * 2));
        }
        private bool Avoided(Vector3 p)
        {
            float at;
            return _avoid.TryGetValue(Key(p), out at) && Time.time - at < 120f;
        }

        // Whether a sapling of the kind can grow at a spot: its biome, and room free of anything solid.
        private static bool CanGrow(Trees.Kind k, Vector3 at)
        {
            var plant = k.Sapling != null ? k.Sapling.GetComponent<Plant>() : null;
            if (plant == null) { return false; }
            // A sapling with no biome set grows anywhere. Otherwise its biome must share a bit
            // with the biome here.
            if (plant.m_biome != Heightmap.Biome.None && (Farming.Crops.Biome(at) & plant.m_biome) == Heightmap.Biome.None) { return false; }
            if (_spaceMask == 0)
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            // Anything solid within the sapling's grow radius, 0.5 m up, blocks planting.
            // Characters and dropped items do not.
            foreach (var c in Physics.OverlapSphere(at + Vector3.up * 0.5f, k.GrowRadius, _spaceMask))
            {
                if (c != null && !c.isTrigger && c.GetComponentInParent<Character>() == null
                    && c.GetComponentInParent<ItemDrop>() == null)
                    return false;
            }
            return true;
        }

        // The nearest of a few random spots in the zone where a new tree of the kind can grow, away
        // from water, trees and saplings; null if none was found.
        private Vector3? FreeSpot(FieldMarker z, Trees.Kind k, Trees.Scan scan, Vector3 me)
        {
            Vector3? best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < 16; i++)
            {
                // Sixteen random tries within the zone radius less 1 m, but at least 1 m. Spots
                // under water, avoided spots, or within 4 m of a tree or sapling are rejected, and
                // of the rest the nearest to him wins.
                var r = Random.insideUnitCircle * Mathf.Max(1f, z.Radius - 1f);
                var at = new Vector3(z.Position.x + r.x, 0f, z.Position.z + r.y);
                if (ZoneSystem.instance != null) { at.y = ZoneSystem.instance.GetGroundHeight(at); }
                if (ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel) { continue; }
                if (Avoided(at)) { continue; }
                if (scan.Trees.Any(t => t != null && VillageRules.DistanceXZ(t.transform.position.x, t.transform.position.z, at.x, at.z) < 4f)
                    || scan.Saplings.Any(p => p != null && VillageRules.DistanceXZ(p.transform.position.x, p.transform.position.z, at.x, at.z) < 4f))
                    continue;
                if (!CanGrow(k, at)) { continue; }
                float d = (at - me).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = at; }
            }
            return best;
        }

        // The axe tier a tree, log or stump needs; 99 if it is none of those.
        private static int MinTier(GameObject go)
        {
            // 99 is above any real tool tier, so CanCut refuses unknown objects.
            if (go == null) { return 99; }
            var tree = go.GetComponent<TreeBase>();
            if (tree != null) { return tree.m_minToolTier; }
            var log = go.GetComponent<TreeLog>();
            if (log != null) { return log.m_minToolTier; }
            var stump = go.GetComponent<Destructible>();
            if (stump != null) { return stump.m_minToolTier; }
            return 99;
        }

        public void Think()
        {
            CountWork();
            if (Active)
            {
                // Clear and Haul run on their own timers. Every other step gets StepTimeout.
                if (_step != Step.Clear && _step != Step.Haul && Time.time - _stepStarted > StepTimeout) { Cancel("took too long"); return; }
                if (_step == Step.Clear && Time.time - _stepStarted > _clearFor + 1f) { Cancel(""); return; }
                // No return here: it falls through to the return below, so a new job is chosen
                // only on the next Think.
                if ((_step == Step.Gather || _step == Step.Repair) && _object == null) { Cancel("gone"); }
                return;
            }

            var v = VillageBanner.ById(_body.VillageId);
            var pack = Pack;
            if (v == null || pack == null) { Status = ""; return; }
            var me = _body.transform.position;
            var zones = ZonesOf(v, _body.VillagerId);
            if (zones.Count == 0)
            {
                Status = FieldWork.Forests(v).Count == 0
                    ? "no forest zone in the village (set a field marker to Forest)" : "no forest zone for me";
                return;
            }
            if (Trees.Kinds.Count == 0) { Status = "no trees in this game?"; return; }

            // His axe, or a station to repair a worn one.
            var axes = pack.GetAllItems().Where(Trees.IsAxe).ToList();
            // BestAxe may give null while axes exist; here that means they are all worn out.
            var axe = Trees.BestAxe(pack);
            if (axe == null)
            {
                if (axes.Count == 0) { Status = "I need an axe (put one in my pack or in the armory)"; return; }
                // Only the first axe that can be repaired is used to find a station. Repair then
                // fixes every worn axe that station can take.
                var worn = axes.FirstOrDefault(w => w.m_shared.m_canBeReparied);
                string need = "";
                var station = worn != null ? FarmerJob.RepairStation(v, worn, out need) : null;
                if (station == null)
                {
                    Status = worn != null
                        ? "my axe is worn out; I need " + (string.IsNullOrEmpty(need) ? "a workbench" : need) + " in the village to repair it"
                        : "my axe is worn out and can't be repaired; I need another one";
                    return;
                }
                Begin(Step.Repair, TenderJob.ApproachPoint(station.gameObject, me), station.gameObject, "repairing my axe");
                return;
            }
            int tier = axe.m_shared.m_toolTier;
            var chests = Stations.Chests(v);

            // The seeds of the kinds his zones plant or replant stay in his pack.
            _keepSeeds.Clear();
            // Built again on every call from both the planting kinds and the replant spots, so
            // seeds a zone no longer wants become storable.
            foreach (var planted in zones.Where(q => q.PlantTrees.Count > 0))
            {
                foreach (string key in planted.PlantTrees)
                {
                    string seed = Trees.Of(key)?.Seed;
                    if (seed != null && seed.Length > 0) { _keepSeeds.Add(seed); }
                }
            }
            foreach (var replanted in zones.Where(q => q.Replant))
            {
                foreach (string spot in replanted.Spots)
                {
                    string spotKind; float px, pz;
                    if (ForestRules.ParseSpot(spot, out spotKind, out px, out pz))
                    {
                        string seed = Trees.Of(spotKind)?.Seed;
                        if (seed != null && seed.Length > 0) { _keepSeeds.Add(seed); }
                    }
                }
            }

            // Done before the unload check, so a lost cart is let go before its inventory is read.
            FindCart(v, zones);

            // Emptying the cart: into his pack, then from his pack into the chests.
            if (_unloading)
            {
                var inCart = CartInv;
                bool empty = inCart == null || inCart.GetAllItems().Count == 0;
                // His pack is emptied first. One cart trip can only bring home what his pack
                // holds, so the cart-to-pack and pack-to-chest steps take turns.
                if (pack.GetAllItems().Any(Storable))
                {
                    if (StoreStep(chests, pack, me)) { return; }
                    Status = "the chests are full";
                    _unloading = false;
                }
                else if (empty)
                {
                    _unloading = false;
                    VillagePlugin.Debug("[lumberjack] " + _body.VillagerName + ": the cart is unloaded.");
                }
                else
                {
                    // More than one free slot is kept, the same margin used elsewhere for "pack
                    // full".
                    if (TenderJob.FreeSlots(pack) > 1)
                    {
                        Begin(Step.Unload, _cart.transform.position, _cart.gameObject, "unloading the cart");
                        return;
                    }
                    Status = "my pack is full";
                    _unloading = false;
                }
            }

            // His zone: the one his cart is parked at, else the one with most grown trees, nearest first.
            var zone = CartOk ? zones.FirstOrDefault(q => CartNear(ParkAt(q, v), ParkNear)) : null;
            if (zone == null)
            {
                // First is safe, as zones has at least one entry by now.
                zone = zones.OrderByDescending(q => Trees.ScanOf(q).Trees.Count)
                    .ThenBy(q => (q.Position - me).sqrMagnitude).First();
            }
            var park = ParkAt(zone, v);
            var cartLoad = CartInv;
            bool cartFull = cartLoad != null && TenderJob.FreeSlots(cartLoad) == 0;

            // With no chest for the full cart, it only reports that and goes on to the other work.
            if (CartOk && cartLoad != null && cartFull)
            {
                var to = UnloadChest(chests, _cart.transform.position);
                if (to != null)
                {
                    _chest = to;
                    HaulStep(ByChest(to, zone.Position), true, "taking the full cart to the chests");
                    return;
                }
                Status = "the cart is full and the chests have no room";
            }
            // One free slot or fewer counts as full: the cart first if it is parked and has room,
            // else the chests.
            if (TenderJob.FreeSlots(pack) <= 1)
            {
                if (CartOk && !cartFull && CartNear(park, ParkNear) && pack.GetAllItems().Any(Storable))
                {
                    Begin(Step.Load, _cart.transform.position, _cart.gameObject, "loading the cart");
                    return;
                }
                if (StoreStep(chests, pack, me)) { return; }
            }
            // The cart is brought to the forest only when it is empty. A part-filled cart is left
            // where it is.
            if (CartOk && !CartNear(park, ParkNear) && (cartLoad == null || cartLoad.GetAllItems().Count == 0))
            {
                HaulStep(park, false, "bringing the cart to the forest");
                return;
            }

            var scans = zones.Select(q => new KeyValuePair<FieldMarker, Trees.Scan>(q, Trees.ScanOf(q))).ToList();

            // Wood lying in his zones that fits his pack.
            var drop = scans.SelectMany(s => s.Value.Drops.Select(d => new { z = s.Key, d }))
                .Where(x => x.d != null && !Avoided(x.d.transform.position) && pack.CanAddItem(x.d.m_itemData, x.d.m_itemData.m_stack))
                .OrderBy(x => (x.d.transform.position - me).sqrMagnitude)
                .FirstOrDefault();
            if (drop != null)
            {
                _zone = drop.z;
                Begin(Step.Gather, drop.d.transform.position, drop.d.gameObject,
                    "picking up " + Stations.ItemName(Utils.GetPrefabName(drop.d.gameObject)));
                return;
            }

            // Logs his axe can cut, once they lie still.
            var log = scans.SelectMany(s => s.Value.Logs.Select(l => new { z = s.Key, o = l != null ? l.gameObject : null }))
                .Where(x => x.o != null && ForestRules.CanCut(tier, MinTier(x.o)) && !Avoided(x.o.transform.position))
                .OrderBy(x => (x.o.transform.position - me).sqrMagnitude)
                .FirstOrDefault();
            if (log != null)
            {
                // A log still rolling faster than 0.3 is waited for, not chopped. Steer has a
                // looser limit of 0.5 once he is at it.
                var rolling = log.o.GetComponent<Rigidbody>();
                if (rolling != null && rolling.velocity.magnitude > 0.3f)
                {
                    Status = "waiting for a log to stop rolling";
                    return;
                }
                ChopStep(log.z, log.o, me, "cutting up a log");
                return;
            }

            // Stumps his axe can cut.
            var stump = scans.SelectMany(s => s.Value.Stumps.Select(l => new { z = s.Key, o = l != null ? l.gameObject : null }))
                .Where(x => x.o != null && ForestRules.CanCut(tier, MinTier(x.o)) && !Avoided(x.o.transform.position))
                .OrderBy(x => (x.o.transform.position - me).sqrMagnitude)
                .FirstOrDefault();
            if (stump != null)
            {
                ChopStep(stump.z, stump.o, me, "clearing a stump");
                return;
            }

            // Replanting the spots where trees were felled.
            string lack = "";
            foreach (var rz in zones.Where(q => q.Replant && q.Spots.Count > 0).OrderBy(q => (q.Position - me).sqrMagnitude))
            {
                foreach (string spot in rz.Spots)
                {
                    string spotKind; float px, pz;
                    // A spot that cannot be read, or a kind with no sapling, is taken off the list
                    // so it is not tried forever.
                    if (!ForestRules.ParseSpot(spot, out spotKind, out px, out pz))
                    {
                        rz.ReportReplanted(spot);
                        continue;
                    }
                    var kind = Trees.Of(spotKind);
                    var at = new Vector3(px, me.y, pz);
                    if (ZoneSystem.instance != null) { at.y = ZoneSystem.instance.GetGroundHeight(at); }
                    if (kind == null || kind.Sapling == null)
                    {
                        rz.ReportReplanted(spot);
                        continue;
                    }
                    if (Avoided(at)) { continue; }
                    if (!CanGrow(kind, at))
                    {
                        // No room, and no stump or log left there to clear first: give the spot up.
                        var scan = Trees.ScanOf(rz);
                        // A stump or log within 3 m may be what is in the way. The spot is kept
                        // until that is cleared.
                        if (!((IEnumerable<Component>)scan.Stumps).Concat(scan.Logs).Any(o => o != null
                            && VillageRules.DistanceXZ(o.transform.position.x, o.transform.position.z, px, pz) < 3f))
                            rz.ReportReplanted(spot);
                        continue;
                    }
                    if (pack.GetAllItems().FirstOrDefault(CultivatorOk) == null)
                    {
                        lack = "I need a cultivator to replant";
                        // Without a cultivator no replanting can happen, so the rest of the spots
                        // are not checked.
                        break;
                    }
                    if (Stations.Count(pack, kind.Seed) > 0)
                    {
                        _zone = rz; _spot = spot; _kind = spotKind;
                        Begin(Step.Plant, at, null, "planting a " + kind.Name.ToLowerInvariant());
                        return;
                    }
                    // The cart counts as a seed source only when nobody is using it.
                    var sources = CartOk && _cart.m_container != null && !_cart.InUse()
                        ? chests.Concat(new[] { _cart.m_container }).ToList() : chests;
                    var holder = sources.Where(c => !Stations.ChestBusy(c) && !Avoided(c.transform.position)
                            && Stations.Count(c.GetInventory(), kind.Seed) > 0)
                        .OrderBy(c => (c.transform.position - me).sqrMagnitude)
                        .FirstOrDefault();
                    if (holder == null)
                    {
                        if (lack.Length == 0) { lack = "no " + Stations.ItemName(kind.Seed) + " to replant"; }
                        continue;
                    }
                    // He fetches enough seeds for every open spot of this kind in the zone, not
                    // just one.
                    int wanted = rz.Spots.Count(e =>
                    {
                        string ek; float ex, ez;
                        return ForestRules.ParseSpot(e, out ek, out ex, out ez) && ek == spotKind;
                    });
                    _chest = holder;
                    _item = kind.Seed;
                    _amount = Mathf.Min(wanted, Stations.Count(holder.GetInventory(), kind.Seed));
                    Begin(Step.Take, TenderJob.ApproachPoint(holder.gameObject, me), holder.gameObject,
                        "fetching " + Stations.ItemName(kind.Seed) + " to replant");
                    return;
                }
            }

            // Planting new trees of a zone's chosen kinds, the kind it has fewest of first.
            foreach (var plantZone in zones.Where(q => q.PlantTrees.Count > 0).OrderBy(q => (q.Position - me).sqrMagnitude))
            {
                var scan = Trees.ScanOf(plantZone);
                if (pack.GetAllItems().FirstOrDefault(CultivatorOk) == null)
                {
                    if (lack.Length == 0) { lack = "I need a cultivator to plant trees"; }
                    break;
                }
                var counts = Trees.KindsIn(plantZone);
                // Saplings count toward their kind, so the kind with the fewest trees plus
                // saplings comes first.
                foreach (var sapling in scan.Saplings)
                {
                    if (sapling == null) { continue; }
                    string key = Trees.KindOfSapling(sapling.gameObject);
                    int had;
                    counts[key] = (counts.TryGetValue(key, out had) ? had : 0) + 1;
                }
                var sources = CartOk && _cart.m_container != null && !_cart.InUse()
                    ? chests.Concat(new[] { _cart.m_container }).ToList() : chests;
                var kinds = plantZone.PlantTrees.Select(key => Trees.Of(key))
                    .Where(k => k != null && k.Sapling != null && Trees.GrowsAt(k, plantZone.Position)
                        && (Stations.Count(pack, k.Seed) > 0 || sources.Any(c => Stations.Count(c.GetInventory(), k.Seed) > 0)))
                    .OrderBy(k => { int n; return counts.TryGetValue(k.Key, out n) ? n : 0; })
                    .ToList();
                if (kinds.Count == 0)
                {
                    // The status names only the first chosen kind's seed, even when several kinds
                    // are missing.
                    var first = Trees.Of(plantZone.PlantTrees[0]);
                    if (lack.Length == 0 && first != null) { lack = "no " + Stations.ItemName(first.Seed) + " to plant"; }
                    continue;
                }
                var pick = kinds[0];
                var free = FreeSpot(plantZone, pick, scan, me);
                if (!free.HasValue) { continue; }
                if (Stations.Count(pack, pick.Seed) > 0)
                {
                    _zone = plantZone; _spot = ""; _kind = pick.Key;
                    Begin(Step.Plant, free.Value, null, "planting a " + pick.Name.ToLowerInvariant());
                    return;
                }
                var holder = sources.Where(c => !Stations.ChestBusy(c) && !Avoided(c.transform.position)
                        && Stations.Count(c.GetInventory(), pick.Seed) > 0)
                    .OrderBy(c => (c.transform.position - me).sqrMagnitude)
                    .FirstOrDefault();
                if (holder != null)
                {
                    _chest = holder;
                    _item = pick.Seed;
                    // At most 5 seeds are fetched for new planting.
                    _amount = Mathf.Min(5, Stations.Count(holder.GetInventory(), pick.Seed));
                    Begin(Step.Take, TenderJob.ApproachPoint(holder.gameObject, me), holder.gameObject,
                        "fetching " + Stations.ItemName(pick.Seed) + " to plant");
                    return;
                }
            }

            // Felling grown trees of the kinds not skipped, if there is room for the wood.
            string blocked = "";
            // Felling waits until some chest has room for Wood or FineWood. Other products are not
            // checked.
            bool room = TenderJob.BestChestFor(chests, "Wood", me) != null || TenderJob.BestChestFor(chests, "FineWood", me) != null;
            if (!room) { blocked = "the chests are full. No room for more wood"; }
            var order = room ? scans.OrderBy(s => (s.Key.Position - me).sqrMagnitude).AsEnumerable()
                : Enumerable.Empty<KeyValuePair<FieldMarker, Trees.Scan>>();
            foreach (var entry in order)
            {
                var skip = entry.Key.SkipTrees;
                var standing = entry.Value.Trees.Where(t => t != null && !Avoided(t.transform.position))
                    .Select(t => new { t, k = Trees.Of(t.gameObject) })
                    .Where(x => x.k != null && !skip.Contains(x.k.Key))
                    .OrderBy(x => (x.t.transform.position - me).sqrMagnitude)
                    .ToList();
                // The first tree his axe can cut is chosen. Trees that need a better axe only fill
                // in the status.
                var fell = standing.FirstOrDefault(x => ForestRules.CanCut(tier, x.t.m_minToolTier));
                if (fell != null)
                {
                    ChopStep(entry.Key, fell.t.gameObject, me, "felling a " + fell.k.Name.ToLowerInvariant());
                    return;
                }
                if (standing.Count > 0 && blocked.Length == 0)
                {
                    blocked = "the " + standing[0].k.Name.ToLowerInvariant() + " here needs a "
                        + ForestRules.TierName(standing[0].t.m_minToolTier) + " axe or better";
                }
            }

            // Once there is nothing to fell, the pack goes into the parked cart.
            if (CartOk && !cartFull && CartNear(park, ParkNear) && pack.GetAllItems().Any(Storable))
            {
                Begin(Step.Load, _cart.transform.position, _cart.gameObject, "loading the cart");
                return;
            }
            // A cart with anything in it, and nothing left to do, is taken to the chests before it
            // is full.
            if (CartOk && cartLoad != null && cartLoad.GetAllItems().Count > 0)
            {
                var to = UnloadChest(chests, _cart.transform.position);
                if (to != null)
                {
                    _chest = to;
                    HaulStep(ByChest(to, zone.Position), true, "taking the cart to the chests");
                    return;
                }
            }
            if (StoreStep(chests, pack, me)) { return; }
            // Order of status: blocked felling first, then a missing tool or seed, else nothing
            // left.
            Status = blocked.Length > 0 ? blocked : lack.Length > 0 ? lack : "no grown trees of the chosen kinds left in my zones";
        }

        private float ChopDistance(Vector3 p)
        {
            // Logs, stumps and a lost target are measured to the edge of the collider.
            if (!_isTree || _object == null) { return TenderJob.EdgeDistance(_object, p); }
            // Up to the tree's trunk, not its edge: a big trunk's own edge is beyond his reach always.
            return Mathf.Max(0f, VillageRules.DistanceXZ(p.x, p.z, _object.transform.position.x, _object.transform.position.z) - TrunkRadius);
        }

        // A spot just outside a tree's trunk where a lumberjack can stand to hit it: the plain
        // edge-approach put him inside a big trunk's collider.
        private static Vector3 TrunkSpot(GameObject tree, Vector3 me)
        {
            var at = tree.transform.position;
            var away = me - at;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f) { away = Vector3.forward; }
            // 1.45 m from the centre, about 1 m off the trunk radius used for reach, so he is
            // within Reach. The height is used only if the ground there is within 3 m of the
            // tree's base.
            var stand = at + away.normalized * 1.45f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(stand, out float ground, 1000)
                && Mathf.Abs(ground - at.y) < 3f)
                stand.y = ground;
            return stand;
        }

        // Starts cutting a tree, log or stump.
        private void ChopStep(FieldMarker z, GameObject o, Vector3 me, string status)
        {
            // _treeAt is caught now; once the object is destroyed its position is gone.
            _zone = z; _isTree = o.GetComponent<TreeBase>() != null;
            _kind = ForestRules.KindOf(Utils.GetPrefabName(o));
            _treeAt = o.transform.position; _waitClearSince = -1f;
            Begin(Step.Chop, _isTree ? TrunkSpot(o, me) : TenderJob.ApproachPoint(o, me), o, status);
        }

        // Starts taking what he can store to a chest that takes it. False if there is nothing to
        // store or no chest for it.
        private bool StoreStep(List<Container> chests, Inventory pack, Vector3 me)
        {
            var have = pack.GetAllItems().Where(Storable).Select(Stations.PrefabOf).ToList();
            if (have.Count == 0) { return false; }
            var free = chests.Where(x => !Avoided(x.transform.position)).ToList();
            string item;
            string why;
            var to = TenderJob.ChestForAny(free, have, me, ChestAccess.AnyArmory(chests), out item, out why);
            if (to == null) { Status = why; return false; }
            _chest = to;
            Begin(Step.Store, TenderJob.ApproachPoint(to.gameObject, me), to.gameObject,
                "storing " + Stations.ItemName(item));
            return true;
        }

        public bool Steer(BaseAI ai)
        {
            if (!Active) { return false; }
            var p = _body.transform.position;

            if (_step == Step.Clear)
            {
                // Steer ends Clear at _clearFor. Think only acts a second later, as a fallback.
                if (Time.time - _stepStarted > _clearFor) { Cancel(""); return false; }
                var dir = _target - p; dir.y = 0;
                _body.Humanoid.SetWalk(false);
                if (dir.sqrMagnitude > 0.25f) { ai.MoveTowards(dir.normalized, true); } else { ai.StopMoving(); }
                return true;
            }

            if (_step == Step.Hitch || _step == Step.Haul) { return SteerCart(ai, p); }

            if (_step == Step.Chop && _object == null)
            {
                // It came down (or went). A felled tree is reported and he runs clear of where it falls;
                // after a log or stump he steps back while the pieces settle.
                Trees.Invalidate(_zone);
                if (_isTree)
                {
                    if (_zone != null && _zone.IsValid) { _zone.ReportFelled(_kind, _treeAt); }
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: felled a {1} at ({2:0.0}, {3:0.0}).",
                        _body.VillagerName, _kind, _treeAt.x, _treeAt.z));
                    var fall = p - _treeAt; fall.y = 0;
                    if (fall.sqrMagnitude < 0.01f) { fall = -_body.transform.forward; }
                    fall.Normalize();
                    // He runs away from the trunk and to one side at random, 8 m out, so he is not
                    // under where the tree falls.
                    var side = Vector3.Cross(Vector3.up, fall) * (Random.value < 0.5f ? 1f : -1f);
                    _step = Step.Clear; _stepStarted = Time.time; _clearFor = 4f;
                    _target = p + (fall + side * 0.8f).normalized * 8f; Status = "timber!";
                }
                else
                {
                    var near = p - _treeAt; near.y = 0;
                    // Stood on it.
                    if (near.sqrMagnitude < 0.01f) { near = -_body.transform.forward; }
                    _step = Step.Clear; _stepStarted = Time.time; _clearFor = 2.5f;
                    _target = p + near.normalized * 3f; Status = "letting the logs settle";
                }
                return true;
            }

            // Chop uses Reach. Gather, Plant and the other steps use their own stand-off
            // distances.
            float standOff = _step == Step.Gather ? 1.4f : _step == Step.Plant ? 1.3f
                : _step == Step.Chop ? Reach : 1.3f;
            float dist = _step == Step.Gather || _step == Step.Plant || _object == null
                ? VillageRules.DistanceXZ(p.x, p.z, _target.x, _target.z)
                : _step == Step.Chop ? ChopDistance(p) : TenderJob.EdgeDistance(_object, p);
            if (dist > standOff)
            {
                _body.Mover.Toward(ai, _target);
                if (_body.Mover.GaveUp) { Cancel("stuck"); return false; }
                // A log may move while he walks up to it: aim at where it is now.
                if (_step == Step.Chop && _object != null && !_isTree && Time.time - _arrivedAt > 1f)
                    _target = TenderJob.ApproachPoint(_object, p);
                return true;
            }

            ai.StopMoving();
            var face = _object != null ? _object.transform.position : _target;
            _body.Humanoid.SetLookDir(face - p, 0.5f);
            // On arrival the first swing waits 0.4 seconds and the work waits 0.8 seconds.
            // Resetting _arrivedAt starts that pause again.
            if (_arrivedAt < 0f) { _arrivedAt = Time.time; _nextSwing = Time.time + 0.4f; return true; }

            if (_step == Step.Chop)
            {
                // A log still rolling is left until it lies still.
                var body = !_isTree && _object != null ? _object.GetComponent<Rigidbody>() : null;
                if (body != null && body.velocity.magnitude > 0.5f) { Cancel("the log rolls"); return false; }
                if (Time.time >= _nextSwing) { _nextSwing = Time.time + SwingEvery; Swing(); }
                return true;
            }

            // One Do per pause. If Do returns true it waits another 0.8 seconds and runs again; if
            // false the step ends.
            if (Time.time - _arrivedAt < 0.8f) { return true; } // a short pause before the work
            bool more = false;
            // An exception counts as a failed step, so one broken action does not stop the loop.
            try { more = Do(); }
            catch (System.Exception e) { VillagePlugin.Log.LogWarning("[lumberjack] " + _body.VillagerName + ": " + _step + " failed: " + e.Message); }
            if (more) { _arrivedAt = Time.time; }
            else { Cancel(""); }
            return true;
        }

        // Walks to the cart's tongue and hitches it, then pulls it along a path to its spot and
        // leaves it there.
        private bool SteerCart(BaseAI ai, Vector3 p)
        {
            if (!CartOk || (_cart.InUse() && !Hitched)) { Cancel("the cart is gone"); return false; }
            if (_step == Step.Hitch)
            {
                var spot = HitchSpot();
                // He must be within 0.5 m of the hitch spot before CanAttach is tried.
                if (VillageRules.DistanceXZ(p.x, p.z, spot.x, spot.z) > 0.5f)
                {
                    _body.Mover.Toward(ai, spot); // he walks in so the tongue meets his hands
                    if (_body.Mover.GaveUp) { Cancel("stuck"); return false; }
                    return true;
                }
                ai.StopMoving();
                var view = ViewOf(_cart);
                // Hitching needs ownership of the cart. He claims it and tries again on the next
                // call.
                if (!view.IsOwner()) { view.ClaimOwnership(); return true; }
                // The game will not attach it yet: shuffle toward the spot, and give up after a while.
                if (!CanAttach(_cart, _body.gameObject))
                {
                    // After 41 refused tries it gives up, and the geometry is logged to help place
                    // the cart.
                    if (++_tries > 40)
                    {
                        var shaft = _cart.m_attachPoint != null ? _cart.m_attachPoint.position : _cart.transform.position;
                        VillagePlugin.Log.LogInfo(string.Format("[lumberjack] {0}: can't hitch: me+offset {1:F2} vs shafts {2:F2}, reach {3:0.0}, upright {4:0.00}.",
                            _body.VillagerName, _body.transform.position + _cart.m_attachOffset, shaft, _cart.m_detachDistance, _cart.transform.up.y));
                        Cancel("can't hitch the cart");
                    }
                    else { ai.MoveTowards((spot - p).normalized, false); }
                    return true;
                }
                AttachTo(_cart, _body.gameObject);
                // The haul's clock starts at the first hitch; re-hitches keep it and the loose count.
                _step = Step.Haul; _stepStarted = Time.time; _target = _haulTo; _tries = 0;
                if (_loose == 0) { _haulSince = Time.time; }
                _haulPath.Clear(); _haulWedged = 0;
                _haulCheck = _body.transform.position; _haulCheckAt = Time.time;
                VillagePlugin.Debug(string.Format("[lumberjack] {0}: hitched the cart; pulling it to ({1:0.0}, {2:0.0}).", _body.VillagerName, _haulTo.x, _haulTo.z));
                return true;
            }
            // Hauling: he must be attached (the game detaches him if he strays), else back to take hold.
            if (!Hitched)
            {
                // Losing the hitch more than five times in one haul ends the step.
                if (++_loose > 5) { Cancel("the cart keeps coming loose"); return false; }
                _step = Step.Hitch; _stepStarted = Time.time;
                return true;
            }
            // Hauls get 120 seconds, not StepTimeout.
            if (Time.time - _haulSince > 120f) { Cancel("took too long"); return false; }
            float left = VillageRules.DistanceXZ(p.x, p.z, _haulTo.x, _haulTo.z);
            // Close to the goal and already caught once: near enough, leave it here.
            bool wedged = left < 4f && _haulWedged > 0;
            if (left > 1.5f && !wedged)
            {
                // A new path every few seconds, or when asked for.
                if (_haulPath.Count == 0 || Time.time >= _repathAt)
                {
                    _repathAt = Time.time + 6f; _haulPath.Clear(); _haulIdx = 0;
                    // The wider agent first, then narrower ones; the first that finds a way.
                    foreach (var agent in new[] { Pathfinding.AgentType.TrollSize, Pathfinding.AgentType.Wolf, Pathfinding.AgentType.Humanoid })
                    {
                        if (Pathfinding.instance != null && Pathfinding.instance.GetPath(p, _haulTo, _haulPath, agent, true, true, false))
                        { _haulAgent = agent.ToString(); break; }
                    }
                    if (_haulPath.Count == 0)  // no path: straight at the goal
                    {
                        _haulPath.Add(_haulTo);
                    }
                }
                // The last point is never passed over, so he always steers at the goal in the end.
                while (_haulIdx < _haulPath.Count - 1 && VillageRules.DistanceXZ(p.x, p.z, _haulPath[_haulIdx].x, _haulPath[_haulIdx].z) < 1.2f)
                {
                    _haulIdx++;
                }
                var steer = _haulPath[_haulIdx] - p; steer.y = 0;
                _body.Humanoid.SetWalk(true); // a heavy cart is walked, not run
                if (steer.sqrMagnitude > 0.01f) { ai.MoveTowards(steer.normalized, false); }
                // Not moving: find another path, and give up after three times if still far off.
                if (Vector3.Distance(p, _haulCheck) > 0.4f)
                {
                    _haulCheck = p; _haulCheckAt = Time.time;
                }
                else if (Time.time - _haulCheckAt > 4f)
                {
                    _haulCheckAt = Time.time;
                    if (++_haulWedged >= 3 && left >= 4f) { Cancel("stuck with the cart"); return false; }
                    _repathAt = 0;
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: the cart is caught at ({1:0.0}, {2:0.0}); finding another way ({3} path).", _body.VillagerName, p.x, p.z, _haulAgent));
                }
                _body.Branch = "haul";
                return true;
            }
            ai.StopMoving();
            // At the goal he lets go right away. Unloading only starts on the next Think, through
            // _unloading.
            Detach(_cart);
            VillagePlugin.Debug(string.Format("[lumberjack] {0}: left the cart at ({1:0.0}, {2:0.0}).", _body.VillagerName, _cart.transform.position.x, _cart.transform.position.z));
            // A finished haul clears the failure count for this cart.
            _hitchFails = 0;
            if (_unloadAfter) { _unloading = true; }
            Cancel("");
            return false;
        }

        private void Swing()
        {
            var pack = Pack;
            var axe = Trees.BestAxe(pack);
            if (axe == null || _object == null) { Cancel("no axe"); return; }

            var me = _body.Humanoid;
            var weapon = me.GetCurrentWeapon();
            VillagerAnim.Swing(me, weapon);

            var target = _object.GetComponent<IDestructible>() ?? _object.GetComponentInParent<IDestructible>();
            if (target == null) { Cancel("not a tree"); return; }

            // The hit lands on the closest point of its collider, about chest high.
            var at = me.transform.position;
            var col = _object.GetComponentInChildren<Collider>();
            var point = col != null ? col.ClosestPoint(at + Vector3.up * 1f) : _object.transform.position;
            if (_isTree)
            {
                // Not while a player, a villager or a tamed creature is near the tree, so it does not
                // fall on them; but after 15 seconds he starts anyway.
                Character bystander = null;
                foreach (var other in Character.GetAllCharacters())
                {
                    if (other == null || other == me || other.IsDead()) { continue; }
                    // Only players, villagers and tamed creatures count. Wild creatures do not
                    // hold up felling.
                    if (!other.IsPlayer() && VillagerBody.Of(other) == null && !other.IsTamed()) { continue; }
                    if (Vector3.Distance(other.transform.position, _object.transform.position) >= 7f) { continue; }
                    bystander = other;
                    break;
                }
                if (bystander != null)
                {
                    // The 15 seconds count from the first wait for this tree. Any later swing with
                    // someone near goes ahead after that.
                    if (_waitClearSince < 0f) { _waitClearSince = Time.time; }
                    if (Time.time - _waitClearSince < 15f)
                    {
                        Status = "waiting for " + (bystander.IsPlayer() ? bystander.GetHoverName()
                            : (VillagerBody.Of(bystander) != null ? VillagerBody.Of(bystander).VillagerName
                                : bystander.GetHoverName())) + " to step clear of the tree";
                        return;
                    }
                }
                else
                {
                    _waitClearSince = -1f;
                }
            }
            float gap = ChopDistance(at);
            // Too far to hit (the log moved): walk up to it again.
            if (gap > 2f)
            {
                VillagePlugin.Log.LogInfo(string.Format("[lumberjack] {0}: the {1} is {2:0.0} m away; closer first.",
                    _body.VillagerName, _kind, gap));
                _arrivedAt = -1f;
                _target = _isTree ? TrunkSpot(_object, at) : TenderJob.ApproachPoint(_object, at);
                return;
            }

            var dir = point - at; dir.y = 0;
            var hit = new HitData();
            // Chop damage is the axe's, scaled by a random factor from his WoodCutting skill. The
            // skill goes up by 1 with every blow.
            hit.m_damage.m_chop = axe.GetDamage().m_chop * SkillRules.RandomFactor(_body.SkillLevel("WoodCutting"), Random.value);
            _body.RaiseSkill("WoodCutting", 1f);
            hit.m_toolTier = (short)axe.m_shared.m_toolTier;
            hit.m_point = point;
            hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : me.transform.forward;
            hit.m_attacker = me.GetZDOID();
            target.Damage(hit);
            if (axe.m_shared.m_useDurability)
            {
                axe.m_durability = Mathf.Max(0f, axe.m_durability - axe.m_shared.m_useDurabilityDrain);
                FarmerJob.InventoryChanged(pack);
                // At 0.5 or less the axe is treated as unusable, the same limit the cultivator
                // uses.
                if (axe.m_durability <= 0.5f)
                {
                    VillageNet.Notice(_body.VillagerName + "'s axe is worn out.", at);
                    Cancel("axe worn out");
                }
            }
            // The chop is given up after more than 60 blows, whether or not they hurt the object.
            if (++_tries > 60) { Cancel("too many blows"); }
        }

        // Takes a wood product lying on the ground into his pack. -1 if it cannot be taken, 0 if he
        // has just asked for its ownership, 1 if taken.
        private int TakeDrop(ItemDrop d, Inventory pack, out string prefab, out int n)
        {
            prefab = ""; n = 0;
            if (d == null) { return -1; }
            var view = d.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { return -1; }
            prefab = Utils.GetPrefabName(d.gameObject);
            if (!Trees.AllProducts.Contains(prefab) || !pack.CanAddItem(d.m_itemData, d.m_itemData.m_stack)) { return -1; }
            // The drop can be taken only by its owner. He claims it now and takes it on the next
            // call.
            if (!view.IsOwner()) { view.ClaimOwnership(); return 0; } // a frame, then take it
            var item = d.m_itemData.Clone();
            // If adding fails, the drop is left in the world, so nothing is lost.
            if (!TenderJob.AddExact(pack, item)) { return -1; }
            n = item.m_stack;
            ZNetScene.instance.Destroy(d.gameObject);
            return 1;
        }

        private bool Do()
        {
            var pack = Pack;
            if (pack == null) { return false; }
            var v = VillageBanner.ById(_body.VillageId);
            switch (_step)
            {
                case Step.Gather:
                {
                    string prefab; int n;
                    int took = TakeDrop(_object != null ? _object.GetComponent<ItemDrop>() : null, pack, out prefab, out n);
                    // Up to three waits for ownership, then the step ends.
                    if (took == 0) { return ++_tries < 4; } // waiting for ownership; try again in a moment
                    if (took == 1)
                    {
                        Trees.Invalidate(_zone);
                        // Counted for the zone with a make order for it.
                        var zone = v != null ? ZonesOf(v, _body.VillagerId).FirstOrDefault(
                                x => x.Orders.Any(o => o.Output == prefab && o.Mode == OrderMode.Make))
                            : null;
                        if (zone != null) { zone.ReportMade(prefab, n); }
                        VillagePlugin.Debug(string.Format("[lumberjack] {0}: picked up {1} {2}.", _body.VillagerName, n, prefab));
                    }
                    return false;
                }
                case Step.Load:
                {
                    // What he can store goes from his pack into the cart.
                    var cartInv = CartInv;
                    if (cartInv == null || _cart.InUse()) { return false; }
                    var view = ViewOf(_cart);
                    if (!view.IsOwner()) { view.ClaimOwnership(); return ++_tries < 4; } // a frame, then it is his to do
                    var loaded = new List<string>();
                    var counted = new Dictionary<string, int>();
                    foreach (var i in pack.GetAllItems().Where(Storable).ToList())
                    {
                        string name = Stations.PrefabOf(i);
                        int moved = TenderJob.Move(pack, cartInv, name, i.m_stack);
                        if (moved > 0) { loaded.Add(moved + " " + name); }
                        Count(counted, name, moved);
                    }
                    // What goes into the cart counts as stored for learning. Store skips Learn
                    // while unloading, so nothing is counted twice.
                    if (counted.Count > 0) { Learn(counted); }
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: loaded {1} into the cart ({2} stacks).", _body.VillagerName,
                        string.Join(", ", loaded.ToArray()), cartInv.GetAllItems().Count));
                    return false;
                }
                case Step.Unload:
                {
                    // What the cart holds goes into his pack while it has room, to be stored from there.
                    var cartInv = CartInv;
                    if (cartInv == null || _cart.InUse()) { return false; }
                    var view = ViewOf(_cart);
                    if (!view.IsOwner()) { view.ClaimOwnership(); return ++_tries < 4; } // a frame, then it is his to do
                    var taken = new List<string>();
                    foreach (var i in cartInv.GetAllItems().ToList())
                    {
                        // Stops with one free slot left, the same margin Think uses.
                        if (TenderJob.FreeSlots(pack) <= 1) { break; } // his pack is full
                        string name = Stations.PrefabOf(i);
                        int moved = TenderJob.Move(cartInv, pack, name, i.m_stack);
                        if (moved > 0) { taken.Add(moved + " " + name); }
                    }
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: took {1} off the cart ({2} stacks left).", _body.VillagerName,
                        string.Join(", ", taken.ToArray()), cartInv.GetAllItems().Count));
                    return false;
                }
                case Step.Take:
                {
                    // Fetching seeds from the chest for planting.
                    if (_chest == null || Stations.ChestBusy(_chest)) { return false; }
                    // Waits for chest ownership up to three tries.
                    if (!ChestAccess.Owned(_chest)) { return ++_tries < 4; }
                    int moved = TenderJob.Move(_chest.GetInventory(), pack, _item, Mathf.Max(1, _amount));
                    if (moved <= 0) { _avoid[Key(_chest.transform.position)] = Time.time; } // someone else got there first, or it has gone
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: took {1} {2}.", _body.VillagerName, moved, _item));
                    return false;
                }
                case Step.Plant:
                {
                    var kind = Trees.Of(_kind);
                    var cultivator = pack.GetAllItems().FirstOrDefault(CultivatorOk);
                    if (kind == null || kind.Sapling == null || cultivator == null || _zone == null || !_zone.IsValid
                        || Stations.Count(pack, kind.Seed) < 1) { return false; }
                    var at = _target;
                    if (ZoneSystem.instance != null) { at.y = ZoneSystem.instance.GetGroundHeight(at); }
                    if (!CanGrow(kind, at)) { return false; } // wrong biome or no room
                    // Spawned directly, with a random turn around the vertical. The seed and the
                    // cultivator's wear are used up only after it is placed.
                    var go = Object.Instantiate(kind.Sapling, at, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
                    // The sapling belongs to whoever built the village banner.
                    var piece = go.GetComponent<Piece>();
                    // A missing banner or creator leaves the sapling's creator as spawned.
                    long bannerCreator = v != null ? v.GetComponent<Piece>()?.GetCreator() ?? 0 : 0;
                    if (piece != null && bannerCreator != 0) { piece.SetCreator(bannerCreator, default(Splatform.PlatformUserID)); }
                    TenderJob.RemoveExact(pack, kind.Seed, 1);
                    if (cultivator.m_shared.m_useDurability)
                    {
                        cultivator.m_durability = Mathf.Max(0f, cultivator.m_durability - cultivator.m_shared.m_useDurabilityDrain);
                        FarmerJob.InventoryChanged(pack);
                    }
                    // With _spot empty, as for new planting, this reports an empty spot.
                    _zone.ReportReplanted(_spot);
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: planted a {1} at ({2:0.0}, {3:0.0}).", _body.VillagerName,
                        kind.Sapling.name, at.x, at.z));
                    return false;
                }
                case Step.Store:
                {
                    if (_chest == null || Stations.ChestBusy(_chest)) { return false; }
                    if (!ChestAccess.Owned(_chest)) { return ++_tries < 4; }
                    var stored = new List<string>();
                    var chests = v != null ? Stations.Chests(v) : new List<Container>();
                    var counted = new Dictionary<string, int>();
                    foreach (var i in pack.GetAllItems().Where(Storable).ToList())
                    {
                        var name = Stations.PrefabOf(i);
                        // Only what this chest takes.
                        if (!ChestAccess.TakesFn(chests, name)(_chest)) { continue; }
                        int moved = TenderJob.Move(pack, _chest.GetInventory(), name, i.m_stack);
                        if (moved > 0) { stored.Add(moved + " " + name); }
                        Count(counted, name, moved);
                    }
                    if (counted.Count > 0 && !_unloading) { Learn(counted); }
                    // A chest that took nothing is avoided for a while, so StoreStep picks
                    // another.
                    if (stored.Count == 0) { _avoid[Key(_chest.transform.position)] = Time.time; }
                    VillagePlugin.Debug("[lumberjack] " + _body.VillagerName + ": stored " + string.Join(", ", stored.ToArray()) + ".");
                    return false;
                }
                case Step.Repair:
                {
                    if (_object == null) { return false; }
                    var bench = _object.GetComponent<CraftingStation>();
                    int done = 0;
                    // Every worn axe in his pack that this station can repair.
                    foreach (var axe in pack.GetAllItems().Where(Trees.IsAxe))
                    {
                        if (!axe.m_shared.m_canBeReparied || axe.m_durability >= axe.GetMaxDurability()) { continue; }
                        CraftingStation station = v != null ? FarmerJob.RepairStation(v, axe, out _) : null;
                        // Only axes whose repair station has the same name as this bench are
                        // fixed.
                        if (station == null || bench == null || station.m_name != bench.m_name) { continue; }
                        axe.m_durability = axe.GetMaxDurability(); done++;
                    }
                    if (done > 0) { FarmerJob.InventoryChanged(pack); }
                    VillagePlugin.Debug(string.Format("[lumberjack] {0}: repaired {1} axe(s).", _body.VillagerName, done));
                    return false;
                }
            }
            return false;
        }

        private enum Step { None, Chop, Gather, Store, Repair, Clear, Take, Plant, Hitch, Haul, Load, Unload }
    }
}
