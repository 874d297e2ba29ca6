/*
 * Drives a soldier villager's combat behaviour. Steer chooses movement by role: rangers back off
 * or keep formation, and healers heal before falling back to formation. Guard, at most once a
 * second per villager, retargets a fighter's MonsterAI onto the nearest foe already going for a
 * player or another villager. Targets are read and written through a field reference to
 * MonsterAI's private target field. Per-villager cooldowns for guarding and healing sit in two
 * static tables keyed by instance id, which Sweep either trims of expired times or empties on
 * reset.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    internal static class SoldierBrain
    {
        /// <summary>
        /// Gives read and write access to MonsterAI's private target field; Intercept both reads
        /// foes' targets through it and assigns the tank's own.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Earliest time each healer, by instance id, may cast again; a missing or past entry means
        /// a heal may go now.
        /// </summary>
        private static readonly Dictionary<int, float> NextHeal = new Dictionary<int, float>();

        /// <summary>
        /// Alive players and villagers count as allies; a null or dead character never does.
        /// </summary>
        public static bool Ally(Character c) =>
            c != null && !c.IsDead() && (c.IsPlayer() || VillagerBody.Of(c) != null);

        /// <summary>
        /// Earliest time each villager, by instance id, may look again for a foe to intercept.
        /// </summary>
        private static readonly Dictionary<int, float> NextGuard = new Dictionary<int, float>();

        public static void Guard(VillagerBody tank)
        {
            Humanoid h = tank.Humanoid;
            if (h == null || h.IsDead() || !tank.IsFighter) return;
            int id = tank.GetInstanceID();
            float due;
            if (NextGuard.TryGetValue(id, out due) && Time.time < due) return;
            // The next time is stored before Intercept runs, so a villager is checked at most once
            // a second whether or not it retargets.
            NextGuard[id] = Time.time + 1f;
            Intercept(tank);
        }

        private static void Intercept(VillagerBody tank)
        {
            Humanoid h = tank.Humanoid;
            MonsterAI ai = tank.GetComponent<MonsterAI>();
            if (ai == null) return;

            // A foe that is already going for one of the others is kept.
            Character mine = Target(ai);
            if (mine != null && !mine.IsDead())
            {
                MonsterAI mineAi = mine.GetBaseAI() as MonsterAI;
                // The foe is kept only while it goes for an ally other than this tank; one going
                // for the tank itself, or for nobody, may be replaced by the search below.
                if (mineAi != null && Ally(Target(mineAi)) && Target(mineAi) != h) return;
            }

            Character pick = null;
            // Only foes closer than 8 units qualify, and best shrinks to each nearer match, so the
            // nearest wins.
            float best = 8f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c == h || Ally(c)) continue;
                if (!BaseAI.IsEnemy(h, c)) continue;
                MonsterAI cai = c.GetBaseAI() as MonsterAI;
                Character aim = cai != null ? Target(cai) : null;
                // Only a foe already set on an ally other than this tank is worth stepping in
                // against.
                if (aim == null || aim == h || !Ally(aim)) continue;
                // A wild beast without provocation is no danger to us.
                if (c.GetFaction() == Character.Faction.AnimalsVeg &&
                    !VillageDefense.AnimalAttacking(c, true)) continue;
                float d = Vector3.Distance(c.transform.position, h.transform.position);
                if (d >= best) continue;
                best = d;
                pick = c;
            }

            // Nothing changes when no foe was found or the nearest one is already the current
            // target.
            if (pick == null || pick == mine) return;
            Target(ai) = pick;
            // pick always has a MonsterAI here, since a character without one got a null aim and
            // was skipped.
            VillagePlugin.Debug("[soldier] " + tank.VillagerName + " steps in against a "
                + pick.m_name + " going for " + Target(pick.GetBaseAI() as MonsterAI).m_name + ".");
        }

        /// <summary>
        /// A soldier's own movement by role; true when this tick's steering
        /// has been taken care of.
        /// </summary>
        public static bool Steer(VillagerBody b, MonsterAI ai, float dt)
        {
            if (!b.IsSoldier || !b.IsFighter) return false;
            switch (b.SoldierRole)
            {
                case SoldierRole.Ranger:
                    // A following ranger drifts towards its formation slot while backing off; at
                    // home no slot is passed.
                    Vector3? at = b.Following ? SoldierFormation.SlotOf(b, out _) : null;
                    if (SoldierCombat.RangerBackOff(b, ai, at)) return true;
                    return Formed(b, ai);
                case SoldierRole.Healer:
                    // Healing comes first; otherwise the healers keep their
                    // place exactly as the fighters do.
                    return Heal(b, ai) || Formed(b, ai);
                default:
                    return Formed(b, ai);
            }
        }

        private static bool Formed(VillagerBody b, MonsterAI ai) =>
            b.Following ? SoldierFormation.Steer(b, ai) : SoldierFormation.SteerVillage(b, ai);

        private static bool Heal(VillagerBody b, MonsterAI ai)
        {
            Humanoid h = b.Humanoid;
            Vector3 here = b.transform.position;
            // A foe this close would spoil a cast: step away from it first.
            Character closeFoe = b.FindEnemy(here, 4f);
            if (closeFoe != null)
            {
                Vector3 away = here - closeFoe.transform.position;
                away.y = 0;
                h.SetWalk(false);
                ai.MoveTowards(away.normalized, true);
                b.Branch = "heal-evade";
                return true;
            }
            // Candidates are living players in range outside god mode, other living villagers that
            // are not downed, and the healer only when hurt.
            List<Character> souls = new List<Character>();
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && !p.InGodMode() && Vector3.Distance(p.transform.position, here) < SoldierRules.HealSearch) souls.Add(p);
            foreach (VillagerBody o in VillagerBody.All)
                if (o != null && o != b && o.Humanoid != null && !o.Humanoid.IsDead() && !o.Downed
                    && Vector3.Distance(o.transform.position, here) < SoldierRules.HealSearch) souls.Add(o.Humanoid);
            if (h.GetHealth() < h.GetMaxHealth()) souls.Add(h);

            // Health as a fraction of maximum, with the maximum floored at 1 so zero cannot
            // divide; 30 of 120 gives 0.25.
            float[] fractions = souls.Select(c => c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth())).ToArray();
            // At home, a healer may go to the meal before healing anyone.
            if (b.Meal != null && b.Meal.Active && !b.Following &&
                SoldierRules.HealerEatsFirst(fractions.Length > 0 ? fractions.Min() : 1f, b.EnemyNear || b.AlarmRinging)) return false;
            int hurt = SoldierRules.MostHurt(fractions);
            // A negative index means no one needs healing, and returning false lets Steer fall
            // back to formation.
            if (hurt < 0) return false;

            Character patient = souls[hurt];
            float d = Vector3.Distance(patient.transform.position, here);

            // Close the distance only as far as a cast needs.
            if (patient != h && d > SoldierRules.HealReach)
            {
                b.Mover.Toward(ai, patient.transform.position);
                b.Branch = "heal-go";
                return true;
            }

            ai.StopMoving();
            // Face the work, so the cast is seen going to them.
            if (patient != h) h.SetLookDir(patient.transform.position - here, 0.5f);

            int id = b.GetInstanceID();
            float due;
            // Moving and facing happen every tick, but the cast only once the cooldown has run
            // out; in between the healer stands facing the patient.
            if (!NextHeal.TryGetValue(id, out due) || Time.time >= due)
            {
                h.StartAttack(patient, false);
                // The heal itself is applied directly, scaled by their skill.
                patient.Heal(CombatRules.HealAmount(patient.GetMaxHealth(), b.SkillLevel("BloodMagic")), true);
                b.RaiseSkill("BloodMagic", 1f);
                NextHeal[id] = Time.time + SoldierRules.HealEvery;
                VillagePlugin.Debug(string.Format("[soldier] {0} heals {1} ({2:0}/{3:0}).",
                    b.VillagerName, patient.m_name, patient.GetHealth(), patient.GetMaxHealth()));
            }
            b.Branch = "heal";
            return true;
        }

        internal static void Sweep(bool reset)
        {
            // On reset both tables are emptied; otherwise only entries whose time has passed are
            // dropped, which behaves the same as having no entry.
            if (reset) { NextHeal.Clear(); NextGuard.Clear(); return; }
            StaticSweep.DropWhere(NextHeal, (k, t) => Time.time >= t);
            StaticSweep.DropWhere(NextGuard, (k, t) => Time.time >= t);
        }
    }
}
