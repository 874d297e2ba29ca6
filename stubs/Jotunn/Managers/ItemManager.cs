// Stand-in for Jotunn (Managers): ItemManager, which registers a custom item with ObjectDB and ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;

        private readonly List<CustomItem> _items = new List<CustomItem>();

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null || _items.Contains(customItem))
            {
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
            // With no ObjectDB yet, this stub returns false and never retries, while Jotunn adds
            // its items once ObjectDB wakes.
            if (ObjectDB.instance == null)
            {
                System.Console.WriteLine("[Warning:Jotunn] No ObjectDB: item " + customItem.ItemPrefab.name + " is not registered with the game.");
                return false;
            }
            if (!ObjectDB.instance.m_items.Contains(customItem.ItemPrefab))
            {
                ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
                ObjectDB.instance.UpdateRegisters();
            }
            return true;
        }
    }
}
