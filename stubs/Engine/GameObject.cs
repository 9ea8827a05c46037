// Stand-in for the engine's GameObject, Component and Behaviour: a component list with a Transform,
// active state that calls OnEnable/OnDisable, and a registry of the live GameObjects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _dontDestroy;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject { get { return this; } }
        public Transform transform { get { return _transform; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            _nameRaw = name;
            bool rect = false;
            if (components != null) foreach (Type t in components) if (typeof(RectTransform).IsAssignableFrom(t)) rect = true;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._go = this;
            _components.Add(_transform);
            Live.Add(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal string _name { get { return _nameRaw; } set { _nameRaw = value; } }

        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (_dead || !_activeSelf) return false;
                Transform p = _transform._parent;
                return p == null || p._go.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object returns silently here, where Unity throws
            // MissingReferenceException.
            if (_dead || _activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) HierarchyActiveChanged(now);
        }

        // Called when this object's activeInHierarchy flipped: behaviours below wake, enable or disable.
        internal void HierarchyActiveChanged(bool now)
        {
            foreach (Component c in _components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._dead) continue;
                if (now)
                {
                    mb.WakeIfNeeded();
                    if (mb._enabled && !mb._dead && activeInHierarchy) mb.Call("OnEnable");
                }
                else
                {
                    if (mb._enabled && mb._awoken) mb.Call("OnDisable");
                    mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in _transform._children.ToArray())
                if (child._go._activeSelf && !child._go._dead) child._go.HierarchyActiveChanged(now);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (_dead) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(_transform)) return null;
                // A RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                var rt = (Transform)Activator.CreateInstance(componentType, true);
                rt._go = this;
                rt.TakeOver(_transform);
                _components[_components.IndexOf(_transform)] = rt;
                _transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            // DisallowMultipleComponent is not checked here, so a second copy is added; Unity
            // refuses to add a second component of such a class.
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.WakeIfNeeded();
                if (mb._enabled && !mb._dead && activeInHierarchy) mb.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            // A destroyed object gives null here; Unity throws MissingReferenceException instead.
            if (_dead) return null;
            foreach (Component c in _components) if (!c._dead && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(typeof(T), l, false, true); return l.ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(type, l, true, includeInactive);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(typeof(T), l, true, includeInactive); return l.ToArray(); }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                {
                    Component c = t._go.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }

        // Components of a type on this object (and below it, depth first), skipping inactive objects unless asked.
        void Collect<T>(Type type, List<T> into, bool children, bool includeInactive)
        {
            if (_dead || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in _components.ToArray()) if (!c._dead && type.IsInstanceOfType(c)) into.Add((T)(object)c);
            if (children)
                foreach (Transform child in _transform._children.ToArray()) child._go.Collect(type, into, true, includeInactive);
        }

        public bool CompareTag(string tag) { return this.tag == tag; }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in Live.ToArray())
                    if (!go._dead && go._transform._parent == null && go._name == first && go.activeInHierarchy)
                    {
                        if (slash < 0) return go;
                        Transform t = go._transform.Find(path.Substring(slash + 1));
                        if (t != null && t._go.activeInHierarchy) return t._go;
                    }
                return null;
            }
            foreach (GameObject go in Live.ToArray())
                if (!go._dead && go._name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // This code sets no mesh or material, where Unity fills the MeshFilter with the
            // primitive's mesh and gives the renderer a default material.
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (_dead) return;
            bool active = activeInHierarchy;
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && !mb._dead)
                {
                    if (active && mb._enabled && mb._awoken) mb.Call("OnDisable");
                    mb.StopAllCoroutines();
                }
            foreach (Transform child in _transform._children.ToArray()) child._go.DestroyNow();
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb._dead && mb._awoken) mb.Call("OnDestroy");
                c._dead = true;
            }
            _dead = true;
            if (_transform._parent != null) _transform._parent._children.Remove(_transform);
            Live.Remove(this);
        }

        // Instantiate's copy: the tree of GameObjects with field-copied components (no Awake yet).
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            bool rect = src._transform is RectTransform;
            var go = new GameObject(src._name, rect ? new[] { typeof(RectTransform) } : null);
            go._activeSelf = src._activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            map[src._transform] = go._transform;
            go._transform.CopyLocal(src._transform);
            foreach (Component c in src._components)
            {
                if (c._dead || c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._go = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src._transform._children)
            {
                GameObject cc = CloneTree(child._go, map);
                cc._transform._parent = go._transform;
                go._transform._children.Add(cc._transform);
            }
            return go;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null stays null here; Unity's serialiser turns a null string, array, List or
                // Serializable class field into an empty or newly constructed value in the copy.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case System.Collections.IList l when v.GetType().IsGenericType:
                    var list = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in l) list.Add(CopyValue(item, map));
                    return list;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            // Every instance field of a Serializable value is copied here, private ones included;
            // Unity's serialiser copies only public fields and those marked SerializeField.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(copy, CopyValue(f.GetValue(v), map));
            return copy;
        }

        internal static void FinishClone(Dictionary<Object, Object> map)
        {
            // Serialised fields are copied (deeply, as the engine's serialiser would), object
            // references inside the copied tree point at the copies; other fields keep their initial values.
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (!(pair.Key is Component src) || src is Transform) continue;
                foreach (FieldInfo f in JsonUtility.Fields(src.GetType(), true))
                    f.SetValue(pair.Value, CopyValue(f.GetValue(src), map));
                if (src is Behaviour b) ((Behaviour)pair.Value)._enabled = b._enabled;
            }
            foreach (Object o in map.Values)
                if (o is GameObject go && (go._transform._parent == null || !map.ContainsValue(go._transform._parent._go)) && go.activeInHierarchy)
                    go.HierarchyActiveChanged(true);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject { get { return _go; } }
        public Transform transform { get { return _go?._transform; } }
        public string tag { get { return _go.tag; } set { _go.tag = value; } }

        public bool CompareTag(string tag) { return _go.CompareTag(tag); }
        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return _go.GetComponent(type); }
        public T[] GetComponents<T>() { return _go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return _go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _go.GetComponentInParent<T>(); }

        // Destroying a component takes it off its GameObject.
        internal override void DestroyNow()
        {
            if (_dead) return;
            if (this is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted.");
            if (this is MonoBehaviour mb)
            {
                if (mb._enabled && mb._awoken && _go != null && _go.activeInHierarchy) mb.Call("OnDisable");
                mb.StopAllCoroutines();
                if (mb._awoken) mb.Call("OnDestroy");
            }
            _dead = true;
            _go?._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && !_dead && _go != null && _go.activeInHierarchy)
                {
                    if (value) { mb.WakeIfNeeded(); mb.Call("OnEnable"); }
                    else if (mb._awoken) mb.Call("OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled { get { return !_dead && _enabled && _go != null && _go.activeInHierarchy; } }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
