// Stand-in for the engine's MonoBehaviour: the message methods (Awake, OnEnable, Start, Update, ...)
// found by name through reflection, coroutines stepped by Frames, and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // The parameterless method of that name, private or public, on this type or a base type (cached per type).
        internal static MethodInfo Find(Type type, string method)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, method), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
                return m;
            }
        }

        internal bool Has(string method) { return Find(GetType(), method) != null; }

        // Calls a message method; an exception is logged, as the engine does, and does not travel on.
        internal void Call(string method)
        {
            MethodInfo m = Find(GetType(), method);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e && method == "Start") StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
        }

        internal void WakeIfNeeded()
        {
            if (_awoken || _dead) return;
            _awoken = true;
            Call("Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_dead || _go == null || !_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray()) co.Stop();
            _coroutines.Clear();
        }

        public void Invoke(string methodName, float time)
        {
            Frames.Later(Time.time + time, () => { if (this && isActiveAndEnabled) CallNamed(methodName); }, this, methodName);
        }

        void CallNamed(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called."); return; }
            try { m.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
        }

        public static void print(object message) { Debug.Log(message); }
    }

    public class YieldInstruction { }

    // A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waiting;
        float _until;
        internal bool Done;
        internal int SteppedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal void Stop() { Done = true; _stack.Clear(); }

        bool Waiting()
        {
            switch (_waiting)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < _until;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup < _until;
                case Coroutine c: return !c.Done;
                case CustomYieldInstruction y: return y.keepWaiting;
                case AsyncOperation a: return !a.isDone;
                // WaitForEndOfFrame and WaitForFixedUpdate land here and resume at the next
                // frame's step, unlike Unity, which resumes them at the end of the same frame or
                // after the next physics step.
                default: return false;
            }
        }

        // Runs until the next yield that has to wait; called at start and once per frame.
        internal void Step()
        {
            if (Done || SteppedFrame == Time.frameCount || Waiting()) return;
            SteppedFrame = Time.frameCount;
            _waiting = null;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex, Owner);
                    Finish();
                    return;
                }
                if (Done) return;
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _waiting = y;
                if (y is WaitForSeconds w) _until = Time.time + w.Seconds;
                else if (y is WaitForSecondsRealtime r) _until = Time.realtimeSinceStartup + r.waitTime;
                return;
            }
            Finish();
        }

        void Finish()
        {
            Done = true;
            Owner._coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress here is only 0 or 1, unlike Unity, which also reports values in between while
        /// the operation runs.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else _completed += value; } remove { _completed -= value; } }
        Action<AsyncOperation> _completed;
        internal void Complete() { isDone = true; _completed?.Invoke(this); }
    }
}
