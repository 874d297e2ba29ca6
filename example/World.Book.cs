using UnityEngine;

namespace Example
{
    /// <summary>What the Village Book's work page opens from: a smelter with its ore and fuel switches, turning copper ore into copper
    /// (added only when no other part made it already; the pasture's gate and boar come from World.Work).</summary>
    public sealed partial class World
    {
        partial void VanillaBook(PieceTable hammer)
        {
            foreach (string m in new[] { "CopperOre", "Copper", "Coal" })
                if (ObjectDB.instance.GetItemPrefab(m) == null) Item(m, ItemDrop.ItemData.ItemType.Material, 50);
            if (ZNetScene.instance.GetPrefab("smelter") == null)
            {
                GameObject smelter = Piece("smelter", new Vector3(2f, 3f, 2f), new Vector3(0f, 1.5f, 0f), typeof(Smelter));
                Smelter s = smelter.GetComponent<Smelter>();
                s.m_name = "$piece_smelter";
                s.m_fuelItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
                s.m_conversion.Add(new Smelter.ItemConversion
                {
                    m_from = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>(),
                    m_to = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>(),
                });
                s.m_addOreSwitch = BookPart(smelter, "add_ore", new Vector3(1f, 1f, 0f)).AddComponent<Switch>();
                s.m_addWoodSwitch = BookPart(smelter, "add_wood", new Vector3(-1f, 0.5f, 0f)).AddComponent<Switch>();
                s.m_outputPoint = BookPart(smelter, "output", new Vector3(0f, 0.5f, 1.5f)).transform;
                hammer.m_pieces.Add(smelter);
            }
        }

        private static GameObject BookPart(GameObject owner, string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            go.transform.localPosition = at;
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            return go;
        }
    }
}
