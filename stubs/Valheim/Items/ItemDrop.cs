// Stand-in for Valheim: ItemDrop, an item lying in the world, with its ItemData and SharedData.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            LoadFromZDO(m_nview.GetZDO());
        }
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void LoadFromZDO(ZDO zdo)
    {
        // Only these five values are read back from the ZDO here, so the crafter, the picked-up
        // flag and any other per-item data keep their defaults on a loaded drop; the game's
        // ItemDrop saves and loads those as well.
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1)
        {
            text += " x" + m_itemData.m_stack;
        }
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || user.GetInventory() == null)
        {
            return false;
        }
        // Pickup here puts a clone straight into the inventory and then destroys the drop, whereas
        // the game hands the drop to the humanoid's own pickup handling.
        ItemData copy = m_itemData.Clone();
        if (!user.GetInventory().CanAddItem(copy, copy.m_stack) || !user.GetInventory().AddItem(copy))
        {
            return false;
        }
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        [NonSerialized]
        public int m_worldLevel;
        [NonSerialized]
        public long m_crafterID;
        [NonSerialized]
        public string m_crafterName = "";
        [NonSerialized]
        public bool m_equipped;
        [NonSerialized]
        public bool m_pickedUp;
        [NonSerialized]
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Tool || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest
                || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Utility
                || t == ItemType.Hands;
        }

        public float GetArmor()
        {
            // The world level in m_worldLevel is never added here, while the game's armor value
            // also grows with the world level.
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public DamageTypes GetDamage()
        {
            // As with armor, this stub adds only the per-quality damage and no world-level bonus,
            // unlike the game.
            DamageTypes d = m_shared.m_damages;
            int extra = Mathf.Max(0, m_quality - 1);
            d.m_damage += m_shared.m_damagesPerLevel.m_damage * extra;
            d.m_blunt += m_shared.m_damagesPerLevel.m_blunt * extra;
            d.m_slash += m_shared.m_damagesPerLevel.m_slash * extra;
            d.m_pierce += m_shared.m_damagesPerLevel.m_pierce * extra;
            d.m_chop += m_shared.m_damagesPerLevel.m_chop * extra;
            d.m_pickaxe += m_shared.m_damagesPerLevel.m_pickaxe * extra;
            d.m_fire += m_shared.m_damagesPerLevel.m_fire * extra;
            d.m_frost += m_shared.m_damagesPerLevel.m_frost * extra;
            d.m_lightning += m_shared.m_damagesPerLevel.m_lightning * extra;
            d.m_poison += m_shared.m_damagesPerLevel.m_poison * extra;
            d.m_spirit += m_shared.m_damagesPerLevel.m_spirit * extra;
            return d;
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_tamedOnly;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public int m_toolTier;
            public DamageTypes m_damages;
            public DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public string m_ammoType = "";
            public Attack m_attack;
            public PieceTable m_buildPieces;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
        }
    }
}
