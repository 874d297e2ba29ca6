/*
 * Finds consumable items that restore health, stamina or eitr, scores them with
 * FoodRules.MealValue, and lists them. All scans ObjectDB once and caches the prefab names sorted
 * by that score, highest first, while Cooked keeps only Cooking outputs that count as food.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;

namespace MELVINEX.Village.Food
{
    internal static class Foods
    {
        private static List<string> _all;

        public static bool IsFood(ItemDrop.ItemData i) => i != null
            && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (i.m_shared.m_food > 0 || i.m_shared.m_foodStamina > 0 || i.m_shared.m_foodEitr > 0);

        public static int Value(ItemDrop.ItemData i) =>
            FoodRules.MealValue(i.m_shared.m_food, i.m_shared.m_foodStamina, i.m_shared.m_foodEitr);

        public static ItemDrop.ItemData DataOf(string prefab)
        {
            var p = ObjectDB.instance?.GetItemPrefab(prefab);
            var item = p != null ? p.GetComponent<ItemDrop>() : null;
            return item == null ? null : item.m_itemData;
        }

        public static HashSet<string> Cooked =>
            new HashSet<string>(Cooking.Outputs.Where(o => IsFood(DataOf(o))));

        public static List<string> All
        {
            get
            {
                // A cached empty list is rebuilt on the next read, so reading All before ObjectDB
                // has loaded its items does not leave it empty for good.
                if (_all != null && _all.Count > 0) return _all;
                _all = new List<string>();
                if (ObjectDB.instance == null) return _all;
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var item = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (item != null && IsFood(item.m_itemData)) _all.Add(go.name);
                }
                // Distinct drops repeated prefab names before sorting by meal value, highest
                // first.
                _all = _all.Distinct().OrderByDescending(n => Value(DataOf(n))).ToList();
                return _all;
            }
        }
    }
}
