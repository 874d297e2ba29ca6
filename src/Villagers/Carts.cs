using BepInEx;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    // Shared helpers for carts.
    internal static class Carts
    {
        public const string KeyUnloadBy = "txcv_unloadby";

        public static ZNetView View(Vagon c) => c != null ? c.GetComponent<ZNetView>() : null;
        /// <summary>
        /// A cart whose up vector has y at or below 0.3 is tipped over and treated as unusable.
        /// </summary>
        public static bool Ok(Vagon c) => c != null && View(c) != null && View(c).IsValid() && c.transform.up.y > 0.3f;
        /// <summary>
        /// Null when the cart is unusable or has no container, so callers must check before
        /// touching contents.
        /// </summary>
        public static Inventory Inv(Vagon c) => Ok(c) && c.m_container != null ? c.m_container.GetInventory() : null;

        // Where to hitch it up: the attach point (or the cart's position) minus the
        // attach offset, dropped to the ground height.
        public static Vector3 HitchSpot(Vagon c)
        {
            // Subtracting the attach offset gives the spot where a hauler would stand to hitch.
            var spot = (c.m_attachPoint != null ? c.m_attachPoint.position : c.transform.position) - c.m_attachOffset;
            if (ZoneSystem.instance != null)
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            return spot;
        }

        // Relocate a cart whole: its ZDO is copied into a new persistent one at the
        // target, tagged with unloadBy, and the old object is destroyed.
        public static bool Relocate(Vagon c, Vector3 to, string unloadBy)
        {
            var view = View(c);
            if (view == null || !view.IsValid() || ZDOMan.instance == null)
                return false;
            // The ZDO is read and the object destroyed below, which needs ownership.
            if (!view.IsOwner())
                view.ClaimOwnership();
            var pkg = new ZPackage();
            // Serializing the whole ZDO carries the cart's stored data, including its container
            // contents, into the copy.
            view.GetZDO().Serialize(pkg);
            var name = Utils.GetPrefabName(c.gameObject);
            var zdo = ZDOMan.instance.CreateNewZDO(to, name.GetStableHashCode());
            zdo.Deserialize(new ZPackage(pkg.GetBase64()));
            // Set after deserializing so the copied position and rotation do not overwrite the
            // target.
            zdo.SetPosition(to);
            zdo.SetRotation(Quaternion.identity);
            zdo.Persistent = true;
            zdo.Set(KeyUnloadBy, unloadBy);
            // The old object goes only after the copy exists, so the cart is never missing in
            // between.
            ZNetScene.instance.Destroy(c.gameObject);
            return true;
        }

        // Hitching: the game's own non-public Vagon methods, opened as delegates.
        public static readonly System.Action<Vagon, GameObject> AttachTo
            = HarmonyLib.AccessTools.MethodDelegate<System.Action<Vagon, GameObject>>(HarmonyLib.AccessTools.Method(typeof(Vagon), "AttachTo"));
        public static readonly System.Func<Vagon, GameObject, bool> CanAttach
            = HarmonyLib.AccessTools.MethodDelegate<System.Func<Vagon, GameObject, bool>>(HarmonyLib.AccessTools.Method(typeof(Vagon), "CanAttach"));
        public static readonly System.Action<Vagon> Detach
            = HarmonyLib.AccessTools.MethodDelegate<System.Action<Vagon>>(HarmonyLib.AccessTools.Method(typeof(Vagon), "Detach"));
    }
}
