// Stand-in for Valheim: Fermenter, a barrel whose ZDO holds what ferments and since when, tapped when ready.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public float m_tapDelay = 1.5f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    private bool m_exposed;
    private ItemConversion m_tapping;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating("UpdateVis", 0f, 2f);
    }

    private int GetContent()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_content, 0);
    }

    private ItemConversion GetConversion(int hash)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == hash)
            {
                return c;
            }
        }
        return null;
    }

    private double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        if (start == 0L || ZNet.instance == null)
        {
            return -1.0;
        }
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (m_nview == null || !m_nview.IsValid() || GetContent() == 0)
        {
            return Status.Empty;
        }
        if (m_exposed)
        {
            return Status.Exposed;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private void UpdateVis()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        Transform check = m_roofCheckPoint != null ? m_roofCheckPoint : transform;
        Cover.GetCoverForPoint(check.position, out float cover, out bool underRoof);
        m_exposed = !underRoof || cover < 0.7f;
        if (m_exposed && m_nview.IsOwner() && GetContent() != 0 && ZNet.instance != null)
        {
            m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        }
        Status status = GetStatus();
        if (m_fermentingObject != null)
        {
            m_fermentingObject.SetActive(status == Status.Fermenting || status == Status.Exposed);
        }
        if (m_readyObject != null)
        {
            m_readyObject.SetActive(status == Status.Ready);
        }
    }

    private void RPC_AddItem(long sender, int itemHash, bool byPlayer)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetConversion(itemHash) == null || ZNet.instance == null)
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_content, itemHash);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready)
        {
            return;
        }
        m_tapping = GetConversion(GetContent());
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        Invoke("DelayedTap", m_tapDelay);
    }

    private void DelayedTap()
    {
        ItemConversion c = m_tapping;
        m_tapping = null;
        if (c == null || c.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < c.m_producedItems; i++)
        {
            ItemDrop.ItemData item = c.m_to.m_itemData.Clone();
            item.m_dropPrefab = c.m_to.gameObject;
            ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (GetStatus() == Status.Ready)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        return GetStatus() == Status.Empty && UseItem(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv == null || GetStatus() != Status.Empty)
        {
            return false;
        }
        if (item == null)
        {
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
            {
                if (i.m_dropPrefab != null && GetConversion(i.m_dropPrefab.name.GetStableHashCode()) != null)
                {
                    item = i;
                    break;
                }
            }
        }
        if (item == null || item.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name.GetStableHashCode()) == null)
        {
            return false;
        }
        inv.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), true);
        return true;
    }

    public string GetHoverText()
    {
        // Shows the raw enum name of the status, unlike the game, which shows a localized status
        // text.
        string text = m_name + " (" + GetStatus() + ")";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
