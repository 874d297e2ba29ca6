using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Village;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using UnityEngine;
using static MELVINEX.Village.Village.VillageBanner;

namespace MELVINEX.Village.Village
{
    // The alarm and its defence: raises and clears a village's alarm and decides who
    // counts as an enemy.
    internal static class VillageDefense
    {
        /// <summary>
        /// Keyed by banner Id; holds the time an enemy was last seen, used for the all-clear delay.
        /// </summary>
        private static readonly Dictionary<string, float> LastEnemy = new Dictionary<string, float>();
        /// <summary>
        /// Time each banner's alarm was switched off by hand, which blocks a new raid alarm for 60
        /// seconds.
        /// </summary>
        private static readonly Dictionary<string, float> StoppedByHand = new Dictionary<string, float>();
        /// <summary>
        /// Keyed by the creature; the defaults of -1000 make a new entry look as if no blow
        /// happened recently.
        /// </summary>
        private static readonly Dictionary<Character, Fight> Blows = new Dictionary<Character, Fight>();

        private class Fight
        {
            public DefenseRules.FirstStrike First;
            public float LastBlow = -1000f;
            public float ItHitUsAt = -1000f;
        }

        // The alarm clears on its own once the area has stayed clear this long. Long enough that a creature walking in and out of view does not ring it off.
        public const float AllClearAfter = 30f;

        /// <summary>
        /// Set only while SetByHand runs, so an alarm raised by hand does not change mood or add a
        /// saga entry.
        /// </summary>
        private static bool _byHand;

        public static void SetByHand(VillageBanner b, bool on)
        {
            if (!on) StoppedByHand[b.Id] = Time.time;
            _byHand = true;
            // The finally block clears the flag even if SetAlarm throws.
            try { SetAlarm(b, on); } finally { _byHand = false; }
        }

        public static void SetAlarm(VillageBanner b, bool on, bool raid = false)
        {
            // Setting the same state again does nothing, so no duplicate notice or saga entry is
            // produced.
            if (b.Zdo == null || b.Alarm == on) return;
            b.Zdo.Set("txcv_alarm", on);
            // The raid flag is only stored as true while the alarm is on; turning the alarm off
            // always clears it.
            b.Zdo.Set("txcv_raid", on && raid);
            // Resets the quiet timer so a newly raised alarm gets the full AllClearAfter delay
            // before clearing.
            LastEnemy[b.Id] = Time.time;

            // The note says which alarm it was and what it means.
            string msg = !on
                ? "All clear in " + b.VillageName + ". Back to work."
                : raid
                    ? "Raid on " + b.VillageName + "! The alarm bell rings. Soldiers to arms, everyone else inside!"
                    : "The alarm bell rings in " + b.VillageName + "! The armed take up arms, everyone else runs home!";
            // Only a raid alarm uses the important notice.
            if (on && raid) VillageNet.NoticeImportant(msg, b.Position);
            else VillageNet.Notice(msg, b.Position);
            VillagePlugin.Log.LogInfo("[defense] " + b.VillageName + ": " +
                (on ? (raid ? "raid alarm" : "alarm") : "all clear") + ".");

            // A mood failure is logged and does not stop the saga entry below.
            if (on && !_byHand) try { VillageMood.OnRaid(b); } catch (System.Exception e) { VillagePlugin.Log.LogWarning("[mood] raid: " + e.Message); }
            if (on && !_byHand) VillageSaga.Add(b, "raid", raid ? "A raid on " + b.VillageName + "." : "Monsters came to " + b.VillageName + "; the bell rang.");
        }

        public static void Tick(VillageBanner b)
        {
            // The sweep of the area keeps a raid alarm ringing; the count near the banner rings it.
            int inside = EnemiesIn(b);
            int hostile = inside > 0 ? EnemiesNear(b) : 0;
            bool ev = EventAt(b);

            // Only a quiet banner can ring; a raid alarm clears on its own once the
            // area has stayed clear.
            if (!b.Alarm)
            {
                // An alarm the player switched off stays off for a while, even for a raid.
                if (StoppedByHand.TryGetValue(b.Id, out float stopped) && Time.time - stopped < 60f) return;
                if (DefenseRules.IsRaid(ev, hostile)) SetAlarm(b, true, true);
                return;
            }
            // An alarm that is not a raid never clears here; only a raid alarm times out.
            if (!b.Raid) return;
            if (inside > 0) { LastEnemy[b.Id] = Time.time; return; }
            // With no record yet, the clock starts now rather than clearing at once.
            if (!LastEnemy.TryGetValue(b.Id, out float t)) LastEnemy[b.Id] = t = Time.time;
            if (Time.time - t >= AllClearAfter) SetAlarm(b, false);
        }

        // Is the world's current event happening right here? The game already chooses
        // events and where they happen.
        public static bool EventAt(VillageBanner b)
        {
            RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            if (ev == null) return false;
            Vector3 p = ev.m_pos;
            // Distance is measured on the ground plane only, so height does not matter.
            return DefenseRules.EventAtVillage(VillageRules.DistanceXZ(p.x, p.z, b.Position.x, b.Position.z), b.Radius);
        }

        public static bool AnyEnemyIn(VillageBanner b) => EnemiesIn(b) > 0;

        // Anything hostile within 25 m of the banner.
        public static int EnemiesNear(VillageBanner b)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                Vector3 cp = c.transform.position;
                if (VillageRules.DistanceXZ(cp.x, cp.z, b.Position.x, b.Position.z) > 25f) continue;
                if (IsMonster(c)) n++;
            }
            return n;
        }

        private static bool IsMonster(Character c)
        {
            return IsHostile(c);
        }

        // Is this character hostile as far as a villager should be concerned?
        // With a viewer the question is "would this man fight it?"; without one it is
        // "is this an enemy?", for the alarm.
        public static bool IsHostile(Character c, VillagerBody viewer = null, bool leading = false)
        {
            if (c == null) return false;
            Humanoid self = viewer != null ? viewer.Humanoid : null;

            // Never us, and never anyone on our side.
            bool never = (self != null && c == self)
                      || c.IsDead() || c.IsPlayer() || c.IsTamed()
                      || VillagerBody.Of(c) != null || AnimalLead.IsLed(c)
                      || AnimalLead.BeingTamed(c);
            if (never) return false;

            Character.Faction faction = c.GetFaction();

            // With a viewer the game's own enemy test decides. For the alarm, players,
            // Dvergr and training dummies never count; anything else counts if it can
            // attack.
            bool enemy;
            if (self != null)
            {
                enemy = BaseAI.IsEnemy(self, c);
            }
            else
            {
                switch (faction)
                {
                    case Character.Faction.Players:
                    case Character.Faction.Dverger:
                    case Character.Faction.TrainingDummy:
                        enemy = false; break;
                    default:
                        enemy = VillagerIgnoreHarmlessAnimals.CanAttack(c);
                        break;
                }
            }
            bool isAnimal = faction == Character.Faction.AnimalsVeg;
            bool attacking = false;

            // An animal counts only while it is actually attacking, and never while it
            // is being led.
            if (enemy && isAnimal && !leading)
            {
                // Whether it is inside the village area; a following villager always is.
                bool inArea;
                // With no village found, inArea is false.
                if (viewer != null && viewer.Following) inArea = true;
                else
                {
                    VillageBanner v = viewer != null ? ById(viewer.VillageId) : FindAt(c.transform.position);
                    Vector3 p = c.transform.position;
                    inArea = v != null && VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z) <= v.Radius;
                }
                // CanAttack is checked again because with a viewer the enemy result came from
                // BaseAI.IsEnemy instead.
                attacking = VillagerIgnoreHarmlessAnimals.CanAttack(c) && AnimalAttacking(c, inArea);
            }
            return DefenseRules.Hostile(never, enemy, isAnimal, attacking);
        }

        // Is this animal actually attacking, rather than wearing a stale aggravated
        // flag or merely being close by? Judged from the blows recorded by NoteHit.
        public static bool AnimalAttacking(Character c, bool inArea)
        {
            if (c == null) return false;
            // An animal at a pasture, on a lead or being tamed is the player's own.
            bool penned = ByPasture(c)
                       || AnimalLead.IsLed(c) || AnimalLead.BeingTamed(c);
            Fight f;
            Blows.TryGetValue(c, out f);
            float now = Time.time;
            // Blows exchanged within the last 20 seconds.
            bool attacking = f != null && now - f.LastBlow < 20f;
            // It has hit one of ours within the last 20 seconds.
            bool fighting = f != null && now - f.ItHitUsAt < 20f;
            // A recent exchange of blows only counts as attacking when our side struck first.
            return DefenseRules.AnimalThreat(c.IsTamed(), penned, inArea, fighting, attacking && f.First == DefenseRules.FirstStrike.Us);
        }

        // Records a blow between an untamed animal and one of ours, in either
        // direction, and which side struck first.
        public static void NoteHit(Character victim, HitData hit)
        {
            if (victim == null || hit == null) return;
            Character attacker = hit.GetAttacker();
            // A self-inflicted hit is never recorded.
            if (attacker == null || attacker == victim) return;
            bool victimIsUs = victim.IsPlayer() || VillagerBody.Of(victim) != null;
            Character creature;
            bool itStruck;
            // An untamed animal hitting one of ours, or one of ours hitting an untamed
            // animal; anything else is ignored.
            if (victimIsUs && !attacker.IsTamed() && attacker.GetFaction() == Character.Faction.AnimalsVeg)
            {
                creature = attacker; itStruck = false;
            }
            else if (!victimIsUs && !victim.IsTamed()
                     && victim.GetFaction() == Character.Faction.AnimalsVeg
                     && VillagerBody.Of(attacker) != null)   // hit by one of ours only
            {
                creature = victim; itStruck = true;
            }
            else return;

            float now = Time.time;
            if (!Blows.TryGetValue(creature, out Fight f))
            {
                // Pruning only runs past 200 entries and drops creatures with no blow for 20
                // seconds; live entries stay, so the dictionary may still grow.
                if (Blows.Count > 200)
                    foreach (Character stale in Blows.Where(e => e.Key == null || now - e.Value.LastBlow >= 20f).Select(e => e.Key).ToList())
                        Blows.Remove(stale);
                Blows[creature] = f = new Fight();
            }
            // LastBlow is passed before it is updated, so Strike sees the gap since the previous
            // blow.
            f.First = DefenseRules.Strike(f.First, f.LastBlow, now, itStruck);
            f.LastBlow = now;
            // Only the animal's own blows stamp ItHitUsAt.
            if (!itStruck) f.ItHitUsAt = now;
        }

        // Does this creature stand in or right beside a closed pasture? The answer is
        // kept for a second per creature.
        private static readonly Dictionary<Character, KeyValuePair<float, bool>> PastureSeen = new Dictionary<Character, KeyValuePair<float, bool>>();

        public static bool ByPasture(Character c)
        {
            if (c == null) return false;
            // A creature being tamed counts as penned.
            if (AnimalLead.IsTaming(c)) return true;
            float now = Time.time;
            // Results are cached for 1 second per creature to avoid scanning every pasture each
            // tick.
            if (PastureSeen.TryGetValue(c, out var cached) && now - cached.Key < 1f) return cached.Value;
            // Decided by distance and the pasture's own shape.
            bool v = false;
            Vector3 cp = c.transform.position;
            foreach (Pasture p in Pasture.All)
            {
                if (p == null || !p.IsValid || p.Kind == null) continue;
                // Pastures whose position is more than 30 m away are never tested.
                if (VillageRules.DistanceXZ(cp.x, cp.z, p.Position.x, p.Position.z) > 30f) continue;
                Pasture.Shape s = p.Current;
                if (s == null || !s.Closed) continue;
                // Inside the pen, near its centre, or within 4 m of its edge.
                if (s.Contains(cp) || VillageRules.DistanceXZ(cp.x, cp.z, s.Centre.x, s.Centre.z) < 6f) { v = true; break; }
                // Probes 8 points 4 m away at 45 degree steps, so a creature just outside the
                // fence still counts as penned.
                for (int i = 0; i < 8 && !v; i++)
                {
                    float a = i * (float)System.Math.PI / 4f;
                    v = s.Contains(cp + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4f);
                }
                if (v) break;
            }
            // The whole cache is dropped once it passes 300 entries rather than being pruned.
            if (PastureSeen.Count > 300) PastureSeen.Clear();
            PastureSeen[c] = new KeyValuePair<float, bool>(now, v);
            return v;
        }

        // Hostiles within the village radius plus 5 m.
        public static int EnemiesIn(VillageBanner b)
        {
            int n = 0;
            float r = b.Radius + 5f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                Vector3 cp = c.transform.position;
                if (VillageRules.DistanceXZ(cp.x, cp.z, b.Position.x, b.Position.z) > r) continue;
                if (IsHostile(c)) n++;
            }
            return n;
        }
    }
}
