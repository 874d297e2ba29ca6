// Stand-in for Valheim: ObjectDB (item prefabs and recipes by name), PieceTable, DropOnDestroyed, SpawnArea, EggGrow, and Splatform's user id.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    // Items added to m_items after Awake are found too.
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        foreach (GameObject go in m_items)
        {
            if (go != null && go.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = go;
                return go;
            }
        }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }

    // A terrain operation is a registered prefab that carries a TerrainOp.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetTerrainOp(int hash, out TerrainOp prefab)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        prefab = go != null ? go.GetComponent<TerrainOp>() : null;
        return prefab != null;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

// A nest or bone pile that spawns creatures; here only its place matters.
public class SpawnArea : MonoBehaviour
{
}

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
