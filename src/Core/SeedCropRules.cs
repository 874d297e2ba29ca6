using System;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// Which side of a plot pair is the seed: the one whose name says seed, then
    /// the one with the higher yield, then the one that is not food.
    /// </summary>
    public static class SeedCropRules
    {
        public static bool IsSeedSide(string product, int yield, bool productIsFood,
                                      string partnerProduct, int partnerYield, bool partnerIsFood)
        {
            bool tree = Seedy(product), other = Seedy(partnerProduct);
            // A name containing "seed" decides first, but only when exactly one side has it.
            if (tree != other) return tree;
            if (yield != partnerYield) return yield > partnerYield;
            // When both are food or both are not, neither side is the seed.
            return productIsFood != partnerIsFood && !productIsFood;
        }

        private static bool Seedy(string name) =>
            (name ?? "").IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
