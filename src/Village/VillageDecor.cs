/*
 * Scores how decorated the area around a point is. It collects building pieces within Radius and
 * counts each one whose prefab name contains a listed word, or that is an item stand holding an
 * attachment, stopping at ten.
 */
using System.Collections.Generic;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    internal static class VillageDecor
    {
        // How far around a point decorations are counted.
        public const float Radius = 8f;
        private static readonly string[] Words =
            { "banner", "rug", "carpet", "torch", "sconce", "brazier", "chandelier", "tapestry",
              "candle", "flower", "trophy", "lantern", "statue", "throne", "curtain" };

        private static readonly List<Piece> Found = new List<Piece>();

        // How much looking nice the place has, capped, counting a "looking nice" piece once.
        public static int Around(Vector3 p)
        {
            Found.Clear();
            // Found is shared between calls and cleared first, so every call starts from an empty
            // list. If the lookup throws, the score is zero.
            try { Piece.GetAllPiecesInRadius(p, Radius, Found); } catch { return 0; }
            int n = 0;
            foreach (Piece piece in Found)
            {
                if (piece == null) continue;
                string id = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();

                bool decorative = false;
                // Matching is by substring on the lower-cased prefab name, so a listed word
                // anywhere in the name counts.
                foreach (string s in Words) if (id.Contains(s)) { decorative = true; break; }
                if (!decorative)
                {
                    // Anything hung on an item stand.
                    ItemStand stand = piece.GetComponent<ItemStand>();
                    if (stand != null && stand.HaveAttachment()) decorative = true;
                }

                // The cap is checked after incrementing. With twelve decorative pieces nearby, the
                // loop breaks on the tenth and returns 10.
                if (decorative && ++n >= 10) break;
            }
            return n;
        }
    }
}
