using System;
using HarmonyLib;
using UnityEngine;
using MELVINEX.Village.Village;

namespace MELVINEX.Village.Villagers
{
    // Whose target this is. The game picks one for every MonsterAI, a villager's
    // too, so without this he can wander off and fight whatever it finds. What the
    // game has just picked is looked at here and, where it is not his fight,
    // dropped or exchanged.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class VillagerTargets
    {
        /// Sends him at the nearest enemy near his leader, else near himself. One
        /// already in a fight is left as he is.
        public static bool Engage(VillagerBody body)
        {
            var ai = body.AI;
            // Only with a leader and no current target; a villager already fighting is left alone.
            if (ai == null || body.Leader == null || Target(ai) != null) return false;
            var e = body.FindEnemy(body.Leader.transform.position, 15)
                 ?? body.FindEnemy(body.transform.position, 10);
            if (e == null) return false;
            // Target set first, then the alert, so the AI wakes already aimed at the foe.
            Target(ai) = e; SetAlerted(ai, true);
            VillagePlugin.Debug("[helper] " + body.VillagerName + " goes for a " + e.m_name + ".");
            return true;
        }
        public const float Leash = 5f;

        static readonly AccessTools.FieldRef<MonsterAI, Character> Target
            = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        // The game's own SetAlerted, called through a delegate; if the method is
        // missing, the alert is simply left as it is.
        static readonly Action<MonsterAI, bool> SetAlertedCall
            = AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) })
                is System.Reflection.MethodInfo m ? AccessTools.MethodDelegate<Action<MonsterAI, bool>>(m) : null;

        /// <summary>
        /// Any failure inside the game's SetAlerted is swallowed, so a bad call never breaks the AI
        /// step.
        /// </summary>
        static void SetAlerted(MonsterAI ai, bool on) { if (SetAlertedCall != null) { try { SetAlertedCall(ai, on); } catch { } } }

        // How far from his master a following fighter can be drawn before he drops
        // the fight.
        public const float FollowLeash = 25f;

        // A villager's own fight: what the game has just picked for each one is
        // looked at and, if it wants a different quarrel, handed over.
        static void Postfix(MonsterAI __instance)
        {
            // A fault is logged and dropped, so the game's own UpdateTarget has already run and is
            // left as it was.
            try { Retarget(__instance); }
            catch (Exception e) { Fault.Log("VillagerTargets", e, __instance); }
        }

        static readonly System.Collections.Generic.Dictionary<int, float> NextScan
            = new System.Collections.Generic.Dictionary<int, float>();

        static readonly System.Collections.Generic.Dictionary<int, float> DropLogAt
            = new System.Collections.Generic.Dictionary<int, float>();

        /// Drops the fight at once: the target, the alert and the static target,
        /// all three.
        public static void StandDown(MonsterAI ai)
        {
            Clear(ai);
            // The static target is cleared apart from the alert, so he does not turn to a building
            // instead.
            TargetStatic(ai) = null;
        }
        static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic
            = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

        /// An animal we leave alone: tamed, led, being tamed, one the game runs
        /// as an animal, or one of the animal faction that is not hostile to us.
        internal static bool SparedAnimal(VillagerBody body, Character t)
        {
            // Players and other villagers are never spared by this test; their hostility is
            // weighed elsewhere.
            if (t == null || t.IsPlayer() || VillagerBody.Of(t) != null) return false;
            if (t.IsTamed() || Ranching.AnimalLead.IsLed(t) || Ranching.AnimalLead.BeingTamed(t)) return true;
            // Whatever runs on an AnimalAI is spared.
            var ai = t.GetBaseAI();
            if (ai is AnimalAI) return true;
            // Outside the animal faction it is a fight like any other. Inside it,
            // one the game does not run as a monster is spared, and one it does is
            // spared unless it is hostile to us.
            if (t.GetFaction() != Character.Faction.AnimalsVeg) return false;
            if (!(ai is MonsterAI)) return true;
            return !VillageDefense.IsHostile(t, body, Ranching.AnimalLead.IsLeading(body));
        }

        internal static bool DropAnimal(VillagerBody body, MonsterAI ai)
        {
            var t = ai != null ? Target(ai) : null;
            if (t == null || !SparedAnimal(body, t)) return false;
            Clear(ai);
            int id = body.GetInstanceID();
            float last;
            // Logged at most once in ten seconds for each villager, though the drop itself happens
            // every time.
            if (!DropLogAt.TryGetValue(id, out last) || Time.time - last >= 10f)
            {
                DropLogAt[id] = Time.time;
                VillagePlugin.Debug("[soldier] " + body.VillagerName + " leaves the " + t.m_name
                    + " alone (an animal not attacking us).");
            }
            return true;
        }

        static void Retarget(MonsterAI __instance)
        {
            var body = VillagerBody.Of(__instance);
            if (body == null) return;                       // not one of ours

            // One who does not fight takes no target and stays unalerted.
            var t = Target(__instance);
            if (!body.IsFighter)
            {
                // Cleared only when there is something to clear, so SetAlerted(false) is not
                // called each frame.
                if (t != null || __instance.IsAlerted()) Clear(__instance);
                return;
            }
            // A healer takes no target of his own; his alert is dropped too, unless
            // he is following or danger is about.
            if (body.SoldierRole == Core.SoldierRole.Healer)
            {
                // Only the target is dropped here; his alert stays while he follows or danger is
                // near.
                if (t != null) Target(__instance) = null;
                if (__instance.IsAlerted() && !body.Following && !body.EnemyNear
                    && !body.AlarmRinging) Clear(__instance);
                return;
            }

            if (t != null)
            {
                // An animal that is not attacking keeps him out of the fight -
                // re-checked each time the AI picks, since the game re-picks the
                // nearest enemy on its own schedule.
                if (DropAnimal(body, __instance)) return;
                // A fight that is none of his is dropped; one that is, he runs to.
                if (Ignore(body, t)) { Clear(__instance); return; }
                // Running, not walking, toward a fight he keeps.
                body.Humanoid?.SetWalk(false);
                return;
            }

            int me = __instance.GetInstanceID();
            float due;

            // Following his master: he may fight what draws near, but not so far
            // from his master that the leash is meaningless.
            if (body.Following)
            {
                if (body.Leader == null) return;

                if (body.IsSoldier)
                {
                    // One holding a formation slot is left to it.
                    if (SoldierFormation.SlotOf(body, out _) != null) return;
                    // Scans are spaced: 0.5 s for a following soldier, 1 s otherwise, keyed on the
                    // AI's instance id.
                    if (NextScan.TryGetValue(me, out due) && Time.time < due) return;
                    NextScan[me] = Time.time + 0.5f;

                    // The one who struck the player, else what has just struck him.
                    var aggressor = SoldierCombat.FoeOfPlayer(body.Leader)
                                  ?? SoldierCombat.Attacker(body.Humanoid);
                    if (aggressor != null && SparedAnimal(body, aggressor)) aggressor = null;

                    // The leash for a soldier is measured from the player, not from the guard
                    // point Ignore uses.
                    if (aggressor == null
                        || Vector3.Distance(aggressor.transform.position, body.Leader.transform.position) > FollowLeash)
                    {
                        if (__instance.IsAlerted()) Clear(__instance);
                        return;
                    }
                    Target(__instance) = aggressor;
                    SetAlerted(__instance, true);
                    return;
                }

                if (NextScan.TryGetValue(me, out due) && Time.time < due) return;
                NextScan[me] = Time.time + 1f;

                var foe = body.FindEnemy(body.Leader.transform.position, 15f)
                       ?? body.FindEnemy(body.transform.position, 10f);
                if (foe == null) { if (__instance.IsAlerted()) Clear(__instance); return; }
                Target(__instance) = foe;
                SetAlerted(__instance, true);
                return;
            }

            // At home: the nearest enemy on his village's ground, looked for once
            // a second.
            if (NextScan.TryGetValue(me, out due) && Time.time < due) return;
            NextScan[me] = Time.time + 1f;

            var village = MELVINEX.Village.Village.VillageBanner.ById(body.VillageId);
            if (village == null) return;
            Character best = null; float bestDist = float.MaxValue;
            foreach (var c in body.EnemiesNear(village.Position, village.Radius + Core.DefenseRules.ChaseMargin))
            {
                // Enemies searched within the village radius plus five, then each checked against
                // the chase rules.
                if (Ignore(body, c)) continue;
                float d = Vector3.Distance(c.transform.position, body.transform.position);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            if (best == null) { if (__instance.IsAlerted()) Clear(__instance); return; }
            Target(__instance) = best;
            body.Humanoid?.SetWalk(false);
            SetAlerted(__instance, true);
        }

        /// <summary>Not this one: a led or spared animal, one past a following
        /// fighter's leash, or one too far from his village to chase.</summary>
        static bool Ignore(VillagerBody body, Character t)
        {
            // Led, or being tamed - let it be.
            if (Ranching.AnimalLead.IsLed(t) || Ranching.AnimalLead.BeingTamed(t)) return true;
            // An animal he spares is no fight of his either.
            if (SparedAnimal(body, t)) return true;
            var pos = t.transform.position;
            // Following, he keeps his leash, measured from his guard point.
            if (body.Following)
                return body.Leader != null
                    && Vector3.Distance(pos, SoldierFormation.GuardPoint(body)) > FollowLeash;

            var v = Village.VillageBanner.ById(body.VillageId);
            if (v == null) return false;                     // no banner of his to measure from
            var ai = t.GetBaseAI();
            // Whether the enemy is after one of ours feeds into how far past the ground he may
            // chase it.
            bool ally = SoldierBrain.Ally(ai != null ? ai.GetTargetCreature() : null);
            return !Core.DefenseRules.ChaseAt(
                Core.VillageRules.DistanceXZ(pos.x, pos.z, v.Position.x, v.Position.z),
                v.Radius, ally);
        }

        /// <summary>Drops the current fight for good: clears the target and the alert,
        /// so the AI neither keeps it nor settles to walking over to it.</summary>
        static void Clear(MonsterAI ai)
        {
            Target(ai) = null;
            SetAlerted(ai, false);
        }

        internal static void Sweep(bool reset)
        {
            // Reset empties both tables; otherwise a scan time is dropped once past and a log time
            // after ten seconds.
            if (reset) { NextScan.Clear(); DropLogAt.Clear(); return; }
            StaticSweep.DropWhere(NextScan, (k, t) => Time.time >= t);
            StaticSweep.DropWhere(DropLogAt, (k, t) => Time.time - t >= 10f);
        }
    }

    // Marks the AI step of one of ours while it runs, and times it.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class VillagerAiScope
    {
        /// <summary>
        /// Per thread, so a flag left set by one thread's AI step never leaks into another.
        /// </summary>
        [ThreadStatic]
        public static bool InVillager;

        /// <summary>
        /// Runs first so the flag is in place before any other prefix on UpdateAI asks for it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(MonsterAI __instance, out long __state)
        {
            InVillager = VillagerBody.Of(__instance) != null;
            __state = InVillager ? Perf.Now : 0L;
        }

        /// <summary>
        /// A finalizer runs even when UpdateAI throws, so the flag is always cleared after the
        /// step.
        /// </summary>
        private static void Finalizer(long __state)
        {
            if (__state != 0L) Perf.Add("villager AI (every frame)", __state);
            InVillager = false;
        }
    }

    // During a villager's AI step no ground is closed to monsters: he is none.
    [HarmonyPatch(typeof(EffectArea), "IsPointCloseToNoMonsterArea")]
    internal static class VillagerNoMonsterClose
    {
        /// <summary>
        /// Returning false skips the game's check and hands back no area, so villagers walk into
        /// ground barred to monsters.
        /// </summary>
        private static bool Prefix(ref EffectArea __result)
        {
            if (!VillagerAiScope.InVillager) return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(EffectArea), "IsPointInsideNoMonsterArea")]
    internal static class VillagerNoMonsterInside
    {
        private static bool Prefix(ref EffectArea __result)
        {
            if (!VillagerAiScope.InVillager) return true;
            __result = null;
            return false;
        }
    }
}
