using System;
using HarmonyLib;

namespace MELVINEX.Village.Villagers
{
    /// <summary>Writes every pending villager list out before the world is saved.</summary>
    [HarmonyPatch(typeof(ZNet), "Save")]
    internal static class VillageFlushOnSave
    {
        /// <summary>
        /// Runs before the game's own save, so the lists written here land in the same save.
        /// </summary>
        static void Prefix()
        {
            // A failed flush is only logged, so the world save still goes ahead.
            try { VillageHome.FlushAll(); }
            catch (Exception e) { VillagePlugin.Log.LogWarning($"Flushing villager lists before the save failed. {e}"); }
        }
    }
}
