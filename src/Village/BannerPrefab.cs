using System;
using System.Diagnostics.CodeAnalysis;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MELVINEX.Village.Food;
using UnityEngine;

namespace MELVINEX.Village.Village
{
    /// <summary>
    /// The player's handle on the Village Mod: craft it, build it, name the village and pick its
    /// colours and icon.
    ///
    /// The banner is built on a stand-in piece. The first candidate that exists is used, the
    /// stand-in's own interaction components are stripped, and only our own behaviour is left.
    /// </summary>
    internal static class BannerPrefab
    {
        public const string Name = "MELVINEX_VillageBanner";

        private static readonly string[] Candidates = { "piece_maypole", "piece_banner01", "sign" };

        /// <summary>The stand-in actually used.</summary>
        public static string BaseUsed { get; private set; }

        /// <summary>The banner's icon, taken from the stand-in piece.</summary>
        public static Sprite? Icon { get; private set; }

        public static void Hook()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribes first, so the piece is built only once even when the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            string? baseName = null;
            foreach (string candidate in Candidates)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    baseName = candidate;
                    break;
                }
            }

            // With no candidate present, nothing is registered and BaseUsed keeps its default.
            if (baseName == null)
            {
                VillagePlugin.Log.LogError("No stand-in prefab found for the Village Banner; the piece is not available.");
                return;
            }

            BaseUsed = baseName;

            var config = new PieceConfig
            {
                Name = "Village Banner",
                Description = "Founds a village. Villager beds inside its circle house villagers. Use it to name the village and pick its colours.",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
            };

            config.AddRequirement(new RequirementConfig { Item = "Wood", Amount = 10, Recover = true });
            config.AddRequirement(new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true });
            config.AddRequirement(new RequirementConfig { Item = "Resin", Amount = 2, Recover = true });

            CustomPiece piece = new CustomPiece(Name, baseName, config);
            GameObject prefab = piece.PiecePrefab;

            // A stand-in may carry a text receiver, an interactable and a hover prompt: strip the
            // whole ensemble so nothing runs against missing references; ours is added afterwards.
            foreach (MonoBehaviour part in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (part is Hoverable || part is Interactable || part is TextReceiver)
                {
                    // Skipped so our own component survives the sweep; on a fresh clone there is
                    // none yet, since it is added below.
                    if (!(part is VillageBanner))
                    {
                        // DestroyImmediate rather than Destroy, because the prefab is never in a
                        // running scene and a deferred destroy would leave the parts on it for the
                        // clone step.
                        UnityEngine.Object.DestroyImmediate(part);
                    }
                }
            }

            Piece? build = prefab.GetComponent<Piece>();
            if (build != null)
            {
                build.m_enabled = true;
                // An empty DLC name keeps the piece from being held back behind any DLC check.
                build.m_dlc = "";
                build.m_comfort = 1;
                build.m_comfortGroup = Piece.ComfortGroup.Banner;
                Icon = build.m_icon;
            }

            prefab.AddComponent<VillageBanner>();

            // A small player-base area around the banner, and the ward's circle to show the village.
            AddPlayerBaseArea(prefab);
            AddAreaMarker(prefab);

            // The pantry closet rides with every Village Banner (MELVINEX.Village.Food).
            PantryChest.AddTo(prefab);

            PieceManager.Instance.AddPiece(piece);
            VillagePlugin.Log.LogInfo($"Village Banner built on the '{baseName}' stand-in.");
        }

        /// <summary>
        /// Adds a small player-base trigger area (radius 10) to the banner, so the ground around
        /// it counts as a player base.
        /// </summary>
        private static void AddPlayerBaseArea(GameObject prefab)
        {
            var area = new GameObject("TXCV_PlayerBase");
            area.transform.SetParent(prefab.transform, false);
            // The trigger sits on the character_trigger layer so characters are detected entering
            // it.
            area.layer = LayerMask.NameToLayer("character_trigger");

            var trigger = area.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 10f;

            area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        }

        /// <summary>
        /// The village's own circle, drawn the way a ward draws its area: the ward's area marker,
        /// instantiated once from the guard stone prefab, centred on the banner and hidden.
        /// </summary>
        private static void AddAreaMarker(GameObject prefab)
        {
            GameObject? guard = PrefabManager.Instance.GetPrefab("guard_stone");
            PrivateArea? privateArea = guard != null ? guard.GetComponent<PrivateArea>() : null;
            if (privateArea == null || privateArea.m_areaMarker == null)
            {
                VillagePlugin.Log.LogWarning("Ward area marker not found; the village circle won't be drawn.");
                return;
            }

            // Instantiated under the prefab, so every placed banner carries its own copy of the
            // marker.
            GameObject marker = UnityEngine.Object.Instantiate(privateArea.m_areaMarker.gameObject, prefab.transform, false);
            marker.name = "TXCV_AreaMarker";
            marker.transform.localPosition = Vector3.zero;
            // Hidden by default; something else must switch it on to show the circle.
            marker.SetActive(false);
        }
    }

    /// <summary>
    /// `RPC_Damage` is patched so a Village Banner takes damage only from a player; any other
    /// attacker, or a hit without one, leaves it untouched.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class BannerShield
    {
        /// <summary>
        /// __1 is the RPC's HitData argument, taken by position.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData __1)
        {
            if (__instance.GetComponent<VillageBanner>() == null)
            {
                // Any other WearNTear keeps the game's own damage handling.
                return true;
            }
            // Returning false skips the original method, so the hit is dropped with no damage
            // applied.
            return __1 != null && __1.GetAttacker() is Player;
        }
    }
}
