// Stand-in for Valheim: SE_Rested, the rested effect; here only its comfort count around a point.
using System.Collections.Generic;
using UnityEngine;

public class SE_Rested
{
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, 10f, pieces);
        int comfort = 1;
        foreach (Piece piece in pieces)
        {
            if (piece != null && piece.m_comfort > 0)
            {
                comfort++;
            }
        }
        return comfort;
    }
}
