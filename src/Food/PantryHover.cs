/*
 * Appends pantry status to a container's hover text through a Harmony postfix, only for containers
 * that carry a valid Pantry.
 */
using HarmonyLib;
using MELVINEX.Village.Gui;
using UnityEngine;

namespace MELVINEX.Village.Food
{
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class PantryHover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var pantry = __instance.GetComponent<Pantry>();
            if (pantry == null || !pantry.IsValid) return;

            int allowed = pantry.Allowed.Count;
            // Warns in orange when no foods are allowed, when foods are allowed but BestMeal(null)
            // finds none in the chest, and when the village has no cook; Localize resolves the $
            // tokens.
            __result += Localization.instance.Localize("\n" + (allowed == 0
                    ? "<color=#ffb060>No foods allowed. $KEY_AltPlace + $KEY_Use to choose foods.</color>"
                    : allowed + " foods allowed")
                + " · [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Food list"
                + (allowed > 0 && pantry.BestMeal(null) == null
                    ? "\n<color=#ffb060>Villagers eat only from this chest. Put food here.</color>"
                    : "")
                + (pantry.Village != null && !pantry.Village.HasCook ? "\n<color=#ffb060>No cook in this village. Give a villager the Cook job to fill it.</color>" : ""));
        }
    }
}
