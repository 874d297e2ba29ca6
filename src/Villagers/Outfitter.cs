using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    // Villagers on their own initiative: walk to an armory chest of their
    // village and trade up. Lumberjacks take a better axe, farmers a
    // cultivator, fishers a rod, soldiers the armour and weapons of their role,
    // archers top up their arrows.
    //
    // At most every half minute, and never at night, while following, hiding,
    // mustering, facing a threat or while a job is busy.
    internal class Outfitter
    {
        private readonly VillagerBody _body;
        private Container _chest;
        private Vector3 _target;
        private float _nextLook, _started;
        /// <summary>
        /// A trip that runs past Timeout seconds is cancelled; LookEvery spaces out how often
        /// chests are checked.
        /// </summary>
        private const float Timeout = 45f, LookEvery = 30f;

        private class Want
        {
            public string Kind, Prefab;
            public float Score;
            public int Amount = 1;
        }
        private readonly List<Want> _wants = new List<Want>();
        public string Status { get; private set; } = "";
        private float _arrivedAt = -1f;
        private readonly HashSet<string> _rangedKinds = new HashSet<string>();

        public Outfitter(VillagerBody body)
        { _body = body; _nextLook = Time.time + UnityEngine.Random.Range(5f, LookEvery); }

        public bool Active => _chest != null;
        public Vector3 Target => _target;

        public void Cancel(string why = "")
        {
            if (_chest != null && why.Length > 0)
                VillagePlugin.Debug($"[armory] {_body.VillagerName}: stopped ({why}).");
            _chest = null;
            _arrivedAt = -1f;
            _wants.Clear();
        }

        // True while going for gear.
        public bool Think(bool jobBusy)
        {
            if (Active)
            {
                // The timeout runs from when the trip was chosen, covering walking and the wait at
                // the chest.
                if (_chest == null || Time.time - _started > Timeout) { Cancel("took too long"); return false; }
                return true;
            }
            if (jobBusy || Time.time < _nextLook || _body.Following || EnvMan.IsNight()
                || _body.Threat != null || _body.Hiding || _body.Mustering) return false;
            // The next look is pushed back before scanning, so a scan that finds nothing still
            // waits a full interval.
            _nextLook = Time.time + LookEvery;

            var banner = VillageBanner.ById(_body.VillageId);
            var inv = _body.Pack != null ? _body.Pack.GetInventory() : null;
            if (banner == null || inv == null) return false;
            var chests = Stations.Chests(banner).Where(c => Armory.Is(c) && !Stations.ChestBusy(c)).ToList();
            if (chests.Count == 0) return false;
            Vector3 me = _body.transform.position;
            // Nearest chest first; the first that has any upgrade is chosen, not the one with the
            // most.
            foreach (var c in chests.OrderBy(c => (c.transform.position - me).sqrMagnitude))
            {
                var wants = Upgrades(inv, c.GetInventory());
                if (wants.Count == 0) continue;
                // Needs a free slot, unless it's ammo (topping up an arrow that's
                // already in the pack).
                if (TenderJob.FreeSlots(inv) < 1 && wants.All(w => w.Kind != "ammo")) continue;

                _chest = c;
                _wants.Clear(); _wants.AddRange(wants);
                _started = Time.time; _arrivedAt = -1f;
                _target = TenderJob.ApproachPoint(c.gameObject, me);
                Status = "fetching gear from the armory";
                VillagePlugin.Log.LogInfo($"[armory] {_body.VillagerName}: going for " +
                    string.Join(", ", wants.Select(w => w.Prefab).ToArray()) + ".");
                return true;
            }
            return false;
        }

        // True while steering; false hands the branch back to its owner.
        public bool Steer(BaseAI ai)
        {
            if (!Active) return false;
            if (_chest == null) { Cancel("the chest is gone"); return false; }
            Vector3 pos = _body.transform.position;
            if (TenderJob.EdgeDistance(_chest.gameObject, pos) > 1.3f)
            {
                _body.Mover.Toward(ai, _target);
                if (_body.Mover.GaveUp) { Cancel("can't reach the armory"); return false; }
                return true;
            }
            ai.StopMoving();
            _body.Humanoid.SetLookDir(_chest.transform.position - pos, 0.5f);
            // The first frame in reach only records arrival; the swap happens after 0.8 s more.
            if (_arrivedAt < 0f) { _arrivedAt = Time.time; return true; }      // an arm's reach away, take a moment
            if (Time.time - _arrivedAt < 0.8f) return true;
            try { Swap(); }
            catch (Exception e) { VillagePlugin.Log.LogWarning($"[armory] {_body.VillagerName}: {e.Message}"); }
            // The trip ends after one swap attempt whether it took anything or failed.
            Cancel();
            return true;
        }

        private static bool Usable(ItemDrop.ItemData i)
            => i != null && (!i.m_shared.m_useDurability || i.m_durability > 0.5f);
        private static ItemDrop.ItemData.ItemType T(ItemDrop.ItemData i) => i.m_shared.m_itemType;

        // What kind of slot a kit can go into now, and how good it is. Same scale
        // for the same slot so a forged chest piece beats wood of the same kind.
        private string KindOf(ItemDrop.ItemData i, out float score)
        {
            score = 0f;
            if (!Usable(i)) return null;
            string role = _body.Role;
            // Tier times 1000 outranks any chop damage, so a higher tier axe always wins; tier 2
            // with 30 chop scores 2030.
            if (role == "lumberjack" && Trees.IsAxe(i)) { score = i.m_shared.m_toolTier * 1000f + i.GetDamage().m_chop; return "axe"; }
            if (role == "farmer" && Crops.IsCultivator(i)) { score = i.m_durability; return "cultivator"; }
            if (role == "fisher" && Fishing.FisherJob.IsRod(i)) { score = i.m_durability; return "rod"; }
            if (!_body.IsSoldier) return null;
            switch (T(i))
            {
                case ItemDrop.ItemData.ItemType.Helmet: score = i.GetArmor(); return "helmet";
                case ItemDrop.ItemData.ItemType.Chest: score = i.GetArmor(); return "chest";
                case ItemDrop.ItemData.ItemType.Legs: score = i.GetArmor(); return "legs";
                case ItemDrop.ItemData.ItemType.Shoulder: score = i.GetArmor(); return "cape";
            }
            var sr = _body.SoldierRole;
            if (SoldierKit.IsHealStaff(i)) { score = i.m_durability; return sr == SoldierRole.Healer ? "healstaff" : null; }
            if (SoldierKit.IsShield(i)) { score = i.GetBaseBlockPower(); return sr == SoldierRole.Tank || sr == SoldierRole.All ? "shield" : null; }
            // Once the pack holds ranged weapons, only those same kinds count; an archer with only
            // a bow ignores crossbows and staves.
            if (SoldierKit.IsRanged(i)) { if (sr != SoldierRole.Ranger) return null; score = VillagerPack.CombatDamage(i); string rk = RangedKind(i); return _rangedKinds.Count > 0 && !_rangedKinds.Contains(rk) ? null : rk; }
            // Pickaxes, fishing gear and axes are left out so work tools are not taken as weapons.
            if (SoldierKit.IsMelee(i) && i.m_shared.m_skillType != Skills.SkillType.Pickaxes
                && i.m_shared.m_skillType != Skills.SkillType.Fishing && !Trees.IsAxe(i))
            {
                if (sr == SoldierRole.Healer || sr == SoldierRole.Ranger) return null;
                bool oneHanded = T(i) == ItemDrop.ItemData.ItemType.OneHandedWeapon;
                if (sr == SoldierRole.Tank && !oneHanded) return null;
                score = VillagerPack.CombatDamage(i);
                return "melee";
            }
            return null;
        }

        // Bows, crossbows and staves are different to use; an armoury full of staves
        // isn't a reason for an archer to give up theirs.
        private static string RangedKind(ItemDrop.ItemData i)
            => SoldierKit.IsAttackStaff(i) ? (Stations.PrefabOf(i).IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0 ? "firestaff" : "icestaff")
               : SoldierKit.IsCrossbow(i) ? "crossbow" : "bow";

        // What's in the chest that beats what's on the villager, one item per
        // slot. Slots the villager has nothing for count too.
        private List<Want> Upgrades(Inventory pack, Inventory chest)
        {
            // _rangedKinds is filled before any KindOf call below, since KindOf reads it.
            _rangedKinds.Clear();
            foreach (var i in pack.GetAllItems()) if (SoldierKit.IsRanged(i)) _rangedKinds.Add(RangedKind(i));
            var have = new Dictionary<string, float>();
            foreach (var i in pack.GetAllItems())
            {
                float s; string k = KindOf(i, out s);
                if (k != null && (!have.TryGetValue(k, out float h) || s > h)) have[k] = s;
            }
            var best = new Dictionary<string, Want>();
            foreach (var i in chest.GetAllItems())
            {
                float s; string k = KindOf(i, out s);
                if (k == null) continue;
                if (have.TryGetValue(k, out float h) && s <= h) continue;
                // With one of these already in the pack, a better one in the chest is passed over.
                if ((k == "cultivator" || k == "rod" || k == "healstaff") && have.ContainsKey(k)) continue;  // only one of these
                if (!best.TryGetValue(k, out Want w) || s > w.Score)
                    best[k] = new Want { Kind = k, Prefab = Stations.PrefabOf(i), Score = s };
            }
            // An archer tops up the ammo they carry when there's some here.
            if (_body.IsSoldier && _body.SoldierRole == SoldierRole.Ranger)
            {
                var rangedWeapon = pack.GetAllItems().Where(x => SoldierKit.IsRanged(x) && !SoldierKit.IsAttackStaff(x))
                    .OrderByDescending(VillagerPack.CombatDamage).FirstOrDefault();
                if (rangedWeapon != null)
                {
                    string ammo = rangedWeapon.m_shared.m_ammoType;
                    // Ammo is topped up only below 40 matching arrows, and up to 100; with 25 it
                    // asks for 75.
                    int ammoHeld = pack.GetAllItems().Where(x => T(x) == ItemDrop.ItemData.ItemType.Ammo && x.m_shared.m_ammoType == ammo).Sum(x => x.m_stack);
                    var chestAmmo = chest.GetAllItems().Where(x => T(x) == ItemDrop.ItemData.ItemType.Ammo && x.m_shared.m_ammoType == ammo)
                        .OrderByDescending(VillagerPack.CombatDamage).FirstOrDefault();
                    if (ammoHeld < 40 && chestAmmo != null)
                        best["ammo"] = new Want { Kind = "ammo", Prefab = Stations.PrefabOf(chestAmmo), Amount = 100 - ammoHeld };
                }
            }
            return best.Values.ToList();
        }

        // Take the upgrades from the chest and put what they replace back in it;
        // what doesn't fit in the chest stays in the pack.
        private void Swap()
        {
            var chest = _chest;
            var pack = _body.Pack != null ? _body.Pack.GetInventory() : null;
            if (chest == null || pack == null || Stations.ChestBusy(chest))
            { Status = "the armory is in use"; return; }
            ZNetView zv = Stations.ViewOf(chest);
            if (zv == null || !zv.IsValid()) return;
            if (!zv.IsOwner()) zv.ClaimOwnership();
            var cInv = chest.GetInventory();
            var took = new List<string>();
            foreach (var w in _wants)
            {
                if (w.Kind == "ammo")
                {
                    // Asks for no more than the chest holds right now; its contents may have
                    // changed since the plan.
                    int need = Mathf.Min(w.Amount, Stations.Count(cInv, w.Prefab));
                    if (need <= 0) continue;
                    int moved = 0;
                    foreach (var src in cInv.GetAllItems().Where(x => Stations.PrefabOf(x) == w.Prefab).ToList())
                    {
                        int take = Math.Min(need - moved, src.m_stack); if (take <= 0) break;
                        var slice = src.Clone(); slice.m_stack = take;
                        // Stops at the first slice that does not fit in the pack whole, so nothing
                        // is taken from the chest that was not added.
                        if (!TenderJob.AddExact(pack, slice)) break;
                        cInv.RemoveItem(src, take); moved += take;
                    }
                    if (moved > 0) took.Add(moved + " " + w.Prefab);
                    continue;
                }
                // Looks the item up again by prefab and slot, since the planned item may be gone;
                // the best scoring match is taken.
                var item = cInv.GetAllItems().Where(x => Stations.PrefabOf(x) == w.Prefab && KindOf(x, out _) == w.Kind)
                    .OrderByDescending(x => { KindOf(x, out float s); return s; }).FirstOrDefault();
                if (item == null) continue;

                // Everything of the same slot swaps: the bow for the crossbow
                // goes into the chest with the old vest, not back in the pack
                // from where the crossbow was taken.
                var give = pack.GetAllItems().Where(x => KindOf(x, out _) == w.Kind
                        || ((w.Kind == "axe" || w.Kind == "cultivator" || w.Kind == "rod") && SameTool(x, w.Kind))) .ToList();
                var swapped = item.Clone();
                cInv.RemoveItem(item);
                // When the pack cannot take the new item, it goes back to the chest and the old
                // kit stays.
                if (!TenderJob.AddExact(pack, swapped)) { cInv.AddItem(item); continue; }
                foreach (var g in give)
                {
                    // Old kit that the chest cannot hold stays in the pack.
                    if (!cInv.CanAddItem(g)) continue;
                    var c = g.Clone();
                    if (cInv.AddItem(c)) pack.RemoveItem(g);
                }
                took.Add(w.Prefab);
            }
            // The pack changed.
            FarmerJob.InventoryChanged(pack);
            if (took.Count > 0)
            {
                Status = "took " + string.Join(", ", took.ToArray()) + " from the armory";
                VillagePlugin.Log.LogInfo($"[armory] {_body.VillagerName}: took {string.Join(", ", took.ToArray())}.");
            }
        }

        private static bool SameTool(ItemDrop.ItemData x, string kind)
            => kind == "axe" ? Forestry.Trees.IsAxe(x) : kind == "cultivator" ? Crops.IsCultivator(x) : kind == "rod" && Fishing.FisherJob.IsRod(x);
    }
}
