// Stand-in for the engine's UnityEvent (used by the UI's onClick, onEndEdit and event triggers, and
// by game events): listeners that Invoke calls in the order they were added. Persistent
// listeners, which a scene would hold, report their target object (the stand-in has none).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Object> _persistentTargets = new List<Object>();

        public int GetPersistentEventCount() { return _persistentTargets.Count; }
        public Object GetPersistentTarget(int index) { return _persistentTargets[index]; }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _listeners.ToArray()) call(arg0); }
    }
}
