using System.Collections.Generic;
using System.Linq;

namespace MELVINEX.Village.Core
{
    // One thing a destination can yield.
    public class LootEntry
    {
        /// <summary>
        /// Min, Max and Weight are used as given; nothing here checks that Min is at most Max.
        /// </summary>
        public string Prefab; public int Min; public int Max; public int Weight;
        public GatherTool Tool;
        public LootEntry(string prefab, int min, int max, int weight, GatherTool tool = GatherTool.None)
        { Prefab = prefab; Min = min; Max = max; Weight = weight; Tool = tool; }
    }

    /// <summary>A destination an expedition can go to.</summary>
    public class ExpeditionBiome
    {
        public string Key, Name;
        /// <summary>The boss kill that opens it.</summary>
        public string RequiredKey;
        /// <summary>How dangerous it is.</summary>
        public int Danger;
        /// <summary>Reached by sea.</summary>
        public bool Sea;
        public LootEntry[] Loot;
        public LootEntry[] Rare;
    }

    /// <summary>A group away from the settlement.</summary>
    public class Expedition
    {
        public string Id = "";
        public string Biome = "";
        public ExpeditionLength Length;
        public List<string> Members = new List<string>();
        public double StartedAt;
        public double Until;
        public float GearTier;
        /// <summary>
        /// Each member's own gear tier. Absent means GearTier.
        /// </summary>
        public Dictionary<string, float> MemberGear = new Dictionary<string, float>();
        public float FoodRatio;
        public Dictionary<string, float> MemberFood = new Dictionary<string, float>();
        public int Seed;
        public string Board = "";
        public string Kit = "";
        public string Boat = "";
        /// <summary>
        /// A member with no entry in MemberGear falls back to the group's GearTier; FoodOf does the
        /// same with FoodRatio.
        /// </summary>
        public float GearOf(string id) => MemberGear.TryGetValue(id, out var g) ? g : GearTier;
        public float FoodOf(string id) => MemberFood.TryGetValue(id, out var f) ? f : FoodRatio;
    }

    public class Delivery
    {
        public string Id = "";
        public string Board = "";
        public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
        public string Kit = "";
    }

    public class ExpeditionResult
    {
        public ExpeditionOutcome Outcome;
        public List<KeyValuePair<string, int>> Loot = new List<KeyValuePair<string, int>>();
        public List<string> Injured = new List<string>();
        public List<string> Fallen = new List<string>();
        public List<string> Report = new List<string>();
        public bool Survivor;
        /// <summary>
        /// Bait the group used up, by prefab.
        /// </summary>
        public Dictionary<string, int> BaitUsed = new Dictionary<string, int>();
        /// <summary>
        /// Skill gains for each member, by skill.
        /// </summary>
        public Dictionary<string, Dictionary<string, float>> SkillGains = new Dictionary<string, Dictionary<string, float>>();
    }

    public enum GatherTool { None, Hunt, Rod, Axe, Pickaxe }
    public enum ExpeditionLength { Short = 0, Normal = 1, Long = 2 }
    public enum ExpeditionOutcome { Great = 0, Good = 1, Poor = 2, Disaster = 3 }
}
