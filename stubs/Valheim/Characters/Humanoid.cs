// Stand-in for Valheim: Humanoid, a character with an inventory, equipment slots, blocking and attacks.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    private string m_hairItem = "";
    private string m_beardItem = "";
    private float m_blockTimer = 9999f;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void Start()
    {
        base.Start();
        if (IsPlayer() || (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())))
        {
            return;
        }
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetBool("addedDefaultItems", false))
        {
            return;
        }
        GiveDefaultItems();
        if (zdo != null)
        {
            zdo.Set("addedDefaultItems", true);
        }
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        m_blockTimer += Time.deltaTime;
        if (m_swingTarget != null && Time.time >= m_swingLandsAt)
        {
            LandSwing();
        }
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            GiveItem(prefab);
        }
        if (m_randomWeapon.Length > 0)
        {
            GiveItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        }
        if (m_randomArmor.Length > 0)
        {
            GiveItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        }
        if (m_randomShield.Length > 0)
        {
            GiveItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        }
        if (m_randomSets.Length > 0)
        {
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items)
            {
                GiveItem(prefab);
            }
        }
        foreach (RandomItem r in m_randomItems)
        {
            if (UnityEngine.Random.value < r.m_chance)
            {
                GiveItem(r.m_prefab);
            }
        }
    }

    private void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable())
        {
            EquipItem(item, false);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return null;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored here; Valheim plays the item's equip effects when it is
        // true.
        if (item == null || !item.IsEquipable() || !m_inventory.GetAllItems().Contains(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    UnequipItem(m_rightItem, false);
                }
                SwapSlot(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                SwapSlot(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                SwapSlot(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    UnequipItem(m_rightItem, false);
                }
                SwapSlot(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                SwapSlot(ref m_helmetItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                SwapSlot(ref m_chestItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                SwapSlot(ref m_legItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                SwapSlot(ref m_shoulderItem, item);
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    private static void SwapSlot(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null)
        {
            slot.m_equipped = false;
        }
        slot = item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }
        if (m_chestItem == item)
        {
            m_chestItem = null;
        }
        if (m_legItem == item)
        {
            m_legItem = null;
        }
        if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_helmetItem == item
            || m_chestItem == item || m_legItem == item || m_shoulderItem == item);
    }

    // The swing under way: its blow lands a moment after it starts, on a target still in reach.
    private Character m_swingTarget;
    private float m_swingLandsAt;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        // The timing is fixed here: the attack lasts 0.6 s and its blow lands 0.3 s in, with no
        // animation, stamina cost or per-weapon attack data as in Valheim.
        MarkAttack(0.6f);
        m_swingTarget = target;
        m_swingLandsAt = Time.time + 0.3f;
        return true;
    }

    private void LandSwing()
    {
        Character target = m_swingTarget;
        m_swingTarget = null;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 1.5f;
        // A creature's blow lands only on its enemies (a player's on anyone).
        if (target == null || target.IsDead() || IsDead() || (!IsPlayer() && !BaseAI.IsEnemy(this, target))
            || Vector3.Distance(target.transform.position, transform.position) > range + target.GetRadius() + 0.5f)
        {
            return;
        }
        HitData hit = new HitData();
        if (weapon != null)
        {
            hit.m_damage = weapon.GetDamage();
        }
        else
        {
            hit.m_damage.m_blunt = 2f;
        }
        hit.m_point = target.GetCenterPoint();
        Vector3 dir = target.transform.position - transform.position;
        dir.y = 0f;
        hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
        hit.m_attacker = GetZDOID();
        hit.m_hitType = IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        target.Damage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // Only a shield blocks here, taking off a fixed half of the damage, or all of it on a
        // parry; Valheim also blocks with a held weapon and scales the reduction by the item's
        // block power.
        if (m_leftItem == null || m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
        {
            return false;
        }
        bool parry = m_blockTimer < 0.25f;
        hit.m_damage.Modify(parry ? 0f : 0.5f);
        return true;
    }
}
