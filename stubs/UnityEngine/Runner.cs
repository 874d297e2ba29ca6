// Stand-in for Unity (player loop; stand-in only class): Runner.Frame(dt) plays one frame: Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, then queued destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Runner
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        public static void Frame(float dt)
        {
            Time.u_Advance(dt);
            Input.u_BeginFrame();
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour b in s_behaviours.ToArray())
                {
                    if (!b.u_started && Runs(b))
                    {
                        b.u_started = true;
                        any = true;
                        Call(b, "Start");
                    }
                }
                if (!any)
                {
                    break;
                }
            }
            MonoBehaviour[] frame = s_behaviours.FindAll(b => b.u_started).ToArray();
            // FixedUpdate runs exactly once per Frame call, whatever dt is. Unity runs it zero or
            // more times per frame, depending on the fixed timestep.
            Each(frame, "FixedUpdate");
            Each(frame, "Update");
            foreach (MonoBehaviour b in frame)
            {
                if (!b.u_destroyed && b.gameObject.activeInHierarchy && b.u_coroutines.Count > 0)
                {
                    foreach (Coroutine co in b.u_coroutines.ToArray())
                    {
                        if (co.u_done || co.Step())
                        {
                            b.u_coroutines.Remove(co);
                        }
                    }
                }
            }
            foreach (MonoBehaviour b in frame)
            {
                if (!b.u_destroyed && b.gameObject.activeInHierarchy && b.u_invokes.Count > 0)
                {
                    RunInvokes(b);
                }
            }
            Each(frame, "LateUpdate");
            for (int pass = 0; pass < 8 && s_destroyQueue.Count > 0; pass++)
            {
                List<KeyValuePair<Object, float>> due = s_destroyQueue.FindAll(p => p.Value <= Time.time);
                if (due.Count == 0)
                {
                    break;
                }
                s_destroyQueue.RemoveAll(p => p.Value <= Time.time);
                foreach (KeyValuePair<Object, float> p in due)
                {
                    DestroyNow(p.Key);
                }
            }
            s_behaviours.RemoveAll(b => b.u_destroyed);
            GameObject.u_all.RemoveAll(g => g.u_destroyed);
        }

        private static bool Runs(MonoBehaviour b) => !b.u_destroyed && b.u_live && b.u_awoken && b.gameObject.activeInHierarchy;

        private static void Each(MonoBehaviour[] frame, string message)
        {
            foreach (MonoBehaviour b in frame)
            {
                if (Runs(b))
                {
                    Call(b, message);
                }
            }
        }

        private static void RunInvokes(MonoBehaviour b)
        {
            foreach (MonoBehaviour.InvokeTimer timer in b.u_invokes.ToArray())
            {
                if (timer.At > Time.time || !b.u_invokes.Contains(timer))
                {
                    continue;
                }
                if (timer.Repeat > 0f)
                {
                    timer.At += timer.Repeat;
                }
                else
                {
                    b.u_invokes.Remove(timer);
                }
                if (!Call(b, timer.Method))
                {
                    Debug.LogError("Trying to Invoke method: " + b.GetType().Name + "." + timer.Method + " couldn't be called.");
                }
            }
        }

        internal static void Register(MonoBehaviour b)
        {
            s_behaviours.Add(b);
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (!s_messages.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
            {
                s_messages[type] = byName = new Dictionary<string, MethodInfo>();
            }
            if (!byName.TryGetValue(message, out MethodInfo found))
            {
                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                byName[message] = found;
            }
            return found;
        }

        // Calls a message method (any access level) if the script declares it; false when it has none.
        internal static bool Call(MonoBehaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null)
            {
                return false;
            }
            try
            {
                object result = m.Invoke(b, null);
                // Any message that returns an IEnumerator is started as a coroutine here,
                // including Update, LateUpdate and invoked methods. Unity does this for Start but
                // not for Update or LateUpdate.
                if (result is IEnumerator routine && !b.u_destroyed && b.gameObject.activeInHierarchy)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        // Brings a component's Awake/OnEnable/OnDisable state in line with its GameObject's active state.
        internal static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour b) || b.u_destroyed || b.gameObject.u_building)
            {
                return;
            }
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.u_awoken)
            {
                b.u_awoken = true;
                Call(b, "Awake");
                if (b.u_destroyed)
                {
                    return;
                }
                active = b.gameObject.activeInHierarchy;
            }
            bool should = active && b.u_awoken && b.u_enabled;
            if (should && !b.u_live)
            {
                b.u_live = true;
                Call(b, "OnEnable");
            }
            else if (!should && b.u_live)
            {
                b.u_live = false;
                Call(b, "OnDisable");
            }
            if (!b.gameObject.activeInHierarchy && b.u_coroutines.Count > 0)
            {
                b.StopAllCoroutines();
            }
        }

        internal static void Refresh(GameObject go)
        {
            if (go.u_building)
            {
                return;
            }
            foreach (Component c in go.u_components.ToArray())
            {
                Refresh(c);
            }
            foreach (Transform child in go.u_transform.u_children.ToArray())
            {
                Refresh(child.gameObject);
            }
        }

        internal static void QueueDestroy(Object obj, float at)
        {
            s_destroyQueue.Add(new KeyValuePair<Object, float>(obj, at));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.u_destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.u_dying = true;
                Refresh(go);
                List<GameObject> tree = new List<GameObject>();
                Gather(go, tree);
                foreach (GameObject g in tree)
                {
                    g.u_dying = true;
                    foreach (Component c in g.u_components.ToArray())
                    {
                        if (c is MonoBehaviour b && b.u_awoken && !b.u_destroyed)
                        {
                            Call(b, "OnDestroy");
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.u_components)
                    {
                        c.u_destroyed = true;
                        if (c is MonoBehaviour b)
                        {
                            b.u_coroutines.Clear();
                            b.u_invokes.Clear();
                        }
                    }
                    g.u_destroyed = true;
                }
                go.u_transform.u_parent?.u_children.Remove(go.u_transform);
                go.u_transform.u_parent = null;
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour b)
                {
                    if (b.u_live)
                    {
                        b.u_live = false;
                        Call(b, "OnDisable");
                    }
                    if (b.u_awoken)
                    {
                        Call(b, "OnDestroy");
                    }
                    b.u_coroutines.Clear();
                    b.u_invokes.Clear();
                }
                comp.u_destroyed = true;
                comp.gameObject?.u_components.Remove(comp);
                return;
            }
            obj.u_destroyed = true;
        }

        private static void Gather(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.u_transform.u_children)
            {
                Gather(child.gameObject, tree);
            }
        }
    }
}
