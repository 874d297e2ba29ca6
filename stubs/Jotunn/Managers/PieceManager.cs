// Stand-in for Jotunn (Managers): PieceManager, which registers a custom piece and adds it to its piece table.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece.PiecePrefab == null || _pieces.Contains(customPiece))
            {
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false));
            // The table is looked up only now, so an early call returns false and is never
            // retried, while Jotunn adds pieces to their tables once ObjectDB wakes.
            PieceTable table = FindPieceTable(customPiece.PieceTable);
            if (table == null)
            {
                System.Console.WriteLine("[Warning:Jotunn] Piece table " + customPiece.PieceTable + " not found for " + customPiece.PiecePrefab.name + ".");
                return false;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab))
            {
                table.m_pieces.Add(customPiece.PiecePrefab);
            }
            return true;
        }

        // A table is named by its tool item ("Hammer") or by its own prefab name ("_HammerPieceTable").
        private static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null)
            {
                return null;
            }
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name))
                {
                    return table;
                }
            }
            return null;
        }
    }
}
