// Stand-in for Unity (MonoBehaviour, coroutines, yield instructions): scripts with coroutines and Invoke timers that Runner.Frame drives.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool u_awoken;
        internal bool u_live;
        internal bool u_started;
        internal readonly List<Coroutine> u_coroutines = new List<Coroutine>();
        internal readonly List<InvokeTimer> u_invokes = new List<InvokeTimer>();

        internal sealed class InvokeTimer
        {
            public string Method;
            public float At;
            public float Repeat;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(routine);
            if (!co.Step())
            {
                u_coroutines.Add(co);
            }
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in u_coroutines)
            {
                co.u_done = true;
            }
            u_coroutines.Clear();
        }

        public void Invoke(string methodName, float time)
        {
            u_invokes.Add(new InvokeTimer { Method = methodName, At = Time.time + time, Repeat = -1f });
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            u_invokes.Add(new InvokeTimer { Method = methodName, At = Time.time + time, Repeat = Math.Max(repeatRate, 0.0001f) });
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly object s_nextFrame = new object();
        private readonly Stack<IEnumerator> u_stack = new Stack<IEnumerator>();
        private object u_wait;
        private int u_waitFrame;
        private float u_waitUntil;
        internal bool u_done;

        internal Coroutine(IEnumerator routine)
        {
            u_stack.Push(routine);
        }

        private bool Ready()
        {
            switch (u_wait)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.time >= u_waitUntil;
                case CustomYieldInstruction c:
                    return !c.keepWaiting;
                case Coroutine other:
                    return other.u_done;
                default:
                    // Any other yielded value, including a YieldInstruction with no case of its
                    // own, resumes only on a later frame in this stub. Unity resumes some
                    // instructions within the same frame; WaitForEndOfFrame, for example, resumes
                    // at the end of the current frame.
                    return Time.frameCount > u_waitFrame;
            }
        }

        // Runs the routine until its next wait; true when it has finished.
        internal bool Step()
        {
            while (!u_done)
            {
                if (!Ready())
                {
                    return false;
                }
                u_wait = null;
                IEnumerator top = u_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    u_done = true;
                    break;
                }
                if (!more)
                {
                    u_stack.Pop();
                    if (u_stack.Count == 0)
                    {
                        u_done = true;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    u_stack.Push(nested);
                    continue;
                }
                u_wait = y ?? s_nextFrame;
                u_waitFrame = Time.frameCount;
                if (y is WaitForSeconds w)
                {
                    u_waitUntil = Time.time + w.m_Seconds;
                }
                return false;
            }
            return true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float u_until;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
            // The end time is fixed here, when the object is constructed, and waitTime is never
            // read again, so setting it changes nothing. Unity starts counting from waitTime when
            // the instruction is first waited on.
            u_until = Time.realtimeSinceStartup + time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting => Time.realtimeSinceStartup < u_until;
    }
}
