using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MELVINEX.Village.Gui
{
    /// Hover tooltip. Attach to any GameObject; an existing graphic on it is made a raycast target so the
    /// object becomes a hover surface. One tip is visible at a time, anywhere in the Village UI.
    internal class Tip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// Fills the tip (built into a fresh, child-less rect) when it appears.
        public Action<RectTransform> BuildTip;

        private GameObject _shown;
        private static Tip _current;

        public static void On(GameObject go, Action<RectTransform> build)
        {
            (go.GetComponent<Tip>() ?? go.AddComponent<Tip>()).BuildTip = build;
            Graphic g = go.GetComponent<Graphic>();
            if (g != null) g.raycastTarget = true;
        }

        public void OnPointerEnter(PointerEventData e) => Show();

        private void Show()
        {
            // An already shown tip is not rebuilt, so repeated enter events do not stack copies.
            if (BuildTip == null || _shown != null) return;
            RectTransform layer = Book.Instance?.TipLayer;
            if (layer == null) return;
            // Closing the previous owner first keeps a single tip on screen across all controls.
            if (_current != null && _current != this) _current.Hide();
            RectTransform tip = Kit.Rect(layer, "tip", 0, 0, 0, 0);
            RectTransform r = (RectTransform)transform;
            Vector3[] c = new Vector3[4];
            r.GetWorldCorners(c);
            tip.position = c[0];                      // bottom-left of the hovered control
            // A failing builder is logged, and the empty tip is still recorded so it can be hidden
            // later.
            try { BuildTip(tip); }
            catch (Exception ex) { VillagePlugin.Log.LogError("[ui] tip: " + ex); }
            _shown = tip.gameObject;
            _current = this;
        }

        // True while the hovered control is under the mouse, tested by screen point so it does not
        // depend on pointer events arriving.
        private bool PointerOver()
        {
            Canvas cv = GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for screen-point tests.
            Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, Input.mousePosition, cam);
        }

        /// Re-shows the hover tip on whichever control under root is now beneath the mouse.
        /// No tip showing: no work done.
        public static void Carry(bool hadTip, Transform root)
        {
            if (!hadTip || root == null) return;
            // Only the first matching control gets the tip.
            foreach (Tip t in root.GetComponentsInChildren<Tip>())
                if (t.isActiveAndEnabled && t.PointerOver()) { t.Show(); return; }
        }

        public static bool Showing => _current != null && _current._shown != null;

        private void Update()
        {
            // A lost exit event must not leave the tip covering the screen forever.
            if (_shown != null && !PointerOver()) Hide();
        }

        public void OnPointerExit(PointerEventData e) => Hide();

        /// <summary>
        /// Disabling or destroying the control must also remove its tip, since Update stops
        /// running.
        /// </summary>
        private void OnDisable() { Hide(); }
        private void OnDestroy() { Hide(); }

        private void Hide()
        {
            if (_shown != null) { Destroy(_shown); _shown = null; }
            // Only the owner clears the shared slot, so hiding a stale tip cannot drop another
            // control's tip.
            if (_current == this) _current = null;
        }
    }

    /// Drag handle for a scroll area's vertical scrollbar. Grabbing the thumb keeps the grab point under
    /// the pointer; grabbing the track centres the thumb on the pointer.
    internal class ThumbDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public ScrollArea Area;
        public bool IsTrack;
        private float _grab;

        private float LocalY(PointerEventData e)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)Area.Thumb.parent, e.position, e.pressEventCamera, out Vector2 p);
            return -p.y;                              // distance from the viewport top edge
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (Area == null || Area.Thumb == null) return;
            float y = LocalY(e), top = -Area.Thumb.anchoredPosition.y, h = Area.Thumb.sizeDelta.y;
            // Inside the thumb, keep the grab offset so the thumb does not jump; on the track or
            // outside the thumb, centre it on the pointer.
            _grab = IsTrack || y < top || y > top + h ? h / 2f : y - top;
            Move(y);
        }

        public void OnDrag(PointerEventData e)
        {
            if (Area != null && Area.Thumb != null) Move(LocalY(e));
        }

        private void Move(float y)
        {
            float h = Area.Thumb.sizeDelta.y, space = Area.TrackHeight - h;
            // Fraction of travel, clamped to 0..1. Example: track top 10, track height 200, thumb
            // 50, grab 25, y 110 gives (110-25-10)/150 = 0.5. With no spare track the list stays
            // at the top.
            float f = space > 0f ? Mathf.Clamp01((y - _grab - Area.TrackTop) / space) : 0f;
            // Scroll range is never negative, so content shorter than the view always scrolls to
            // 0.
            Area.SetOffset(f * Mathf.Max(0f, Area.ContentHeight - Area.ViewHeight));
            Area.Apply();
        }
    }
}
