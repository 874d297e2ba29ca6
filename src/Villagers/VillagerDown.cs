using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A villager lying beaten is left alone. Two guards:
    /// 1. Character.RPC_Damage ignores every hit on him.
    /// 2. BaseAI.IsEnemy answers no when either side is a downed villager.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class VillagerDownNoDamage
    {
        private static bool Prefix(Character __instance)
        {
            // A downed villager takes no damage at all; everyone else is handled normally.
            return !VillagerBody.DownedChars.Contains(__instance);
        }
    }

    // BaseAI.IsEnemy: a downed villager is nobody's enemy.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class VillagerDownNotEnemy
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // The count check avoids set lookups when nobody is down.
            if (__result && VillagerBody.DownedChars.Count > 0
                && (VillagerBody.DownedChars.Contains(a)
                    || VillagerBody.DownedChars.Contains(b)))
                __result = false;
        }
    }
}
