// Stand-in for Valheim: Inventory, a grid of item slots holding stacks, saved to a ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private const int Version = 106;

    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    private bool FindEmptySlot(out int x, out int y)
    {
        for (y = 0; y < m_height; y++)
        {
            for (x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return true;
                }
            }
        }
        x = -1;
        y = -1;
        return false;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    private int RoomFor(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (other != item && SameKind(other, item) && other.m_stack < max)
                {
                    room += max - other.m_stack;
                }
            }
        }
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        return RoomFor(item) >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        return CanAddItem(drop.m_itemData, stack <= 0 ? drop.m_itemData.m_stack : stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            // As the game does, a stack merged whole into others keeps its own count; only what is
            // left for a new slot is written back.
            int left = item.m_stack;
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (other != item && SameKind(other, item) && other.m_stack < max)
                {
                    int add = Mathf.Min(max - other.m_stack, left);
                    other.m_stack += add;
                    left -= add;
                }
            }
            if (left <= 0)
            {
                Changed();
                return true;
            }
            item.m_stack = left;
        }
        if (!FindEmptySlot(out int x, out int y))
        {
            Changed();
            return false;
        }
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        bool all = true;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, max);
            item.m_durability = item.GetMaxDurability();
            amount -= item.m_stack;
            if (!AddItem(item))
            {
                all = false;
                break;
            }
        }
        return all;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    public bool HaveItem(string name)
    {
        return CountItems(name) > 0;
    }

    // The mod raises it by reflection with two flags (as the game's takes them); the stand-in only notifies.
    private void Changed(bool first = true, bool second = false)
    {
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The stored version number is read and then ignored here, unlike the game, which uses it
        // to decide which fields to read.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null && name.Length > 0 ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            if (x >= 0 && y >= 0 && x < m_width && y < m_height && GetItemAt(x, y) == null)
            {
                item.m_gridPos = new Vector2i(x, y);
            }
            else if (FindEmptySlot(out int fx, out int fy))
            {
                item.m_gridPos = new Vector2i(fx, fy);
            }
            else
            {
                continue;
            }
            m_inventory.Add(item);
        }
        Changed();
    }
}
