/*
 * Keeps track of the work the local player is doing right now. Harmony prefixes on the damage
 * methods of rocks, trees, logs and destructibles call Note with Mine or Chop when the blow
 * carries pickaxe or chop damage. Note keeps only the local player's own blows and stores the
 * kind, time and place in shared static fields. Now reports that kind for 45 seconds after the
 * last such blow. After that it reports Fish if the player holds a rod, and otherwise None.
 */
using UnityEngine;
using HarmonyLib;

namespace MELVINEX.Village.Villagers
{
    internal static class LeaderActivity
    {
        public static HelpActivity Last;
        /// <summary>
        /// Starting at -999 keeps Now's window closed until a blow is recorded: at Time.time 0, 0 -
        /// (-999) = 999, which is not under 45.
        /// </summary>
        public static float        LastAt = -999f;
        public static Vector3      LastPos;
        /// <summary>
        /// Length of the window in seconds, compared against Time.time differences.
        /// </summary>
        public  const float        Lasts = 45f;

        // Records the kind of work only when the hit was the local player's own blow.
        public static void Note(HitData hit, HelpActivity kind, Vector3 at)
        {
            if (hit == null || Player.m_localPlayer == null)
                return;
            var who = hit.GetAttacker();
            if (who == null || who != Player.m_localPlayer)
                return;
            Last = kind;
            LastAt = Time.time;
            LastPos = at;
        }

        public static HelpActivity Now(Player p)
        {
            if (!p)
                return HelpActivity.None;
            // Only the local player gets a recorded activity; anyone else goes straight to the rod
            // check. With a blow at 100 s, a query at 130 s gives 30 < 45 and returns Last, while
            // a query at 150 s gives 50 and falls through.
            if (p == Player.m_localPlayer && Time.time - LastAt < Lasts)
                return Last;
            var rod = p.GetCurrentWeapon();
            return rod != null && Fishing.FisherJob.IsRod(rod) ? HelpActivity.Fish : HelpActivity.None;
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static class Mine5
        {
            private static void Prefix(MineRock5 __instance, HitData hit)
            {
                // Blows with no pickaxe damage are ignored here.
                if (hit != null && hit.m_damage.m_pickaxe > 0f)
                    Note(hit, HelpActivity.Mine, __instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        private static class Mine1
        {
            private static void Prefix(MineRock __instance, HitData hit)
            {
                if (hit != null && hit.m_damage.m_pickaxe > 0f)
                    Note(hit, HelpActivity.Mine, __instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static class Tree
        {
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                if (hit != null && hit.m_damage.m_chop > 0f)
                    Note(hit, HelpActivity.Chop, __instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        private static class Log
        {
            private static void Prefix(TreeLog __instance, HitData hit)
            {
                if (hit != null && hit.m_damage.m_chop > 0f)
                    Note(hit, HelpActivity.Chop, __instance.transform.position);
            }
        }

        // Destructibles: a pickaxe blow to something that is not a tree counts as
        // mining, a chopping blow to something that is a tree counts as chopping.
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class Stub
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                if (hit == null)
                    return;
                // A pickaxe blow against something immune to pickaxe damage is not counted.
                var pick = hit.m_damage.m_pickaxe > 0f && __instance.m_damages.m_pickaxe != HitData.DamageModifier.Immune;
                // A pickaxe blow on a tree goes to the chop branch instead. It counts there only
                // if it also carries chop damage that the target does not resist with immunity.
                if (pick && Forestry.Trees.Of(__instance.gameObject) == null)
                    Note(hit, HelpActivity.Mine, __instance.transform.position);
                else if (hit.m_damage.m_chop > 0f && __instance.m_damages.m_chop != HitData.DamageModifier.Immune && Forestry.Trees.Of(__instance.gameObject) != null)
                    Note(hit, HelpActivity.Chop, __instance.transform.position);
            }
        }
    }
}
