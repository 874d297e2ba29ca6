using System;
using System.Reflection;
using HarmonyLib;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A villager never sleeps the creature way: MonsterAI.UpdateSleep is
    /// skipped for him, and a body found in creature sleep is woken at once.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateSleep")]
    internal static class VillagerNoCreatureSleep
    {
        // MonsterAI.Wakeup, if the game has it.
        private static readonly Action<MonsterAI> Wake =
            AccessTools.Method(typeof(MonsterAI), "Wakeup") is MethodInfo m
                ? AccessTools.MethodDelegate<Action<MonsterAI>>(m) : null;

        /// <summary>
        /// Creature sleep is bypassed for villagers, since their night is driven by the bed logic
        /// in VillagerStroll.
        /// </summary>
        private static bool Prefix(MonsterAI __instance)
        {
            if (VillagerBody.Of(__instance) == null) return true;
            if (__instance.IsSleeping())
            {
                // Wakeup is optional and may fail; the flag is cleared in any case.
                try { Wake?.Invoke(__instance); } catch { }
                __instance.m_sleeping = false;
            }
            return false;
        }
    }
}
