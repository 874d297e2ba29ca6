using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// The name in the target line: the villager is called by their own
    /// name, not the prefab's.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class VillagerHoverName
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // Only villagers get their own name; others keep the prefab name.
            VillagerBody body = VillagerBody.Of(__instance);
            if (body != null) __result = body.VillagerName;
        }
    }
}
