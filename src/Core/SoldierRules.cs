using System;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// What a soldier does in a fight. Nothing up here touches Unity or the world.
    /// </summary>
    public static class SoldierRules
    {
        /// <summary>A soldier looks for trouble this close to their post.</summary>
        public const float GuardRange = 8f;

        /// <summary>A ranger steps back once something comes this close.</summary>
        public const float RangerKeepAway = 5f;

        /// <summary>A healer works on anyone below this much health.</summary>
        public const float HealBelow = 0.90f;

        /// <summary>How close a healer has to come before the healing works.</summary>
        public const float HealReach = 6f;

        /// <summary>How far a healer looks for someone to heal.</summary>
        public const float HealSearch = 25f;

        /// <summary>How often a healer heals.</summary>
        public const float HealEvery = 6f;

        /// <summary>How much of maximum health one healing cast gives, before Bloodmagic makes it more.</summary>
        public const float HealShare = 0.12f;

        /// <summary>Health added for each boss defeated.</summary>
        public const int HealthPerBoss = 10;

        /// <summary>When everyone is at least this healthy and there is no danger, a healer eats first.</summary>
        public const float MealOverHeal = 0.70f;

        /// <summary>After this long with nothing to do, they lower their weapons and go back to whatever they were doing.</summary>
        public const float StandDownAfter = 4f;

        /// <summary>
        /// The first match wins: a healing staff makes a healer even with a shield, and a shield
        /// makes a tank even with a bow.
        /// </summary>
        public static SoldierRole RoleFor(bool healStaff, bool shield, bool ranged)
        {
            if (healStaff) return SoldierRole.Healer;
            if (shield) return SoldierRole.Tank;
            if (ranged) return SoldierRole.Ranger;
            return SoldierRole.Fighter;
        }

        /// <summary>
        /// Any role not named here reads as Fighter.
        /// </summary>
        public static string Name(SoldierRole r) => r == SoldierRole.Healer ? "Healer"
            : r == SoldierRole.Ranger ? "Ranger"
            : r == SoldierRole.Tank ? "Tank" : "Fighter";

        public static string Describe(SoldierRole r) => r == SoldierRole.Healer ? "stays by the most hurt ally and heals them with the staff"
            : r == SoldierRole.Ranger ? "shoots from behind the line and steps back when a monster comes close"
            : r == SoldierRole.Tank ? "holds the line with a shield and steps in against monsters going for the others"
            : "goes for the monsters on the tank and the others";

        /// <summary>The health the bosses defeated so far add.</summary>
        public static int BossHealth(int bossesDefeated)
            => HealthPerBoss * Math.Max(0, bossesDefeated);

        /// <summary>How a pack's damage is scaled against a proxy's: between a quarter and four times, and
        /// unchanged when either is unknown.</summary>
        public static float DamageScale(float packDamage, float proxyDamage)
            => proxyDamage <= 0f || packDamage <= 0f ? 1f
                : Math.Max(0.25f, Math.Min(4f, packDamage / proxyDamage));

        /// <summary>A healer eats first when there is no danger and nobody is badly hurt.</summary>
        public static bool HealerEatsFirst(float lowestShare, bool danger)
            => !danger && lowestShare >= MealOverHeal;

        /// <summary>Lower the weapons, after a fight has been quiet a while.</summary>
        public static bool StandDown(bool alerted, bool hasTarget, bool enemyNear, float idleFor)
            => alerted && !hasTarget && !enemyNear && idleFor >= StandDownAfter;

        /// <summary>Nothing to fight and nothing near.</summary>
        public static bool CalmWhileAlerted(bool hasTarget, bool enemyNear)
            => !hasTarget && !enemyNear;

        /// <summary>The listed ally the healer should go to: the most hurt below HealBelow, or -1.</summary>
        public static int MostHurt(float[] healthShares)
        {
            // Starting the bar at HealBelow means anyone at 0.90 or more is never picked; among
            // equals the earlier in the list wins.
            int best = -1; float lowest = HealBelow;
            for (int i = 0; i < healthShares.Length; i++)
                if (healthShares[i] < lowest) { lowest = healthShares[i]; best = i; }
            return best;
        }
    }

    public enum SoldierRole { Fighter = 0, Tank, Ranger, Healer, All }
}
