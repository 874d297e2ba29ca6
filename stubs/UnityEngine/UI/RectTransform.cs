// Stand-in for Unity (RectTransform, Rect, RectTransformUtility): a Transform with anchors, pivot and size; its local position follows the anchors in the parent's rect, and a root Canvas covers the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 min => new Vector2(x, y);
        public Vector2 max => new Vector2(x + width, y + height);
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 u_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 u_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 u_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 u_anchoredPosition = Vector2.zero;
        private Vector2 u_sizeDelta = new Vector2(100f, 100f);
        private Vector3 u_pushed;
        private bool u_hasPushed;

        private RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return u_anchorMin; }
            set { SyncChain(); u_anchorMin = value; Push(); }
        }

        public Vector2 anchorMax
        {
            get { return u_anchorMax; }
            set { SyncChain(); u_anchorMax = value; Push(); }
        }

        public Vector2 pivot
        {
            get { return u_pivot; }
            set { SyncChain(); u_pivot = value; Push(); }
        }

        public Vector2 sizeDelta
        {
            get { return u_sizeDelta; }
            set { SyncChain(); u_sizeDelta = value; Push(); }
        }

        public Vector2 anchoredPosition
        {
            get { SyncChain(); return u_anchoredPosition; }
            set { SyncChain(); u_anchoredPosition = value; Push(); }
        }

        public Vector2 offsetMin
        {
            get { SyncChain(); return u_anchoredPosition - u_sizeDelta * u_pivot; }
            set
            {
                Vector2 max = offsetMax;
                u_sizeDelta = max - value;
                u_anchoredPosition = value + u_sizeDelta * u_pivot;
                Push();
            }
        }

        public Vector2 offsetMax
        {
            get { SyncChain(); return u_anchoredPosition + u_sizeDelta * (Vector2.one - u_pivot); }
            set
            {
                Vector2 min = offsetMin;
                u_sizeDelta = value - min;
                u_anchoredPosition = min + u_sizeDelta * u_pivot;
                Push();
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-u_pivot.x * size.x, -u_pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            SyncChain();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        private bool IsRootCanvas => !(parent is RectTransform) && gameObject != null && gameObject.GetComponent<Canvas>() != null;

        private Vector2 Size()
        {
            if (parent is RectTransform p)
            {
                Rect pr = p.rect;
                return pr.size * (u_anchorMax - u_anchorMin) + u_sizeDelta;
            }
            return IsRootCanvas ? new Vector2(Screen.width, Screen.height) : u_sizeDelta;
        }

        // The point in the parent's space the anchored position is measured from.
        private Vector2 Reference()
        {
            if (parent is RectTransform p)
            {
                Rect pr = p.rect;
                Vector2 at = u_anchorMin + (u_anchorMax - u_anchorMin) * u_pivot;
                return pr.min + pr.size * at;
            }
            return Vector2.zero;
        }

        // Picks up a move made through the Transform (position, SetParent keeping the world
        // position), then places the local position from the anchors.
        private void Sync()
        {
            Vector3 lp = localPosition;
            if (IsRootCanvas)
            {
                u_anchoredPosition = Vector2.zero;
                Vector2 size = Size();
                localPosition = new Vector3(size.x * u_pivot.x, size.y * u_pivot.y, lp.z);
                u_pushed = localPosition;
                u_hasPushed = true;
                return;
            }
            if (u_hasPushed && lp != u_pushed)
            {
                u_anchoredPosition = (Vector2)lp - Reference();
            }
            Push();
        }

        private void Push()
        {
            Vector2 at = Reference() + u_anchoredPosition;
            Vector3 lp = new Vector3(at.x, at.y, localPosition.z);
            localPosition = lp;
            u_pushed = lp;
            u_hasPushed = true;
        }

        /// <summary>
        /// Reading position or localPosition never syncs, so after a parent's size or anchors
        /// change they stay stale until an anchored property, GetWorldCorners or a
        /// RectTransformUtility call runs this; Unity keeps them current.
        /// </summary>
        internal void SyncChain()
        {
            List<RectTransform> chain = new List<RectTransform>();
            for (Transform t = this; t is RectTransform rt; t = t.parent)
            {
                chain.Add(rt);
            }
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                chain[i].Sync();
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This ignores cam, treats the screen point as a world point at z 0 and always returns
            // true; Unity casts a ray through cam when one is given and returns false if the ray
            // misses the rectangle's plane.
            rect.SyncChain();
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }
    }
}
