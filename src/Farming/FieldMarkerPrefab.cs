/*
 * Builds the marker piece once the game's prefabs are ready. It clones the first candidate prefab
 * that exists and removes the clone's own hover, use and text components. It then adds FieldMarker
 * and a hidden ground circle copied from the guard stone's area marker, and registers the piece
 * with the hammer. Hook must run before that event fires.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace MELVINEX.Village.Farming
{
    // Copies a stand-in piece and makes it the field marker.
    internal static class FieldMarkerPrefab
    {
        private static readonly string[] Candidates = { "piece_scarecrow", "Scarecrow", "wood_pole_log", "wood_pole", "sign" };

        public static void Hook()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribing first makes the build run once, even if the event fires again later.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            // Candidates are tried in order. For example, if neither scarecrow name resolves, the
            // log pole is copied.
            var source = Candidates.FirstOrDefault(c => PrefabManager.Instance.GetPrefab(c) != null);
            if (source == null)
            {
                VillagePlugin.Log.LogError("No stand-in for the field marker; it is not available.");
                return;
            }

            var config = new PieceConfig
            {
                Name = "Forest marker",
                Description = "Marks a forest zone in the village. Lumberjacks cut " +
                              "the trees around it, gather the wood and replant. Use " +
                              "it to set the size, which trees to cut and the wood orders.",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = ""
            };
            var custom = new CustomPiece(FieldMarker.PrefabName, source, config);
            var marker = custom.PiecePrefab;

            // Everything on the copy that hovers, interacts or receives text
            // goes, so only the marker answers.
            foreach (var stock in marker.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Each match is destroyed immediately, so the clone's own hover or use handlers
                // cannot answer instead of the marker.
                if (stock is Hoverable || stock is Interactable || stock is TextReceiver)
                {
                    if (!(stock is FieldMarker))
                    {
                        Object.DestroyImmediate(stock);
                    }
                }
            }

            // Placeable and buildable, in Misc with the other village pieces.
            var piece = marker.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_enabled = true;
                piece.m_dlc = "";
            }

            // FieldMarker is added after the strip loop, so that loop can never remove it.
            marker.AddComponent<FieldMarker>();

            // Ground area marker, to show the radius: a guard stone's.
            // Instantiated once at build and parented to the marker's own
            // prefab.
            var guard = PrefabManager.Instance.GetPrefab("guard_stone");
            var privateArea = guard != null ? guard.GetComponent<PrivateArea>() : null;
            if (privateArea != null && privateArea.m_areaMarker != null)
            {
                // Parenting the circle to the prefab gives every placed marker its own child, and
                // FieldMarker.Awake finds it by MarkerName.
                var area = Object.Instantiate(privateArea.m_areaMarker.gameObject, marker.transform, false);
                area.name = FieldMarker.MarkerName;
                area.transform.localPosition = Vector3.zero;
                var projector = area.GetComponent<CircleProjector>();
                if (projector != null)
                {
                    projector.m_radius = FieldMarker.DefaultRadius;
                    projector.m_nrOfSegments = 20;
                }
                // The circle starts hidden. FieldMarker.Update shows it and sets its radius and
                // segment count at runtime.
                area.SetActive(false);
            }

            PieceManager.Instance.AddPiece(custom);
            VillagePlugin.Log.LogInfo($"Field marker added (stand-in look: {source}).");
        }
    }
}
