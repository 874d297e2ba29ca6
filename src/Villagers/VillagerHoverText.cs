using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// What the player sees in the target line: a villager shows its own
    /// hover text.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class VillagerHoverText
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // Only villagers have their hover text replaced; others keep the stock text.
            VillagerBody body = VillagerBody.Of(__instance);
            if (body != null) __result = body.GetHoverText();
        }
    }
}
