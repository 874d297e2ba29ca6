using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using MELVINEX.Village.Village;

namespace MELVINEX.Village.Villagers
{
    // Watches a hit land on anyone: notes it for the village's defence, and puts a
    // line in the log when it is one of ours - how much was lost, to what, and the
    // health after. At most one line every three seconds for each.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class VillagerHurtLog
    {
        // Swept for a villager gone since, not only when one arrives: the
        // keep keyed one to each instance id forever, and in one play only
        // 16 of 294 ids were still alive, every killed villager left behind.
        internal static void Sweep(bool reset)
        {
            if (reset) { Last.Clear(); return; }
            // Entries are dropped three seconds after their last line, once they no longer hold
            // back any log.
            StaticSweep.DropWhere(Last, (k, t) => Time.time - t >= 3f);
        }

        private static void Postfix(Character __instance, HitData hit)
        {
            // Kept in its own try so a fault in the defence note still lets the log line run.
            try { VillageDefense.NoteHit(__instance, hit); }
            catch (Exception e) { Fault.Log("VillagerHurtLog", e, __instance); }
            try { Note(__instance, hit); }
            catch (Exception e) { Fault.Log("VillagerHurtLog", e, __instance); }
        }

        private static readonly Dictionary<int, float> Last = new Dictionary<int, float>();

        private static void Note(Character __instance, HitData hit)
        {
            var body = VillagerBody.Of(__instance);
            if (body == null || hit == null) return;

            // A sleeper who is hurt wakes.
            if (body.Lying) body.WakeUp("hurt");

            int id = __instance.GetInstanceID();
            float last;
            // At most one line per villager in three seconds; the wake-up above still runs every
            // hit.
            if (Last.TryGetValue(id, out last) && Time.time - last < 3f) return;
            Last[id] = Time.time;

            var attacker = hit.GetAttacker();
            var p = __instance.transform.position;
            VillagePlugin.Log.LogInfo($"[hurt] {body.VillagerName} at ({p.x:0}, {p.z:0}) lost {hit.GetTotalDamage():0.0} to "
                + (attacker != null ? attacker.m_name : hit.m_hitType.ToString())
                + $"; health {__instance.GetHealth():0}.");
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class VillagerShelter
    {
        // A villager's own steps run before the game's AI; an enemy keeps its own
        // behaviour exactly.
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // On a fault the game's own UpdateAI runs, so a villager is never left without an AI
            // step.
            try { return Steer(__instance, dt, ref __result); }
            catch (Exception e) { Fault.Log("VillagerShelter", e, __instance); }
            return true;
        }

        private static bool Steer(MonsterAI __instance, float dt, ref bool __result)
        {
            var body = VillagerBody.Of(__instance);
            if (body == null) return true;                    // not one of ours

            // Runs for every villager, before any branch below can return.
            SoldierCombat.TankBlock(body, __instance);

            // Seated in a ship he stays sat - the game's own movement is what
            // the ship is doing, just as it would be for a player.
            if (body.Seat != null && body.Seat.Seated) { __result = true; return false; }

            // Downed: lying, or with no bed to go to, he stays put; otherwise he
            // walks, and the game's AI takes him on.
            if (body.Downed)
            {
                if (body.Lying || !body.HasBed)
                {
                    __instance.StopMoving();
                    __instance.SetFollowTarget(null);
                    body.Branch = "down";
                    __result = true; return false;
                }
                // Downed with a bed to reach, he walks there at a walking pace under the game's
                // AI.
                body.Humanoid?.SetWalk(true);
                return true;
            }

            // A sleeper with no threat near is left asleep.
            if (body.Lying && body.Threat == null)
            {
                body.Branch = "asleep";
                __result = true;                              // nothing moves him
                return false;                                 // and the vanilla AI does not rouse him either
            }
            // A threat wakes him.
            if (body.Lying) body.WakeUp("danger");

            // A helper's own steering goes first.
            if (!body.IsSoldier && body.Helper != null && body.Helper.Steer(__instance)) { __result = true; return false; }

            // A fighter lets a spared animal go before the soldier's steering has
            // its say.
            if (body.IsFighter) VillagerTargets.DropAnimal(body, __instance);
            // Left to the game when neither the helper nor the soldier steering took the step.
            if (SoldierBrain.Steer(body, __instance, dt)) { __result = true; return false; }

            // A fighter, or one with nothing to shelter from, is left to the game.
            if (body.IsFighter || (body.Threat == null && !body.Hiding)) return true;

            if (!body.Shelter(__instance, dt)) return true;

            // Sheltering from a threat, or hiding.
            body.Branch = body.Threat != null ? "shelter" : "hide";
            __result = true;
            return false;
        }
    }

    // Only a villager who fights is alerted; standing down is always allowed, and
    // an enemy is not touched.
    [HarmonyPatch(typeof(MonsterAI), "SetAlerted")]
    internal static class VillagerNoAlert
    {
        private static bool Prefix(MonsterAI __instance, bool alert)
        {
            // Only turning the alert on is filtered; turning it off always goes through.
            if (!alert) return true;                          // standing down stays possible
            try
            {
                var body = VillagerBody.Of(__instance);
                // Not one of ours, or a fighter, and the game's SetAlerted runs as usual.
                return body == null || body.IsFighter;
            }
            catch (Exception e) { Fault.Log("VillagerNoAlert", e, __instance); }
            return true;
        }
    }
}
