using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Food;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;

namespace MELVINEX.Village.Fishing
{
    /// <summary>
    /// “Fish”: a villager fishes from the shore while the village wants fish.
    /// She fetches bait from the chests if her pack has none that works, walks to a
    /// shore spot where fish take that bait, casts, waits for one of them to bite,
    /// reels it in and puts it in her pack, then stores the catch in a chest.
    /// A worn-out rod is repaired at a station in the village that can.
    /// </summary>
    internal class FisherJob : IVillagerJob
    {
        private enum Step { None, Take, Go, Fish, Store, Repair }

        private readonly VillagerBody _body;
        private Step _step;
        private UnityEngine.Vector3 _target;
        private UnityEngine.Vector3 _water;          // where the float lands
        private UnityEngine.GameObject _object;
        private float _stepStarted;
        private float _nextCheck;
        private float _lastBite;                     // the last bite here: a spot with no bites is given up on
        private Fish _hooked;                        // the fish on the line, until she lands it

        public bool Active { get {return _step != Step.None;} }
        public UnityEngine.Vector3 Target { get {return _target;} }
        public string Status { get; private set; } = "";

        /// <summary>
        /// Shore spots in rings around a point, out to r: dry ground between 5 cm and
        /// 1.6 m above the water, with water at least 1.2 m deep 5 m out in one of eight
        /// directions. Each spot pairs where she stands with where her float lands.
        /// Stops after the ring that brings the count to 12.
        /// </summary>
        public static List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>> ShoreSpotsAround(UnityEngine.Vector3 c, float r)
        {
            var spots = new List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>>();
            if (ZoneSystem.instance == null) return spots;
            float water = ZoneSystem.instance.m_waterLevel;
            // Rings every 2 m from 2 m out to r. With r = 25 that is rings at 2, 4, … 24; a ring
            // at 24 m gets round(2π·24/2) = 75 points, so points sit about 2 m apart along each
            // ring.
            for (float rr = 2f; rr <= r; rr += 2f)
            {
                // Small rings would get too few points (a 2 m ring gives round(2π) = 6), so at
                // least 8 are tried on every ring.
                int n = Math.Max(8, Mathf.RoundToInt(2f * Mathf.PI * rr / 2f));
                for (int k = 0; k < n; k++)
                {
                    float a = 2f * Mathf.PI * k / n;
                    UnityEngine.Vector3 q = c + new UnityEngine.Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                    if (!ZoneSystem.instance.IsZoneLoaded(q)) continue;
                    float gh = ZoneSystem.instance.GetGroundHeight(q);
                    if (gh < water + 0.05f || gh > water + 1.6f) continue;   // dry shelf above the waterline
                    for (int d = 0; d < 8; d++)
                    {
                        float a2 = Mathf.PI * d / 4f;                        // 8 directions, 45° apart
                        UnityEngine.Vector3 dir = new UnityEngine.Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2));
                        UnityEngine.Vector3 p = q + dir * 5f;
                        // The depth test is water level minus ground height at the float point:
                        // 1.2 m or more below the surface. Ground above the water gives a negative
                        // difference and fails too.
                        if (water - ZoneSystem.instance.GetGroundHeight(p) < 1.2f) continue; // deep enough water there
                        // q.y is only set once a direction passes, so the stand point keeps the
                        // ground height while the float point keeps the water level.
                        q.y = gh;
                        spots.Add(new KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>(q, new UnityEngine.Vector3(p.x, water, p.z)));
                        // One spot per stand point: the first direction with deep water wins, in
                        // the order east, then round by 45° steps.
                        break;
                    }
                }
                // The count is only checked after a whole ring, so the list can pass 12; a ring
                // that adds many points can leave it well above that.
                if (spots.Count >= 12) break;
            }
            return spots;
        }

        private string _item = "", _bait = "";
        private Container _chest;
        private int _amount;
        private int _tries;
        private float _arrivedAt = -1f;
        private float _castAt = -1f;
        /// <summary>
        /// Keyed by rounded x:z (see Key), holding the time a spot or chest was given up on;
        /// Avoided reads it with a time window and entries are never removed.
        /// </summary>
        private readonly Dictionary<string, float> _avoid = new Dictionary<string, float>();
        private float _reelUntil = -1f;

        /// <summary>
        /// Each village's shore spots with the time they were found; reused for five minutes.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>>>> Shores =
            new Dictionary<string, KeyValuePair<float, List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>>>>();

        public FisherJob(VillagerBody body) {_body = body;}

        /// <summary>A helper fisher: works the shore around the given anchor.</summary>
        public FisherJob(VillagerBody body, Func<UnityEngine.Vector3> anchor) {_body = body; _anchor = anchor;}
        /// <summary>A helper's turn: with a usable rod, room in the pack and bait, she fishes near the anchor — no chests, no errands.</summary>
        private void HelperThink()
        {
            Inventory pack = Pack;
            if (pack == null) {Status = "";return;}
            if (!pack.GetAllItems().Any(i => IsRod(i) && Usable(i)))
            {
                Status = "I need a fishing rod";
                return;
            }
            if (Jobs.TenderJob.FreeSlots(pack) <= 0) {Status = "my pack is full";return;}
            UnityEngine.Vector3 me = _body.transform.position;
            // Spots are recomputed each turn around the anchor's current position; unlike
            // ShoreSpots there is no cache.
            List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>> spots = ShoreSpotsAround(_anchor(), 25f)
                .Where(sp => !Avoided(sp.Key)).OrderBy(sp => (sp.Key - me).sqrMagnitude).ToList();
            if (spots.Count == 0) {Status = "no shore near you to fish from";return;}
            // Only bait already in her pack counts; a helper never fetches any.
            List<string> bait = pack.GetAllItems().Select(Stations.PrefabOf).Where(IsBait).Distinct().ToList();
            if (bait.Count == 0) {Status = "I have no bait";return;}
            foreach (KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3> spot in spots)
                foreach (string b in bait)   // the nearest spot with fish that take one of her baits
                {
                    // Fish are counted within 18 m of the float point, not of where she stands.
                    int n = FishNear(spot.Value, Core.FishRules.Reach).Count(f => BaitChance(f, b) > 0f);
                    if (n == 0) continue;
                    _bait = b;
                    _water = spot.Value;
                    Begin(Step.Fish, spot.Key, null, "fishing with " + Stations.ItemName(b) + " (" + n + " fish in reach)");
                    // Starting the bite clock now gives the fresh spot a full two minutes before
                    // FishHere gives it up.
                    _lastBite = UnityEngine.Time.time;
                    return;
                }
            Status = "no fish here that take my bait";
        }

        private Inventory Pack { get {return _body.Pack != null ? _body.Pack.GetInventory() : null;} }

        public void Cancel(string why = "")
        {
            // Cleared on every cancel, so a fish on the line when the step ends is never landed.
            _hooked = null;   // a fish she'd already hooked: off the line
            _reelUntil = -1f;
            if (_step != Step.None && why.Length > 0)
            {
                VillagePlugin.Debug("[fisher] " + _body.VillagerName + ": stopped " + _step + " (" + why + ").");
                // Only these two reasons mark the target as avoided; a plain Cancel() after a
                // finished chest step leaves it open.
                if (why == "took too long" || why == "stuck") _avoid[Key(_object != null ? _object.transform.position : _target)] = UnityEngine.Time.time;
            }
            _step = Step.None; _object = null; _chest = null; _arrivedAt = -1; _castAt = -1; _tries = 0;
        }

        private void Begin(Step step, UnityEngine.Vector3 target, UnityEngine.GameObject obj, string status)
        {
            _step = step; _target = target; _object = obj; _stepStarted = UnityEngine.Time.time;
            _arrivedAt = -1; _tries = 0; Status = status;
            VillagePlugin.Debug("[fisher] " + _body.VillagerName + ": " + status + ".");
        }

        /// <summary>
        /// Rounds to whole metres, so spots and chests within about a metre of each other share one
        /// avoid entry.
        /// </summary>
        private static string Key(UnityEngine.Vector3 p)
        {
            return Mathf.RoundToInt(p.x) + ":" + Mathf.RoundToInt(p.z);
        }

        private bool Avoided(UnityEngine.Vector3 p, float secs = 180f)
        {
            float at;
            return _avoid.TryGetValue(Key(p), out at) && UnityEngine.Time.time - at < secs;
        }

        private const float StepTimeout = 60f;
        private readonly Func<UnityEngine.Vector3> _anchor;   // a helper's shore to work: she fishes near it, no errands, no chests

        private static HashSet<string> _fishItems;

        /// <summary>Everything a caught fish may put in the pack: each Fish's
        /// pickup item plus the fish prefab itself when it is an item. Built once, from
        /// the prefab list.</summary>
        public static HashSet<string> FishItems
        {
            get
            {
                // While ZNetScene is missing, a fresh empty set is returned and nothing is cached,
                // so a later call still builds the real set. Once built, prefabs registered
                // afterwards are never added.
                if (_fishItems != null || ZNetScene.instance == null) return _fishItems ?? new HashSet<string>();
                _fishItems = new HashSet<string>();
                foreach (UnityEngine.GameObject pf in ZNetScene.instance.m_prefabs)
                {
                    var fish = pf != null ? pf.GetComponent<Fish>() : null;
                    if (fish == null) continue;
                    if (fish.m_pickupItem != null) _fishItems.Add(fish.m_pickupItem.name);
                    if (pf.GetComponent<ItemDrop>() != null) _fishItems.Add(pf.name);
                }
                return _fishItems;
            }
        }

        public static bool IsRod(ItemDrop.ItemData i)
        {
            // A rod is anything trained by the Fishing skill, or anything whose drop prefab name
            // starts with "FishingRod".
            return i != null && (i.m_shared.m_skillType == Skills.SkillType.Fishing
                                 || (i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("FishingRod")));
        }

        /// <summary>
        /// Items without durability always count as usable; others need more than 0.5 durability
        /// left.
        /// </summary>
        private static bool Usable(ItemDrop.ItemData i) {return !i.m_shared.m_useDurability || i.m_durability > 0.5f;}

        private static bool IsBait(string prefab) {return prefab.StartsWith("FishingBait");}

        private static float BaitChance(Fish f, string bait)
        {
            if (f == null || f.m_baits == null) return 0f;
            foreach (Fish.BaitSetting b in f.m_baits)
                if (b != null && b.m_bait != null && b.m_bait.name == bait) return b.m_chance;
            return 0f;
        }

        /// <summary>Nearby fish not currently on the line.</summary>
        private static List<Fish> FishNear(UnityEngine.Vector3 p, float r)
        {
            // Fish already hooked are left out, so the same fish is not counted or chosen twice.
            return Fish.Instances.OfType<Fish>().Where(f => f != null && f.isActiveAndEnabled && !f.IsHooked()
                                                            && MELVINEX.Village.Core.VillageRules.DistanceXZ(f.transform.position.x, f.transform.position.z, p.x, p.z) <= r).ToList();
        }

        /// <summary>
        /// Spots along the shore near the village: a point where she would stand
        /// (dry ground up to 1.6 m above the water — a shelf, not a cliff) with a point
        /// 5 m out where her float would land, deep enough there. Cached per
        /// village for five minutes.
        /// </summary>
        public static List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>> ShoreSpots(Village.VillageBanner v)
        {
            KeyValuePair<float, List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>>> cached;
            // A cached list younger than 300 s is returned as is, even if it is empty.
            if (Shores.TryGetValue(v.Id, out cached) && UnityEngine.Time.time - cached.Key < 300f)
                return cached.Value;
            var spots = new List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>>();
            if (ZoneSystem.instance == null) return spots;
            float water = ZoneSystem.instance.m_waterLevel;
            // Example: a village of radius 30 is searched out to 70 m, in rings every 3 m from 4
            // m: 4, 7, … 67.
            float ring = v.Radius + 40f;   // the shore just outside the village
            for (float rr = 4f; rr <= ring; rr += 3f)
            {
                // Points along each ring sit about 3 m apart: a 67 m ring gets round(2π·67/3) =
                // 140.
                int n = Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * rr / 3f));
                for (int k = 0; k < n; k++)
                {
                    float a = 2f * Mathf.PI * k / n;
                    UnityEngine.Vector3 q = v.Position + new UnityEngine.Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                    if (!ZoneSystem.instance.IsZoneLoaded(q)) continue;
                    float gh = ZoneSystem.instance.GetGroundHeight(q);
                    if (gh < water + 0.05f || gh > water + 1.6f) continue;
                    for (int d = 0; d < 8; d++)
                    {
                        float a2 = Mathf.PI * d / 4f;
                        UnityEngine.Vector3 dir = new UnityEngine.Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2));
                        UnityEngine.Vector3 p = q + dir * 5f;   // where the float lands
                        if (water - ZoneSystem.instance.GetGroundHeight(p) < 1.2f) continue;
                        q.y = gh;
                        spots.Add(new KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>(q, new UnityEngine.Vector3(p.x, water, p.z)));
                        break;
                    }
                }
            }
            // Stored even when empty, so an empty shore also stays cached for five minutes.
            Shores[v.Id] = new KeyValuePair<float, List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>>>(UnityEngine.Time.time, spots);
            return spots;
        }

        public void Think()
        {
            if (Active)
            {
                // Fishing keeps its own clock in FishHere; every other step times out.
                if (_step != Step.Fish && UnityEngine.Time.time - _stepStarted > StepTimeout) Cancel("took too long");
                return;
            }
            if (_anchor != null) {HelperThink();return;}   // a helper: no chests, no errands
            Village.VillageBanner v = Village.VillageBanner.ById(_body.VillageId);
            Inventory pack = Pack;
            if (v == null || pack == null) {Status = "";return;}
            UnityEngine.Vector3 me = _body.transform.position;
            Food.Pantry pantry = v.Pantry;

            // The village's fish in the chests.
            var chests = Stations.Chests(v);
            int fishInVillage = FishItems.Sum(f => Stations.CountInChests(chests, f));
            bool wanted = pantry != null && Core.FishRules.Wanted(pantry.FishMode, pantry.FishKeep, fishInVillage);

            var rods = pack.GetAllItems().Where(IsRod).ToList();
            var rod = rods.FirstOrDefault(Usable);
            if (rod == null)
            {
                if (rods.Count == 0)
                {
                    Status = "I need a fishing rod (put one in my pack or in the armory)";
                    return;
                }
                // All her rods are worn out: repair one at a station in the village that can.
                ItemDrop.ItemData broken = rods.FirstOrDefault(t => t.m_shared.m_canBeReparied);
                string need = "";
                CraftingStation workbench = broken != null ? Farming.FarmerJob.RepairStation(v, broken, out need) : null;
                if (workbench == null)
                {
                    Status = broken == null ? "my rod is worn out and can't be repaired"
                                            : "my rod is worn out; I need " + (string.IsNullOrEmpty(need) ? "a workbench" : need) + " in the village to repair it";
                    return;
                }
                Begin(Step.Repair, Jobs.TenderJob.ApproachPoint(workbench.gameObject, me), workbench.gameObject, "repairing my rod");
                return;
            }

            // The fish she carries.
            int inHand = pack.GetAllItems().Where(i => FishItems.Contains(Stations.PrefabOf(i))).Sum(i => i.m_stack);
            // She unloads once she carries 10 or more fish, when the village stops wanting fish,
            // or when at most one pack slot is free.
            if (inHand > 0 && (!wanted || Jobs.TenderJob.FreeSlots(pack) <= 1 || inHand >= 10))
            {
                // Unload into a chest.
                if (StoreStep(chests, pack, me)) return;
                // When no chest takes the fish she only goes on fishing while fish are wanted and
                // she has two or more free slots.
                if (!wanted || Jobs.TenderJob.FreeSlots(pack) <= 1) return;
            }

            // Enough fish with what she carries: store it.
            if (wanted && pantry.FishMode == Core.FishMode.Keep && fishInVillage + inHand >= pantry.FishKeep)
            {
                if (StoreStep(chests, pack, me)) return;
                // Status was just set by StoreStep to its reason for finding no chest.
                Status = "I carry " + inHand + " fish; " + Status;   // no chest takes it
                return;
            }

            if (!wanted) {Status = pantry == null ? "no pantry in the village" : (pantry.FishMode == Core.FishMode.None ? "no fishing order (Food & cook › Fisher)" : "the chests have " + fishInVillage + " fish. Enough");return;}

            // Shore spots not given up on lately.
            List<KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>> spots = ShoreSpots(v).Where(s => !Avoided(s.Key)).ToList();
            // Avoided spots free up after 180 s, so a shore with no usable spot is tried again
            // later.
            if (spots.Count == 0) {Status = ShoreSpots(v).Count == 0 ? "no shore near the village" : "no fish biting along the shore; trying again soon";return;}

            var packBait = pack.GetAllItems().Select(Stations.PrefabOf).Where(IsBait).Distinct().ToList();
            var chestBait = chests.Select(c => c.GetInventory()).SelectMany(x => x.GetAllItems()).Select(Stations.PrefabOf).Where(IsBait).Distinct().ToList();

            KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3> best = new KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3>();
            string bestBait = null;
            int bestFish = 0;
            float bestDist = float.MaxValue;
            foreach (KeyValuePair<UnityEngine.Vector3, UnityEngine.Vector3> spot in spots)
            {
                var here = FishNear(spot.Value, Core.FishRules.Reach);
                if (here.Count == 0) continue;
                // bait already in her pack beats bait in the chests; then more fish that take it, then the nearer spot
                foreach (string bait in packBait.Concat(chestBait).Distinct())
                {
                    int n = here.Count(f => BaitChance(f, bait) > 0f);
                    float dist = (spot.Key - me).sqrMagnitude;
                    bool inHandBait = packBait.Contains(bait);
                    if (n <= 0) continue;
                    // Bait already in her pack wins over bait she would have to fetch; between
                    // equals, more fish that take it wins, then the nearer spot by squared
                    // distance.
                    if (bestBait == null || (inHandBait && !packBait.Contains(bestBait))
                        || (inHandBait == packBait.Contains(bestBait) && (n > bestFish || (n == bestFish && dist < bestDist))))
                    {
                        best = spot;
                        bestBait = bait;
                        bestFish = n;
                        bestDist = dist;
                    }
                }
            }
            if (bestBait == null)
            {
                bool anyFish = spots.Any(s => FishNear(s.Value, Core.FishRules.Reach).Count > 0);
                Status = !anyFish ? "no fish near the shore right now" : (packBait.Count + chestBait.Count == 0 ? "I need bait (pack or village chests)" : "the fish here don't take the bait we have");
                return;
            }
            if (!packBait.Contains(bestBait))
            {
                // fetch bait from a chest first
                Container cb = chests.Where(c => !Stations.ChestBusy(c) && !Avoided(c.transform.position, 120f) && Stations.Count(c.GetInventory(), bestBait) > 0)
                                     .OrderBy(c => (c.transform.position - me).sqrMagnitude).FirstOrDefault();
                // With no free chest that holds the bait she simply idles and tries again next
                // turn.
                if (cb == null) return;
                _chest = cb;
                _item = bestBait;
                // At most 20 of that bait are fetched per trip.
                _amount = Mathf.Min(20, Stations.Count(cb.GetInventory(), bestBait));
                Begin(Step.Take, Jobs.TenderJob.ApproachPoint(cb.gameObject, me), cb.gameObject, "fetching " + Stations.ItemName(bestBait));
                // After the bait is taken the step ends; the next Think sees the bait in her pack
                // and picks a spot with it.
                return;
            }
            _bait = bestBait;
            _water = best.Value;
            Begin(Step.Fish, best.Key, null, "fishing with " + Stations.ItemName(bestBait) + " (" + bestFish + " fish in reach)");
            _lastBite = UnityEngine.Time.time;
        }

        /// <summary>Heads for a chest that takes the fish she carries; false if she has none or no chest takes them.</summary>
        private bool StoreStep(List<Container> chests, Inventory pack, UnityEngine.Vector3 me)
        {
            var fish = pack.GetAllItems().Where(i => FishItems.Contains(Stations.PrefabOf(i))).Select(Stations.PrefabOf).ToList();
            if (fish.Count == 0) return false;
            Container best = Jobs.TenderJob.ChestForAny(chests
                                                            .Where(x => !Avoided(x.transform.position, 120f)).ToList(), fish, me, Jobs.ChestAccess.AnyArmory(chests), out string which, out string reason);
            if (best == null) {Status = reason;return false;}
            _chest = best;
            Begin(Step.Store, Jobs.TenderJob.ApproachPoint(best.gameObject, me), best.gameObject, "storing " + Stations.ItemName(which));
            return true;
        }

        public bool Steer(BaseAI ai)
        {
            if (!Active) return false;
            UnityEngine.Vector3 me = _body.transform.position;
            float dist = _object != null ? Jobs.TenderJob.EdgeDistance(_object, me) : MELVINEX.Village.Core.VillageRules.DistanceXZ(me.x, me.z, _target.x, _target.z);
            float reach = _step == Step.Fish ? 1.2f : 1.3f;   // standing at the water's edge is as close as she'll get
            // Once a line is out she stays put even if she has drifted past the 1.2 m reach, so
            // the cast isn't lost to a walk.
            if (dist > reach && !(_step == Step.Fish && _castAt > 0))
            {
                _body.Mover.Toward(ai, _target);
                if (_body.Mover.GaveUp) {Cancel("stuck");return false;}
                return true;
            }
            ai.StopMoving();
            UnityEngine.Vector3 look = _step == Step.Fish ? _water : (_object != null ? _object.transform.position : _target);
            _body.Humanoid.SetLookDir(look - me, 0.5f);

            // At the spot, fishing runs its own loop.
            if (_step == Step.Fish) return FishHere(ai, me);

            // On arrival she waits 0.8 s before acting, so the action doesn't fire mid-stride.
            if (_arrivedAt < 0) {_arrivedAt = UnityEngine.Time.time;return true;}
            if (UnityEngine.Time.time - _arrivedAt < 0.8f) return true;
            bool more = false;
            try {more = Do();}
            catch (Exception e) {VillagePlugin.Log.LogWarning("[fisher] " + _body.VillagerName + ": " + _step + " failed: " + e.Message);}
            // A step that returns true, so far only a chest not yet open to her, waits another 0.8
            // s and tries again, up to 4 tries. Anything else ends the step.
            if (more) _arrivedAt = UnityEngine.Time.time;
            else Cancel();
            return true;
        }

        private void Swing()
        {
            // She swings the rod (casting / reeling in).
            Humanoid h = _body.Humanoid;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            VillagerAnim.Swing(h, weapon);
        }

        /// <summary>
        /// Fishing at the spot: with no line out (or one out too long) she casts,
        /// paying one bait and some rod wear — or gives the spot up when no fish there
        /// take her bait or nothing has bitten for two minutes. With the line out,
        /// every few seconds the nearest fish that takes the bait may bite; she reels
        /// it in and lands it, and stops once the pantry has enough fish.
        /// </summary>
        private bool FishHere(BaseAI ai, UnityEngine.Vector3 p)
        {
            Inventory pack = Pack;
            if (pack == null) {Cancel();return false;}
            float skill = _body.SkillLevel("Fishing");

            // A cast older than StepTimeout (60 s) with no bite is recast, paying another bait and
            // more rod wear.
            if (_castAt < 0f || UnityEngine.Time.time - _castAt > StepTimeout)
            {
                var near = FishNear(_water, Core.FishRules.Reach).Where(f => BaitChance(f, _bait) > 0f).ToList();
                if (near.Count == 0 || Stations.Count(pack, _bait) < 1)
                {
                    // No fish here for what she has: a spot without a bite for two minutes is given up on.
                    if (UnityEngine.Time.time - _lastBite > Core.FishRules.GiveUpSpotAfter) _avoid[Key(_target)] = UnityEngine.Time.time;
                    Cancel();
                    return false;
                }
                // Fish near but no bite for 120 s: the spot is given up on for 180 s.
                if (UnityEngine.Time.time - _lastBite > Core.FishRules.GiveUpSpotAfter)
                {
                    _avoid[Key(_target)] = UnityEngine.Time.time;
                    Status = "nothing bites here";
                    Cancel();
                    return false;
                }
                // The bait and rod wear are paid at the cast, whether or not anything bites.
                MELVINEX.Village.Jobs.TenderJob.RemoveExact(pack, _bait, 1);
                UseRod(pack);
                Swing();
                _castAt = UnityEngine.Time.time;
                _nextCheck = UnityEngine.Time.time + 3f;
                Status = "fishing with " + Stations.ItemName(_bait);
                return true;
            }
            if (_hooked != null || _reelUntil > 0f)
            {
                // A fish is on: reel until the time is up, then land it.
                if (UnityEngine.Time.time < _reelUntil) {Status = "reeling in a fish";if (UnityEngine.Time.time >= _nextCheck) {_nextCheck = UnityEngine.Time.time + 1.6f;Swing();}return true;}
                Fish fish = _hooked;
                _hooked = null;
                _reelUntil = -1f;
                _castAt = -1f;
                // A landed bite resets the two-minute clock whether the fish is caught or gets
                // away.
                _lastBite = UnityEngine.Time.time;
                // The fish can be gone by the time the reel ends; then no catch happens, though
                // the bite still counted.
                if (fish == null) return true;
                Catch(fish, pack, skill);
                // Enough fish for the pantry: stop.
                Village.VillageBanner v = Village.VillageBanner.ById(_body.VillageId);
                Food.Pantry pantry = v != null ? v.Pantry : null;
                if (pantry != null && pantry.FishMode == Core.FishMode.Keep)
                {
                    List<Container> chests = Jobs.Stations.Chests(v);
                    // Here the stock counts both her pack and the village chests, the same sum
                    // Think checks against FishKeep.
                    int stock = FishItems.Sum(f => Jobs.Stations.Count(pack, f)) + FishItems.Sum(f => Jobs.Stations.CountInChests(chests, f));
                    if (stock >= pantry.FishKeep) {Cancel();return false;}
                }
                return true;
            }
            if (UnityEngine.Time.time < _nextCheck) return true;
            // Between checks she waits 2.5 s, with one chance to bite per check.
            _nextCheck = UnityEngine.Time.time + Core.FishRules.CheckEvery;

            // The nearest fish that takes the bait may bite.
            Fish here = FishNear(_water, Core.FishRules.Reach).Where(f => BaitChance(f, _bait) > 0f)
                                             .OrderBy(f => (f.transform.position - _water).sqrMagnitude).FirstOrDefault();
            if (here == null) return true;
            float chance = MELVINEX.Village.Core.FishRules.Bite(BaitChance(here, _bait), skill);
            if (UnityEngine.Random.value >= chance) return true;

            ItemDrop drop = here.GetComponent<ItemDrop>();
            int quality = drop != null ? Mathf.Max(1, drop.m_itemData.m_quality) : 1;
            _hooked = here;
            _reelUntil = UnityEngine.Time.time + MELVINEX.Village.Core.FishRules.ReelTime(quality, skill);
            // Setting the next check to now makes the first reel swing happen on the next tick.
            _nextCheck = UnityEngine.Time.time;
            Status = "a bite! reeling in";
            return true;
        }

        /// <summary>
        /// Lands one fish: it may get away; otherwise its pickup item (or the fish
        /// itself) goes into the pack at the fish's quality and the fish is removed
        /// from the world.
        /// </summary>
        private void Catch(Fish f, Inventory pack, float skill)
        {
            ZNetView nview = f.GetComponent<ZNetView>();
            // A fish that has left the network view lands nothing, and this also skips the skill
            // gain.
            if (nview == null || !nview.IsValid()) return;
            ItemDrop drop = f.GetComponent<ItemDrop>();
            int quality = drop != null ? Mathf.Max(1, drop.m_itemData.m_quality) : 1;
            Swing();
            // Skill is raised before the escape roll, so a fish that gets away still trains her.
            _body.RaiseSkill("Fishing", 1f);
            if (UnityEngine.Random.value < MELVINEX.Village.Core.FishRules.Escape(quality, skill))
            {
                VillagePlugin.Debug("[fisher] " + _body.VillagerName + ": a " + f.m_name + " got away.");
                return;
            }
            UnityEngine.GameObject item = f.m_pickupItem != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(f.m_pickupItem)) : null;
            // With no pickup item, or one that isn't a known item, the fish prefab itself is the
            // catch, as in FishItems.
            if (item == null && ObjectDB.instance != null) item = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(f.gameObject));
            ItemDrop exact = item != null ? item.GetComponent<ItemDrop>() : null;
            if (exact == null) return;
            ItemDrop.ItemData data = exact.m_itemData.Clone();
            data.m_dropPrefab = item;
            data.m_stack = Mathf.Max(1, f.m_pickupItemStackSize);
            data.m_quality = quality;
            // On a full pack the fish stays in the world and is not destroyed.
            if (!Jobs.TenderJob.AddExact(pack, data)) {Status = "my pack is full";return;}
            // Ownership is claimed so that this client may destroy the networked fish.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            ZNetScene.instance.Destroy(f.gameObject);
            VillagePlugin.Log.LogInfo("[fisher] " + _body.VillagerName + " caught a " + item.name + " (level " + quality + ") with " + _bait + ".");
        }

        /// <summary>Each cast wears her first usable rod by its use drain (at least 0.1).</summary>
        private void UseRod(Inventory pack)
        {
            ItemDrop.ItemData rod = pack.GetAllItems().FirstOrDefault(i => IsRod(i) && Usable(i));
            if (rod == null || !rod.m_shared.m_useDurability) return;
            // Durability never drops below 0. Example: a drain of 0.05 still costs 0.1 per cast,
            // and a rod at 0.6 is used up after two casts (0.6, 0.5, 0.4).
            rod.m_durability = Mathf.Max(0f, rod.m_durability - Mathf.Max(0.1f, rod.m_shared.m_useDurabilityDrain));
            Farming.FarmerJob.InventoryChanged(pack);
        }

        private bool Do()
        {
            Inventory pack = Pack;
            if (pack == null) return false;
            Village.VillageBanner v = Village.VillageBanner.ById(_body.VillageId);
            switch (_step)
            {
                case Step.Take:
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    // A chest not open to her is tried 4 times, each 0.8 s apart, before the step
                    // ends.
                    if (!MELVINEX.Village.Jobs.ChestAccess.Owned(_chest)) return ++_tries < 4;   // not open to her yet: try a few times
                    int took = TenderJob.Move(_chest.GetInventory(), pack, _item, _amount);
                    // An empty take marks the chest avoided; Think skips it for 120 s when looking
                    // for bait.
                    if (took <= 0) _avoid[Key(_chest.transform.position)] = UnityEngine.Time.time;
                    VillagePlugin.Debug("[fisher] " + _body.VillagerName + ": took " + took + " " + _item + ".");
                    return false;

                case Step.Store:
                    if (_chest == null || Stations.ChestBusy(_chest)) return false;
                    if (!MELVINEX.Village.Jobs.ChestAccess.Owned(_chest)) return ++_tries < 4;
                    var taken = new List<string>();
                    List<Container> chests = v != null ? Stations.Chests(v) : new List<Container>();
                    foreach (ItemDrop.ItemData i in pack.GetAllItems().Where(i => FishItems.Contains(Stations.PrefabOf(i))).ToList())
                    {
                        string prefab = Stations.PrefabOf(i);
                        // only into a chest that takes this prefab
                        if (!Jobs.ChestAccess.TakesFn(chests, prefab)(_chest)) continue;
                        int n = TenderJob.Move(pack, _chest.GetInventory(), prefab, i.m_stack);
                        if (n > 0) taken.Add(n + " " + prefab);
                    }
                    if (taken.Count == 0) _avoid[Key(_chest.transform.position)] = UnityEngine.Time.time;
                    VillagePlugin.Debug("[fisher] " + _body.VillagerName + ": stored " + string.Join(", ", taken.ToArray()) + ".");
                    return false;

                case Step.Repair:
                    if (_object == null) return false;
                    var station = _object.GetComponent<CraftingStation>();
                    int repaired = 0;
                    foreach (ItemDrop.ItemData r in pack.GetAllItems().Where(IsRod))
                    {
                        if (!r.m_shared.m_canBeReparied || r.m_durability >= r.GetMaxDurability()) continue;
                        string need;
                        CraftingStation canDo = v != null ? Farming.FarmerJob.RepairStation(v, r, out need) : null;
                        // A rod is only repaired here when the station the village would use for
                        // it has the same name as this one.
                        if (canDo == null || station == null || canDo.m_name != station.m_name) continue;
                        r.m_durability = r.GetMaxDurability();
                        repaired++;
                    }
                    if (repaired > 0) Farming.FarmerJob.InventoryChanged(pack);
                    return false;
            }
            return false;
        }
    }
}
