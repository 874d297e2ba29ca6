// Stand-in for Jotunn (Entities): a buildable piece cloned from a vanilla prefab and set up from a PieceConfig.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public string PieceTable { get; set; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig.PieceTable;
            if (Piece == null)
            {
                return;
            }
            if (pieceConfig.Name != null)
            {
                Piece.m_name = pieceConfig.Name;
            }
            if (pieceConfig.Description != null)
            {
                Piece.m_description = pieceConfig.Description;
            }
            // A category name that is not a vanilla PieceCategory is ignored here. Jotunn adds it
            // as a custom category instead.
            if (!string.IsNullOrEmpty(pieceConfig.Category) && Enum.TryParse(pieceConfig.Category, true, out Piece.PieceCategory category))
            {
                Piece.m_category = category;
            }
            if (pieceConfig.CraftingStation != null)
            {
                GameObject station = pieceConfig.CraftingStation.Length > 0 ? PrefabManager.Instance.GetPrefab(pieceConfig.CraftingStation) : null;
                Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            }
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ItemDropOf(r.Item),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
        }

        /// <summary>
        /// Items are looked up at once, so one not yet in ObjectDB stays null. Jotunn resolves them
        /// when the piece is registered.
        /// </summary>
        private static ItemDrop ItemDropOf(string item)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }
    }
}
