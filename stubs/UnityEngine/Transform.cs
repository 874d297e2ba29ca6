// Stand-in for Unity (Transform): a real parent/child tree with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform u_parent;
        internal readonly List<Transform> u_children = new List<Transform>();
        internal Vector3 u_localPosition = Vector3.zero;
        internal Quaternion u_localRotation = Quaternion.identity;
        internal Vector3 u_localScale = Vector3.one;

        protected Transform()
        {
        }

        internal void u_TakeOver(Transform old)
        {
            u_localPosition = old.u_localPosition;
            u_localRotation = old.u_localRotation;
            u_localScale = old.u_localScale;
            u_parent = old.u_parent;
            if (u_parent != null)
            {
                u_parent.u_children[u_parent.u_children.IndexOf(old)] = this;
            }
            foreach (Transform child in old.u_children)
            {
                child.u_parent = this;
                u_children.Add(child);
            }
            old.u_children.Clear();
            old.u_parent = null;
        }

        public Vector3 localPosition
        {
            get { return u_localPosition; }
            set { u_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return u_localRotation; }
            set { u_localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return u_localScale; }
            set { u_localScale = value; }
        }

        public Vector3 position
        {
            get { return u_parent == null ? u_localPosition : u_parent.TransformPoint(u_localPosition); }
            set { u_localPosition = u_parent == null ? value : u_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return u_parent == null ? u_localRotation : u_parent.rotation * u_localRotation; }
            set { u_localRotation = u_parent == null ? value : Quaternion.Inverse(u_parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        /// <summary>
        /// Scales are multiplied component by component, ignoring any rotation between levels;
        /// Unity's lossyScale accounts for rotated parents.
        /// </summary>
        public Vector3 lossyScale => u_parent == null ? u_localScale : Vector3.Scale(u_parent.lossyScale, u_localScale);

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = u_localPosition + u_localRotation * Vector3.Scale(u_localScale, position);
            return u_parent == null ? p : u_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = u_parent == null ? position : u_parent.InverseTransformPoint(position);
            Vector3 q = Quaternion.Inverse(u_localRotation) * (p - u_localPosition);
            return new Vector3(Div(q.x, u_localScale.x), Div(q.y, u_localScale.y), Div(q.z, u_localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent
        {
            get { return u_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.u_parent != null)
                {
                    t = t.u_parent;
                }
                return t;
            }
        }

        public int childCount => u_children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= u_children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }
            return u_children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == u_parent)
            {
                return;
            }
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of its own descendant " + parent.name);
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            u_parent?.u_children.Remove(this);
            u_parent = parent;
            parent?.u_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                u_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                Runner.Refresh(gameObject);
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.u_parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.u_children)
                {
                    if (!child.u_destroyed && child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A root always gets 0 here; in Unity, a root's index is its place among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => u_parent == null ? 0 : u_parent.u_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // Roots are left in place here; Unity reorders them among the scene's root objects.
            if (u_parent == null)
            {
                return;
            }
            List<Transform> list = u_parent.u_children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => u_children.ToArray().GetEnumerator();
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
