using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Ranching;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    internal static class SoldierCombat
    {
        // Vanilla's own record of the left-hand item and of blocking — the
        // ones the parry tests read, so ours must be the same fields.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Character, bool> Blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        /// <summary>
        /// Where each shield-bearer's blocks have fallen, and what it has cost
        /// them — the times are what <see cref="CombatRules.Tired"/> reads.
        /// </summary>
        private static readonly Dictionary<Character, Shield> Shields =
            new Dictionary<Character, Shield>();
        /// <summary>
        /// object.MemberwiseClone, reached by reflection, to give a weapon
        /// its own copy of its shared data.
        /// </summary>
        private static readonly MethodInfo Memberwise =
            AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// One shield-bearer's state: when tracking began, when rest ends, how long a raised guard
        /// is held, and the times of recent blocks.
        /// </summary>
        private class Shield
        {
            public float Since;
            public float RestUntil;
            public float HoldUntil;
            public readonly List<float> Blocks = new List<float>();
        }

        /// <summary>
        /// Timings that suit the weapon, on a private copy.
        /// </summary>
        public static void Tune(ItemDrop.ItemData copy)
        {
            // Only melee weapons are tuned; others keep their timings.
            if (copy == null || copy.m_shared == null || !SoldierKit.IsMelee(copy)) return;
            // Spears, pikes and polearms are let alone.
            if (copy.m_shared.m_aiAttackRange > 3.5f) return;
            // The copy gets shared data of its own, so tuning it leaves every
            // other item of the kind alone.
            try
            {
                // If the copy cannot be made, the weapon is left untuned rather than changing data
                // shared by every item of its kind.
                copy.m_shared = (ItemDrop.ItemData.SharedData)
                    Memberwise.Invoke(copy.m_shared, null);
            }
            catch { return; }
            ItemDrop.ItemData.ItemType t = copy.m_shared.m_itemType;
            // Two-handed weapons, either hand, are tuned as clubs.
            bool club = t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            float interval, reach;
            CombatRules.Timing(copy.m_shared.m_skillType.ToString(), club, out interval, out reach);
            copy.m_shared.m_aiAttackInterval = interval;
            copy.m_shared.m_aiAttackRange = reach;
            // No minimum range, so a foe pressed right up against them can still be struck.
            copy.m_shared.m_aiAttackRangeMin = 0f;
            // Only swing at what is roughly in front of them.
            copy.m_shared.m_aiAttackMaxAngle = 30f;
        }

        /// <summary>
        /// Raises or lowers a tank's shield each tick: only for a standing fighting tank with a
        /// shield in the left hand, towards a close foe in front.
        /// </summary>
        public static void TankBlock(VillagerBody b, MonsterAI ai)
        {
            Humanoid h = b.Humanoid;
            if (h == null) return;
            bool want = false;
            if (b.IsSoldier && b.SoldierRole == SoldierRole.Tank && b.IsFighter && !b.Downed && !b.Lying &&
                LeftItem(h) != null && LeftItem(h).m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                Shield s;
                if (!Shields.TryGetValue(h, out s))
                {
                    // Entries of destroyed characters are dropped before
                    // the table grows further.
                    if (Shields.Count > 100)
                        foreach (Character gone in new List<Character>(Shields.Keys))
                            if (gone == null) Shields.Remove(gone);
                    Shields[h] = s = new Shield { Since = Time.time };
                }
                // Only blocks from the last six seconds count towards tiring.
                s.Blocks.RemoveAll(t => Time.time - t > CombatRules.BlockWindow);
                if (CombatRules.Tired(s.Blocks.Count))
                {
                    // Two seconds with their arm down: long enough to see,
                    // short enough not to matter; and what it cost them is gone.
                    s.RestUntil = Time.time + CombatRules.BlockRest;
                    s.Blocks.Clear();
                }
                Character foe = ai.GetTargetCreature();
                if (Time.time >= s.RestUntil && foe != null && !foe.IsDead() &&
                    !h.InAttack() && !h.IsStaggering())
                {
                    Vector3 to = foe.transform.position - h.transform.position;
                    to.y = 0;
                    bool near = to.magnitude < CombatRules.BlockNear && Vector3.Angle(h.transform.forward, to) < CombatRules.BlockFacing;
                    // A close foe swinging keeps the guard up for 0.8 seconds more, so it stays
                    // raised through the blow.
                    if (near && foe.InAttack()) s.HoldUntil = Time.time + CombatRules.BlockHold;
                    want = near && Time.time < s.HoldUntil;
                }
            }
            // Written only on a change, so the block timer is not reset while the shield stays up.
            if (Blocking(h) != want)
            {
                if (want) BlockTimer(h) = 0.3f; // start past the parry window
                Blocking(h) = want;
            }
        }

        /// <summary>
        /// The chance that a villager's block counts as a parry, rising with
        /// their Blocking skill.
        /// </summary>
        public static float ParryChance(float blocking) =>
            0.15f + 0.55f * Mathf.Clamp01(blocking / 100f);

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class CountBlocks
        {
            static void Prefix(Humanoid __instance)
            {
                // Only tanks tracked here whose shield is up get the skill-based parry roll.
                if (!Shields.ContainsKey(__instance) || !Blocking(__instance)) return;
                VillagerBody b = VillagerBody.Of(__instance);
                if (b == null) return;
                // A parry only when their Blocking skill wins the roll.
                bool parried = UnityEngine.Random.value < ParryChance(b.SkillLevel("Blocking"));
                // A timer of 0 falls inside the parry window; 0.3 is past it, giving a plain
                // block.
                BlockTimer(__instance) = parried ? 0f : 0.3f;
            }

            static void Postfix(Humanoid __instance, bool __result)
            {
                Shield s;
                // Only blocks that succeeded count towards tiring the tank.
                if (!__result || !Shields.TryGetValue(__instance, out s)) return;
                s.Blocks.Add(Time.time);
                VillagePlugin.Debug("[soldier] " + __instance.m_name + " blocked a hit with the shield.");
            }
        }

        // What the local player last hit, and when, by player id.
        private static readonly Dictionary<long, KeyValuePair<Character, float>> PlayerFoe =
            new Dictionary<long, KeyValuePair<Character, float>>();

        // Who last struck each villager, and when.
        private static readonly Dictionary<Character, KeyValuePair<Character, float>> HitBy =
            new Dictionary<Character, KeyValuePair<Character, float>>();

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class PlayerHits
        {
            static void Postfix(Character __instance, HitData hit)
            {
                // Only hits on hostile creatures are recorded: not players, villagers or tame
                // animals.
                if (hit == null || __instance == null || __instance.IsPlayer() ||
                    VillagerBody.Of(__instance) != null || __instance.IsTamed()) return;
                Player p = hit.GetAttacker() as Player;
                if (p == null || p != Player.m_localPlayer) return;
                // Cleared wholesale when it grows past 50, so stale entries cannot pile up.
                if (PlayerFoe.Count > 50) PlayerFoe.Clear();
                PlayerFoe[p.GetPlayerID()] = new KeyValuePair<Character, float>(__instance, Time.time);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class HitBack
        {
            // Only hostile creatures are remembered: never players,
            // villagers or tame animals.
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || VillagerBody.Of(__instance) == null) return;
                Character from = hit.GetAttacker();
                if (from == null || from.IsPlayer() || VillagerBody.Of(from) != null || from.IsTamed()) return;
                // Cleared wholesale past 200 entries so dead or unloaded characters do not pile
                // up.
                if (HitBy.Count > 200) HitBy.Clear();
                HitBy[__instance] = new KeyValuePair<Character, float>(from, Time.time);
            }
        }

        public static Character FoeOfPlayer(Player p)
        {
            KeyValuePair<Character, float> hit;
            if (p == null || !PlayerFoe.TryGetValue(p.GetPlayerID(), out hit) ||
                hit.Key == null || hit.Key.IsDead() || AnimalLead.BeingTamed(hit.Key)) return null;
            // A player's foe is followed for 12 seconds after their last hit.
            return Time.time - hit.Value < 12f ? hit.Key : null;
        }

        public static Character Attacker(Character me)
        {
            KeyValuePair<Character, float> hit;
            if (me == null || !HitBy.TryGetValue(me, out hit) ||
                hit.Key == null || hit.Key.IsDead() || AnimalLead.BeingTamed(hit.Key)) return null;
            // A villager strikes back only within six seconds of being hit.
            return Time.time - hit.Value < 6f ? hit.Key : null;
        }

        /// <summary>
        /// True for foes melee cannot get at: swimming, in water, flying, or more than 2.5 metres
        /// above the ground.
        /// </summary>
        public static bool OutOfReach(Character c)
        {
            if (c == null) return true;
            if (c.IsSwimming() || c.InWater()) return true;
            if (c.IsFlying()) return true;
            float ground = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(c.transform.position)
                : c.transform.position.y;
            return c.transform.position.y - ground > 2.5f;
        }

        /// <summary>
        /// Who to hit: the leader's foe, then whoever struck them, then the
        /// best-scoring enemy near, weighed by how many of the squad's
        /// fighters are on it already and by whom it is going for.
        /// </summary>
        public static Character Pick(VillagerBody b, Vector3 around, float reach,
            List<VillagerBody> squad)
        {
            bool melee = b.SoldierRole != SoldierRole.Ranger;
            Character led = FoeOfPlayer(b.Leader);
            // What the village keeps as a herd is defended, not rounded up.
            if (led != null && VillagerTargets.SparedAnimal(b, led)) led = null;
            // The leader's foe is taken when it lies within the search reach plus five metres of
            // the centre.
            if (led != null && Vector3.Distance(led.transform.position, around) < reach + 5f
                && (!melee || !OutOfReach(led)))
                return led;
            // Then whoever last struck them.
            Character back = Attacker(b.Humanoid);
            if (back != null && VillagerTargets.SparedAnimal(b, back)) back = null;
            if (back != null && Vector3.Distance(back.transform.position, b.transform.position) < 12f
                && (!melee || !OutOfReach(back)))
                return back;

            // What the rest of the squad is on: fighters are counted, and the
            // first tank's target is noted.
            Character tankTarget = null;
            Dictionary<Character, int> claims = new Dictionary<Character, int>();
            if (squad != null)
            {
                foreach (VillagerBody o in squad)
                {
                    if (o == null || o == b || o.AI == null) continue;
                    Character t = o.AI.GetTargetCreature();
                    if (t == null) continue;
                    // Only melee fighters count as claims; rangers and healers on a foe do not
                    // crowd it.
                    if (o.SoldierRole != SoldierRole.Ranger && o.SoldierRole != SoldierRole.Healer)
                    {
                        int n;
                        claims[t] = (claims.TryGetValue(t, out n) ? n : 0) + 1;
                    }
                    if (o.SoldierRole == SoldierRole.Tank && tankTarget == null) tankTarget = t;
                }
            }

            Character pick = null;
            float best = float.MaxValue;
            // Lowest score wins; ties keep the first one found.
            foreach (Character c in b.EnemiesNear(around, reach))
            {
                if (melee && OutOfReach(c)) continue;
                Character aim = c.GetBaseAI() != null ? c.GetBaseAI().GetTargetCreature() : null;
                VillagerBody aimed = aim != null ? VillagerBody.Of(aim) : null;
                // Going for a player, or for someone who cannot hold it off.
                bool onWeak = aim != null && (aim.IsPlayer() || aimed != null &&
                    (aimed.SoldierRole == SoldierRole.Ranger || aimed.SoldierRole == SoldierRole.Healer || !aimed.IsSoldier));
                int count;
                float score = CombatRules.Score(Vector3.Distance(c.transform.position, around),
                    claims.TryGetValue(c, out count) ? count : 0, onWeak, melee, c == tankTarget,
                    c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()));
                if (score < best)
                {
                    best = score;
                    pick = c;
                }
            }
            return pick;
        }

        /// <summary>
        /// A ranger steps back from a foe that is on top of them, for two
        /// seconds at a time, drifting towards their slot when they have one.
        /// </summary>
        public static bool RangerBackOff(VillagerBody b, MonsterAI ai, Vector3? slot)
        {
            Character foe = ai.GetTargetCreature();
            if (foe == null || foe.IsDead()) return false;
            Vector3 here = b.transform.position;
            Vector3 away = here - foe.transform.position;
            away.y = 0;
            Character aim = foe.GetBaseAI() != null ? foe.GetBaseAI().GetTargetCreature() : null;
            // Only when the foe is within five metres and going for this ranger itself.
            if (away.magnitude >= SoldierRules.RangerKeepAway || aim != b.Humanoid) return false;

            Back step;
            if (!Backing.TryGetValue(b, out step))
            {
                if (Backing.Count > 100)
                    foreach (VillagerBody gone in new List<VillagerBody>(Backing.Keys))
                        if (gone == null) Backing.Remove(gone);
                Backing[b] = step = new Back();
            }
            // A new two-second step starts only after three seconds of rest since the last ended,
            // so a step runs from 0 to 2 seconds and the next may start at 5.
            if (Time.time >= step.Until + 3f) step.Since = Time.time;
            step.Until = step.Since + CombatRules.BackOffFor;
            if (Time.time > step.Until) return false;

            Vector3 dir = away.normalized;
            if (slot.HasValue)
            {
                Vector3 toSlot = slot.Value - here;
                toSlot.y = 0;
                // The slot pull is weighted 0.6 against 1 for fleeing, so getting away stays the
                // main direction.
                if (toSlot.magnitude > 1f) dir = (dir + toSlot.normalized * 0.6f).normalized;
            }
            // No step back when the way two metres behind is blocked.
            if (MELVINEX.Village.Jobs.TenderJob.Blocked(here, here + dir * 2f)) return false;
            b.Humanoid.SetWalk(false);
            ai.MoveTowards(dir, true);
            b.Branch = "keep-away";
            return true;
        }

        // When each ranger began its current step back, and until when it lasts.
        private class Back { public float Since = -100f, Until = -100f; }
        private static readonly Dictionary<VillagerBody, Back> Backing = new Dictionary<VillagerBody, Back>();
    }
}
