// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityEvent<T0>, UnityEvent<T0,T1>, UnityAction),
// written from this project's callers: runtime listeners only, no serialized persistent listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Listeners run in the order added; a listener may add or remove listeners while it runs.</summary>
    [Serializable]
    public abstract class UnityEventBase<TAction> where TAction : Delegate
    {
        // Runtime listeners are not serialized: a copy made by Instantiate starts with none.
        [NonSerialized] List<TAction> listeners;
        List<TAction> Listeners => listeners ??= new List<TAction>();

        public void AddListener(TAction call) => Listeners.Add(call);
        public void RemoveListener(TAction call) => Listeners.Remove(call);

        protected TAction[] Snapshot() => Listeners.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke()
        {
            foreach (var call in Snapshot())
                call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0)
        {
            foreach (var call in Snapshot())
                call(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var call in Snapshot())
                call(arg0, arg1);
        }
    }
}
