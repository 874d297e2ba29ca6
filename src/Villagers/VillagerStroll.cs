using System;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Food;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// A villager walks on their feet like a creature (MonsterAI
    /// nav), but inside the fence, the night is theirs (sleep), and
    /// far from home they walk back.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "RandomMovement")]
    internal static class VillagerStroll
    {
        // BaseAI.MoveTo (protected): walk, or run.
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool>
            MoveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo",
                    new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }), null, true);
        /// <summary>
        /// Seconds after the last work step during which the villager stands still before
        /// strolling.
        /// </summary>
        private const float WorkPause = 5f;

        /// <summary>The shared walk.</summary>
        public static void MoveToPoint(BaseAI ai, Vector3 point, float dist)
        {
            MoveTo(ai, Time.deltaTime, point, dist, false);
        }

        /// <summary>Same walk, run.</summary>
        public static void RunToPoint(BaseAI ai, Vector3 point, float dist)
        {
            MoveTo(ai, Time.deltaTime, point, dist, true);
        }

        /// <summary>
        /// Prefix returning false replaces the stock random walk; true leaves it in charge.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt, Vector3 centerPoint)
        {
            if (!(__instance is MonsterAI)) return true;       // ordinary creature: stock
            try { return Steer(__instance, dt, centerPoint); }
            catch (Exception e)
            {
                Fault.Log("VillagerStroll", e, __instance);
                return true;                                   // on failure: stock
            }
        }

        /// <summary>
        /// Branches run in priority order: threat, walk order, bed, talk, meal, armory, job, free
        /// time, cook wait, pause, evening fire, doors, night, stroll. Each sets Branch and returns
        /// on the first that acts.
        /// </summary>
        private static bool Steer(BaseAI __instance, float dt, Vector3 centerPoint)
        {
            VillagerBody body = VillagerBody.Of(__instance);
            if (body == null) return true;                     // ordinary creature: stock
            Character self = __instance.GetComponent<Character>();
            if (self == null) return true;
            // Alerted villagers keep the stock fight behaviour unless eating, not following and
            // soldier rules say stay calm.
            if (__instance.IsAlerted() && (body.Meal == null || !body.Meal.Active
                || body.Following
                || !SoldierRules.CalmWhileAlerted(__instance.GetTargetCreature() != null,
                    body.EnemyNear)))
            {
                self.SetWalk(false);
                body.Branch = "alerted";
                return true;                                   // a real threat: stock
            }

            // A walk order: first the door on the way to its stop, then the walk itself.
            if (body.Walk != null)
            {
                Vector3 wp = __instance.transform.position;
                Vector3 to = body.Walk.To;
                // Door steering is tried only while more than 1 unit from the stop and the order
                // has not timed out.
                if (VillageRules.DistanceXZ(wp.x, wp.z, to.x, to.z) >= 1f && !body.Walk.TimedOut
                    && (body.SteerIndoorWork(__instance, to)
                        || body.SteerThroughDoor(__instance, to, null, true)))
                {
                    body.Branch = "walk-door";
                    return false;
                }
                if (body.Walk.Steer(__instance)) { body.Branch = "walk"; return false; }
                // When a walk order finishes, the next queued one starts in the same tick.
                body.NextWalk();
                if (body.Walk != null) { body.Branch = "walk"; return false; }
            }

            if (body.Lying)
            {
                // Lying in the bed: no walk, no turn.
                self.SetMoveDir(Vector3.zero);
                body.Branch = "asleep";
                return false;
            }
            if (body.Talking && body.TalkingTo != null)
            {
                // Stop work, look at the person talking to him, nothing else.
                __instance.StopMoving();
                Vector3 dir = body.TalkingTo.transform.position - __instance.transform.position;
                dir.y = 0f;
                // A tiny offset gives no usable direction, so the look is left unchanged.
                if (dir.sqrMagnitude > 0.01f) self.SetLookDir(dir.normalized, 0.5f);
                body.Branch = "talking";
                return false;
            }
            if (body.Meal != null && body.Meal.Active
                && body.SteerIndoorWork(__instance, body.Meal.Target))
            {
                body.Meal.NoteWalk();
                body.Branch = "meal-door";
                return false;
            }
            if (body.Meal != null && body.Meal.Steer(__instance))
            {
                body.Branch = "meal";
                body.WorkedAt = Time.time;
                return false;                                  // eat
            }
            // Arming: the same way as the meal, the service after the meal.
            if (body.Outfit != null && body.Outfit.Active
                && body.SteerIndoorWork(__instance, body.Outfit.Target))
            {
                body.Branch = "armory-door";
                return false;
            }
            if (body.Outfit != null && body.Outfit.Steer(__instance))
            {
                body.Branch = "armory";
                body.WorkedAt = Time.time;
                return false;                                  // dress up: nothing else
            }
            // What he does at work, ahead of the walk.
            if (!body.NightForWork && !body.Striking && body.Job != null
                && body.Job.Active
                && body.SteerIndoorWork(__instance, body.Job.Target))
            {
                body.Branch = "job-door";
                return false;
            }
            if (!body.NightForWork && !body.Striking && body.Job != null && body.Job.Steer(__instance))
            {
                body.Branch = "job";
                body.WorkedAt = Time.time;
                return false;
            }
            // The free time after the work.
            if (!body.NightForWork && !body.Striking && body.Spare != null
                && body.Spare.Active
                && body.SteerIndoorWork(__instance, body.Spare.Target))
            {
                body.Branch = "spare-door";
                return false;
            }
            if (!body.NightForWork && !body.Striking && body.Spare != null
                && body.Spare.Steer(__instance))
            {
                body.Branch = "spare-tidy";
                body.WorkedAt = Time.time;
                return false;
            }
            // No free time: the cook waits by the pot he is watching.
            if (!body.NightForWork && !body.Striking
                && (body.Spare == null || !body.Spare.Active)
                && body.Job is CookJob cook && cook.Watching(out Vector3 watch))
            {
                if (body.SteerIndoorWork(__instance, watch))
                {
                    body.Branch = "cook-wait-door";
                    return false;
                }
                Vector3 at = body.transform.position;
                // Beyond 2.5 units the cook walks to within 2, so arriving does not flip straight
                // back to walking.
                if (VillageRules.DistanceXZ(at.x, at.z, watch.x, watch.z) > 2.5f)
                    MoveToPoint(__instance, watch, 2f);
                else
                {
                    __instance.StopMoving();
                    body.Humanoid.SetLookDir(watch - at, 0.5f);
                }
                body.Branch = "cook-wait";
                body.WorkedAt = Time.time;
                return false;
            }
            // The pause after the job; not at bed time, not while crossing.
            if (!body.BedTimeMine && !body.BedRest
                && (Time.time - body.WorkedAt < WorkPause
                    || (Time.time < body.WorkPendingUntil
                        && Time.time - body.WorkedAt < 12f))
                && !body.Crossing)
            {
                __instance.StopMoving();
                body.Branch = "work-pause";
                return false;                                    // just put down the work
            }

            // The lit hearth in the evening before the walk.
            if (body.EveningFire(__instance))
            {
                body.Branch = "evening-fire";
                return false;
            }

            // Through a door on his way.
            if (body.SteerThroughDoor(__instance, centerPoint, null, true))
            {
                body.Branch = "door";
                return false;
            }
            // Indoors the door away: through, then the village.
            if (body.SteerIndoorWork(__instance, centerPoint))
            {
                body.Branch = "leave-door";
                return false;
            }

            // Soldiers keep strolling at bed time; bed rest sends anyone to bed.
            bool sleep = (body.BedTimeMine && !body.IsSoldier) || body.BedRest;
            body.Branch = sleep ? "night" : "stroll";
            Vector3 pos = __instance.transform.position;
            float dist = VillageRules.DistanceXZ(pos.x, pos.z, centerPoint.x, centerPoint.z);
            if (sleep)
            {
                if (body.Lying)
                {
                    self.SetMoveDir(Vector3.zero);
                    body.Branch = "asleep";
                    return false;
                }
                if (dist > 0.7f)
                {
                    // Back to the bed: the mover first, else the plain walk.
                    if (body.Mover != null) body.Mover.Toward(__instance, centerPoint);
                    else { self.SetWalk(dist < VillagerMover.WalkUnder); MoveTo(__instance, dt, centerPoint, 0.4f, false); }
                }
                else
                {
                    self.SetMoveDir(Vector3.zero);
                    body.LieDown();
                }
                return false;
            }

            // Beyond twice the random move range the villager is led home instead of picking a
            // random stop.
            if (dist > __instance.m_randomMoveRange * 2f)
            {
                if (body.Mover != null) body.Mover.Toward(__instance, centerPoint); // walk home, mover-driven
                else { self.SetWalk(dist < VillagerMover.WalkUnder); MoveTo(__instance, dt, centerPoint, 0.4f, false); }
                body.Branch = "home";
                return false;
            }
            self.SetWalk(true);                                  // a stroll: walk, not run
            return true;                                         // the stock picks the stop
        }
    }
}
