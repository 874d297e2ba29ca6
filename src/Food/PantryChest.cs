/*
 * Builds a pantry by cloning the game's wooden chest under a banner, reduced to a plain Container
 * that uses the banner's network object. Cloning under an inactive temporary parent keeps the
 * copy's components from running before they are stripped.
 */
using Jotunn.Managers;
using UnityEngine;

namespace MELVINEX.Village.Food
{
    internal static class PantryChest
    {
        public static readonly Vector3 Offset = new Vector3(0f, 0f, 1.4f);

        public static void AddTo(GameObject banner)
        {
            var chestPrefab = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            var nview = banner.GetComponent<ZNetView>();
            if (chestPrefab == null || nview == null)
            {
                VillagePlugin.Log.LogError("No wood chest prefab: the banner has no pantry.");
                return;
            }

            var tmp = new GameObject("TXCV_tmp");
            tmp.SetActive(false);
            var go = Object.Instantiate(chestPrefab, tmp.transform);
            go.name = "TXCV_Pantry";

            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Shows only the new-looking mesh, because WearNTear, which would switch between
                // these, is destroyed below.
                if (wnt.m_new != null) wnt.m_new.SetActive(true);
                if (wnt.m_worn != null && wnt.m_worn != wnt.m_new) wnt.m_worn.SetActive(false);
                if (wnt.m_broken != null && wnt.m_broken != wnt.m_new) wnt.m_broken.SetActive(false);
            }
            // Only Container and network views survive this pass; the views are removed next, so
            // Container is the sole behaviour left.
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c is Container || c is ZNetView) continue;
                Object.DestroyImmediate(c);
            }
            foreach (var v in go.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(v);
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);

            var container = go.GetComponent<Container>();
            // Points the container at the banner's ZNetView, since the chest's own views are gone.
            container.m_rootObjectOverride = nview;
            container.m_name = "Village pantry";
            container.m_width = 6;
            container.m_height = 4;
            container.m_privacy = Container.PrivacySetting.Public;

            go.AddComponent<Pantry>();
            go.transform.SetParent(banner.transform, false);
            go.transform.localPosition = Offset;
            go.transform.localRotation = Quaternion.identity;
            Object.DestroyImmediate(tmp);
        }
    }
}
