// Stand-in for Valheim: Fireplace, a fire that burns fuel kept in its ZDO and shows its fire while burning.
using System;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || GetFuel() > 0f;
    }

    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_nview.IsOwner() && !m_infiniteFuel && ZNet.instance != null)
        {
            DateTime now = ZNet.instance.GetTime();
            long last = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now.Ticks);
            m_nview.GetZDO().Set(ZDOVars.s_startTime, now.Ticks);
            float burnt = (float)(now - new DateTime(last)).TotalSeconds / Mathf.Max(0.01f, m_secPerFuel);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - burnt));
        }
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(IsBurning());
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
            UpdateFireplace();
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (hold || m_fuelItem == null || inv == null || GetFuel() > m_maxFuel - 1f
            || !inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
        {
            return false;
        }
        inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Always false in this stub, unlike the game, where using the fuel item on the fire adds
        // fuel.
        return false;
    }

    public string GetHoverText()
    {
        string text = m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
