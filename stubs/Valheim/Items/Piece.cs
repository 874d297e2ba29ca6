// Stand-in for Valheim: Piece, a buildable thing with its cost, category, comfort and creator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        All = 100
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public bool m_enabled = true;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public string m_dlc = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public float m_spaceRequirement;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_creator = m_nview.GetZDO().GetLong("creator", 0L);
        }
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong("creator", m_creator);
        }
        return m_creator;
    }

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID = default)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("creator", uid);
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            // No layer is checked here, so placement ghosts would be counted; the game's version
            // skips pieces on the ghost layer.
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}
