// Stand-in for the engine's Object: a name, an instance id, and "destroyed is null"
// (==, != and the bool conversion treat a destroyed object as null, as the engine does).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        string _name = "";
        internal bool _dead;
        static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        static int _assetsPruneAt = 256;

        // Objects that live outside GameObjects (textures, materials, scriptable objects ...) are
        // remembered weakly, so Resources.FindObjectsOfTypeAll can find them.
        protected Object()
        {
            if (this is GameObject || this is Component) return;
            lock (_assets)
            {
                if (_assets.Count >= _assetsPruneAt)
                {
                    _assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o._dead);
                    _assetsPruneAt = Math.Max(256, _assets.Count * 2);
                }
                _assets.Add(new WeakReference<Object>(this));
            }
        }

        internal static List<Object> Assets()
        {
            var list = new List<Object>();
            lock (_assets)
                foreach (WeakReference<Object> w in _assets)
                    if (w.TryGetTarget(out Object o) && !o._dead) list.Add(o);
            return list;
        }

        public string name
        {
            get { return this is Component c && c._go != null ? c._go._name : _name; }
            set { if (this is Component c && c._go != null) c._go._name = value; else _name = value ?? ""; }
        }

        internal string _nameRaw { get { return _name; } set { _name = value ?? ""; } }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        public override string ToString() { return Alive(this) ? name + " (" + GetType().FullName + ")" : "null"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return _id; }

        static bool Alive(Object o) { return (object)o != null && !o._dead; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        // What destroying means for this kind of object (a GameObject takes its components and children along).
        internal virtual void DestroyNow() { _dead = true; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        /// <summary>
        /// A zero delay destroys at once here, so the object reads as null straight away, unlike
        /// Unity, which holds actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) Frames.Later(Time.time + t, () => { if (Alive(obj)) obj.DestroyNow(); });
            else obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._dontDestroy = true;
        }

        // Instantiate: a GameObject (or a component's GameObject) is copied with its hierarchy;
        // component fields are copied, references inside the copied hierarchy point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, null, null); }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // A shallow copy: reference-typed fields such as lists stay shared with the
                // original, unlike Unity, which copies such an object through its serialized data.
                Object copy = (Object)original.MemberwiseClone();
                typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, System.Threading.Interlocked.Increment(ref _nextId));
                copy._name = original._name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.CloneTree(srcGo, map);
            root._name = srcGo._name + "(Clone)";
            Transform t = root.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            GameObject.FinishClone(map);
            return original is GameObject ? root : map[original];
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T), false); }
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in Search(type, includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Search(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        // Live objects of a type: GameObjects, or components on live GameObjects.
        internal static IEnumerable<Object> Search(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go._components.ToArray())
                {
                    if (!Alive(c) || !type.IsInstanceOfType(c)) continue;
                    yield return c;
                }
            }
        }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
}
