// Stand-in for Valheim: DropTable, a weighted loot table rolled into item prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        return GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    }

    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return list;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            DropData d = Pick(pool);
            if (d.m_item != null)
            {
                int stack = UnityEngine.Random.Range(Mathf.Max(1, d.m_stackMin), Mathf.Max(1, d.m_stackMax) + 1);
                for (int n = 0; n < stack; n++)
                {
                    list.Add(d.m_item);
                }
            }
            if (m_oneOfEach)
            {
                pool.Remove(d);
            }
        }
        return list;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (GameObject go in GetDropList())
        {
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            // Each dropped unit becomes its own item with a stack of 1 in this stub, while the
            // game gives one item per rolled entry with its stack set to the rolled count.
            item.m_stack = 1;
            items.Add(item);
        }
        return items;
    }

    private static DropData Pick(List<DropData> pool)
    {
        float total = 0f;
        foreach (DropData d in pool)
        {
            total += Mathf.Max(0f, d.m_weight);
        }
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (DropData d in pool)
        {
            roll -= Mathf.Max(0f, d.m_weight);
            if (roll <= 0f)
            {
                return d;
            }
        }
        return pool[pool.Count - 1];
    }
}
