// Stand-in for Unity (Object): identity, name, Unity's null rule, Instantiate (clone with remapped references), Destroy at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int u_instanceId = --s_nextInstanceId;
        private string u_name = "";
        internal bool u_destroyed;
        internal bool u_destroyQueued;
        internal bool u_dontDestroyOnLoad;

        public virtual string name
        {
            get { return u_name; }
            set { u_name = value ?? ""; }
        }

        public int GetInstanceID() => u_instanceId;

        internal static bool IsDead(Object o) => o is null || o.u_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsDead(x), yn = IsDead(y);
            if (xn || yn)
            {
                return xn && yn;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsDead(exists);

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return u_destroyed;
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode() => u_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsDead(target))
            {
                target.u_dontDestroyOnLoad = true;
            }
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj) || obj.u_destroyQueued)
            {
                return;
            }
            obj.u_destroyQueued = true;
            Runner.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsDead(obj))
            {
                Runner.DestroyNow(obj);
            }
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.u_all.ToArray())
            {
                if (go.u_destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                    continue;
                }
                foreach (Component c in go.u_components)
                {
                    if (!c.u_destroyed && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            Object[] all = FindObjectsByType(typeof(T), sortMode);
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                result[i] = (T)all[i];
            }
            return result;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, parent, worldPositionStays, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, false, new Pose(position, rotation));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, new Pose(position, rotation));
        }

        private sealed class Pose
        {
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;

            public Pose(Vector3 position, Quaternion rotation)
            {
                Position = position;
                Rotation = rotation;
            }
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Pose pose)
        {
            if (IsDead(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Here a copy of an object that is neither a GameObject nor a Component gets every
                // instance field not marked NonSerialized, including private and readonly fields.
                // Unity's copy of such an object, for example a ScriptableObject, carries over
                // only its serialized fields.
                Object copy = (Object)CloneFields(original, new Dictionary<Object, Object>(), 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<GameObject> built = new List<GameObject>();
            GameObject clone = BuildTree(source, null, map, built);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from)
                {
                    CopyFields(from, pair.Value, map);
                }
            }
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            if (pose != null)
            {
                t.SetParent(parent, false);
                t.position = pose.Position;
                t.rotation = pose.Rotation;
            }
            else
            {
                Vector3 p = source.transform.position;
                Quaternion r = source.transform.rotation;
                t.SetParent(parent, false);
                if (parent == null || worldPositionStays)
                {
                    t.position = p;
                    t.rotation = r;
                }
            }
            foreach (GameObject go in built)
            {
                go.u_building = false;
            }
            Runner.Refresh(clone);
            return map[original];
        }

        private static GameObject BuildTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<GameObject> built)
        {
            GameObject go = new GameObject(source.name, source.transform.GetType(), true);
            built.Add(go);
            map[source] = go;
            map[source.transform] = go.transform;
            go.layer = source.layer;
            go.tag = source.tag;
            go.u_activeSelf = source.u_activeSelf;
            Transform t = go.transform;
            t.u_localPosition = source.transform.u_localPosition;
            t.u_localRotation = source.transform.u_localRotation;
            t.u_localScale = source.transform.u_localScale;
            if (parent != null)
            {
                t.u_parent = parent;
                parent.u_children.Add(t);
            }
            foreach (Component c in source.u_components)
            {
                if (c is Transform || c.u_destroyed)
                {
                    continue;
                }
                map[c] = go.u_AddRaw(c.GetType());
            }
            foreach (Transform child in source.transform.u_children.ToArray())
            {
                BuildTree(child.gameObject, t, map, built);
            }
            return go;
        }

        private static readonly Type[] s_engineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b)
            {
                ((Behaviour)to).u_enabled = b.u_enabled;
            }
            for (Type t = from.GetType(); t != null && Array.IndexOf(s_engineBases, t) < 0 && t != typeof(object); t = t.BaseType)
            {
                bool native = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || (f.IsInitOnly && !native))
                    {
                        continue;
                    }
                    if (!native && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                    {
                        continue;
                    }
                    object value = f.GetValue(from);
                    if (TryCopyValue(value, map, 0, native, out object copy))
                    {
                        f.SetValue(to, copy);
                    }
                }
            }
        }

        private static bool IsEngineType(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal) || ns == "TMPro";
        }

        private static bool TryCopyValue(object value, Dictionary<Object, Object> map, int depth, bool native, out object copy)
        {
            copy = value;
            // A null field stays null in the clone here. Unity does not keep null for a plain
            // [Serializable] class field, so the clone gets a new default instance in that field.
            if (value == null || value is string || value is ValueType)
            {
                return true;
            }
            if (value is Object uo)
            {
                copy = map.TryGetValue(uo, out Object mapped) ? mapped : uo;
                return true;
            }
            if (value is Delegate)
            {
                return native;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array arr = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    TryCopyValue(array.GetValue(i), map, depth + 1, native, out object e);
                    arr.SetValue(e, i);
                }
                copy = arr;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    TryCopyValue(item, map, depth + 1, native, out object e);
                    list.Add(e);
                }
                copy = list;
                return true;
            }
            if ((type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal))
            {
                if (!native)
                {
                    return false;
                }
                ConstructorInfo ctor = type.GetConstructor(new[] { type });
                if (ctor == null)
                {
                    foreach (Type i in type.GetInterfaces())
                    {
                        ctor = ctor ?? type.GetConstructor(new[] { i });
                    }
                }
                copy = ctor != null ? ctor.Invoke(new[] { value }) : value;
                return true;
            }
            // In this stub, a class instance without [Serializable], or one reached at depth eight
            // or more, is assigned to the clone as the same shared reference. Unity does not
            // serialize fields of a class without [Serializable], so in Unity the clone never
            // shares that instance with the original.
            if (type.IsDefined(typeof(SerializableAttribute), false) && depth < 8)
            {
                copy = CloneFields(value, map, depth + 1);
            }
            return true;
        }

        private static object CloneFields(object value, Dictionary<Object, Object> map, int depth)
        {
            Type type = value.GetType();
            object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if (TryCopyValue(f.GetValue(value), map, depth, true, out object e))
                    {
                        f.SetValue(copy, e);
                    }
                }
            }
            return copy;
        }
    }
}
