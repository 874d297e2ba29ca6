// Stand-in for Valheim: SE_Rested, the rested effect; here only its comfort count around a point.
using System.Collections.Generic;
using UnityEngine;

public class SE_Rested
{
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, 10f, pieces);
        // Base 1; each comfort group counts once, by its best piece; a piece with no group counts on its own.
        int comfort = 1;
        Dictionary<Piece.ComfortGroup, int> best = new Dictionary<Piece.ComfortGroup, int>();
        foreach (Piece piece in pieces)
        {
            if (piece == null || piece.m_comfort <= 0) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) comfort += piece.m_comfort;
            else if (!best.TryGetValue(piece.m_comfortGroup, out int was) || piece.m_comfort > was) best[piece.m_comfortGroup] = piece.m_comfort;
        }
        foreach (int c in best.Values) comfort += c;
        return comfort;
    }
}
