using System;

namespace MELVINEX.Village.Core
{
    public static class ReserveRules
    {
        /// <summary>Kept back for each animal.</summary>
        public const int PerAnimal = 3;

        /// <summary>What is growing, never below zero.</summary>
        public static int OwnSeed(int growing) => Math.Max(0, growing);
        /// <summary>
        /// What a seed crop must keep back: the plantings still short, rounded up by
        /// the seed yield, times what one planting costs.
        /// </summary>
        public static int ForSeedCrop(int growing, int seedsHave, int seedsGrowing, int seedYield, int costPerPlant)
        {
            // Seeds held and seeds already growing both cover the need before anything is
            // reserved.
            int missing = Math.Max(0, growing - seedsHave - seedsGrowing);
            if (missing == 0) return 0;
            // Ceiling division: 7 short with yield 3 gives 3 plantings, times cost 2 gives 6.
            return ((missing + Math.Max(1, seedYield) - 1) / Math.Max(1, seedYield))
                   * Math.Max(1, costPerPlant);
        }

        /// <summary>What everything we keep needs before it may be spent.</summary>
        public static int ForHerd(int animals) => Math.Max(0, animals) * PerAnimal;

        /// <summary>What may be spent above the reserve.</summary>
        public static int Usable(int inChests, int reserve) => Math.Max(0, inChests - Math.Max(0, reserve));
    }
}
