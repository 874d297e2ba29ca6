// Stand-in for Valheim: CookingStation, slots in its ZDO that cook raw food into done (and burnt) food over time.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cooking state lives in the ZDO, where each slot keeps its item name and cooked seconds under the
/// same "slot" key plus a status. Only the owner advances slots once a second, turning raw food
/// into done food past its cook time and into the overcooked item past twice that. Valheim spawns
/// finished food at the station and shows the cooking item on its slot. This stub instead puts
/// finished food straight into the user's inventory and only shows or hides the slot object.
/// </summary>
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[0];
    public bool m_canOvercookItems = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        }
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_to != null
                && (c.m_from.gameObject.name == itemName || c.m_to.gameObject.name == itemName))
            {
                return c;
            }
        }
        return null;
    }

    private bool IsItemAllowed(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i, "") == "")
            {
                return i;
            }
        }
        return -1;
    }

    public float GetFuel()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    }

    private void SetFuel(float fuel)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public bool IsFireLit()
    {
        if (!m_requireFire)
        {
            return true;
        }
        if (m_fireCheckPoints == null || m_fireCheckPoints.Length == 0)
        {
            return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, m_fireCheckRadius) != null;
        }
        foreach (Transform t in m_fireCheckPoints)
        {
            if (t != null && EffectArea.IsPointInsideArea(t.position, EffectArea.Type.Burning, m_fireCheckRadius) == null)
            {
                return false;
            }
        }
        return true;
    }

    private double GetDeltaTime()
    {
        DateTime now = ZNet.instance.GetTime();
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now.Ticks);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, now.Ticks);
        return (now - new DateTime(last)).TotalSeconds;
    }

    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        float dt = (float)GetDeltaTime();
        bool burning = IsFireLit();
        if (m_useFuel)
        {
            float fuel = GetFuel();
            burning = burning && fuel > 0f;
            if (burning && CookingAny())
            {
                SetFuel(Mathf.Max(0f, fuel - dt / Mathf.Max(1, m_secPerFuel)));
            }
        }
        if (!burning)
        {
            return;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status);
            if (item == "" || (m_overCookedItem != null && item == m_overCookedItem.gameObject.name))
            {
                continue;
            }
            ItemConversion c = GetItemConversion(item);
            if (c == null)
            {
                continue;
            }
            time += dt;
            if (time > c.m_cookTime * 2f && m_canOvercookItems && m_overCookedItem != null)
            {
                SetSlot(i, m_overCookedItem.gameObject.name, time, Status.Burnt);
            }
            else if (time > c.m_cookTime && item == c.m_from.gameObject.name)
            {
                SetSlot(i, c.m_to.gameObject.name, time, Status.Done);
            }
            else
            {
                SetSlot(i, item, time, status);
            }
        }
    }

    private bool CookingAny()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i, "") != "")
            {
                return true;
            }
        }
        return false;
    }

    private void RPC_AddItem(long sender, string itemName, bool byPlayer)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName))
        {
            return;
        }
        int slot = GetFreeSlot();
        if (slot < 0)
        {
            return;
        }
        SetSlot(slot, itemName, 0f, Status.NotDone);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1)
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
    }

    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        if (slot < 0 || slot >= m_slots.Length || m_slots[slot] == null)
        {
            return;
        }
        m_slots[slot].gameObject.SetActive(item != "");
    }

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return AddFrom(user, item);
    }

    private bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (m_fuelItem == null || inv == null || !inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name) || GetFuel() > m_maxFuel - 1)
        {
            return false;
        }
        inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private bool AddFrom(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv == null)
        {
            return false;
        }
        if (item == null)
        {
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
            {
                if (i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name))
                {
                    item = i;
                    break;
                }
            }
        }
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name) || GetFreeSlot() < 0)
        {
            return false;
        }
        inv.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, true);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status);
            if (item == "" || status == Status.NotDone)
            {
                continue;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab != null && user.GetInventory() != null && user.GetInventory().AddItem(prefab, 1))
            {
                SetSlot(i, "", 0f, Status.NotDone);
                m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
                return true;
            }
        }
        return AddFrom(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return AddFrom(user, item);
    }

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
