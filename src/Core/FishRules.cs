using System;

namespace MELVINEX.Village.Core
{
    public static class FishRules
    {
        public const float CastFor = 60f;
        public const float GiveUpSpotAfter = 120f;
        public const float Reach = 18f;
        public const float CheckEvery = 2.5f;

        // Whether a fish should be taken: always, or while the chests hold fewer
        // than `keep`.
        public static bool Wanted(FishMode mode, int keep, int inChests)
        {
            return mode == FishMode.Always || mode == FishMode.Keep && inChests < keep;
        }

        // The odds one bite turns into a catch: the bait's chance, raised by skill.
        public static float Bite(float baitChance, float skill)
        {
            // Skill is taken as 0 to 100: a sure bait gives 8% at skill 0 and 15% at skill 100.
            return Clamp01(baitChance) * (0.08f + 0.07f * Clamp01(skill / 100f));
        }

        // Seconds from the bite to the fish being in the bag: shorter with skill,
        // longer for a higher-level fish.
        public static float ReelTime(int fishLevel, float skill)
        {
            // Level 3 fish at skill 50: 8 - 2 + 4 = 10 seconds.
            return 8f - 4f * Clamp01(skill / 100f) + 2f * Math.Max(0, fishLevel - 1);
        }

        // The chance the fish gets off the line once it is being reeled: none for a
        // level one fish, more for higher levels, less with skill.
        public static float Escape(int fishLevel, float skill)
        {
            // Level 3 fish at skill 0: 0.3; at skill 100 none gets away.
            return Clamp01(0.15f * Math.Max(0, fishLevel - 1) * (1 - Clamp01(skill / 100f)));
        }

        private static float Clamp01(float x)
        {
            return x < 0 ? 0 : x > 1 ? 1 : x;
        }
    }

    public enum FishMode { Off = 0, None = Off, Keep = 1, Always = 2 }
}
