using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A villager's gear as the game's own inventory code reads it, and over a
    /// ZPackage so it survives being saved as a string.
    /// ItemData.GetDamage and GetArmor already apply quality, so a better sword hits
    /// harder without this file knowing about tiers.
    /// </summary>
    internal static class VillagerPack
    {
        /// <summary>
        /// 5 by 2 gives ten slots.
        /// </summary>
        public const int Width = 5, Height = 2;   // a hat, a chestpiece, a sword and room for a few bits

        public static readonly ItemDrop.ItemData.ItemType[] ArmourSlots = new[]
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
        };

        // One- and two-handed weapons, left-handed two-handers, and bows.
        public static readonly ItemDrop.ItemData.ItemType[] WeaponTypes = new[]
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow
        };

        public static Inventory Load(string pack)
        {
            var inv = new Inventory("Pack", null, Width, Height);
            // Strings of 8 characters or fewer are treated as empty; a pack that fails to load
            // logs a warning and comes back empty.
            if (!string.IsNullOrEmpty(pack) && pack.Length > 8)
            {
                try { inv.Load(new ZPackage(pack)); }
                catch (Exception e)
                {
                    VillagePlugin.Log.LogWarning($"A villager pack could not be read: {e.Message}");
                }
            }
            return inv;
        }

        public static string Save(Inventory inv)
        {
            // An empty pack saves as an empty string, which Load reads back as an empty pack.
            if (inv == null || inv.GetAllItems().Count == 0) return "";
            var pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetBase64();
        }

        public class Stats
        {
            public string WeaponName = "";
            public float Armour;
            public float Damage;
            public float Tier;
            public int Food;
        }

        public static float CombatDamage(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_tamedOnly) return 0f;
            var d = item.GetDamage();
            // Chop and pickaxe damage are taken out, so tools do not rate as weapons; tamed-only
            // items count as zero.
            return d.GetTotalDamage() - d.m_chop - d.m_pickaxe;
        }

        public static bool IsFood(ItemDrop.ItemData i) =>
            i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && i.m_shared.m_food > 0f;

        /// <summary>Best in each slot - armour, then the heaviest weapon.</summary>
        public static List<ItemDrop.ItemData> Worn(Inventory inv)
        {
            var all = inv.GetAllItems();
            var worn = new List<ItemDrop.ItemData>();
            foreach (var slot in ArmourSlots)
            {
                // Only the best-armoured item of each slot counts, so spare armour adds nothing.
                var best = all.Where(i => i.m_shared.m_itemType == slot)
                              .OrderByDescending(i => i.GetArmor()).FirstOrDefault();
                if (best != null) worn.Add(best);
            }
            var weapon = all.Where(i => WeaponTypes.Contains(i.m_shared.m_itemType))
                            .OrderByDescending(CombatDamage).FirstOrDefault();
            if (weapon != null) worn.Add(weapon);
            return worn;
        }

        public static Stats StatsOf(string pack)
        {
            var inv = Load(pack);
            var s = new Stats();
            foreach (var it in Worn(inv))
            {
                if (WeaponTypes.Contains(it.m_shared.m_itemType))
                {
                    s.Damage = CombatDamage(it);
                    s.WeaponName = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                }
                else s.Armour += it.GetArmor();
            }
            // Food counts whole stacks, worn or not; e.g. 3 berries and 2 meat make 5.
            s.Tier = Core.Expeditions.GearTier(s.Armour, s.Damage);
            s.Food = inv.GetAllItems().Where(IsFood).Sum(i => i.m_stack);
            return s;
        }

        /// <summary>Least filling food goes first. Returns how much was eaten.</summary>
        public static int Eat(Inventory inv, int n)
        {
            int done = 0;
            // A copied list, since RemoveItem changes the inventory while it is walked; returns
            // less than n when food runs out.
            foreach (var f in inv.GetAllItems().Where(IsFood).OrderBy(i => i.m_shared.m_food).ToList())
            {
                if (done >= n) break;
                int take = Mathf.Min(n - done, f.m_stack);
                inv.RemoveItem(f, take);
                done += take;
            }
            return done;
        }

        /// <summary>Everything in the pack that wears loses 10-25% of its durability;
        /// after a disaster each such item is lost outright half the time and the rest
        /// lose 40%. Durability never drops below 1.</summary>
        public static void Wear(Inventory inv, ExpeditionOutcome outcome, System.Random rng)
        {
            // Copied first because items can be removed during the loop.
            foreach (var i in inv.GetAllItems().ToList())
            {
                if (!i.m_shared.m_useDurability) continue;
                if (outcome == ExpeditionOutcome.Disaster && rng.NextDouble() < 0.5) { inv.RemoveItem(i); continue; }
                // Normal wear is 10% to 25% of maximum durability; a surviving disaster item loses
                // 40%.
                double loss = outcome == ExpeditionOutcome.Disaster ? 0.4 : 0.1 + rng.NextDouble() * 0.15;
                i.m_durability = Mathf.Max(1f, i.m_durability - (float)(i.GetMaxDurability() * loss));
            }
        }

        /// <summary>One random item that can still wear loses half its durability.</summary>
        public static ItemDrop.ItemData DamageOne(Inventory inv, System.Random rng)
        {
            // Items already at 1 are left out, so the same worn-out item is not picked again and
            // again.
            var pool = inv.GetAllItems().Where(i => i.m_shared.m_useDurability && i.m_durability > 1f).ToList();
            if (pool.Count == 0) return null;
            var it = pool[rng.Next(pool.Count)];
            it.m_durability = Mathf.Max(1f, it.m_durability - it.GetMaxDurability() * .5f);
            return it;
        }

        public static void DropAll(string pack, Vector3 pos)
        {
            // Each stack drops 0.8 m up with a random spread of up to 0.4 m so the items do not
            // pile on one point.
            foreach (var it in Load(pack).GetAllItems().ToList())
                ItemDrop.DropItem(it, it.m_stack, pos + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
        }

        public static string Summary(Stats s)
        {
            // A tier at or below 0.05 is treated as no gear.
            if (s.Tier <= .05f && s.Food == 0) return "no gear, no food";
            return $"gear {s.Tier:0.0}{(s.WeaponName.Length > 0 ? " (" + s.WeaponName + ")" : "")}, food {s.Food}";
        }
    }
}
