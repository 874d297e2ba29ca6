// Stand-in for Unity (Component, Behaviour): a part of a GameObject; lookups forward to the GameObject; Behaviour.enabled drives OnEnable/OnDisable.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Components learn their GameObject from a thread-static owner that u_Create sets only while
    /// the constructor runs and then restores. A component made without an owner has no GameObject,
    /// so tag and every lookup throw NullReferenceException, unlike an attached Unity component,
    /// which always has one.
    /// </summary>
    public class Component : Object
    {
        [ThreadStatic]
        private static GameObject s_owner;
        internal GameObject u_gameObject;

        protected Component()
        {
            u_gameObject = s_owner;
        }

        internal static Component u_Create(Type type, GameObject owner)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentException("Cannot add component of type " + type.Name);
            }
            GameObject previous = s_owner;
            s_owner = owner;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.u_gameObject = owner;
                return c;
            }
            finally
            {
                s_owner = previous;
            }
        }

        public GameObject gameObject => u_gameObject;

        public Transform transform => u_gameObject?.u_transform;

        public override string name
        {
            get { return u_gameObject != null ? u_gameObject.name : base.name; }
            set
            {
                if (u_gameObject != null)
                {
                    u_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get { return u_gameObject.tag; }
            set { u_gameObject.tag = value; }
        }

        public T GetComponent<T>() => u_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => u_gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => u_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => u_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => u_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => u_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => u_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => u_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool u_enabled = true;

        public bool enabled
        {
            get { return u_enabled; }
            set
            {
                if (u_enabled == value)
                {
                    return;
                }
                u_enabled = value;
                Runner.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => !u_destroyed && u_enabled && u_gameObject.activeInHierarchy;
    }
}
