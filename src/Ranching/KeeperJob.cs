/*
 * Runs one villager's ranching work as a small state machine. Think chooses at most one step per
 * scan, Steer walks the villager to that step's target, and Do carries it out once in reach; Do's
 * result either keeps the step going or ends it through Cancel. Taming runs on its own
 * three-second timer inside Think, even while a step is active. Static dictionaries shared by
 * every keeper hold claims on objects, pasture warnings already given and the pasture each tamed
 * animal was last seen in; a FetchMemory holds fetch history, and Sweep prunes or empties all of
 * these. What the keeper itself took is tracked in _carry and written to the villager's ZDO on
 * each change, so the constructor can read it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Ranching
{
    // A keeper tends the village's pastures and beehives: shuts open gates, feeds hungry animals, brings
    // back strays and wild ones to be tamed, culls the surplus, picks up what lies in the pastures, takes
    // honey from full hives and stores what it carries in the chests.
    internal class KeeperJob : IVillagerJob
    {
        /// <summary>
        /// Any step other than None counts as active. While it is, Steer drives the villager and
        /// Think skips scanning for new work.
        /// </summary>
        public bool Active => _step != Step.None;
        /// <summary>
        /// For Cull, Pick and Fetch, Steer refreshes this from the object's position on every call,
        /// because the object can move.
        /// </summary>
        public Vector3 Target => _target;

        /// <summary>
        /// The pasture of the current step. Hive, loose-honey and Store steps pass null, and an
        /// idle scan sets it to the first pasture this keeper works.
        /// </summary>
        public Pasture Pasture { get; private set; }
        /// <summary>
        /// Either the current step's description, the first problem found on the last idle scan, or
        /// empty when there is no village or pack.
        /// </summary>
        public string Status { get; private set; } = "";

        /// <summary>
        /// Time.time widened to double for the FetchMemory calls.
        /// </summary>
        private static double Now => Time.time;
        /// <summary>
        /// An animal may be fetched only when it does not already stand in a counting pasture and
        /// the shared fetch memory allows it now.
        /// </summary>
        private static bool MayFetch(Character c) => !InPasture(c) && Fetches.CanFetch(IdOf(c), Now, true);
        private static string IdOf(Character c)
        {
            // Returns the network id as text, or an empty string when the character has no valid
            // ZNetView; callers pass that result straight on to Fetches.
            var z = c != null ? c.GetComponent<ZNetView>() : null;
            return z != null && z.IsValid() ? z.GetZDO().m_uid.ToString() : "";
        }
        /// <summary>
        /// ZDO id of each herd animal mapped to the instance id of the pasture it was last counted
        /// in. Think uses it to recognise tamed animals that got out. Only a reset clears it.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> SeenInside = new Dictionary<ZDOID, int>();
        private static readonly FetchMemory Fetches = new FetchMemory();
        /// <summary>
        /// Object instance id mapped to the keeper that claimed it and when. An entry whose keeper
        /// is gone, or that is StepTimeout (120 s) old, no longer blocks others.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<VillagerBody, float>> Claims = new Dictionary<int, KeyValuePair<VillagerBody, float>>();
        /// <summary>
        /// Pasture instance id mapped to the last problem announced for it, so the "pasture is
        /// open" notice is repeated only when the problem text changes.
        /// </summary>
        private static readonly Dictionary<int, string> Warned = new Dictionary<int, string>();

        internal static void Sweep(bool reset)
        {
            // A reset empties all four shared stores.
            if (reset)
            {
                Claims.Clear();
                Warned.Clear();
                SeenInside.Clear();
                Fetches.Clear();
                return;
            }
            // Without a reset, only stale claims are dropped, using the same test ClaimedByOther
            // uses: no keeper, or claimed at least StepTimeout ago.
            StaticSweep.DropWhere(Claims, (k, c) => c.Key == null || Time.time - c.Value >= StepTimeout);
        }
        // How long an item drop is left where it lies before a keeper takes it.
        private const float PickUpAfter = 4f;
        /// <summary>
        /// When this keeper first saw each drop. Past 300 entries the whole map is cleared, so
        /// every drop's clock restarts and waits another PickUpAfter.
        /// </summary>
        private readonly Dictionary<int, float> _seen = new Dictionary<int, float>();
        private bool OldEnough(ItemDrop d)
        {
            var id = d.GetInstanceID();
            if (_seen.Count > 300) _seen.Clear();
            // The first call for a drop only records the time and answers false. Example: first
            // seen at 10 s, it is still too young at 13 s and old enough at 14.5 s.
            if (!_seen.TryGetValue(id, out var first)) { _seen[id] = Time.time; return false; }
            return Time.time - first > PickUpAfter;
        }

        // Where to put down food for a herd: the middle of the animals, or the first of them when the
        // middle lies outside the pasture.
        private static Vector3 Middle(IEnumerable<Vector3> points, Pasture.Shape s)
        {
            // Materialised once because the points are counted, summed and indexed.
            var list = points.ToList();
            if (list.Count == 0) return s.Middle;
            // Example: animals at (0,0,0) and (4,0,2) give (2,0,1). In a bent pasture that mean
            // can fall outside the fence, so the first animal's position is used instead.
            var mean = list.Aggregate(Vector3.zero, (a, b) => a + b) / list.Count;
            return s.Contains(mean) ? mean : list[0];
        }

        // Food for a herd inside the fence is handed over it: stand just outside where the fence is nearest
        // (and not too far from us), and drop the food just inside.
        private static bool OverFence(Pasture.Shape s, Vector3 near, Vector3 me, out Vector3 stand, out Vector3 drop)
        {
            // Both out values are set before the early returns.
            stand = drop = Vector3.zero;
            // Only a closed shape that holds the herd point is fed over the fence; anything else
            // is fed at the keeper's feet.
            if (s == null || !s.Closed || !s.Contains(near)) return false;
            var best = float.MaxValue;
            // 24 rays, 15 degrees apart, cover the full circle.
            for (int i = 0; i < 24; i++)
            {
                var dir = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
                var lastInside = near;
                // Walks outward in 0.5 m steps up to 40 m, remembering the last point still
                // inside.
                for (var step = 0.5f; step < 40f; step += 0.5f)
                {
                    var point = near + dir * step;
                    if (s.Contains(point)) { lastInside = point; continue; }
                    var outside = point + dir * 1.3f;
                    // A point 1.3 m further that is inside again means a thin strip or gap, not
                    // the outer edge, so this ray is given up.
                    if (s.Contains(outside)) break;
                    // Cost is the distance from the herd to the fence plus 0.3 times the keeper's
                    // distance to the standing spot. Example: a fence 6 m off with the spot 20 m
                    // from the keeper costs 12, which beats a fence 3 m off with the spot 40 m
                    // away (15).
                    var cost = step + 0.3f * Vector3.Distance(outside, me);
                    // The drop point lies 0.5 m back toward the herd from the last inside point,
                    // so food lands clear of the fence.
                    if (cost < best) { best = cost; stand = outside; drop = lastInside - dir * 0.5f; }
                    // Each ray stops at its first crossing, whether or not that crossing is the
                    // best so far.
                    break;
                }
            }
            // No ray reached an outer edge within 40 m.
            if (best == float.MaxValue) return false;
            if (ZoneSystem.instance != null)
            {
                // Both points are snapped to solid ground where the zone system reports it;
                // otherwise they keep the herd point's height.
                if (ZoneSystem.instance.GetSolidHeight(stand, out var standY, 1000)) stand.y = standY;
                if (ZoneSystem.instance.GetSolidHeight(drop, out var dropY, 1000)) drop.y = dropY;
            }
            return true;
        }

        // Something another keeper is working on, claimed less than a step's timeout ago.
        private bool ClaimedByOther(UnityEngine.Object o) =>
            o != null && Claims.TryGetValue(o.GetInstanceID(), out var c) && c.Key != null && c.Key != _body && Time.time - c.Value < StepTimeout;

        /// <summary>
        /// Instance id of the single object this keeper holds a claim on; 0 means none.
        /// </summary>
        private int _claim;
        private void Claim(UnityEngine.Object o)
        {
            // A keeper holds at most one claim, so the old one goes first.
            Release();
            if (o == null) return;
            _claim = o.GetInstanceID();
            Claims[_claim] = new KeyValuePair<VillagerBody, float>(_body, Time.time);
        }
        private void Release()
        {
            // The entry is removed only while it still names this keeper, since another keeper may
            // have overwritten it.
            if (_claim != 0 && Claims.TryGetValue(_claim, out var c) && c.Key == _body) Claims.Remove(_claim);
            _claim = 0;
        }

        /// <summary>
        /// True when a valid pasture within 28 m counts this prefab, its shape is closed, and the
        /// animal is inside it or within 2 m of the shape's centre.
        /// </summary>
        public static bool InPasture(Character c)
        {
            if (c == null) return false;
            var pos = c.transform.position;
            var prefab = Utils.GetPrefabName(c.gameObject);
            foreach (var p in Pasture.All)
            {
                if (p == null || !p.IsValid || p.Kind == null || !p.Kind.Counts(prefab) || VillageRules.DistanceXZ(pos.x, pos.z, p.Position.x, p.Position.z) > 28f)
                    continue;
                var s = p.Current;
                if (s != null && s.Closed && (s.Contains(pos) || VillageRules.DistanceXZ(pos.x, pos.z, s.Centre.x, s.Centre.z) < 2f)) return true;
            }
            return false;
        }
        /// <summary>
        /// _tameAt holds, per pasture, when TameStep last ran. _hasten holds, per animal, extra
        /// taming seconds banked but not yet handed over.
        /// </summary>
        private readonly Dictionary<int, float> _tameAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _hasten = new Dictionary<int, float>();

        // How much faster than the game's own clock a keeper tames: 1.0 at no skill, twice as fast at the
        // top of the skill.
        public static float TamingSpeed(float ranching) => 1f + Mathf.Clamp(ranching, 0f, 100f) / 100f;

        private void TameStep(Pasture p, List<Character> taming)
        {
            // Example: at skill 50, TamingSpeed gives 1.5. With 3 s since the last pass, each
            // animal banks 1.5 s of extra time, and after seven passes (10.5 s) that is handed to
            // AnimalLead.Hasten in one call.
            var id = p.GetInstanceID();
            float elapsed;
            // The first pass for a pasture counts zero. The 30 s cap limits what a long gap
            // between passes can add.
            elapsed = _tameAt.TryGetValue(id, out var last) ? Mathf.Min(30f, Time.time - last) : 0f;
            _tameAt[id] = Time.time;
            var extra = elapsed * (TamingSpeed(_body.SkillLevel("Ranching")) - 1f);
            foreach (var a in taming)
            {
                // Every wild animal found in the pasture on this pass is added to the shared
                // taming list.
                AnimalLead.Taming.Add(a);
                var aid = a.GetInstanceID();
                var h = (_hasten.TryGetValue(aid, out var v) ? v : 0f) + Mathf.Max(0f, extra);
                if (h >= 10f) { AnimalLead.Hasten(a, h); h = 0f; }
                _hasten[aid] = h;
                // Skill rises 0.02 per elapsed second for each wild animal that is not hungry.
                if (elapsed > 0f && !a.GetComponent<Tameable>().IsHungry()) _body.RaiseSkill("Ranching", 0.02f * elapsed);
            }
            // Snapshot to a list so entries can be removed from the shared list while iterating.
            // The whole list is scanned, including animals added by other keepers, so whichever
            // keeper's pass notices a finished tame gets the credit.
            foreach (var done in AnimalLead.Taming.Where(c => c == null || c.IsDead() || c.IsTamed()).ToList())
            {
                AnimalLead.Taming.Remove(done);
                // The skill award and notice need this keeper's Pasture property to be set.
                if (done != null && !done.IsDead() && done.IsTamed() && Pasture != null)
                {
                    _body.RaiseSkill("Ranching", 3f);
                    MELVINEX.Village.Village.VillageNet.NoticeSmall(_body.VillagerName + " has tamed a " + Localization.instance.Localize(done.m_name).ToLowerInvariant() + ".", done.transform.position);
                    VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: tamed a {done.m_name}.");
                }
            }
        }

        // How far from the village a keeper goes for an animal.
        public const float FetchRange = 150f;
        // How long a step may take before it is given up.
        private const float StepTimeout = 120f;

        // What the keeper is carrying, kept on the villager.
        public const string KeyCarry = "txcv_kcarry";

        /// <summary>
        /// Rebuilds _carry from the ZDO's "prefab:count,…" text. Splitting on the last colon keeps
        /// any colon in the name, and entries with a missing name or a count that is not positive
        /// are skipped.
        /// </summary>
        public KeeperJob(VillagerBody body)
        {
            _body = body;
            // What was carried survives a restart. The numbers are InvariantCulture.
            foreach (var part in (body.Zdo?.GetString(KeyCarry, "") ?? "").Split(','))
            {
                var i = part.LastIndexOf(':');
                if (i > 0 && int.TryParse(part.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                    _carry[part.Substring(0, i)] = n;
            }
        }
        /// <summary>
        /// Prefab mapped to how many of it this keeper took itself. The pack may hold more than
        /// this, and the keeper stores only what it took.
        /// </summary>
        private readonly Dictionary<string, int> _carry = new Dictionary<string, int>();
        /// <summary>
        /// Null when the villager has no pack; Think and Do stop in that case.
        /// </summary>
        private Inventory Pack => _body.Pack != null ? _body.Pack.GetInventory() : null;
        /// <summary>
        /// Written as, for example, "Raspberry:3,Honey:1".
        /// </summary>
        private void SaveCarry() => _body.Zdo?.Set(KeyCarry, string.Join(",", _carry.Select(kv => kv.Key + ":" + kv.Value).ToArray()));
        private void Carry(string prefab, int n)
        {
            // Adds a signed count. Example: carrying 3, Carry(x, -5) leaves -2, so the entry is
            // removed.
            if (n == 0) return;
            _carry[prefab] = (_carry.TryGetValue(prefab, out var c) ? c : 0) + n;
            if (_carry[prefab] <= 0) _carry.Remove(prefab);
            SaveCarry(); // every path that changes what we are carrying lands here, so a restart cannot miss one
        }

        /// <summary>
        /// Object instance id mapped to when it was marked. A marked object is passed over for 300
        /// s.
        /// </summary>
        private readonly Dictionary<int, float> _avoid = new Dictionary<int, float>();
        private bool Avoided(UnityEngine.Object o) => o != null && _avoid.TryGetValue(o.GetInstanceID(), out var t) && Time.time - t < 300f;

        /// <summary>
        /// Fetch turns into Lead inside Do rather than through Begin.
        /// </summary>
        private enum Step { None, Close, Take, Feed, Cull, Pick, Hive, Store, Fetch, Lead }

        public void Cancel(string why = "")
        {
            // Only an active step with a reason is logged.
            if (_step != Step.None && why.Length > 0)
            {
                VillagePlugin.Debug($"[keeper] {_body.VillagerName}: stopped {_step} ({why}).");
                if (_object != null)
                {
                    // Only what would not answer: a step that took too long or got stuck.
                    if (why == "took too long" || why == "stuck") _avoid[_object.GetInstanceID()] = Time.time;
                }
            }
            // An animal being fetched or led is let go.
            if (Fetching && _object != null)
            {
                var c = _object.GetComponent<Character>();
                AnimalLead.Release(c);
                // These reasons are reported to the fetch memory as interrupted; any other reason
                // leaves the fetch as it was recorded when it began.
                if (why == "danger" || why == "meal time" || why == "night" || why == "raid" || why == "following" || why == "down" || why == "too unhappy to work") Fetches.Interrupted(IdOf(c));
            }
            // Resets per-step state only. Pasture, Status, _target and _item keep their values.
            _step = Step.None; _object = null; _chest = null; _arrivedAt = -1f; _tries = 0; _crossing = false;
            Release();
        }
        public bool Fetching => _step == Step.Fetch || _step == Step.Lead;

        private void Begin(Step step, Vector3 target, GameObject obj, Pasture p, string status)
        {
            // Lead never starts here, so the claim taken for Fetch lasts into leading until Cancel
            // releases it.
            _step = step; _target = target; _object = obj; Pasture = p; _stepStarted = Time.time; _arrivedAt = -1f; _tries = 0; _crossing = false;
            Status = status;
            // Chest steps are not claimed; Think and Do check Stations.ChestBusy on chests
            // instead.
            if (obj != null && (step == Step.Cull || step == Step.Pick || step == Step.Hive || step == Step.Fetch)) Claim(obj); // so another keeper leaves it be
            VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: {status}.");
        }

        private List<Pasture> Mine(MELVINEX.Village.Village.VillageBanner v)
        {
            // The keepers named in the Book, or anyone while nobody is named (the forests' rule).
            var all = Pasture.In(v).Where(p => p.Kind != null).ToList();
            // The flag is true as soon as any pasture of the village lists a keeper, and that one
            // flag is passed for every pasture.
            bool named = all.Any(p => p.Keepers.Count > 0);
            return all.Where(p => ForestRules.Works(_body.VillagerId, p.Keepers, named)).ToList();
        }

        // The beehives within the village's radius.
        public static List<Beehive> Hives(MELVINEX.Village.Village.VillageBanner v) =>
            SceneCache.All<Beehive>(2f).Where(h => h != null && h.GetComponent<ZNetView>() != null && h.GetComponent<ZNetView>().IsValid() && VillageRules.DistanceXZ(h.transform.position.x, h.transform.position.z, v.Position.x, v.Position.z) <= v.Radius).ToList();
        /// <summary>
        /// The hive's honey level read from its ZDO, or 0 without a valid view.
        /// </summary>
        public static int Honey(Beehive h) { var z = h.GetComponent<ZNetView>(); return z != null && z.IsValid() ? z.GetZDO().GetInt(ZDOVars.s_level, 0) : 0; }

        public void Think()
        {
            // Scanning order within each pasture: gate, feeding, strays, wild fetch, cull, pickup.
            // After the pastures come hives, then storing. The first step found starts and ends
            // the scan.
            var v = MELVINEX.Village.Village.VillageBanner.ById(_body.VillageId);
            // Taming runs on its own timer, whether or not the keeper is busy.
            if (v != null && Time.time >= _nextTame)
            {
                // The timer is set before the loop, so a failure inside the loop waits for the
                // next pass.
                _nextTame = Time.time + 3f;
                foreach (var p in Mine(v))
                {
                    var s = p.Current;
                    // Animals in an open pasture make no taming progress from this keeper.
                    if (!s.Closed) continue;
                    TameStep(p, p.Wild(s, p.Kind));
                }
            }
            // A fetch or lead gets 300 s, every other step 120 s. A busy keeper never scans.
            if (Active) { if (Time.time - _stepStarted > (Fetching ? 300f : StepTimeout)) Cancel("took too long"); return; }
            var pack = Pack;
            if (v == null || pack == null) { Status = ""; return; }
            // Scans are 3 s apart. Do moves _nextScan forward or back to reschedule the next scan
            // after a step.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 3f;
            // Forget what is no longer in the pack.
            foreach (var known in _carry.Keys.ToList()) if (Stations.Count(pack, known) <= 0) { _carry.Remove(known); SaveCarry(); }
            var me = _body.transform.position;
            // Chests on carts and ships are left out.
            var chests = Stations.Chests(v).Where(c => c.GetComponentInParent<Vagon>() == null && c.GetComponentInParent<Ship>() == null).ToList();
            var pastures = Mine(v);
            // When no step starts, the first problem found becomes the Status.
            var problems = new List<string>();

            // 1) Each pasture: an open one is reported; a closed one gets its gate shut, its animals fed,
            //    strays and wild ones brought in, the surplus culled and what lies about picked up.
            foreach (var p in pastures)
            {
                var s = p.Current;
                var kind = p.Kind;
                if (!s.Closed)
                {
                    problems.Add($"the {kind.Name.ToLowerInvariant()} pasture is open ({s.Problem})");
                    var key = p.GetInstanceID();
                    // The notice goes out only when this pasture's problem text differs from the
                    // last one announced. The problem's first letter is capitalised to start a
                    // sentence.
                    if (!Warned.TryGetValue(key, out var old) || old != s.Problem) { Warned[key] = s.Problem; MELVINEX.Village.Village.VillageNet.NoticeSmall("The " + kind.Name.ToLowerInvariant() + " pasture in " + v.VillageName + " is open." + (s.Problem.Length > 0 ? " " + char.ToUpperInvariant(s.Problem[0]) + s.Problem.Substring(1) + "." : ""), p.Position); }
                    continue;
                }
                // Closed again, so the next opening is announced afresh.
                Warned.Remove(p.GetInstanceID());
                // An open gate is shut first unless a player stands within 4 m of the pasture
                // centre or a villager within 2.5 m. Steer never crosses a gate for a Close step,
                // since its target is the outside gate point.
                if (Villagers.VillagerDoors.IsOpen(p.Door) && !SomeoneAtGate(p, s)) { Begin(Step.Close, s.Outside, p.gameObject, p, "shutting the pasture gate"); return; }
                var herd = p.Herd(s, kind);
                var loose = p.Loose(s);
                var wild = p.Wild(s, kind);
                // Eggs lying in the pasture count toward how full it is.
                var eggs = kind.Egg.Length > 0 ? loose.Count(d => Utils.GetPrefabName(d.gameObject) == kind.Egg) : 0;
                var capacity = PastureRules.Capacity(kind.MaxCreatures, kind.Range, s.Area);
                var inside = herd.Count + eggs;
                // A creature mid-taming must be fed too.
                var hungry = herd.Concat(wild).Where(c => { var t = c.GetComponent<Tameable>(); return t != null && t.IsHungry(); }).ToList();
                var portions = loose.Count(d => kind.Foods.Contains(Utils.GetPrefabName(d.gameObject)));
                // Portions already lying in the pasture are weighed against the hungry count.
                var toBring = PastureRules.FoodToBring(hungry.Count, portions);
                if (toBring > 0)
                {
                    // The pasture's own foods, in its order: one we carry first, else one in the chests.
                    var foods = p.FoodsToGive(kind);
                    var food = foods.FirstOrDefault(f => Carried(pack, f) > 0);
                    if (food != null)
                    {
                        _item = food;
                        // Capped by what is carried. Example: 3 needed but 2 carried means 2 are
                        // put down.
                        _amount = Mathf.Min(toBring, Carried(pack, food));
                        // Put it down in the middle of the herd, not on top of one animal.
                        var at = Middle(hungry.Select(c => c.transform.position), s);
                        // A herd inside the fence is fed over it.
                        if (OverFence(s, at, me, out var stand, out var drop)) { _dropAt = drop; at = stand; } else _dropAt = Vector3.zero;
                        Begin(Step.Feed, at, p.gameObject, p, $"feeding the {kind.Name.ToLowerInvariant()} ({_amount} {Stations.ItemName(food)})");
                        return;
                    }
                    food = foods.FirstOrDefault(f => Stations.CountInChests(chests, f) > 0);
                    if (food != null)
                    {
                        // The nearest chest that is not busy or avoided and holds that food.
                        var chest = chests.Where(x => !Stations.ChestBusy(x) && !Avoided(x) && Stations.Count(x.GetInventory(), food) > 0).OrderBy(x => (x.transform.position - me).sqrMagnitude).FirstOrDefault();
                        // The amount is not capped by the chest's stock; Do moves what it can.
                        // Without a chest or a free slot, the scan goes on to this pasture's other
                        // checks.
                        if (chest != null && TenderJob.FreeSlots(pack) > 0) { _chest = chest; _item = food; _amount = toBring; Begin(Step.Take, TenderJob.ApproachPoint(chest.gameObject, me), chest.gameObject, p, $"fetching {Stations.ItemName(food)} for the {kind.Name.ToLowerInvariant()}"); return; }
                    }
                    else problems.Add($"no food for the {kind.Name.ToLowerInvariant()} in the chests ({string.Join(", ", p.FoodsToGive(kind).Take(4).Select(Stations.ItemName).ToArray())})");
                }
                // Refreshed on every scan, so an animal that moves from one pasture into another
                // gets the new pasture's id.
                foreach (var a in herd) { var z = a.GetComponent<ZNetView>(); if (z != null && z.IsValid()) SeenInside[z.GetZDO().m_uid] = p.GetInstanceID(); }
                // A tamed animal last seen in this pasture that got out is brought back.
                var lost = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && c.IsTamed() && kind.Counts(Utils.GetPrefabName(c.gameObject)) && !s.Contains(c.transform.position) && c.GetComponent<ZNetView>() != null && c.GetComponent<ZNetView>().IsValid() && SeenInside.TryGetValue(c.GetComponent<ZNetView>().GetZDO().m_uid, out var belongs) && belongs == p.GetInstanceID() && !AnimalLead.IsLed(c) && !ClaimedByOther(c) && !Avoided(c) && ((c.GetBaseAI() as MonsterAI)?.GetFollowTarget() == null) && MayFetch(c) && VillageRules.DistanceXZ(c.transform.position.x, c.transform.position.z, v.Position.x, v.Position.z) <= FetchRange);
                // The fetch is recorded when it starts, and AnimalLead.Wait holds the animal for
                // this keeper.
                if (lost != null) { _escaped = true; Fetches.Fetched(IdOf(lost), Now); AnimalLead.Wait(lost, _body); Begin(Step.Fetch, lost.transform.position, lost.gameObject, p, $"bringing back a {kind.Name.ToLowerInvariant()} that got out"); return; }
                // Short of grown animals, or asked for one, and with room: the keeper goes for the nearest
                // wild animal of that kind within reach and brings it home to be tamed.
                var grown = herd.Count(c => c.GetComponent<Growup>() == null) + wild.Count;
                // Room is always required. A fetch request lifts the two-grown limit. Example:
                // with capacity 6, inside 3 and grown 1, a fetch starts; with grown 2 and no
                // request, none does.
                if ((p.FetchAsked > 0 || (grown < 2 && inside < capacity)) && inside < capacity)
                {
                    // The nearest untamed animal of exactly the pasture's key prefab that has a
                    // Tameable and passes the same claim, avoid and fetch checks.
                    var wanted = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == kind.Key && c.GetComponent<Tameable>() != null && !AnimalLead.IsLed(c) && !ClaimedByOther(c) && !Avoided(c) && MayFetch(c) && VillageRules.DistanceXZ(c.transform.position.x, c.transform.position.z, v.Position.x, v.Position.z) <= FetchRange).OrderBy(c => (c.transform.position - me).sqrMagnitude).FirstOrDefault();
                    if (wanted != null) { _escaped = false; Fetches.Fetched(IdOf(wanted), Now); AnimalLead.Wait(wanted, _body); Begin(Step.Fetch, wanted.transform.position, wanted.gameObject, p, $"going to fetch a wild {kind.Name.ToLowerInvariant()} ({Vector3.Distance(wanted.transform.position, me):0} m away)"); return; }
                    // Say why none comes in.
                    var near = Character.GetAllCharacters().Any(c => c != null && !c.IsDead() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == kind.Key && VillageRules.DistanceXZ(c.transform.position.x, c.transform.position.z, v.Position.x, v.Position.z) <= FetchRange);
                    problems.Add(near ? $"the wild {kind.Name.ToLowerInvariant()} near the village keeps running off. Trying again in a moment" : $"no wild {kind.Name.ToLowerInvariant()} within {FetchRange:0} m of the village to bring in");
                }
                // One animal the rules find surplus is culled; eggs count as young.
                var tenanted = herd.Select(c => new PastureAnimal { Id = c.GetInstanceID().ToString(), Level = c.GetLevel(), Adult = c.GetComponent<Growup>() == null })
                    .Concat(Enumerable.Range(0, eggs).Select(i => new PastureAnimal { Id = "egg" + i, Adult = false })).ToList();
                var cull = PastureRules.NextCull(tenanted);
                var culling = cull != null ? herd.FirstOrDefault(c => c.GetInstanceID().ToString() == cull.Id) : null;
                if (culling != null && !ClaimedByOther(culling)) { Begin(Step.Cull, culling.transform.position, culling.gameObject, p, $"culling a {kind.Name.ToLowerInvariant()} (keeping the best pair; {culling.GetLevel() - 1} stars)"); return; }
                // Eggs are picked up only when the pasture is full.
                var takeEggs = inside >= capacity;
                // Pasture foods and fish are left lying, as are drops seen for less than
                // PickUpAfter.
                var pickup = loose.Where(d => !Avoided(d) && !ClaimedByOther(d) && OldEnough(d) && !kind.Foods.Contains(Utils.GetPrefabName(d.gameObject)) && (Utils.GetPrefabName(d.gameObject) != kind.Egg || takeEggs) && d.GetComponent<Fish>() == null).OrderBy(d => (d.transform.position - me).sqrMagnitude).FirstOrDefault();
                if (pickup != null && TenderJob.FreeSlots(pack) > 0) { Begin(Step.Pick, pickup.transform.position, pickup.gameObject, p, $"picking up {Stations.ItemName(Utils.GetPrefabName(pickup.gameObject))} in the pasture"); return; }
            }

            // 2) Beehives are tended together with the animals.
            var hives = Hives(v);
            // Hive work needs a free pack slot.
            if (TenderJob.FreeSlots(pack) > 0)
            {
                // Honey lying by a hive is picked up first.
                foreach (var h in hives)
                {
                    // The honey prefab comes from the hive's item, falling back to "Honey".
                    var honey = h.m_honeyItem != null ? h.m_honeyItem.name : "Honey";
                    // A drop with no parent within 3.5 m of the hive.
                    var looseHoney = SceneCache.All<ItemDrop>(1f).FirstOrDefault(d => d != null && d.transform.parent == null && Utils.GetPrefabName(d.gameObject) == honey && !Avoided(d) && !ClaimedByOther(d) && Vector3.Distance(d.transform.position, h.transform.position) < 3.5f);
                    if (looseHoney != null) { Begin(Step.Pick, looseHoney.transform.position, looseHoney.gameObject, null, "picking up honey"); return; }
                }
                // PastureRules.HiveReady decides from the level and the maximum; the nearest ready
                // hive is chosen.
                var hive = hives.Where(h => !Avoided(h) && !ClaimedByOther(h) && PastureRules.HiveReady(Honey(h), h.m_maxHoney)).OrderBy(h => (h.transform.position - me).sqrMagnitude).FirstOrDefault();
                if (hive != null) { Begin(Step.Hive, TenderJob.ApproachPoint(hive.gameObject, me), hive.gameObject, null, $"taking honey from a beehive ({Honey(hive)})"); return; }
            }

            // 3) Stow what we are carrying; food just taken for a pasture is kept a while.
            var anyArmory = ChestAccess.AnyArmory(chests);
            foreach (var kv in _carry)
            {
                // For 120 s after a Take, any carried item that is food for one of this keeper's
                // pastures is held back from storing, not only the item just taken.
                if (pastures.Any(p => p.Kind.Foods.Contains(kv.Key)) && Time.time - _fetchedAt < StepTimeout) continue;
                var chest = TenderJob.BestChestFor(chests.Where(x => !Avoided(x)).ToList(), kv.Key, me, anyArmory);
                // With no chest for this item, the problem is noted and the next carried item is
                // tried.
                if (chest == null) { problems.Add(TenderJob.NoRoomFor(chests, kv.Key, anyArmory)); continue; }
                // One item per scan. The Store step moves every counted unit of that item.
                _chest = chest; _item = kv.Key;
                Begin(Step.Store, TenderJob.ApproachPoint(chest.gameObject, me), chest.gameObject, null, $"storing {Stations.ItemName(kv.Key)}");
                return;
            }

            // No work was found.
            Pasture = pastures.FirstOrDefault();
            Status = problems.Count > 0 ? problems[0] : pastures.Count == 0 && hives.Count == 0 ? "no pasture or beehive to look after (build a closed fence with a gate, then Shift + E on the gate)" : "the animals are fine";
        }

        // What we carry of an item: what we took, as far as it is still in the pack.
        private int Carried(Inventory pack, string prefab) =>
            Mathf.Min(_carry.TryGetValue(prefab, out var c) ? c : 0, Stations.Count(pack, prefab));

        private readonly VillagerBody _body;
        private GameObject _object;
        private Container _chest;
        private Step _step;
        private Vector3 _target;
        private string _item = "";
        private int _amount;
        /// <summary>
        /// Stays at -1 until the target is in reach. After that, Do runs only once 0.6 s have
        /// passed since this time.
        /// </summary>
        private float _arrivedAt = -1f;
        /// <summary>
        /// Counts ownership retries in Take, Pick and Store, and polling passes in Lead.
        /// </summary>
        private int _tries;
        // When food was last taken from a chest: food for a pasture is not stored back before a while.
        private float _fetchedAt = -999f;
        private float _stepStarted;
        private float _nextScan;
        private float _nextTame;
        /// <summary>
        /// Decides the delivery notice, and whether a fetch request is counted down.
        /// </summary>
        private bool _escaped; // bringing one back rather than fetching a fresh one

        // Feeding over the fence, and going through a pasture gate.
        private Vector3 _dropAt;
        /// <summary>
        /// Set once the gate is open and the keeper is walking through it. _crossStart is when that
        /// began.
        /// </summary>
        private bool _crossing;
        private float _crossStart;
        /// <summary>
        /// When the gate was last opened or flipped; the keeper waits 1.2 s after it.
        /// </summary>
        private float _doorAt;
        /// <summary>
        /// How many times the gate has been flipped on this crossing.
        /// </summary>
        private int _gateFlips;
        /// <summary>
        /// Whether the crossing goes into _gate (true) or out of it.
        /// </summary>
        private bool _goIn;
        private Pasture _gate;
        /// <summary>
        /// Returns true while it drives the villager this frame, and false once the crossing is
        /// over, so Steer goes on with the step. The order is: walk to the near gate point, stop,
        /// open, wait, flip if the gate swung outward, then walk through.
        /// </summary>
        private bool ThroughGate(BaseAI ai, Pasture p, Pasture.Shape s, bool goIn)
        {
            var me = _body.transform.position;
            var through = goIn ? s.Outside : s.Inside;
            var beyond = goIn ? s.Inside : s.Outside;
            // When leading an animal in, it is told both gate points.
            if (_step == Step.Lead && goIn && _object != null)
                AnimalLead.Through(_object.GetComponent<Character>(), through, beyond);
            if (_crossing)
            {
                // Crossing ends within 0.6 m of the far point, or after 6 s. The gate stays open
                // while leading, because the animal still has to come through.
                if (VillageRules.DistanceXZ(me.x, me.z, beyond.x, beyond.z) < 0.6f || Time.time - _crossStart > 6f) { _crossing = false; if (_step != Step.Lead) Villagers.VillagerDoors.Close(p.Door); return false; }
                _body.Humanoid.SetWalk(true);
                ai.MoveTowards((beyond - me).normalized, false);
                return true;
            }
            if (VillageRules.DistanceXZ(me.x, me.z, through.x, through.z) > 0.8f)
            {
                _body.Mover.Toward(ai, through);
                // Cancel clears _crossing, so a stuck approach ends the gate work too.
                if (_body.Mover.GaveUp) Cancel("stuck");
                return true;
            }
            ai.StopMoving();
            // Direction from outside to inside, passed to the door opener.
            var dir = s.Inside - s.Outside;
            if (!Villagers.VillagerDoors.IsOpen(p.Door)) { Villagers.VillagerDoors.Open(p.Door, dir); _doorAt = Time.time; return true; }
            if (Time.time - _doorAt < 1.2f) return true;
            // A gate that swung open outward is flipped and shut again, twice at most.
            if (LeafOutside(p, s) && _gateFlips < 2) { Villagers.VillagerDoors.FlipFor(p.Door); Villagers.VillagerDoors.Close(p.Door); _gateFlips++; _doorAt = Time.time + 0.5f; return true; }
            _gateFlips = 0;
            _crossing = true; _crossStart = Time.time;
            return true;
        }
        // Somebody standing by the gate: it is not shut on them.
        private static bool SomeoneAtGate(Pasture p, Pasture.Shape s)
        {
            // Both distances are measured to the shape's centre.
            foreach (var pl in Player.GetAllPlayers()) if (pl != null && Vector3.Distance(pl.transform.position, s.Centre) < 4f) return true;
            foreach (var v in VillagerBody.All) if (v != null && Vector3.Distance(v.transform.position, s.Centre) < 2.5f) return true;
            return false;
        }
        // Whether the open gate's leaves lie on the outside of the pasture.
        private static bool LeafOutside(Pasture p, Pasture.Shape s)
        {
            // Projects each solid collider's centre onto the outside-to-inside direction, measured
            // from the gate midpoint, and keeps the largest in size. Example: a leaf centre 0.8 m
            // toward the outside gives -0.8, which is past -0.3, so the answer is true.
            if (p.Door == null || !Villagers.VillagerDoors.IsOpen(p.Door)) return false;
            var centre = (s.Inside + s.Outside) * 0.5f;
            var dir = s.Inside - s.Outside; dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return false;
            dir.Normalize();
            var worst = 0f;
            foreach (var col in p.Door.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger) continue;
                var o = col.bounds.center - centre; o.y = 0f;
                var d = Vector3.Dot(o, dir);
                if (Mathf.Abs(d) > Mathf.Abs(worst)) worst = d;
            }
            return worst < -0.3f;
        }

        /// <summary>
        /// Returns true when it moved or held the villager this frame, and false when there is no
        /// step or the step was cancelled.
        /// </summary>
        public bool Steer(BaseAI ai)
        {
            if (!Active) return false;
            // Every step but Feed needs its object; Feed needs only its spot.
            if (_object == null && _step != Step.Feed) { Cancel(); return false; }
            var me = _body.transform.position;
            if (_step == Step.Cull || _step == Step.Pick || _step == Step.Fetch) _target = _object.transform.position; // a wild animal drifts while we walk
            // An animal more than 30 m behind ends the lead.
            if (_step == Step.Lead && _object != null && Vector3.Distance(_object.transform.position, me) > 30f) { Cancel("the animal was left behind"); return false; }

            // The work may be on the other side of the fence: go through the gate first.
            if (_crossing && _gate != null)
            {
                if (ThroughGate(ai, _gate, _gate.Current, _goIn)) return true;
            }
            else if (_step != Step.Close)
            {
                // Here null means going in through the target's gate. Otherwise the keeper first
                // leaves the pasture it stands in; once outside, a later call finds here null and
                // goes in.
                var there = PastureOf(_target);
                var here = PastureOf(me);
                if (there != here) { _gate = here ?? there; _goIn = here == null; if (ThroughGate(ai, _gate, _gate.Current, _goIn)) return true; }
            }

            // Reach differs by step. Take, Store and Hive are measured to the object's edge by
            // EdgeDistance, and everything else on the ground plane.
            var reach = _step == Step.Fetch ? 2.5f : _step == Step.Lead ? 1.5f : _step == Step.Cull ? 2.2f : _step == Step.Pick ? 1f : _step == Step.Feed ? 1.5f : _step == Step.Close ? 0.9f : 1.3f;
            var d = _step == Step.Take || _step == Step.Store || _step == Step.Hive ? TenderJob.EdgeDistance(_object, me) : VillageRules.DistanceXZ(me.x, me.z, _target.x, _target.z);
            // Example: an animal of radius 0.8 with its centre 3 m off counts as 2.2 m, within
            // Fetch's 2.5.
            if ((_step == Step.Cull || _step == Step.Fetch) && _object.GetComponent<Character>() != null) d -= _object.GetComponent<Character>().GetRadius(); // measured to the animal's edge
            if (d > reach)
            {
                _body.Mover.Toward(ai, _target);
                if (_body.Mover.GaveUp) { Cancel("stuck"); return false; }
                return true;
            }
            ai.StopMoving();
            if (_object != null && _step != Step.Feed && _step != Step.Close) _body.Humanoid.SetLookDir(_object.transform.position - me, 0.5f);
            // The first frame in reach only records arrival.
            if (_arrivedAt < 0) { _arrivedAt = Time.time; return true; }
            if (Time.time - _arrivedAt < 0.6f) return true;
            var ok = false;
            // An exception is logged and ends the step like a false result.
            try { ok = Do(); }
            catch (Exception ex) { VillagePlugin.Log.LogWarning($"[keeper] {_body.VillagerName}: {_step} failed: {ex.Message}"); }
            // When Do returns true, the step goes on and Do runs again 0.6 s later.
            if (ok) _arrivedAt = Time.time; else Cancel();
            return true;
        }

        // The pasture a point lies in.
        private static Pasture PastureOf(Vector3 p) => Pasture.All.FirstOrDefault(x => x != null && x.IsValid && x.Kind != null && Vector3.Distance(x.Position, p) < 26f && x.Current.Contains(p));

        /// <summary>
        /// Returns true to keep the step and repeat after 0.6 s, false to end it.
        /// </summary>
        private bool Do()
        {
            var pack = Pack;
            if (pack == null) return false;
            switch (_step)
            {
                case Step.Close:
                    Villagers.VillagerDoors.Close(Pasture != null ? Pasture.Door : null);
                    return false; // one step, and the gate does its own swinging
                case Step.Take:
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    var czv = Stations.ViewOf(_chest);
                    // Ownership is requested and the step retried. ++_tries < 4 allows tries 1 to
                    // 3 and gives up on the fourth.
                    if (!czv.IsOwner()) { czv.ClaimOwnership(); return ++_tries < 4; }
                    var got = TenderJob.Move(_chest.GetInventory(), pack, _item, _amount);
                    if (got <= 0) _avoid[_chest.GetInstanceID()] = Time.time; // room for none of it: give the chest to another
                    Carry(_item, got);
                    _fetchedAt = Time.time;
                    // The next scan can then start the Feed with the food just taken.
                    _nextScan = 0f; // think again straight away
                    return false;
                case Step.Feed:
                    // The first matching pack item serves as the template for each single dropped
                    // unit.
                    var food = pack.GetAllItems().FirstOrDefault(i => Stations.PrefabOf(i) == _item);
                    if (food == null) return false;
                    // Recounted here, since the pack may have changed while walking.
                    var n = Mathf.Min(_amount, Carried(pack, _item));
                    for (int i = 0; i < n; i++)
                    {
                        var dropped = food.Clone(); dropped.m_stack = 1;
                        var rnd = UnityEngine.Random.insideUnitCircle * 0.5f;
                        // Over the fence: just inside it. Otherwise at his feet.
                        var at = _dropAt != Vector3.zero ? _dropAt + new Vector3(rnd.x, 1.6f, rnd.y) : (_body.transform.position + _body.transform.forward * 0.8f + new Vector3(rnd.x, 0.6f, rnd.y));
                        // Taken from the pack first, so nothing is dropped that was not there.
                        if (TenderJob.RemoveExact(pack, _item, 1, null) == 1)
                        {
                            ItemDrop.DropItem(dropped, 1, at, Quaternion.identity);
                            Carry(_item, -1);
                        }
                    }
                    VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: put down {n} {_item} for the animals.");
                    // The next scan is held off 6 s.
                    _nextScan = Time.time + 6f;
                    return false;
                case Step.Cull:
                    var beast = _object != null ? _object.GetComponent<Character>() : null;
                    if (beast == null || beast.IsDead()) return false;
                    var h = _body.Humanoid;
                    var wpn = h.GetCurrentWeapon();
                    Villagers.VillagerAnim.Swing(h, wpn);
                    // The villager is the attacker.
                    var hit = new HitData();
                    // Example: a 200-health animal takes 500 slash.
                    hit.m_damage.m_slash = beast.GetMaxHealth() * 2f + 100f; // a single kill
                    hit.m_point = beast.GetCenterPoint();
                    var away = beast.transform.position - h.transform.position; away.y = 0;
                    hit.m_dir = away.sqrMagnitude > 0.01f ? away.normalized : h.transform.forward;
                    hit.m_attacker = h.GetZDOID();
                    beast.Damage(hit);
                    VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: culled a {Utils.GetPrefabName(beast.gameObject)} ({beast.GetLevel() - 1} stars).");
                    _nextScan = Time.time + 5f;
                    return false;
                case Step.Pick:
                    var item = _object != null ? _object.GetComponent<ItemDrop>() : null;
                    var iz = item != null ? item.GetComponent<ZNetView>() : null;
                    if (iz == null || !iz.IsValid()) return false;
                    if (!iz.IsOwner()) { iz.ClaimOwnership(); return ++_tries < 4; } // an RPC is not ownership
                    var prefab = Utils.GetPrefabName(item.gameObject);
                    var moved = item.m_itemData.Clone();
                    // The clone gets the item's own prefab where the game knows it.
                    moved.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab) ?? moved.m_dropPrefab;
                    // A pack that cannot take the item marks it avoided for 300 s.
                    if (!TenderJob.AddExact(pack, moved)) { _avoid[item.GetInstanceID()] = Time.time; return false; } // a full pack is not worth the hopping
                    PastureOf(item.transform.position)?.ReportCollected(prefab, moved.m_stack); // the pasture learns what was collected
                    // The drop is destroyed only after the pack accepted the copy.
                    ZNetScene.instance.Destroy(item.gameObject);
                    Carry(prefab, moved.m_stack);
                    return false;
                case Step.Hive:
                    var hz = _object != null ? _object.GetComponent<ZNetView>() : null;
                    if (hz == null || !hz.IsValid()) return false;
                    // The extract request goes to the hive's view. The next scan, 2 s later, can
                    // then find any honey lying by the hive.
                    hz.InvokeRPC("RPC_Extract", Array.Empty<object>());
                    _nextScan = Time.time + 2f;
                    return false;
                case Step.Fetch:
                    var runner = _object != null ? _object.GetComponent<Character>() : null;
                    if (runner == null || runner.IsDead() || Pasture == null) return false;
                    // It is recorded as delivered, and an untamed animal joins the taming list.
                    if (InPasture(runner)) { Fetches.Delivered(IdOf(runner), Now); if (!runner.IsTamed()) AnimalLead.Taming.Add(runner); VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: the {Utils.GetPrefabName(runner.gameObject).ToLowerInvariant()} is already in the pasture."); return false; } // one of us reached it first: tame it, do not walk it to the gate for nothing
                    // Lead it to the pasture.
                    AnimalLead.Follow(runner, _body);
                    // The claim from Fetch is kept, and the timeout restarts for the lead.
                    _step = Step.Lead; _stepStarted = Time.time; _tries = 0;
                    _target = Pasture.Current.Middle; // inside, away from the gate
                    Status = $"bringing a {Utils.GetPrefabName(runner.gameObject).ToLowerInvariant()} to the pasture";
                    VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: {Status}.");
                    // Steer then heads for the pasture middle. When the target's pasture differs
                    // from the keeper's, it goes through the gate.
                    return true; // step on to leading it in
                case Step.Lead:
                    var ward = _object != null ? _object.GetComponent<Character>() : null;
                    if (ward == null || ward.IsDead() || Pasture == null) return false;
                    // Once inside, the animal is walked away from the gate before it is let go.
                    var shape = Pasture.Current;
                    // Until the animal is inside, it is polled up to 120 times, about 72 s at 0.6
                    // s each.
                    if (!shape.Contains(ward.transform.position)) { Status = "waiting for the animal to come in"; return ++_tries < 120; }
                    var gateMid = (shape.Inside + shape.Outside) * 0.5f;
                    var fwd = shape.Inside - shape.Outside; fwd.y = 0f;
                    // A middle at least 3.5 m from the gate is used as the pen spot; otherwise the
                    // spot is 3 m in from the inside gate point.
                    var deep = VillageRules.DistanceXZ(shape.Middle.x, shape.Middle.z, gateMid.x, gateMid.z) >= 3.5f;
                    var pen = deep ? shape.Middle : shape.Inside + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.zero) * 3f;
                    // The walking passes share _tries with the waiting passes, so the 160 limit
                    // covers both.
                    if (VillageRules.DistanceXZ(ward.transform.position.x, ward.transform.position.z, gateMid.x, gateMid.z) < 3f && _tries < 160)
                    {
                        AnimalLead.SendTo(ward, pen);
                        Status = "walking the animal away from the gate";
                        _tries++;
                        return true;
                    }
                    var wasWild = !ward.IsTamed();
                    AnimalLead.ReleaseInPen(ward);
                    Fetches.Delivered(IdOf(ward), Now);
                    if (wasWild) AnimalLead.Taming.Add(ward);
                    // Only a fresh fetch counts a request down.
                    if (!_escaped && Pasture.FetchAsked > 0) Pasture.RequestFetch(-1);
                    var came = Localization.instance.Localize(ward.m_name).ToLowerInvariant();
                    var clock = AnimalLead.TimeLeft(ward);
                    MELVINEX.Village.Village.VillageNet.NoticeSmall(_escaped
                        ? _body.VillagerName + " brought a " + came + " back into the pasture."
                        : _body.VillagerName + " brought a wild " + came + " into the pasture. Taming it" + (clock > 0f ? $" (about {Mathf.CeilToInt(clock / TamingSpeed(_body.SkillLevel("Ranching")) / 60f)} min, fed)" : "") + ".", Pasture.Position);
                    VillagePlugin.Log.LogInfo($"[keeper] {_body.VillagerName}: the {came} is in the pasture ({(wasWild ? "taming" : "back")}).");
                    // Cleared so that the Cancel ending this step does not call AnimalLead.Release
                    // on an animal already let go in the pen.
                    _object = null; _nextScan = 0f;
                    return false;
                case Step.Store:
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    var sz = Stations.ViewOf(_chest);
                    if (!sz.IsOwner()) { sz.ClaimOwnership(); return ++_tries < 4; }
                    // Moves the whole carried count. What does not fit stays carried, and the
                    // chest is avoided only when none fit.
                    var put = TenderJob.Move(pack, _chest.GetInventory(), _item, _carry.TryGetValue(_item, out var c) ? c : 0);
                    if (put <= 0) { _avoid[_chest.GetInstanceID()] = Time.time; return false; }
                    Carry(_item, -put);
                    return false;
            }
            return false;
        }
    }
}
