/*
 * Works out how a citizen fights from their own inventory. Item tests sort gear into heal staffs,
 * shields, ranged and melee weapons. RoleOf turns three of those tests into a role, and WornFor
 * builds the loadout for that role: the armour already worn plus one chosen weapon. Healers and
 * rangers get a cloned proxy weapon looked up by prefab name, and a bow or crossbow proxy also
 * gets a damage scale.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    // Recognises weapon and armour families, sizes up a citizen's own gear, and decides
    // which soldier role their kit defines.
    internal static class SoldierKit
    {
        public const string ProxyBow = "draugr_bow";
        public const string ProxyCrossbow = "DvergerArbalest";
        public const string ProxyFire = "DvergerStaffFire";
        public const string ProxyIce = "DvergerStaffIce";
        public const string ProxyHeal = "DvergerStaffHeal";

        /// <summary>
        /// Prefers the drop prefab's name, then the shared item name, and gives an empty string for
        /// a null item. Later tests never see null.
        /// </summary>
        private static string NameOf(ItemDrop.ItemData i) =>
            (i?.m_dropPrefab != null ? i.m_dropPrefab.name : null) ?? i?.m_shared.m_name ?? "";

        // Healing staffs by prefab name: anything named in config, or any name holding
        // both "Staff" and "Heal".
        public static bool IsHealStaff(ItemDrop.ItemData i)
        {
            string n = NameOf(i);
            // Config entries are comma-separated and trimmed, blanks are skipped, and a match must
            // be exact and case-sensitive. The built-in name test that follows ignores case.
            if (VillageConfig.HealingStaffs != null &&
                VillageConfig.HealingStaffs.Value.Split(',').Any(x => x.Trim().Length > 0 && n == x.Trim())) return true;
            return n.IndexOf("Staff", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                   n.IndexOf("Heal", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsShield(ItemDrop.ItemData i) =>
            i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        public static bool IsCrossbow(ItemDrop.ItemData i) =>
            i.m_shared.m_skillType == Skills.SkillType.Crossbows;

        // Ice / Fire / Cluster staffs, by skill type.
        public static bool IsAttackStaff(ItemDrop.ItemData i) =>
            !IsHealStaff(i) && i.m_shared.m_skillType == Skills.SkillType.ElementalMagic && i.IsWeapon();

        public static bool IsRanged(ItemDrop.ItemData i) =>
            i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || IsCrossbow(i) || IsAttackStaff(i);

        /// <summary>
        /// Melee means any weapon left after excluding tamed-only items, anything ranged, heal
        /// staffs, tools, shields and blood magic.
        /// </summary>
        public static bool IsMelee(ItemDrop.ItemData i) =>
            i.IsWeapon() && !i.m_shared.m_tamedOnly && !IsRanged(i) && !IsHealStaff(i) &&
            i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool &&
            i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
            i.m_shared.m_skillType != Skills.SkillType.BloodMagic;

        public static SoldierRole RoleOf(Inventory inv)
        {
            List<ItemDrop.ItemData> all = inv?.GetAllItems() ?? new List<ItemDrop.ItemData>();
            // A null inventory becomes an empty list, so all three flags are false.
            return SoldierRules.RoleFor(all.Any(IsHealStaff), all.Any(IsShield), all.Any(IsRanged));
        }

        private static ItemDrop.ItemData Proxy(string prefab)
        {
            // ObjectDB is tried first, with ZNetScene as a fallback. A prefab without an ItemDrop
            // gives null and a warning, which callers treat as a missing proxy.
            GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (g == null && ZNetScene.instance != null) g = ZNetScene.instance.GetPrefab(prefab);
            ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
            if (d == null)
            {
                VillagePlugin.Log.LogWarning("[soldier] no '" + prefab + "' weapon in this game.");
                return null;
            }
            // Cloning yields a separate ItemData, so setting m_dropPrefab on it leaves the
            // prefab's own item alone. The prefab is set so NameOf reports the proxy's prefab
            // name.
            ItemDrop.ItemData data = d.m_itemData.Clone();
            data.m_dropPrefab = g;
            return data;
        }

        private static float Damage(ItemDrop.ItemData i) => i != null ? VillagerPack.CombatDamage(i) : 0f;

        // The weapon a soldier wields and the armour they wear. The armour is what they
        // already wear; the weapon is picked by role from the whole inventory.
        public static List<ItemDrop.ItemData> WornFor(Inventory inv, out SoldierRole role, out float scale)
        {
            // The scale stays 1 unless a bow or crossbow proxy is chosen below.
            scale = 1f;
            role = RoleOf(inv);
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            List<ItemDrop.ItemData> worn = VillagerPack.Worn(inv)
                .Where(i => VillagerPack.ArmourSlots.Contains(i.m_shared.m_itemType)).ToList();
            // The strongest melee weapon, or null if there is none. Several roles fall back to it
            // when no proxy can be found.
            ItemDrop.ItemData best = all.Where(IsMelee).OrderByDescending(Damage).FirstOrDefault();

            switch (role)
            {
                case SoldierRole.Healer:
                    ItemDrop.ItemData staff = Proxy(ProxyHeal);
                    // A healer gets the heal-staff proxy if it exists, otherwise the best melee
                    // weapon, otherwise no weapon.
                    if (staff != null) worn.Add(staff); else if (best != null) worn.Add(best);
                    break;
                case SoldierRole.Ranger:
                    ItemDrop.ItemData ranged = all.Where(IsRanged).OrderByDescending(Damage).First();
                    // Attack staffs with Fire or Cluster in the name map to the fire proxy, and
                    // every other attack staff maps to ice. Crossbows map to the arbalest, and all
                    // remaining ranged items to the bow.
                    string pf = IsAttackStaff(ranged)
                        ? (NameOf(ranged).IndexOf("Fire", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                           NameOf(ranged).IndexOf("Cluster", System.StringComparison.OrdinalIgnoreCase) >= 0
                            ? ProxyFire : ProxyIce)
                        : IsCrossbow(ranged) ? ProxyCrossbow : ProxyBow;
                    ItemDrop.ItemData proxy = Proxy(pf);
                    // With no proxy, the ranger falls back to melee and no scaling is done.
                    if (proxy == null) { if (best != null) worn.Add(best); break; }
                    worn.Add(proxy);
                    // A bow or crossbow proxy deals its own damage, so it is scaled to what
                    // the citizen's own weapon and best matching ammunition would deal.
                    if (pf == ProxyBow || pf == ProxyCrossbow)
                    {
                        // Only ammunition of the same ammo type as the chosen weapon counts, and
                        // the strongest such ammo is taken, or 0 if none. For example, a bow
                        // dealing 50 with best arrows at 30 gives 80, which is weighed against the
                        // proxy's own damage.
                        float ammo = all.Where(a => a.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
                                                   a.m_shared.m_ammoType == ranged.m_shared.m_ammoType)
                            .Select(Damage).DefaultIfEmpty(0f).Max();
                        scale = SoldierRules.DamageScale(Damage(ranged) + ammo, Damage(proxy));
                    }
                    break;
                case SoldierRole.Tank:
                    // A tank pairs the strongest melee weapon that is not two-handed with the
                    // shield of highest base block power. Either may be missing.
                    ItemDrop.ItemData oneHander = all.Where(i => IsMelee(i) && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                        i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft).OrderByDescending(Damage).FirstOrDefault();
                    if (oneHander != null) worn.Add(oneHander);
                    ItemDrop.ItemData shield = all.Where(IsShield).OrderByDescending(s => s.GetBaseBlockPower()).FirstOrDefault();
                    if (shield != null) worn.Add(shield);
                    break;
                default:
                    // Any other role simply gets the strongest melee weapon, if any.
                    if (best != null) worn.Add(best);
                    break;
            }
            // The list was built by ToList, so the weapons added here do not change the inventory.
            return worn;
        }
    }
}
