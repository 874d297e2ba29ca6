// Stand-in for Valheim: Beehive, which makes honey over time into its ZDO level and gives it out on extract.
using System;
using UnityEngine;

public class Beehive : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateBees", 0f, 1f);
    }

    public int GetHoneyLevel()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
    }

    private void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        long last = zdo.GetLong("lastTime", now.Ticks);
        zdo.Set("lastTime", now.Ticks);
        // Honey accrues whenever the owner runs this, with no biome or cover check, unlike
        // Valheim's beehive, which stays idle in a wrong biome or under too much cover.
        float product = zdo.GetFloat("product", 0f) + (float)(now - new DateTime(last)).TotalSeconds;
        if (product > m_secPerUnit && m_secPerUnit > 0f)
        {
            int units = (int)(product / m_secPerUnit);
            zdo.Set(ZDOVars.s_level, Mathf.Clamp(GetHoneyLevel() + units, 0, m_maxHoney));
            product -= units * m_secPerUnit;
        }
        zdo.Set("product", product);
    }

    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_honeyItem == null)
        {
            return;
        }
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        ItemDrop.ItemData item = m_honeyItem.m_itemData.Clone();
        item.m_dropPrefab = m_honeyItem.gameObject;
        for (int i = 0; i < level; i++)
        {
            ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || GetHoneyLevel() <= 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string text = m_name + " ( " + GetHoneyLevel() + " / " + m_maxHoney + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
