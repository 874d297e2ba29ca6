/*
 * Registers a recruitment contract item cloned from the game's leather scraps once Jotunn reports
 * that vanilla prefabs are available. Hook subscribes Build, and Build unsubscribes itself before
 * doing anything, so the item is added once.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A recruitment contract. Using it on a village banner brings a new
    /// villager home.
    /// </summary>
    internal static class ContractItem
    {
        public const string Name = "MELVINEX_RecruitContract";
        public const string SharedName = "Recruitment contract";

        /// <summary>Registered from VillagePlugin.Awake.</summary>
        public static void Hook()
            => PrefabManager.OnVanillaPrefabsAvailable += Build;

        private static void Build()
        {
            // Removing the handler first keeps a later firing of the event from adding the item a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            // Cloned from leather scraps.
            var item = new CustomItem(Name, "LeatherScraps", new ItemConfig
            {
                Name        = SharedName,
                Description = "A sealed promise of a roof and a hearth. Use it on a Village Banner "
                            + "(hotbar key while looking at the banner) and a new villager comes to live there. "
                            + "Needs a free villager bed.",
                Weight      = 0.1f,
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 10;
            // With no trade value set, the item is worth nothing to traders.
            shared.m_value = 0;

            ItemManager.Instance.AddItem(item);
        }
    }
}
