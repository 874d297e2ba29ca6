/*
 * Lets the local player's alternate use on a valid pantry open its food list instead of the chest;
 * every other interaction runs the game's own code.
 */
using HarmonyLib;
using MELVINEX.Village.Gui;
using UnityEngine;

namespace MELVINEX.Village.Food
{
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class PantryInteract
    {
        // Alt+E opens the food list; plain E keeps the normal container UI.
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!alt || hold) return true;
            var pantry = __instance.GetComponent<Pantry>();
            if (pantry == null || !pantry.IsValid || character != Player.m_localPlayer) return true;
            if (!MELVINEX.Village.Gui.Pages.Open(pantry.Village, "food", pantry)) PantryPanel.Open(pantry);
            __result = true;
            // Skipping the original Interact keeps the chest inventory from opening too.
            return false;
        }

    }
}
