// Stand-in for Valheim: Pickable, a crop or bush that drops its item when picked and may grow back.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public int m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;

    private ZNetView m_nview;
    private bool m_picked;
    private ZDOID m_pickedBy;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked, false));
        if (m_respawnTimeMinutes > 0)
        {
            InvokeRepeating("UpdateRespawn", UnityEngine.Random.Range(1f, 5f), 60f);
        }
    }

    private void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || ZNet.instance == null)
        {
            return;
        }
        long pickedAt = m_nview.GetZDO().GetLong("picked_time", 0L);
        if ((ZNet.instance.GetTime() - new DateTime(pickedAt)).TotalMinutes > m_respawnTimeMinutes)
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
        }
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked)
        {
            return;
        }
        m_pickedBy = Player.m_localPlayer.GetZDOID();
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = m_itemPrefab;
            // The stub drops the whole amount as one stack at a single point, while the game drops
            // the units one by one, each at its own slightly scattered spot.
            ItemDrop.DropItem(item, m_amount + bonus, at, Quaternion.identity);
        }
        if (m_extraDrops != null)
        {
            foreach (GameObject extra in m_extraDrops.GetDropList())
            {
                ItemDrop e = extra.GetComponent<ItemDrop>();
                if (e != null)
                {
                    ItemDrop.ItemData item = e.m_itemData.Clone();
                    item.m_dropPrefab = extra;
                    ItemDrop.DropItem(item, 1, at, Quaternion.identity);
                }
            }
        }
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null)
        {
            m_hideWhenPicked.SetActive(!picked);
        }
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance != null)
        {
            m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
        }
        if (picked && m_respawnTimeMinutes <= 0 && m_hideWhenPicked == null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public string GetHoverText()
    {
        if (m_picked)
        {
            return "";
        }
        string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        if (m_overrideName.Length > 0)
        {
            return m_overrideName;
        }
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }
}
