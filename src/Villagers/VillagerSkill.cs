/*
 * Two kinds of patch. A postfix on Smelter.GetDeltaTime multiplies a positive delta by the speed
 * that Core.SkillRules.StationSpeed gives for the smelter's stored smelt value. Prefixes on four
 * Character skill methods serve non-player villagers from their body's skill table, keyed by the
 * skill type's name, and skip the stock code. Players and characters without a villager body go
 * through the stock methods.
 */
using System;
using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>One patch here: the smelter's speed.</summary>
    [HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
    internal static class SmelterSkill
    {
        /// <summary>The smelter's stored skill key (0..100).</summary>
        public const string Key = "txcv_smelt";

        private static void Postfix(Smelter __instance, ref double __result)
        {
            // A zero or negative delta is left as it is.
            if (__result <= 0) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Without a valid ZNetView the value counts as 0 and the delta stays unchanged.
            float smelt = nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(Key) : 0f;
            if (smelt > 0) __result *= Core.SkillRules.StationSpeed(smelt);
        }
    }

    /// <summary>
    /// The skill patches on a villager. The body's Skills table holds
    /// exactly the skills he has earned; GetSkillLevel for a villager is
    /// that table, the vanilla one for a player.
    /// </summary>
    internal static class VillagerSkillHooks
    {
        private static VillagerBody Of(Character c)
        {
            // Players never match, so their skills always stay stock.
            return c != null && !(c is Player) ? VillagerBody.Of(c) : null;
        }

        [HarmonyPatch(typeof(Character), "GetSkillLevel")]
        private static class Level
        {
            private static bool Prefix(Character __instance, Skills.SkillType __0, ref float __result)
            {
                VillagerBody b = Of(__instance);
                if (b == null) return true;
                // The skill type's enum name is the key in the body's table.
                __result = b.SkillLevel(__0.ToString());
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "GetSkillFactor")]
        private static class Factor
        {
            private static bool Prefix(Character __instance, Skills.SkillType __0, ref float __result)
            {
                VillagerBody b = Of(__instance);
                if (b == null) return true;
                // The level over 100, clamped: 35 gives 0.35, and anything at 100 or above gives
                // 1.
                __result = Mathf.Clamp01(b.SkillLevel(__0.ToString()) / 100f);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "GetRandomSkillFactor")]
        private static class RandomFactor
        {
            private static bool Prefix(Character __instance, Skills.SkillType __0, ref float __result)
            {
                VillagerBody b = Of(__instance);
                if (b == null) return true;
                // The level and a uniform random value in [0, 1] go to
                // Core.SkillRules.RandomFactor.
                __result = Core.SkillRules.RandomFactor(
                    b.SkillLevel(__0.ToString()), UnityEngine.Random.value);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RaiseSkill")]
        private static class Raise
        {
            private static bool Prefix(Character __instance, Skills.SkillType __0, float __1)
            {
                VillagerBody b = Of(__instance);
                if (b == null) return true;
                // SkillType.None is not recorded. Either way the stock raise is skipped for a
                // villager.
                if (__0 != Skills.SkillType.None) b.RaiseSkill(__0.ToString(), __1);
                return false;
            }
        }
    }
}
