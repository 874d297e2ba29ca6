using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Ranching
{
    /// <summary>
    /// Keepers leading animals: a led animal follows its keeper, waits, or walks to a spot, and crosses a gate
    /// the keeper went through. Tamed animals and animals being tamed are also kept inside their pen.
    /// </summary>
    internal static class AnimalLead
    {
        public const string KeyPenned = "txcv_penned";

        /// <summary>One led animal. GoTo sends it to a spot; GateOut/GateIn remember the outer and inner end of a gate
        /// crossed together with the keeper.</summary>
        public class Lead
        {
            public VillagerBody Keeper;
            public bool Following;
            public float Since;
            public Vector3? GoTo, GateOut, GateIn;
        }
        public static readonly Dictionary<Character, Lead> Led = new Dictionary<Character, Lead>();
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewOf = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly MethodInfo TameNow = AccessTools.Method(typeof(Tameable), "Tame", null, null);

        /// <summary>Animals a keeper is taming right now; they are no one's enemy while in here.</summary>
        public static readonly HashSet<Character> Taming = new HashSet<Character>();

        /// <summary>BeingTamed results, remembered for a second per character.</summary>
        private static readonly Dictionary<Character, KeyValuePair<float, bool>> TameSeen = new Dictionary<Character, KeyValuePair<float, bool>>();
        private static readonly MethodInfo DecreaseTime = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime", new[] { typeof(float) });
        private static readonly MethodInfo RemainingTime = AccessTools.Method(typeof(Tameable), "GetRemainingTime", null, null);

        /// <summary>Remember the gate the animal crosses with its keeper (outer and inner end), unless one is already set.</summary>
        public static void Through(Character c, Vector3 outside, Vector3 inside)
        {
            if (c != null && Led.TryGetValue(c, out Lead l) && !l.GateIn.HasValue)
            {
                l.GateOut = outside;
                l.GateIn = inside;
            }
        }

        /// <summary>Let go of a led animal inside its pen: it is marked as penned and kept there without fear.</summary>
        public static void ReleaseInPen(Character c)
        {
            if (c == null) { return; }
            Led.Remove(c);
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                nv.GetZDO().Set(KeyPenned, true);
            }
            Pens.Remove(c);
            Fearless(c.GetBaseAI() as MonsterAI, true);
        }

        public static void SendTo(Character c, Vector3 spot)
        {
            if (c != null && Led.TryGetValue(c, out Lead l))
            {
                l.GoTo = spot;
            }
        }

        public static bool IsLed(Character c)
        {
            return c != null && Led.ContainsKey(c);
        }

        public static bool IsTaming(Character c)
        {
            return c != null && Taming.Contains(c);
        }

        /// <summary>True for an animal in Taming, or a wild one whose taming counter has started but not finished.</summary>
        public static bool BeingTamed(Character c)
        {
            if (c == null) { return false; }
            if (Taming.Contains(c)) { return true; }
            if (c.IsPlayer() || c.IsTamed()) { return false; }
            float now = Time.time;
            // A result younger than one second is reused, because this runs for every animal on
            // every AI update and from the enemy check.
            if (TameSeen.TryGetValue(c, out KeyValuePair<float, bool> seen) && now - seen.Key < 1f)
            {
                return seen.Value;
            }

            bool taming = false;
            Tameable t = c.GetComponent<Tameable>();
            ZNetView nv = t != null ? c.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid() && t.m_tamingTime > 0f)
            {
                // With no value stored yet the full taming time is read back, which the check
                // below treats as not started.
                float left = nv.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, t.m_tamingTime);
                // The counter must have dropped by more than half a second below its full value
                // before it counts as started, so an untouched animal reading the default or a
                // freshly reset counter is not treated as being tamed.
                taming = left > 0f && left < t.m_tamingTime - 0.5f;
            }
            // Entries are never removed one by one, so the cache is wiped whole once it passes 300
            // characters; results are then read fresh.
            if (TameSeen.Count > 300) { TameSeen.Clear(); }
            TameSeen[c] = new KeyValuePair<float, bool>(now, taming);
            return taming;
        }

        /// <summary>Takes seconds off the taming counter of an untamed, fed, unalerted animal on the owning client.</summary>
        public static void Hasten(Character c, float seconds)
        {
            Tameable t = c == null ? null : c.GetComponent<Tameable>();
            ZNetView nv = c == null ? null : c.GetComponent<ZNetView>();
            if (t == null || nv == null || !nv.IsOwner() || seconds <= 0 || DecreaseTime == null || t.IsHungry() || c.IsTamed())
            {
                return;
            }
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.IsAlerted())
            {
                return;
            }

            // TimeLeft gives -1 when the remaining time cannot be read, and the check below then
            // leaves the counter untouched.
            float left = TimeLeft(c);
            if (left <= 0)
            {
                return;
            }
            // Clamped at zero, so a large step can finish the counter but never push it negative;
            // for example 3 seconds left minus 5 gives 0.
            nv.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left - seconds));
        }

        /// <summary>Time left on the taming counter (Tameable.GetRemainingTime), or -1 if unknown.</summary>
        public static float TimeLeft(Character c)
        {
            Tameable t = c == null ? null : c.GetComponent<Tameable>();
            if (t == null || RemainingTime == null)
            {
                return -1f;
            }
            try { return (float)RemainingTime.Invoke(t, null); }
            catch { return -1f; }
        }

        /// <summary>True while this body is the keeper of at least one led animal.</summary>
        public static bool IsLeading(VillagerBody b)
        {
            if (b == null || Led.Count == 0) { return false; }
            foreach (var kv in Led)
            {
                if (kv.Value.Keeper == b) { return true; }
            }
            return false;
        }

        public static void Wait(Character c, VillagerBody keeper)
        {
            if (c == null) { return; }
            c.GetComponent<ZNetView>()?.ClaimOwnership(); // the drive below only takes over on the owning client
            Led[c] = new Lead { Keeper = keeper, Following = false, Since = Time.time };
        }

        public static void Follow(Character c, VillagerBody keeper)
        {
            if (c == null) { return; }
            c.GetComponent<ZNetView>()?.ClaimOwnership();
            Led[c] = new Lead { Keeper = keeper, Following = true, Since = Time.time };
        }

        public static void Release(Character c)
        {
            if (c != null) { Led.Remove(c); }
        }

        /// <summary>Finish the taming through Tameable.Tame on the owning client; true if the animal is tamed afterwards.</summary>
        public static bool Tame(Character c)
        {
            // An animal that is already tamed counts as success; only a null character gives false
            // here.
            if (c == null || c.IsTamed()) { return c != null; }
            Tameable t = c.GetComponent<Tameable>();
            if (t == null || TameNow == null) { return false; }
            ZNetView nv = c.GetComponent<ZNetView>();
            // The counter lives on the owner's ZDO, so ownership is claimed before taming.
            if (nv != null && !nv.IsOwner()) { nv.ClaimOwnership(); }
            try { TameNow.Invoke(t, null); }
            catch (System.Exception ex)
            {
                VillagePlugin.Log.LogWarning("[keeper] taming a " + c.m_name + " failed: " + ex.GetBaseException().Message);
                return false;
            }
            return c.IsTamed();
        }

        /// <summary>Switches fire fear and fleeing off for a penned animal, remembering the original settings to put them back.</summary>
        internal static bool IsFearless(MonsterAI ai) { return ai != null && Fears.ContainsKey(ai); }
        internal static void Fearless(MonsterAI ai, bool on)
        {
            if (ai == null) { return; }
            if (on && !Fears.ContainsKey(ai))
            {
                if (Fears.Count > 400)
                {
                    // Only entries whose creature is gone are dropped, so a living animal keeps
                    // its saved fear settings.
                    foreach (MonsterAI stale in new List<MonsterAI>(Fears.Keys)) { if (stale == null) { Fears.Remove(stale); } } // creatures that died or despawned
                }
                // The original settings are saved before they are cleared, and only on the first
                // switch-on; a second call with on does nothing, so the saved values are never the
                // cleared ones.
                Fears[ai] = new Fear { Afraid = AfraidOfFire(ai), Avoid = AvoidFire(ai), Low = FleeLowHealth(ai), Hurt = FleeHurt(ai), NotAlerted = FleeNotAlerted(ai) };
                AfraidOfFire(ai) = false; AvoidFire(ai) = false; FleeLowHealth(ai) = 0f;
                FleeHurt(ai) = false; FleeNotAlerted(ai) = false;
            }
            else if (!on && Fears.TryGetValue(ai, out Fear f))
            {
                AfraidOfFire(ai) = f.Afraid; AvoidFire(ai) = f.Avoid; FleeLowHealth(ai) = f.Low;
                FleeHurt(ai) = f.Hurt; FleeNotAlerted(ai) = f.NotAlerted;
                Fears.Remove(ai);
            }
        }
        private static readonly AccessTools.FieldRef<BaseAI, bool> AfraidOfFire = AccessTools.FieldRefAccess<BaseAI, bool>("m_afraidOfFire");
        private static readonly AccessTools.FieldRef<BaseAI, bool> AvoidFire = AccessTools.FieldRefAccess<BaseAI, bool>("m_avoidFire");
        private static readonly AccessTools.FieldRef<MonsterAI, float> FleeLowHealth = AccessTools.FieldRefAccess<MonsterAI, float>("m_fleeIfLowHealth");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> FleeHurt = AccessTools.FieldRefAccess<MonsterAI, bool>("m_fleeIfHurtWhenTargetCantBeReached");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> FleeNotAlerted = AccessTools.FieldRefAccess<MonsterAI, bool>("m_fleeIfNotAlerted");
        private static readonly Dictionary<MonsterAI, Fear> Fears = new Dictionary<MonsterAI, Fear>();
        private class Fear { public bool Afraid, Avoid, Hurt, NotAlerted; public float Low; }

        private class Pen
        {
            public Pasture P;
            public float At;
            public float FreeUntil; // steering gave up; left alone until then
            public float SteerSince = -1f; // when the current steering began, -1 while not steering
        }
        private static readonly Dictionary<Character, Pen> Pens = new Dictionary<Character, Pen>();

        /// <summary>Keeps a penned animal inside its pen: the nearest closed pen of its kind is looked up every few seconds on
        /// the owning client, and an animal near the edge inside, or in front of an open gate outside, is steered to the middle.
        /// True while steering, so the game's own update is skipped.</summary>
        private static bool Penned(MonsterAI ai, Character c)
        {
            ZNetView nv = ViewOf(ai);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { return false; }
            // Being led out of the pen clears the mark and gives back the fear settings, so the
            // animal behaves as wild again outside.
            if (ai.GetFollowTarget() != null) // following someone: it has been led out of the pen
            {
                if (nv.GetZDO().GetBool(KeyPenned, false))
                {
                    nv.GetZDO().Set(KeyPenned, false);
                }
                Fearless(ai, false);
                return false;
            }

            if (ai.IsAlerted() || ai.GetTargetCreature() != null)
            {
                return false; // alert or targeting: left to the game's own AI
            }

            // The pen lookup runs at most once every 5 seconds per animal; between lookups the
            // cached pen is used.
            if (!Pens.TryGetValue(c, out Pen p) || Time.time - p.At > 5f)
            {
                // The cache is cleared as a whole once it passes 400 animals rather than pruned.
                if (Pens.Count > 400) { Pens.Clear(); }
                Pasture found = null;
                string prefab = Utils.GetPrefabName(c.gameObject);
                foreach (Pasture q in Pasture.All)
                {
                    if (q == null || !q.IsValid || q.Kind == null || !q.Kind.Counts(prefab)) { continue; }
                    if (Vector3.Distance(q.Position, c.transform.position) > 40f) { continue; }
                    Pasture.Shape s = q.Current;
                    if (s == null || !s.Closed) { continue; }
                    // Being inside a closed pen of its kind marks the animal as penned; the mark
                    // is only written when it is not set yet, so the ZDO is not rewritten on each
                    // lookup.
                    if (s.Contains(c.transform.position)) { found = q; if (nv.GetZDO().GetBool(KeyPenned, false)) { break; } nv.GetZDO().Set(KeyPenned, true); break; }
                    // An animal outside but within 8 m of a pen's centre keeps that pen as a
                    // fallback, and a pen that actually contains it still replaces it.
                    if (found == null && Vector3.Distance(s.Centre, c.transform.position) < 8f) { found = q; }
                }

                Fearless(ai, nv.GetZDO().GetBool(KeyPenned, false));
                Pen old = p;
                // The steering timer and the hands-off time carry over into the new entry, so a
                // lookup never resets the 20 second limit.
                p = Pens[c] = new Pen { P = found, At = Time.time, SteerSince = old != null ? old.SteerSince : -1f, FreeUntil = old?.FreeUntil ?? 0f };
            }

            if (p.P == null || !nv.GetZDO().GetBool(KeyPenned, false)) { return false; }

            Pasture.Shape sh = p.P.Current;
            if (sh == null || !sh.Closed) { return false; }
            Vector3 pos = c.transform.position;
            // Planar distance to the pen's centre; Contains stays the full check.
            float dist = VillageRules.DistanceXZ(pos.x, pos.z, sh.Centre.x, sh.Centre.z);
            bool inside = sh.Contains(pos);
            if (Time.time < p.FreeUntil) { return false; }
            bool steering = false;
            // Near the centre inside the pen it is pulled toward the middle.
            if (inside && dist < 3.5f)
            {
                VillagerStroll.MoveToPoint(ai, sh.Middle, 1f);
                steering = true;
            }
            else if (!inside && dist < 8f)
            {
                Door door = p.P.GetComponent<Door>();
                if (door != null && VillagerDoors.IsOpen(door))
                {
                    // in front of the opening: line up outside first, otherwise walk to the middle
                    VillagerStroll.MoveToPoint(ai, dist > 1.5f && Vector3.Dot(pos - sh.Centre, sh.Normal) < -0.5f ? sh.Outside : sh.Middle, 0.8f);
                    steering = true;
                }
            }
            if (!steering) { p.SteerSince = -1f; return false; }
            if (p.SteerSince < 0) { p.SteerSince = Time.time; }
            // After more than 20 seconds of steering the animal is left to the game's AI for 10
            // seconds, so it cannot get stuck being steered forever.
            if (Time.time - p.SteerSince > 20f) { p.FreeUntil = Time.time + 10f; p.SteerSince = -1f; return false; } // steered too long; leave it alone for a while
            return true;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Drive
        {
            /// <summary>
            /// Runs before other patches so a led or penned animal is taken over before anything
            /// else acts on this update.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                Character c = CharacterOf(__instance);
                if (c == null) { return true; }
                // With no led animals this short path skips the keeper lookups below.
                if (Led.Count == 0)
                {
                    if (c.IsTamed() || BeingTamed(c)) { if (Penned(__instance, c)) { __result = true; return false; } }

                    return true;
                }

                if (!Led.TryGetValue(c, out Lead l))
                {
                    if (c.IsTamed() || BeingTamed(c)) { if (Penned(__instance, c)) { __result = true; return false; } }

                    Character t = TargetOf(__instance);
                    // A wild animal that targets a keeper leading an animal drops its target and
                    // calms down, so animals near a lead are not set off by the keeper.
                    if (t != null && c.GetFaction() == Character.Faction.AnimalsVeg && !c.IsTamed() && IsLeading(VillagerBody.Of(t)))
                    {
                        TargetOf(__instance) = null;
                        if (__instance.IsAlerted()) { SetAlerted?.Invoke(__instance, new object[] { false }); }
                    }

                    return true;
                }

                VillagerBody keeper = l.Keeper;
                // A lead ends when the keeper is gone or dead, the animal has died, or 300 seconds
                // have passed since it began; the entry is removed here and the game's AI takes
                // over.
                if (keeper == null || keeper.Humanoid == null || keeper.Humanoid.IsDead() || c.IsDead() || Time.time - l.Since > 300f)
                {
                    Led.Remove(c);
                    return true; // back to the game's own AI
                }

                TargetOf(__instance) = null; // a led animal targets no one
                if (__instance.IsAlerted()) { SetAlerted?.Invoke(__instance, new object[] { false }); }
                // Returning false skips the game's UpdateAI, so its result is set here.
                __result = true;
                if (l.GoTo is Vector3 waitSpot)
                {
                    // The spot is compared on the flat plane only, so a difference in height does
                    // not stop the animal from counting as arrived.
                    Vector3 mine = new Vector3(c.transform.position.x, waitSpot.y, c.transform.position.z);
                    if (Vector3.Distance(mine, waitSpot) < 1f) { __instance.StopMoving(); return false; } // arrived at the spot
                    VillagerStroll.MoveToPoint(__instance, waitSpot, 0.8f);
                    return false;
                }

                if (!l.Following) { __instance.StopMoving(); return false; }

                // Crossing a gate with the keeper: once the keeper is past the outer end, the animal heads for a point
                // beyond the inner end (or first to the outer end if it is behind and off to the side), until it is well
                // clear on the other side.
                if (l.GateIn is Vector3 gateIn && l.GateOut is Vector3 gateOut)
                {
                    Vector3 axis = gateIn - gateOut;
                    axis.y = 0f;
                    float gateLen = axis.magnitude;
                    if (gateLen > 0.05f)
                    {
                        axis /= gateLen;
                        Vector3 cp = c.transform.position - gateOut;
                        Vector3 kp = keeper.transform.position - gateOut;
                        cp.y = 0f;
                        kp.y = 0f;
                        float cAlong = Vector3.Dot(cp, axis);
                        float kAlong = Vector3.Dot(kp, axis);
                        // Once more than 1.5 m past the inner end, the gate is forgotten and plain
                        // following resumes.
                        if (cAlong > gateLen + 1.5f) { l.GateOut = l.GateIn = null; } // through, and well clear on the other side
                        else if (kAlong > 0.2f)
                        {
                            Vector3 normal = cp - axis * cAlong;
                            float across = normal.magnitude;
                            // An animal more than 0.6 m behind the outer end and more than 0.7 m
                            // off the axis first lines up at the outer end; otherwise it aims 2 m
                            // beyond the inner end.
                            Vector3 point = (cAlong < -0.6f && across > 0.7f) ? gateOut : gateIn + axis * 2f;
                            if (Vector3.Distance(c.transform.position, point) > 4f) { VillagerStroll.RunToPoint(__instance, point, 0.5f); }
                            else { VillagerStroll.MoveToPoint(__instance, point, 0.5f); }

                            return false;
                        }
                    }
                }

                // The goal sits 1.8 m behind the keeper; the animal stops within 2.4 m and runs
                // when farther than 4 m.
                Vector3 goal = keeper.transform.position - keeper.transform.forward * 1.8f;
                float dist = Vector3.Distance(c.transform.position, keeper.transform.position);
                if (dist < 2.4f) { __instance.StopMoving(); return false; }
                if (dist > 4f) { VillagerStroll.RunToPoint(__instance, goal, 1.2f); }
                else { VillagerStroll.MoveToPoint(__instance, goal, 1.2f); }

                return false;
            }
        }

        /// <summary>Animals in Taming are no one's enemy, and villagers and animals being tamed are not enemies of each other.</summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        private static class CalmWhileTaming
        {
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                if (!__result || a == null || b == null) { return; }
                // The Taming lookups only run while the set has entries.
                if (Taming.Count > 0 && (Taming.Contains(a) || Taming.Contains(b))) { __result = false; return; }
                bool aVillager = VillagerBody.Of(a) != null;
                bool bVillager = VillagerBody.Of(b) != null;
                if ((aVillager && BeingTamed(b)) || (bVillager && BeingTamed(a))) { __result = false; }
            }
        }
    }
}
