using UnityEngine;

namespace Example
{
    /// <summary>What the dedicated server, the catch-up and the upkeep need besides: the game's trees are saved with the
    /// world, so a forest left behind still stands when its village catches up on the time away.</summary>
    public sealed partial class World
    {
        partial void VanillaServer(PieceTable hammer)
        {
            GameObject tree = ZNetScene.instance.GetPrefab("Beech1");
            if (tree != null) tree.GetComponent<ZNetView>().m_persistent = true;
        }
    }
}
