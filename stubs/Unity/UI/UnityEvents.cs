// Stand-in for the Unity engine (not Unity's code): UnityEngine.Events, written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    // Listeners added from code live only at run time: the list is not serialized, so an instantiated
    // copy starts without them, as in Unity.
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] List<Delegate> calls;

        List<Delegate> Calls => calls ??= new List<Delegate>();

        protected void Add(Delegate d) { if (d != null) Calls.Add(d); }

        protected void Remove(Delegate d)
        {
            if (d == null || calls == null) return;
            for (int i = calls.Count - 1; i >= 0; i--)
                if (calls[i].Equals(d)) { calls.RemoveAt(i); }
        }

        public void RemoveAllListeners() => calls?.Clear();

        // A snapshot, so listeners may add or remove listeners while the event runs. An exception in a
        // listener goes to the caller (the event system logs it), as in Unity.
        protected Delegate[] Snapshot() => calls == null || calls.Count == 0 ? Array.Empty<Delegate>() : calls.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (var d in Snapshot()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var d in Snapshot()) ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }
}
