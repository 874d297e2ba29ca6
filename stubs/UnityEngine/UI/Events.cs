// Stand-in for Unity (UnityEngine.Events): UnityAction delegates and UnityEvent lists of listeners that Invoke calls in order; a copy made by Instantiate starts with no runtime listeners, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized]
        private readonly List<UnityAction> u_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => u_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in u_listeners.ToArray())
            {
                call?.Invoke();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized]
        private readonly List<UnityAction<T0>> u_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => u_listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in u_listeners.ToArray())
            {
                call?.Invoke(arg0);
            }
        }
    }
}
