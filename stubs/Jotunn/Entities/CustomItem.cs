// Stand-in for Jotunn (Entities): an item cloned from a vanilla item and set up from an ItemConfig.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// Clones the base, applying only name, description and non-negative weight; Jotunn also builds
    /// a recipe from the config.
    /// </summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null)
            {
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null)
            {
                shared.m_name = itemConfig.Name;
            }
            if (itemConfig.Description != null)
            {
                shared.m_description = itemConfig.Description;
            }
            if (itemConfig.Weight >= 0f)
            {
                shared.m_weight = itemConfig.Weight;
            }
        }
    }
}
