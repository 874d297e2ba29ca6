namespace MELVINEX.Village.Core
{
    /// Who fights, who hides, and when a villager runs home.
    public static class DefenseRules
    {
        /// A raid when this many monsters are near at once.
        public const int RaidMonsters = 3;

        /// How far past the village's radius a monster event still counts as
        /// being at the village.
        public const double EventMargin = 30;

        /// How long, in seconds, who struck first is remembered.
        public const float AnimalHitMemory = 20f;

        /// <summary>
        /// Us and It record which side struck first; None means no fresh record.
        /// </summary>
        public enum FirstStrike { None, Us, It }

        /// A monster event inside the village's radius, plus the margin.
        public static bool EventAtVillage(double distance, double villageRadius)
            => distance <= villageRadius + EventMargin;

        /// A raid is enough monsters near, or an event at the village with at
        /// least one monster near.
        public static bool IsRaid(bool eventAtVillage, int monstersNear)
            => monstersNear >= RaidMonsters
            || (eventAtVillage && monstersNear >= 1);

        /// Chase inside the radius, or a little past it when the foe is after us.
        public static bool ChaseAt(float distanceFromBanner, float radius, bool afterUs)
            => distanceFromBanner <= radius || (afterUs && distanceFromBanner <= radius + ChaseMargin);

        /// <summary>
        /// Health shares of 0..1; the gap between 0.25 and 0.8 gives the hysteresis Retreating
        /// relies on.
        /// </summary>
        public const float RetreatAt = 0.25f;
        public const float ReturnAt = 0.8f;
        public const float ChaseMargin = 5f;
        public const float NearBanner = 25f;

        /// An animal is a threat when it is wild, loose, in the area and has
        /// struck us lately without us striking first.
        public static bool AnimalThreat(bool tamed, bool penned, bool inArea, bool hitUsLately, bool weHitFirst)
            => !tamed && !penned && inArea && hitUsLately && !weHitFirst;

        /// Who struck first, kept while the last blow is fresh.
        public static FirstStrike Strike(FirstStrike current, float lastBlowAt, float now, bool weStrike)
        {
            // A fresh record is kept even if the new blow comes from the other side; after 20 s
            // the next blow sets it anew.
            if (current != FirstStrike.None && now - lastBlowAt < AnimalHitMemory) return current;
            return weStrike ? FirstStrike.Us : FirstStrike.It;
        }

        /// An attacker counts if it is not spared, is an enemy, and, if it is
        /// an animal, is after us.
        public static bool Hostile(bool spared, bool enemy, bool animal, bool animalAfterUs)
            => !spared && enemy && (!animal || animalAfterUs);

        /// Nobody pregnant and no child fights. Otherwise a follower with a
        /// fighting weapon, a brave villager, or whoever Fights.
        public static bool Fighter(bool pregnant, bool child, bool following, bool soldier,
                                   bool fightingWeapon, bool brave,
                                   bool retreating, bool alarm, bool raid, bool armed)
            => !pregnant && !child
            && ((following && !soldier && fightingWeapon) || brave || Fights(soldier, retreating, alarm, raid, armed));

        /// A soldier fights unless retreating; anyone else when there is an
        /// alarm that is not a raid and he is armed.
        public static bool Fights(bool soldier, bool retreating, bool alarm, bool raid, bool armed)
            => soldier ? !retreating : (alarm && !raid && armed);

        /// Non-fighters hide during a raid, and anyone retreating hides.
        public static bool Hides(bool fights, bool raid, bool retreating)
            => retreating || (!fights && raid);

        /// Below RetreatAt a villager goes home; he goes back out at ReturnAt,
        /// not before, so he does not oscillate.
        public static bool Retreating(bool wasRetreating, float healthShare)
            => wasRetreating ? healthShare < ReturnAt : healthShare < RetreatAt;
    }
}
