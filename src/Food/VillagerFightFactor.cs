/*
 * Harmony prefix on Character.Damage that rescales a hit before it lands: first by the victim
 * villager's Nimble or Clumsy traits, then by the attacking villager's meal-level fight factor,
 * proxy scale and Brave trait.
 */
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Food
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class VillagerFightFactor
    {
        // Villager fighting ability: damage dealt by a villager scales with its meal level.
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;

            // Trait modifiers on damage TAKEN by the villager.
            VillagerBody me = __instance != null ? VillagerBody.Of(__instance) : null;
            if (me != null)
            {
                // Both traits stack by multiplication, so 0.85 × 1.15 = 0.9775 and a villager with
                // both still takes about 2% less.
                float take = (me.HasTrait("Nimble") ? 0.85f : 1f) * (me.HasTrait("Clumsy") ? 1.15f : 1f);
                if (Mathf.Abs(take - 1f) > 0.001f) hit.m_damage.Modify(take);
            }

            Character attacker = hit.GetAttacker();
            VillagerBody v = attacker != null ? VillagerBody.Of(attacker) : null;
            // Attackers that are not villagers, or villagers with no meal, leave the hit unscaled.
            if (v == null || v.Meal == null) return;
            float f = FoodRules.FightFactor(v.Meal.Level) * v.ProxyScale * (v.HasTrait("Brave") ? 1.1f : 1f);
            if (Mathf.Abs(f - 1f) > 0.001f) hit.m_damage.Modify(f);
        }
    }
}
