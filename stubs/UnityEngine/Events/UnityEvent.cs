// Stands in for UnityEngine.Events: UnityAction delegates and UnityEvents with runtime listener lists.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        readonly List<Delegate> listeners = new List<Delegate>();

        protected void Add(Delegate listener) { lock (listeners) listeners.Add(listener); }
        /// <summary>
        /// This stub removes only the first equal listener, while Unity's RemoveListener removes
        /// every runtime listener with the same target and method.
        /// </summary>
        protected void Remove(Delegate listener) { lock (listeners) listeners.Remove(listener); }
        public void RemoveAllListeners() { lock (listeners) listeners.Clear(); }

        // Invoking goes over a copy, so listeners may add or remove listeners; a listener of a destroyed Object is skipped.
        protected Delegate[] Listeners() { lock (listeners) return listeners.FindAll(d => !(d.Target is Object o) || o != null).ToArray(); }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        public void RemoveListener(UnityAction call) { Remove(call); }
        public void Invoke() { foreach (UnityAction call in Listeners()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        public void RemoveListener(UnityAction<T0> call) { Remove(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Listeners()) call(arg0); }
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { Remove(call); }
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> call in Listeners()) call(arg0, arg1); }
    }

    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { Add(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { Remove(call); }
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> call in Listeners()) call(arg0, arg1, arg2); }
    }
}
