// Stand-in for Unity (GameObject): a node with a Transform and components, active state, layer, tag and component lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> u_all = new List<GameObject>();
        internal readonly List<Component> u_components = new List<Component>();
        internal Transform u_transform;
        internal bool u_activeSelf = true;
        internal bool u_building;
        internal bool u_dying;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform), false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, TransformTypeOf(components), false)
        {
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, Type transformType, bool building)
        {
            this.name = name;
            u_building = building;
            u_transform = (Transform)Component.u_Create(transformType, this);
            u_components.Add(u_transform);
            u_all.Add(this);
        }

        private static Type TransformTypeOf(Type[] components)
        {
            foreach (Type t in components)
            {
                if (typeof(Transform).IsAssignableFrom(t))
                {
                    return t;
                }
            }
            return typeof(Transform);
        }

        public Transform transform => u_transform;

        public GameObject gameObject => this;

        /// <summary>
        /// This stub keeps any int, while Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// This stub takes any string, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => u_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (u_destroyed || u_dying || !u_activeSelf)
                {
                    return false;
                }
                Transform p = u_transform.u_parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (u_destroyed || u_activeSelf == value)
            {
                return;
            }
            u_activeSelf = value;
            Runner.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (u_destroyed)
            {
                throw new InvalidOperationException("AddComponent on a destroyed GameObject " + name);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (u_transform.GetType() == componentType)
                {
                    return u_transform;
                }
                Transform old = u_transform;
                Transform t = (Transform)Component.u_Create(componentType, this);
                t.u_TakeOver(old);
                u_transform = t;
                u_components[u_components.IndexOf(old)] = t;
                old.u_destroyed = true;
                return t;
            }
            Component c = u_AddRaw(componentType);
            Runner.Refresh(c);
            return c;
        }

        internal Component u_AddRaw(Type componentType)
        {
            Component c = Component.u_Create(componentType, this);
            u_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Runner.Register(mb);
            }
            return c;
        }

        /// <summary>
        /// A T that is neither a Component nor an interface just gives default here, while Unity
        /// throws an ArgumentException for it.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in u_components)
            {
                if (!c.u_destroyed && c is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in u_components)
            {
                if (!c.u_destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (go.u_destroyed || (!includeInactive && !go.activeInHierarchy))
            {
                return false;
            }
            foreach (Component c in go.u_components)
            {
                if (!c.u_destroyed && c is T t)
                {
                    found.Add(t);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in go.u_transform.u_children)
            {
                if (Collect(child.gameObject, includeInactive, found, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = u_transform; t != null; t = t.u_parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }
    }
}
