// Stand-in for Valheim: Smelter, which queues ore in its ZDO, burns fuel and turns ore into bars over time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        if (m_emptyOreSwitch != null)
        {
            m_emptyOreSwitch.m_onUse = OnEmpty;
            m_emptyOreSwitch.m_onHover = OnHoverEmptyOre;
        }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        WearNTear wnt = GetComponent<WearNTear>();
        if (wnt != null)
        {
            wnt.m_onDestroyed += OnDestroyed;
        }
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        SpawnProcessed();
        Vector3 at = transform.position + Vector3.up;
        for (int i = GetQueueSize() - 1; i >= 0; i--)
        {
            ItemConversion c = GetItemConversion(GetQueuedOre(i));
            if (c != null && c.m_from != null)
            {
                Drop(c.m_from, 1, at);
            }
        }
        if (m_fuelItem != null)
        {
            int fuel = Mathf.FloorToInt(GetFuel());
            if (fuel > 0)
            {
                Drop(m_fuelItem, fuel, at);
            }
        }
        m_nview.GetZDO().Set(ZDOVars.s_queued, 0);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
    }

    private static void Drop(ItemDrop prefab, int amount, Vector3 at)
    {
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_dropPrefab = prefab.gameObject;
        ItemDrop.DropItem(item, amount, at, Quaternion.identity);
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName)
            {
                return c;
            }
        }
        return null;
    }

    private bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    public int GetQueueSize()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);
    }

    private string GetQueuedOre(int i = 0)
    {
        return i < GetQueueSize() ? m_nview.GetZDO().GetString("item" + i, "") : "";
    }

    private void QueueOre(string name)
    {
        int n = GetQueueSize();
        m_nview.GetZDO().Set("item" + n, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, n + 1);
    }

    private void RemoveOneOre()
    {
        int n = GetQueueSize();
        for (int i = 0; i < n - 1; i++)
        {
            m_nview.GetZDO().Set("item" + i, m_nview.GetZDO().GetString("item" + (i + 1), ""));
        }
        if (n > 0)
        {
            m_nview.GetZDO().Set("item" + (n - 1), "");
            m_nview.GetZDO().Set(ZDOVars.s_queued, n - 1);
        }
    }

    public float GetFuel()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    }

    private void SetFuel(float fuel)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (item == null && inv != null)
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
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name))
        {
            user?.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        inv.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, true);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (m_fuelItem == null || inv == null || !inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
        {
            user?.Message(MessageHud.MessageType.Center, "$msg_donthaveany");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview.GetZDO().GetInt(ZDOVars.s_spawnAmount, 0) <= 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    private string OnHoverAddOre()
    {
        return m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add";
    }

    private string OnHoverAddFuel()
    {
        return m_name + " ($piece_smelter_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add";
    }

    private string OnHoverEmptyOre()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_empty";
    }

    /// <summary>
    /// Adding ore plays no effect in this stub and ignores sender and byPlayer, while Valheim's
    /// Smelter plays its ore-added effects.
    /// </summary>
    private void RPC_AddOre(long sender, string name, bool byPlayer)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name) || GetQueueSize() >= m_maxOre)
        {
            return;
        }
        QueueOre(name);
    }

    /// <summary>
    /// Adding fuel plays no effect here, while Valheim's Smelter plays its fuel-added effects.
    /// </summary>
    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1)
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
    }

    private void RPC_EmptyProcessed(long sender)
    {
        if (m_nview.IsOwner())
        {
            SpawnProcessed();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private double GetDeltaTime()
    {
        DateTime now = ZNet.instance.GetTime();
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now.Ticks);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, now.Ticks);
        return (now - new DateTime(last)).TotalSeconds;
    }

    /// <summary>
    /// Nothing visual changes while the smelter works in this stub, while Valheim's Smelter
    /// switches its working look and smoke on and off.
    /// </summary>
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        double acc = zdo.GetFloat("accTime", 0f) + GetDeltaTime();
        if (acc > 3600.0)
        {
            acc = 3600.0;
        }
        float fuelPerSecond = m_secPerProduct > 0f ? m_fuelPerProduct / m_secPerProduct : 0f;
        while (acc >= 1.0)
        {
            acc -= 1.0;
            string ore = GetQueuedOre();
            float fuel = GetFuel();
            if (ore.Length == 0 || (m_maxFuel > 0 && fuel <= 0f))
            {
                continue;
            }
            float bake = zdo.GetFloat("bakeTimer", 0f) + 1f;
            if (bake > m_secPerProduct)
            {
                zdo.Set("bakeTimer", 0f);
                RemoveOneOre();
                QueueProcessed(ore);
            }
            else
            {
                zdo.Set("bakeTimer", bake);
            }
            if (m_maxFuel > 0)
            {
                SetFuel(Mathf.Max(0f, fuel - fuelPerSecond));
            }
        }
        zdo.Set("accTime", (float)acc);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QueueProcessed(string ore)
    {
        if (!m_spawnStack)
        {
            Spawn(ore, 1);
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string waiting = zdo.GetString(ZDOVars.s_spawnOre, "");
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        if (waiting.Length > 0 && waiting != ore)
        {
            SpawnProcessed();
            amount = 0;
        }
        amount++;
        zdo.Set(ZDOVars.s_spawnOre, ore);
        zdo.Set(ZDOVars.s_spawnAmount, amount);
        ItemConversion c = GetItemConversion(ore);
        if (c != null && c.m_to != null && amount >= c.m_to.m_itemData.m_shared.m_maxStackSize)
        {
            SpawnProcessed();
        }
    }

    private void SpawnProcessed()
    {
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        if (amount > 0)
        {
            Spawn(zdo.GetString(ZDOVars.s_spawnOre, ""), amount);
        }
        zdo.Set(ZDOVars.s_spawnOre, "");
        zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    private void Spawn(string ore, int stack)
    {
        ItemConversion c = GetItemConversion(ore);
        if (c == null || c.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position;
        Drop(c.m_to, stack, at);
    }
}
