using System;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// The numbers behind a fight for a soldier: how fast their weapon can swing, when their shield is
    /// up, how they pick a target, and how much their healing gives. Pure functions, no Unity.
    /// </summary>
    public static class CombatRules
    {
        /// <summary>Time between swings per weapon skill, and how far the weapon reaches, in metres.</summary>
        public static void Timing(string skill, bool twoHanded, out float interval, out float range)
        {
            // Unknown skills get the club timing.
            switch (skill)
            {
                case "Knives": interval = 0.8f; range = 2.0f; break;
                case "Swords": interval = 1.1f; range = 2.2f; break;
                case "Axes": interval = 1.1f; range = 2.2f; break;
                case "Clubs": interval = 1.3f; range = 2.2f; break;
                case "Spears": interval = 1.2f; range = 2.6f; break;
                case "Polearms": interval = 1.6f; range = 3.0f; break;
                case "Unarmed": interval = 0.9f; range = 1.8f; break;
                default: interval = 1.3f; range = 2.2f; break;
            }
            // Two hands: the weapon is slower and longer whatever it is.
            if (twoHanded && skill != "Polearms") { interval = Math.Max(interval, 1.6f); range = Math.Max(range, 2.8f); }
        }

        /// <summary>A shield is up for this much of every cycle and down for the rest.</summary>
        public const float BlockUp = 1.4f;
        /// <summary>
        /// Together a 2.1 s cycle: up for the first 1.4 s, down for the last 0.7 s.
        /// </summary>
        public const float BlockDown = 0.7f;

        /// <summary>They hold the shield up when something is near and roughly in front of them.</summary>
        public const float BlockFacing = 70f;
        /// <summary>
        /// Facing is in degrees, nearness in metres.
        /// </summary>
        public const float BlockNear = 4f;

        public const float BlockRest = 2.0f;

        /// <summary>How many times a tank blocks within this window before swinging back instead.</summary>
        public const float BlockWindow = 6f;
        /// <summary>
        /// Four blocks within six seconds and the tank swings back.
        /// </summary>
        public const int BlockMax = 4;

        public const float BlockHold = 0.8f;

        /// <summary>A ranger backs away from something that comes close for at least this long at a time.</summary>
        public const float BackOffFor = 2.0f;

        public const float ShootFor = 3.0f;

        /// <summary>Whether the shield is up at this point of its cycle.</summary>
        public static bool ShieldUp(float cycleTime)
            => (cycleTime % (BlockUp + BlockDown)) < BlockUp;

        /// <summary>True if a tank has blocked as many times as allowed in that window.</summary>
        public static bool Tired(int blocksInWindow)
            => blocksInWindow >= BlockMax;

        /// <summary>How good a target a monster is for a soldier; lower is better.</summary>
        public static float Score(float distance, int othersOnIt, bool afterWeak, bool melee, bool tanksTarget, float healthShare)
        {
            // Distance in metres is the base; every bonus below is in the same units.
            float s = distance;
            if (afterWeak) s -= 4f;
            // Two others already on it cost 10; each more adds 3, so four others cost 16.
            if (melee && othersOnIt >= 2) s += 10f + 3f * (othersOnIt - 2);    // already crowded, go elsewhere
            if (!melee && tanksTarget) s -= 6f;           // a ranger backs up the tank
            // Health share is clamped to 0 through 1: a full-health target gets nothing off, one
            // at half gets 2 off.
            if (!melee) s -= 4f * (1f - Math.Max(0f, Math.Min(1f, healthShare)));  // a weakened one first for a ranger
            return s;
        }

        /// <summary>A healing cast gives a share of the target's maximum health, more with Bloodmagic.</summary>
        public static float HealAmount(float targetMaxHealth, float bloodMagic)
            => Math.Max(0f, targetMaxHealth) * SoldierRules.HealShare * (1f + Math.Max(0f, bloodMagic) / 100f);
    }
}
