using HarmonyLib;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// Placing a Village Banner is where a village is founded, so the placement must be allowed to
    /// fail: too close to another of our own villages (by centre distance), or inside the extent
    /// of any standing banner.
    ///
    /// The distance is measured from the placed centre, which the ghost shows.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PlacementPatches
    {
        private static readonly AccessTools.FieldRef<Player, GameObject?> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject?>("m_placementGhost");

        private static bool Prefix(Player __instance, Piece? piece, ref bool __result)
        {
            // Every other piece keeps the game's own placement.
            if (piece == null || piece.gameObject.name != BannerPrefab.Name) return true;

            GameObject? ghost = Ghost.Invoke(__instance);
            // With no ghost there is no spot to test, so the check is left to the game.
            if (ghost == null) return true;

            Vector3 spot = ghost.transform.position;
            System.Collections.Generic.List<float[]> others = VillageNet.AllCentres(out System.Collections.Generic.List<string> names);
            float min = VillageConfig.MinDistanceBetweenVillages.Value;

            // TooCloseTo returns the index of the clashing centre, or a negative value when none
            // is too close.
            int clash = MELVINEX.Village.Core.VillageRules.TooCloseTo(spot.x, spot.z, others, min);
            if (clash < 0)
            {
                // Spacing aside, the spot must not lie inside any standing banner's real extent.
                foreach (VillageBanner other in VillageBanner.All)
                {
                    if (other == null || !other.IsValid) continue;
                    float dist = MELVINEX.Village.Core.VillageRules.DistanceXZ(
                        spot.x, spot.z, other.Position.x, other.Position.z);
                    // The room needed is the standing banner's radius plus the configured village
                    // radius.
                    float room = other.Radius + VillageConfig.VillageRadius.Value;
                    if (dist < room)
                    {
                        __instance.Message(MessageHud.MessageType.Center,
                            $"Too close to {other.VillageName} ({dist:0} m). A {other.Tier.Name.ToLowerInvariant()} needs {room:0} m of room.", 0);
                        // __result false with a false return skips the original and reports the
                        // placement as failed.
                        __result = false;
                        return false;
                    }
                }

                return true;
            }

            float clashDist = MELVINEX.Village.Core.VillageRules.DistanceXZ(
                spot.x, spot.z, others[clash][0], others[clash][1]);
            __instance.Message(MessageHud.MessageType.Center,
                $"Too close to {names[clash]} ({clashDist:0} m). Villages must be {min:0} m apart.", 0);
            __result = false;
            return false;
        }
    }
}
