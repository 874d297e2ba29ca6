// Stand-in for Jotunn (Configs): a piece's name, table, category, station and requirements.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }

        /// <summary>
        /// Requirements is a read-only copy in this stub, whereas Jotunn's PieceConfig lets the
        /// array be set directly.
        /// </summary>
        public RequirementConfig[] Requirements => _requirements.ToArray();

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            _requirements.Add(requirementConfig);
        }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public float Weight { get; set; } = -1f;
    }
}
