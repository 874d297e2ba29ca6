using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn.Managers;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;

namespace MELVINEX.Village.Villagers
{
        /// <summary>
        /// HelperWork: when a companion is following its player, it can help with what that player is doing.
        /// </summary>
        /// <remarks>
        /// The player's activity, not a workplace: mine at the rocks, fell trees, fish at the water. What it picks up goes into its
        /// pack. If a cart is nearby it takes it along, parks it while the work goes on, loads what it gathered into it, and takes
        /// it home once it is full.
        /// </remarks>
        internal class HelperWork
        {
            public const string KeyWantCart = "txcv_wantcart";

            private enum Step { None, Hitch, Work, Pick, Load, Return, Unload, Store }
            private readonly VillagerBody _body;
            private Step _step = Step.None;
            private GameObject _object;
            private Vector3 _target;
            private Vagon _cart;
            private Container _chest;
            private float _stepStarted, _nextSwing, _lookAt;
            private int _tries;
            private Fishing.FisherJob _fisher;
            private readonly List<Vector3> _path = new List<Vector3>();
            private int _pathIdx;
            private float _repathAt;
            private bool _parked;        // the cart is left here, not pulled along
            private bool _idleHere;      // finished nearby, nothing here I can reach; it waits for the world to change
            private bool _homeAfterHitch;   // once the cart is hitched, it goes home
            private readonly Dictionary<int, float> _avoid = new Dictionary<int, float>();
            private float _bestAt, _bestLeft = float.MaxValue;
            private int _wedged;
            private float _rockLogAt;

            public string Status { get; private set; } = "";
            public HelpActivity Activity { get; private set; } = HelpActivity.None;
            public ItemDrop.ItemData Held { get; private set; }
            public bool Returning => _step == Step.Return;

            public HelperWork(VillagerBody body) => _body = body;

            private Inventory Pack => _body.Pack != null ? _body.Pack.GetInventory() : null;
            private bool Hitched => Carts.Ok(_cart) && _cart.IsAttached(_body.Humanoid);
            /// <summary>
            /// Stored on the villager's ZDO, so it carries over between sessions and clients.
            /// </summary>
            public bool WantCart => _body.Zdo != null && _body.Zdo.GetBool(KeyWantCart, false);
            public bool HasCart => _cart != null;
            public bool PullingCart => Hitched;
            public bool Busy => _step != Step.None || (_fisher != null && _fisher.Active);

            #region step control

            private void Begin(Step s, GameObject obj, Vector3 target, string status)
            {
                _step = s; _object = obj; _target = target; _stepStarted = Time.time;
                _tries = 0; _bestLeft = float.MaxValue; _bestAt = Time.time; _wedged = 0; _homeAfterHitch = false;
                if (status != Status) VillagePlugin.Debug("[helper] " + _body.VillagerName + ": " + status + ".");
                Status = status;
            }

            public void Cancel(string why = "")
            {
                if (_step != Step.None && why.Length > 0)
                {
                    VillagePlugin.Debug("[helper] " + _body.VillagerName + ": stopped " + _step + " (" + why + ").");
                    if (_object != null)
                    {
                        // Only failures of the helper itself ("stuck", "took too long") mark the
                        // object and its spot. Both marks expire after 120 s.
                        if (why == "stuck" || why == "took too long") _avoid[_object.GetInstanceID()] = Time.time;   // try it once, not forever.
                        if (why == "stuck" || why == "took too long") _avoidSpots.Add(new KeyValuePair<Vector3, float>(_object.transform.position, Time.time));
                    }
                }
                _step = Step.None; _object = null; _chest = null;
            }
            private bool Avoided(UnityEngine.Object o) => o != null && _avoid.TryGetValue(o.GetInstanceID(), out var t) && Time.time - t < 120f;
            // a SPOT this helper failed at: no drop there is worth walking to again, for a bit.
            private readonly List<KeyValuePair<Vector3, float>> _avoidSpots = new List<KeyValuePair<Vector3, float>>();
            private bool AvoidedSpot(Vector3 p)
            {
                // Expired spots are pruned on every check. A spot covers drops within 2 m of it.
                _avoidSpots.RemoveAll(kv => Time.time - kv.Value > 120f);
                return _avoidSpots.Any(kv => Vector3.Distance(kv.Key, p) < 2f);
            }

            /// <summary>
            /// Stop helping: the cart is let go where it stands, unless it is already on its way home.
            /// </summary>
            public void Release()
            {
                // During the trip home the cart and the step are kept. Unload and Store also
                // finish, since they run at home.
                if (_step != Step.Return && Hitched) Carts.Detach(_cart);
                if (_step != Step.Return) { _cart = null; _parked = false; }
                _fisher?.Cancel(""); _fisher = null;
                Held = null; Activity = HelpActivity.None;
                if (_step != Step.Return && _step != Step.Unload && _step != Step.Store) Cancel();
            }

            /// <summary>
            /// One look at the world: what the player is doing and where this one is.
            /// </summary>
            public void Think()
            {
                if (_body.IsSoldier) { Release(); return; }
                // Steps other than Work and Return end after 60 s, Work after 300 s. Return has
                // its own stall handling instead.
                if (_step != Step.None && _step != Step.Return && _step != Step.Work && Time.time - _stepStarted > 60f) Cancel("took too long");
                if (_step == Step.Work && Time.time - _stepStarted > 300f) Cancel("took too long");   // a limestone boulder can take a while, not forever.
                // working a node is not blind service: someone got close enough to fight over. Fight, then go about it again.
                if (_body.Following && _body.Leader != null && _body.HasFightingWeapon && VillagerTargets.Engage(_body))
                    if (_step == Step.Work || _step == Step.Pick) Cancel();
                if (_body.Following && _body.Leader != null) ThinkFollowing();
                else if (!_body.Following && _step != Step.Return) ThinkHome();
            }

            private int Gathered(Inventory pack)
            {
                int n = 0;
                foreach (string key in _gathered.Keys.ToList())
                {
                    int c = Stations.Count(pack, key);
                    // Only prefabs still in the pack count, and their full pack count is used, not
                    // the number picked up.
                    if (c <= 0) _gathered.Remove(key); else n += c;   // it left the pack (burned, eaten, traded on): no longer ours.
                }
                return n;
            }

            private void ThinkFollowing()
            {
                Player player = _body.Leader;
                Inventory pack = Pack;
                if (pack == null) return;
                if (_step == Step.Return) return;   // the cart is going home.
                Vector3 me = _body.transform.position;
                // With the want-cart flag off, the cart is let go even while hitched.
                if (!WantCart && _cart != null) { if (Hitched) Carts.Detach(_cart); _cart = null; _parked = false; }   // the owner no longer wants it kept: let it go where it stands.
                if (_cart != null && (!Carts.Ok(_cart) || (_cart.InUse() && !Hitched))) { _cart = null; _parked = false; }   // gone, taken, or with someone else now.
                if (WantCart && _cart == null && _step == Step.None)
                {
                    // Only a free cart within 30 m, not avoided, is taken; the nearest one wins.
                    Vagon free = SceneCache.All<Vagon>(2f).Where(x => Carts.Ok(x) && !x.InUse() && !Avoided(x) && Vector3.Distance(x.transform.position, me) < 30f).OrderBy(x => Vector3.Distance(x.transform.position, me)).FirstOrDefault();
                    if (free != null) { _cart = free; _parked = false; Begin(Step.Hitch, free.gameObject, Carts.HitchSpot(free), "taking the cart"); return; }
                    Status = "no free cart near me";
                }
                HelpActivity now = LeaderActivity.Now(player);
                if (now != Activity)
                {
                    Activity = now;
                    if (_step == Step.Work || _step == Step.Pick) Cancel();
                    _fisher?.Cancel("");
                }
                bool mineOrChop = now == HelpActivity.Mine || now == HelpActivity.Chop;          // while mining or felling, the cart stands parked.
                Inventory cartInv = _cart != null ? Carts.Inv(_cart) : null;
                int carried = Gathered(pack);
                if (_cart != null && _step == Step.None)
                {
                    float toMe = Vector3.Distance(_cart.transform.position, player.transform.position);
                    // A full cart sends it home; at least one free slot keeps it in use.
                    bool cartFull = cartInv != null && TenderJob.FreeSlots(cartInv) <= 0;          // the cart itself is full.
                    if (_parked && carried > 0 && cartInv != null && !cartFull)
                    {
                        // what it gathered goes into the parked cart when the pack runs low, the work moves on, or there is nothing left here.
                        if (TenderJob.FreeSlots(pack) <= 2 || !mineOrChop || toMe > 18f || _idleHere)
                        {
                            Begin(Step.Load, _cart.gameObject, _cart.transform.position, "loading the cart");
                            return;
                        }
                    }
                    if (cartFull)
                    {
                        // the cart is full: it does not carry on following. It comes home, once.
                        VillageBanner village = VillageBanner.ById(_body.VillageId);
                        if (village != null)
                        {
                            if (!Hitched)
                            {
                                Begin(Step.Hitch, _cart.gameObject, Carts.HitchSpot(_cart), "taking the cart home");
                                _homeAfterHitch = true;
                            }
                            else
                            {
                                _path.Clear(); _repathAt = 0f;
                                Begin(Step.Return, null, CartSpot(village), "the cart is full. Taking it home");
                                VillageNet.NoticeSmall(_body.VillagerName + "'s cart is full. Taking it home to " + village.VillageName + ".", me);
                            }
                            return;
                        }
                    }
                    // while the work happens, the cart stands where it was found rather than being dragged about after them.
                    if (mineOrChop && Hitched && toMe < 15f) { Carts.Detach(_cart); _parked = true; VillagePlugin.Debug("[helper] " + _body.VillagerName + ": left the cart here while working."); }
                    else if (_parked && (!mineOrChop || toMe > 18f) && carried == 0) { Begin(Step.Hitch, _cart.gameObject, Carts.HitchSpot(_cart), "taking the cart along"); return; }
                }
                Held = null;
                switch (now)
                {
                    case HelpActivity.Mine: Held = BestPick(pack); break;
                    case HelpActivity.Chop: Held = Forestry.Trees.BestAxe(pack); break;
                    case HelpActivity.Fish: Held = pack.GetAllItems().FirstOrDefault(i => Fishing.FisherJob.IsRod(i)); break;
                }
                if (now == HelpActivity.None)
                {
                    if (_step == Step.Work || _step == Step.Pick) Cancel();
                    Status = "following you";
                    return;
                }
                // Without the right tool it only reports; the status names what is missing.
                if (Held == null) { Status = now == HelpActivity.Chop ? "I have no usable axe to help you" : now == HelpActivity.Mine ? "I have no pickaxe to help you mine" : "I have no fishing rod"; return; }
                if (now == HelpActivity.Fish)
                {
                    if (_fisher == null) _fisher = new Fishing.FisherJob(_body, () => _body.Leader != null ? _body.Leader.transform.position : _body.transform.position);
                    _fisher.Think(); Status = _fisher.Status;
                    return;
                }
                if (_step != Step.None) return;
                _idleHere = false;
                // Drops come before new work. A full pack marks it idle here, which also triggers
                // loading into a parked cart.
                if (TenderJob.FreeSlots(pack) > 0)
                {
                    var got = Drops(now, player.transform.position).OrderBy(x => (x.transform.position - me).sqrMagnitude).FirstOrDefault();
                    if (got != null) { Begin(Step.Pick, got.gameObject, got.transform.position, "picking up " + Stations.ItemName(Utils.GetPrefabName(got.gameObject))); return; }
                }
                else { Status = "my pack is full"; _idleHere = true; return; }
                // The tool's tier limits which rocks or trees are picked.
                GameObject node = now == HelpActivity.Mine ? NearestRock(player.transform.position, Held.m_shared.m_toolTier) : NearestTree(player.transform.position, Held.m_shared.m_toolTier);
                if (node == null) { Status = now == HelpActivity.Mine ? "nothing here my pickaxe can mine" : "no tree here my axe can fell"; _idleHere = true; return; }
                Begin(Step.Work, node, node.transform.position, now == HelpActivity.Mine ? "mining with you" : "felling with you");
            }

            #endregion
            #region going home

            /// <summary>
            /// Off duty at the village: a cart this one brought home is unloaded, a bit at a time, and what came off it is put
            /// into the village chests.
            /// </summary>
            private void ThinkHome()
            {
                // Home work waits for daytime and no danger. It looks again every 5 s at most.
                if (_step != Step.None || EnvMan.IsNight() || _body.Hiding || _body.Threat != null) return;
                if (Time.time < _lookAt) return;
                _lookAt = Time.time + 5f;
                VillageBanner village = VillageBanner.ById(_body.VillageId);
                Inventory pack = Pack;
                if (village == null || pack == null) return;
                // a cart this one left to be unloaded.
                Vagon myCart = SceneCache.All<Vagon>(2f).FirstOrDefault(x => Carts.Ok(x) && !x.InUse()
                    && Carts.View(x).GetZDO().GetString("txcv_unloadby", "") == _body.VillagerId);
                if (myCart == null) return;
                Inventory cartInv = Carts.Inv(myCart);
                if (cartInv == null) return;
                List<Container> chests = Stations.Chests(village);
                // store first: what came off the cart and is still in the pack goes into a chest, by what it is.
                List<ItemDrop.ItemData> fromCart = pack.GetAllItems().Where(i => _fromCart.Contains(Stations.PrefabOf(i))).ToList();
                if (fromCart.Count > 0)
                {
                    string pref = Stations.PrefabOf(fromCart[0]);
                    Container chest = TenderJob.BestChestFor(chests, pref, _body.transform.position);
                    if (chest == null) { Status = "no room in the village chests for the cart's load"; return; }
                    _chest = chest;
                    Begin(Step.Store, chest.gameObject, TenderJob.ApproachPoint(chest.gameObject, _body.transform.position), "putting the cart's load away");
                    return;
                }
                // an empty cart is done with: the mark on it goes.
                if (cartInv.GetAllItems().Count == 0) { Carts.View(myCart).ClaimOwnership(); Carts.View(myCart).GetZDO().Set("txcv_unloadby", ""); _fromCart.Clear(); VillagePlugin.Debug("[helper] " + _body.VillagerName + ": the cart is empty."); return; }
                _cart = myCart;
                Begin(Step.Unload, myCart.gameObject, myCart.transform.position, "unloading the cart");
            }
            private readonly HashSet<string> _fromCart = new HashSet<string>();
            private readonly Dictionary<string, int> _gathered = new Dictionary<string, int>();   // what this one has picked up, as it counted it.

            /// <summary>
            /// The same 0.5 durability line as in Blow, so a tool it will call worn out is never
            /// chosen.
            /// </summary>
            private static ItemDrop.ItemData BestPick(Inventory pack) =>
                pack.GetAllItems()
                    .Where(i => Expeditions.ExpeditionGear.IsPickaxe(i) && (!i.m_shared.m_useDurability || i.m_durability > 0.5f))
                    .OrderByDescending(i => i.m_shared.m_toolTier).ThenByDescending(i => i.GetDamage().m_pickaxe)
                    .FirstOrDefault();

            private IEnumerable<ItemDrop> Drops(HelpActivity act, Vector3 around)
            {
                ICollection<string> products = act == HelpActivity.Mine ? Expeditions.ExpeditionGear.MineProducts : Forestry.Trees.AllProducts;
                Vector3 me = _body.transform.position;
                foreach (ItemDrop item in SceneCache.All<ItemDrop>(1f))
                {
                    // Only loose drops, not parented ones, are taken; avoided ones are skipped
                    // too.
                    if (item == null || item.transform.parent != null || Avoided(item)) continue;
                    // not at a spot this one already failed at, and either near the player or near me.
                    Vector3 spot = item.transform.position;
                    if (AvoidedSpot(spot)) continue;
                    // A drop is taken within 14 m of the player or within 8 m of this villager.
                    if (Vector3.Distance(spot, around) > 14f && Vector3.Distance(spot, me) > 8f) continue;
                    if (!products.Contains(Utils.GetPrefabName(item.gameObject))) continue;
                    var nv = item.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    yield return item;
                }
            }

            // The nearest rock the pickaxe's tier can mine, near the player, measured from where this one stands.
            private GameObject NearestRock(Vector3 around, int tier)
            {
                // candidates: each thing that could be rock, with the tier it needs.
                var found = new List<KeyValuePair<GameObject, int>>();
                foreach (MineRock5 r5 in SceneCache.All<MineRock5>(2f)) if (r5 != null) found.Add(new KeyValuePair<GameObject, int>(r5.gameObject, r5.m_minToolTier));
                foreach (MineRock r in SceneCache.All<MineRock>(2f)) if (r != null) found.Add(new KeyValuePair<GameObject, int>(r.gameObject, r.m_minToolTier));
                foreach (Destructible d in SceneCache.All<Destructible>(2f))
                {
                    // A Destructible immune to the pickaxe can never be a rock target.
                    if (d == null || d.m_damages.m_pickaxe == HitData.DamageModifier.Immune) continue;
                    // a Destructible is rock when an axe cannot hurt it or its name says rock, and it leaves something behind.
                    bool rock = d.m_damages.m_chop == HitData.DamageModifier.Immune
                        || Utils.GetPrefabName(d.gameObject).ToLowerInvariant().Contains("rock");
                    if (!rock) continue;
                    // A Destructible that leaves nothing behind is not worth mining.
                    if (d.GetComponent<DropOnDestroyed>() == null && d.m_spawnWhenDestroyed == null) continue;
                    found.Add(new KeyValuePair<GameObject, int>(d.gameObject, d.m_minToolTier));
                }
                GameObject best = null; float bestD = float.MaxValue;
                var me = _body.transform.position;
                foreach (var hit in found)
                {
                    GameObject g = hit.Key;
                    // A first cut of 16 m on the root, then 12 m to the nearest collider point.
                    // The result is the collider's object, which is why Blow also looks in
                    // parents.
                    if (hit.Value > tier || Avoided(g)) continue;
                    // measured to the collider's nearest point and not its middle: boulders are large.
                    if (Vector3.Distance(g.transform.position, around) > 16f) continue;
                    foreach (Collider col in g.GetComponentsInChildren<Collider>())
                    {
                        if (col == null || !col.enabled || col.isTrigger || Avoided(col.gameObject)) continue;
                        if (Vector3.Distance(col.ClosestPoint(around), around) > 12f) continue;
                        float d = (col.ClosestPoint(me) - me).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = col.gameObject; }
                    }
                }
                // say why nothing came back: which rocks are near and what tier they need.
                if (best == null && _rockLogAt < Time.time)
                {
                    // The "no rock" log appears at most once every 30 s.
                    _rockLogAt = Time.time + 30f;
                    var seen = found.Where(kv => Vector3.Distance(kv.Key.transform.position, around) <= 16f).ToList();
                    VillagePlugin.Debug("[helper] " + _body.VillagerName + ": no rock to mine (pickaxe tier " + tier + "); near: "
                        + string.Join(", ", seen.Select(kv => kv.Key.name + " tier " + kv.Value).ToArray()) + ".");
                }
                return best;
            }
            private GameObject NearestTree(Vector3 around, int tier)
            {
                GameObject best = null; float bestD = float.MaxValue;
                Vector3 me = _body.transform.position;
                foreach (Collider col in Physics.OverlapSphere(around, 12f))
                {
                    if (col == null) continue;
                    // The default tier of 99 keeps colliders that match nothing above any tool
                    // tier.
                    GameObject obj = null; int t = 99;
                    TreeLog log = col.GetComponentInParent<TreeLog>();
                    TreeBase big = log == null ? col.GetComponentInParent<TreeBase>() : null;
                    Destructible stump = log == null && big == null ? col.GetComponentInParent<Destructible>() : null;
                    if (log != null) { obj = log.gameObject; t = log.m_minToolTier; }
                    else if (big != null) { obj = big.gameObject; t = big.m_minToolTier; }
                    else if (stump != null && Forestry.Trees.Of(stump.gameObject) != null) { obj = stump.gameObject; t = stump.m_minToolTier; }
                    if (obj == null || t > tier || Avoided(obj)) continue;
                    float d = (obj.transform.position - me).sqrMagnitude;
                    // The squared distance is halved for logs: a log at 10 m (100 becomes 50)
                    // beats a tree at 8 m (64).
                    if (log != null) d *= 0.5f;   // a log is better than a whole standing tree
                    if (d < bestD) { bestD = d; best = obj; }
                }
                return best;
            }

            /// <summary>
            /// A point by this village's nearest chest, off on the side the companion came from.
            /// </summary>
            private Vector3 CartSpot(VillageBanner v)
            {
                var chests = Stations.Chests(v).Where(c => c.GetComponent<Expeditions.ExpeditionBoard>() == null).ToList();
                // Expedition boards are not chests for this. With no chest, the village position
                // is used. The spot is 6 m from it on the villager's side; standing straight on it
                // falls back to world forward.
                Vector3 near = chests.Count > 0 ? chests.OrderBy(c => (c.transform.position - _body.transform.position).sqrMagnitude).First().transform.position : v.Position;
                Vector3 side = _body.transform.position - near;
                side.y = 0f;
                side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.forward;
                Vector3 p = near + side * 6f;
                // set on the ground.
                if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
                return p;
            }

            #endregion
            #region steering

            public bool Steer(BaseAI ai)
            {
                if (_body.Humanoid == null) return false;
                // fishing is the player's activity while following: stand by the water and fish, out of the swimming branch.
                if (_fisher != null && _body.Following && Activity == HelpActivity.Fish && _fisher.Active)
                {
                    // An enemy targeted by the AI takes priority over steering, except on the way
                    // home with the cart.
                    if (ai.GetTargetCreature() != null) return false;
                    bool done = _fisher.Steer(ai);
                    if (done) _body.Branch = "help-fish";
                    return done;
                }
                if (_step == Step.None) return false;
                if (!_body.Following)
                {
                    if (_body.Threat != null || _body.Hiding) { Cancel("danger"); return false; }
                }
                if (_step != Step.Return && ai.GetTargetCreature() != null) return false;
                Vector3 p = _body.transform.position;
                switch (_step)
                {
                    case Step.Hitch:  return SteerHitch(ai, p);
                    case Step.Return: return SteerReturn(ai, p);
                    default:
                        if (_object == null) { Cancel(); return false; }
                        Vector3 t = _object.transform.position;
                        // Pick reaches 1.8 m, Work 1.6 m, and Load/Unload/Store 1.4 m, measured to
                        // the object's edge for all but Pick.
                        float reach = _step == Step.Pick ? 1.8f : _step == Step.Work ? 1.6f : 1.4f;
                        // A carry spot is where an operator can STAND: by the object's own edge, not a point at its middle.
                        float dist = (_step == Step.Work || _step == Step.Store || _step == Step.Load || _step == Step.Unload)
                            ? TenderJob.EdgeDistance(_object, p)
                            : VillageRules.DistanceXZ(p.x, p.z, t.x, t.z);
                        if (dist > reach)
                        {
                            // storing heads for the chest's approach point, everything else for the object itself.
                            _body.Mover.Toward(ai, _step == Step.Store ? _target : t);
                            // The mover giving up counts as stuck, so the object is avoided for
                            // 120 s.
                            if (_body.Mover.GaveUp) { Cancel("stuck"); return false; }
                            _body.Branch = "help-go";
                            return true;
                        }
                        ai.StopMoving();
                        _body.Humanoid.SetLookDir(t - p, 0.5f);
                        _body.Branch = "help-" + _step.ToString().ToLowerInvariant();
                        // Actions are paced: 1.3 s between blows, 0.5 s for picking, 0.8 s for
                        // moving items.
                        if (Time.time < _nextSwing) return true;
                        try
                        {
                            switch (_step)
                            {
                                case Step.Work:   Blow(p); _nextSwing = Time.time + 1.3f; break;
                                case Step.Pick:   Pick(); _nextSwing = Time.time + 0.5f; break;
                                case Step.Unload: UnloadSome(); _nextSwing = Time.time + 0.8f; break;
                                case Step.Load:   LoadCart(); _nextSwing = Time.time + 0.8f; break;
                                case Step.Store:  StoreSome(); _nextSwing = Time.time + 0.8f; break;
                            }
                        }
                        catch (Exception e) { VillagePlugin.Log.LogWarning("[helper] " + _body.VillagerName + ": " + _step + " failed: " + e.Message); Cancel(); }
                        return true;
                }
            }

            private bool SteerHitch(BaseAI ai, Vector3 p)
            {
                if (!Carts.Ok(_cart) || _cart.InUse())
                {
                    // A missing cart is recorded under id 0.
                    _avoid[_cart != null ? _cart.GetInstanceID() : 0] = Time.time;
                    _cart = null; _homeAfterHitch = false; Cancel("the cart is taken");
                    return false;
                }
                Vector3 spot = Carts.HitchSpot(_cart);
                float dist = VillageRules.DistanceXZ(p.x, p.z, spot.x, spot.z);

                // close by: if the cart is ours and can be attached, hitch it from here; if it is not ours yet, claim it.
                if (dist > 0.5f && dist < 2f && Carts.View(_cart).IsOwner() && Carts.CanAttach(_cart, _body.gameObject)) dist = 0f;
                else if (dist > 0.5f && dist < 2f && !Carts.View(_cart).IsOwner()) Carts.View(_cart).ClaimOwnership();

                if (dist > 0.5f)
                {
                    _body.Mover.Toward(ai, spot);
                    if (_body.Mover.GaveUp) { _avoid[_cart.GetInstanceID()] = Time.time; _cart = null; _homeAfterHitch = false; Cancel("stuck"); return false; }
                    _body.Branch = "help-hitch";
                    return true;
                }
                ai.StopMoving();
                ZNetView view = Carts.View(_cart);
                // Ownership does not switch at once; it is retried next tick before attaching.
                if (!view.IsOwner()) { view.ClaimOwnership(); return true; }   // won't claim straight away, give it a second.
                if (!Carts.CanAttach(_cart, _body.gameObject))
                {
                    // About 40 nudges toward the hitch spot are allowed before the cart is avoided
                    // for 120 s.
                    if (++_tries > 40) { _avoid[_cart.GetInstanceID()] = Time.time; _cart = null; _homeAfterHitch = false; Cancel("can't hitch the cart"); return false; }
                    ai.MoveTowards((spot - p).normalized, false);
                    return true;
                }
                Carts.AttachTo(_cart, _body.gameObject);
                _parked = false;
                VillagePlugin.Log.LogInfo("[helper] " + _body.VillagerName + " took a cart.");
                Cancel();
                // A full cart sets _homeAfterHitch, so hitching it leads straight into the trip
                // home.
                if (_homeAfterHitch) { _homeAfterHitch = false; VillageBanner village = VillageBanner.ById(_body.VillageId); if (village != null) { _path.Clear(); _repathAt = 0f; Begin(Step.Return, null, CartSpot(village), "the cart is full. Taking it home"); VillageNet.NoticeSmall(_body.VillagerName + "'s cart is full. Taking it home to " + village.VillageName + ".", _body.transform.position); } }
                return true;
            }

            private bool SteerReturn(BaseAI ai, Vector3 p)
            {
                VillageBanner village = VillageBanner.ById(_body.VillageId);
                if (village == null || !Hitched)
                {
                    if (Carts.Ok(_cart) && !Hitched && Vector3.Distance(_cart.transform.position, p) < 4f)
                    {
                        // A cart that came loose within 4 m gets four re-attach attempts, one per
                        // tick. After that the trip is abandoned.
                        if (++_tries < 5) { if (Carts.CanAttach(_cart, _body.gameObject)) Carts.AttachTo(_cart, _body.gameObject); return true; }
                    }
                    Cancel("the cart came loose"); _cart = null; return false;
                }
                float distHome = VillageRules.DistanceXZ(p.x, p.z, village.Position.x, village.Position.z);
                float giveUpDist = village.Radius + 40f;

                float leaderDist = _body.Leader != null ? Vector3.Distance(p, _body.Leader.transform.position) : 999f;
                // Going home only gives up on the cart when it is both well outside the village
                // (its radius plus 40 m; a 30 m radius gives 70 m) and more than 70 m from the
                // leader. The cart is then moved ahead to the target with this villager's mark, so
                // it can still be unloaded at home.
                if (distHome > giveUpDist && leaderDist > 70f)
                {
                    Carts.Detach(_cart);
                    Carts.Relocate(_cart, _target + Vector3.up * 0.3f, _body.VillagerId);
                    _cart = null;
                    VillagePlugin.Log.LogInfo($"[helper] {_body.VillagerName}: out of sight {distHome:0} m from home; the cart goes on to the village, {_body.VillagerName} walks home.");
                    Cancel();
                    GoHome();
                    return true;
                }

                float left = VillageRules.DistanceXZ(p.x, p.z, _target.x, _target.z);
                // Progress only counts when what is left shrinks by more than 1 m, so jitter on
                // the spot does not keep resetting the stall timer.
                if (left < _bestLeft - 1f) { _bestLeft = left; _bestAt = Time.time; }
                // no progress for 20 s outside the village: give way and plan anew; after the fourth time the cart is left where it stands.
                bool judged = Time.time - _bestAt > 20f;
                // Each stall is 20 s without progress, so the cart is left after about 80 s of
                // being stuck. Inside the village radius a stall counts as arriving instead (see
                // below).
                if (judged && distHome > village.Radius)
                {
                    _bestAt = Time.time; _repathAt = 0f;
                    if (++_wedged >= 4)
                    {
                        Carts.Detach(_cart); Carts.View(_cart).ClaimOwnership();
                        Carts.View(_cart).GetZDO().Set("txcv_unloadby", _body.VillagerId);
                        VillageNet.Notice(string.Format("{0} couldn't get the cart home and left it at ({1:0}, {2:0}).", _body.VillagerName, p.x, p.z), p);
                        _cart = null; Cancel(); GoHome();
                        return true;
                    }
                    ai.MoveTowards((-_body.transform.forward), false);   // try something else: give way, then re-plan next tick.
                    return true;
                }
                // Arrival is either within 2.5 m of the cart spot, or a stall inside the village
                // radius. Either way the cart is marked with this villager's id so the off-duty
                // unloading finds it.
                if (left < 2.5f || (distHome < village.Radius && judged))
                {
                    ai.StopMoving();
                    Carts.Detach(_cart);
                    ZNetView v = Carts.View(_cart);
                    v.ClaimOwnership();
                    v.GetZDO().Set("txcv_unloadby", _body.VillagerId);
                    VillagePlugin.Log.LogInfo("[helper] " + _body.VillagerName + " brought the cart home.");
                    _cart = null; Cancel(); GoHome();
                    return true;
                }

                // The path is planned again every 6 s, or once its points are used up. Agent sizes
                // are tried largest first so that a found path is wide enough for the cart.
                if (_path.Count == 0 || Time.time >= _repathAt || _pathIdx >= _path.Count)
                {
                    _repathAt = Time.time + 6f; _path.Clear(); _pathIdx = 0;
                    foreach (Pathfinding.AgentType agent in new[] { Pathfinding.AgentType.TrollSize, Pathfinding.AgentType.HumanoidBig, Pathfinding.AgentType.Humanoid })
                        if (Pathfinding.instance != null && Pathfinding.instance.GetPath(p, _target, _path, agent, true, true, false)) break;
                    // With no path at all, a point 20 m straight toward the target keeps it moving
                    // until the next planning.
                    if (_path.Count == 0) _path.Add(p + (_target - p).normalized * 20f);
                }
                while (_pathIdx < _path.Count - 1 && VillageRules.DistanceXZ(p.x, p.z, _path[_pathIdx].x, _path[_pathIdx].z) < 1.2f) _pathIdx++;
                Vector3 to = _path[_pathIdx] - p;
                to.y = 0f;
                _body.Humanoid.SetWalk(true);
                if (to.sqrMagnitude > 0.01f) ai.MoveTowards(to.normalized, false);
                _body.Branch = "help-return";
                return true;
            }

            private void GoHome()
            {
                _body.RequestFollow(0L);   // the world view comes up on the next tick
                VillagerRemote.Send(_body.VillageId, _body.VillagerId, "follow", "0", _body.transform.position);
                // The want-cart flag is cleared so it does not go and take a cart again after
                // going home.
                if (_body.Zdo != null) _body.Zdo.Set(KeyWantCart, false);
            }

            private void Blow(Vector3 p)
            {
                Inventory pack = Pack;
                if (pack == null) { Cancel("no pack"); return; }
                var tool = Activity == HelpActivity.Mine ? BestPick(pack) : Forestry.Trees.BestAxe(pack);
                if (tool == null) { Cancel("no tool"); return; }
                Held = tool;
                VillagerAnim.Swing(_body.Humanoid, _body.Humanoid.GetCurrentWeapon());
                var target = _object.GetComponent<IDestructible>() ?? _object.GetComponentInParent<IDestructible>();   // a rock lives on the root, an ore vein on a child: look both ways
                if (target == null) { Cancel("nothing to hit"); return; }
                // the point it is hit AT is the struck object's closest point to where she stands, not its middle.
                Collider coll = _object.GetComponent<Collider>() ?? _object.GetComponentInChildren<Collider>();
                // Aimed from 1 m above the feet, at the collider's nearest point.
                Vector3 hitAt = coll != null ? coll.ClosestPoint(p + Vector3.up * 1f) : _object.transform.position;
                Vector3 dir = hitAt - p;
                dir.y = 0f;
                HitData hit = new HitData();
                // the damage scales with the skill.
                bool mining = Activity == HelpActivity.Mine;
                string style = mining ? "Pickaxes" : "WoodCutting";
                // The damage is the tool's damage times a skill-based random factor. Mining also
                // gets a 0.6 radius.
                float strength = SkillRules.RandomFactor(_body.SkillLevel(style), UnityEngine.Random.value);
                if (mining) { hit.m_damage.m_pickaxe = tool.GetDamage().m_pickaxe * strength; hit.m_radius = 0.6f; }
                else hit.m_damage.m_chop = tool.GetDamage().m_chop * strength;
                hit.m_toolTier = (short)tool.m_shared.m_toolTier;
                hit.m_point = hitAt;
                hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : _body.Humanoid.transform.forward;
                hit.m_attacker = _body.Humanoid.GetZDOID();
                target.Damage(hit);
                _body.RaiseSkill(style, 1f);
                if (tool.m_shared.m_useDurability)
                {
                    tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
                    Farming.FarmerJob.InventoryChanged(pack);
                    // At 0.5 or below the tool counts as worn out, which matches BestPick's
                    // filter.
                    if (tool.m_durability <= 0.5f) { VillageNet.Notice(_body.VillagerName + "'s " + (mining ? "pickaxe" : "axe") + " is worn out.", p); Cancel("worn out"); return; }
                }
                // After 200 blows the step stops even if the node stands.
                if (++_tries > 200) Cancel("too many blows");
            }

            /// <summary>
            /// Pick the dropped item up: a copy of it goes into her pack, and the world copy is destroyed only once that has worked.
            /// </summary>
            private void Pick()
            {
                ItemDrop it = _object != null ? _object.GetComponent<ItemDrop>() : null;
                ZNetView nv = it != null ? it.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) { Cancel(); return; }
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                    // It tries five times to claim the drop, then avoids it.
                    if (++_tries > 4) { _avoid[it.GetInstanceID()] = Time.time; Cancel(); }
                    return;
                }
                string prefab = Utils.GetPrefabName(it.gameObject);
                ItemDrop.ItemData data = it.m_itemData.Clone();
                data.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab) ?? data.m_dropPrefab;
                // It is added to the pack first. The world copy is destroyed only if that worked,
                // so nothing is lost or doubled.
                if (!TenderJob.AddExact(Pack, data)) { _avoid[it.GetInstanceID()] = Time.time; Cancel(); return; }
                ZNetScene.instance.Destroy(it.gameObject);
                // count it by what it is, so it can be loaded into the cart later.
                _gathered[prefab] = (_gathered.TryGetValue(prefab, out int g) ? g : 0) + data.m_stack;
                VillagePlugin.Debug("[helper] " + _body.VillagerName + ": picked up " + data.m_stack + " " + prefab + ".");
                Cancel();
            }

            /// <summary>
            /// What this one picked up goes from her pack into the cart. What she already carried stays.
            /// </summary>
            private void LoadCart()
            {
                Inventory cart = Carts.Inv(_cart);
                Inventory pack = Pack;
                if (cart == null || pack == null) { Cancel(); return; }
                ZNetView view = Carts.View(_cart);
                // Items only move on an owned cart; after five claims the load is given up.
                if (!view.IsOwner()) { view.ClaimOwnership(); if (++_tries > 4) Cancel(); return; }
                var boxed = new List<string>();
                foreach (var kv in _gathered.ToList())
                {
                    int moved = TenderJob.Move(pack, cart, kv.Key, Stations.Count(pack, kv.Key));
                    if (moved > 0) boxed.Add(moved + " " + kv.Key);
                    // The kind is forgotten only when none is left in the pack.
                    if (Stations.Count(pack, kv.Key) <= 0) _gathered.Remove(kv.Key);
                }
                VillagePlugin.Debug("[helper] " + _body.VillagerName + ": loaded " + string.Join(", ", boxed.ToArray()) + " into the cart.");
                Cancel();
            }

            /// <summary>
            /// What the cart carries goes into her pack until it is full; what came off the cart is remembered, so it can be stored.
            /// </summary>
            private void UnloadSome()
            {
                Inventory cartInv = Carts.Inv(_cart);
                Inventory pack = Pack;
                if (cartInv == null || pack == null) { Cancel(); return; }
                ZNetView view = Carts.View(_cart);
                // It waits for ownership with no retry limit; the 60 s step limit ends it.
                if (!view.IsOwner()) { view.ClaimOwnership(); return; }   // gives it a moment to claim, items don't move on unowned objects!
                foreach (var item in cartInv.GetAllItems().ToList())
                {
                    // It stops once the pack has no free slot, so the rest stays in the cart for
                    // the next round.
                    if (TenderJob.FreeSlots(pack) <= 0) break;
                    string prefab = Stations.PrefabOf(item);
                    if (TenderJob.Move(cartInv, pack, prefab, item.m_stack) > 0) _fromCart.Add(prefab);
                }
                Cancel();
            }

            /// <summary>
            /// Put what came off the cart into its chest. A chest in use is a reason to stop and look again later.
            /// </summary>
            private void StoreSome()
            {
                Inventory pack = Pack;
                // A chest in use ends the step; ThinkHome picks a chest again later.
                if (_chest == null || Stations.ChestBusy(_chest) || pack == null) { Cancel(); return; }
                ZNetView view = Stations.ViewOf(_chest);
                if (!view.IsOwner()) { view.ClaimOwnership(); return; }
                foreach (string prefab in _fromCart.ToList())
                {
                    int n = Stations.Count(pack, prefab);
                    if (n > 0) TenderJob.Move(pack, _chest.GetInventory(), prefab, n);
                }
                Cancel();
            }

            #endregion
        }

    internal enum HelpActivity { None = 0, Mine, Chop, Fish }
}
