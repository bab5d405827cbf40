// Stand-in for the Unity engine's object model (UnityEngine): object life and Unity's null,
// GameObjects, components, behaviours, transforms, coroutines and the frame loop that a host
// drives through UnityEngine.Host. Written from what the mod calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3 }
    public class ScriptableObject : Object { }

    public class Object
    {
        static int nextId;
        internal bool destroyed;
        int id = ++nextId;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object o, float t = 0f) => Host.Destroy(o, t);
        public static void DestroyImmediate(Object o) => Host.DestroyNow(o);
        /// <summary>
        /// Does nothing here, so no object is set apart to outlive a scene load; Unity moves the
        /// object into a separate scene that is kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var copy = Host.Copy(original, parent);
            copy.transform.SetPositionAndRotation(position, rotation);
            if (copy.activeInHierarchy) Host.Wake(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Host.objects.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().Where(c => !c.destroyed).ToArray();

        internal Object Fresh() { var o = (Object)MemberwiseClone(); o.id = ++nextId; return o; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Scene scene = SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Transform()) { }
        internal GameObject(string name, Transform t)
        {
            this.name = name;
            Attach(t);
            Host.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Activation sends only Awake here, and deactivating sends nothing; Unity also sends
            // OnEnable and OnDisable to the enabled behaviours in the affected hierarchy.
            if (value && activeInHierarchy) Host.Wake(this);
        }

        public bool CompareTag(string t) => tag == t;

        internal T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            Host.Register(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is ParticleSystem) Attach(new ParticleSystemRenderer());
            if (activeInHierarchy) Host.Wake(this);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> into)
        {
            if (!inactive && !g.activeSelf) return;
            into.AddRange(g.GetComponents<T>());
            foreach (var c in g.transform.children.ToArray()) Collect(c.gameObject, inactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so switching it sends no OnEnable or OnDisable message; Unity's
        /// enabled property does send them.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; internal float resumeAt; }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> routines = new List<Coroutine>();

        /// <summary>
        /// The coroutine starts even when the behaviour's GameObject is inactive; Unity refuses to
        /// start a coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            routines.Add(c);
            Host.Advance(c);   // runs to its first yield at once, as Unity does
            return c;
        }

        internal void Call(string message) => Host.Message(GetType(), message)?.Invoke(this, null);
    }

    /// <summary>The stand-in's own entry: the host calls Frame once per frame.</summary>
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<Collider> colliders = new HashSet<Collider>();
        static readonly List<(Object o, float at)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (c is Collider col) colliders.Add(col);
        }

        /// <summary>Forgets every object and resets the clock: a new game.</summary>
        public static void Reset()
        {
            foreach (var g in objects.Where(g => g.transform.parent is null).ToArray()) DestroyNow(g);
            objects.Clear(); behaviours.Clear(); colliders.Clear(); pending.Clear();
            Time.time = Time.unscaledTime = 0f; Time.frameCount = 0; Time.deltaTime = 0f;
            GUI.Drawn.Clear();
        }

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, OnGUI, then the destroys that are due.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.frameCount++;
            GUI.Drawn.Clear();
            var live = behaviours.Where(b => b.awoken).ToArray();
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) b.Call("Update");
            foreach (var b in live)
                if (b.isActiveAndEnabled)
                    foreach (var c in b.routines.ToArray())
                        if (Time.time >= c.resumeAt) Advance(c);
            foreach (var b in live) if (b.isActiveAndEnabled) b.Call("LateUpdate");
            // OnGUI runs once per frame here; Unity may call it several times in a frame, once per
            // GUI event such as layout and repaint.
            foreach (var b in live) if (b.isActiveAndEnabled) b.Call("OnGUI");
            foreach (var p in pending.Where(p => p.at <= Time.time).ToArray())
            {
                pending.Remove(p);
                DestroyNow(p.o);
            }
        }

        internal static void Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) { c.owner.routines.Remove(c); return; }
            // Any yielded value other than WaitForSeconds, a yielded Coroutine included, resumes
            // on the next Frame; Unity waits for a yielded Coroutine to finish first.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }

        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed) { mb.awoken = true; mb.Call("Awake"); }
            foreach (var t in g.transform.children.ToArray()) Wake(t.gameObject);
        }

        internal static void Destroy(Object o, float t)
        {
            if (o is null || o.destroyed) return;
            pending.Add((o, Time.time + t));
        }

        /// <summary>
        /// A Transform passed here takes its whole GameObject with it; Unity will not destroy a
        /// Transform component and logs an error instead.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToArray()) Drop(c);
                g.transform.parent?.children.Remove(g.transform);
                g.destroyed = true;
                objects.Remove(g);
            }
            else if (o is Transform tr) DestroyNow(tr.gameObject);
            else if (o is Component c) { Drop(c); c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        static void Drop(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken) mb.Call("OnDestroy");
                behaviours.Remove(mb);
                mb.routines.Clear();
            }
            if (c is Collider col) colliders.Remove(col);
            c.destroyed = true;
        }

        // ---- Instantiate: the whole tree, components in order, fields copied and references
        // inside the tree pointed at their copies.
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<(Component from, Component to)>();
            var root = CopyTree(original, map, made);
            root.name = original.name + "(Clone)";
            foreach (var (from, to) in made) CopyFields(from, to, map);
            root.transform.Reparent(parent, false);
            return root;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> made)
        {
            var t = new Transform { localPosition = src.transform.localPosition, localRotation = src.transform.localRotation, localScale = src.transform.localScale };
            var g = new GameObject(src.name, t) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            g.SetActive(src.activeSelf);
            map[src] = g; map[src.transform] = t;
            foreach (var c in src.components.Skip(1).Where(c => !c.destroyed))
            {
                var copy = g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                map[c] = copy;
                made.Add((c, copy));
            }
            foreach (var child in src.transform.children)
                CopyTree(child.gameObject, map, made).transform.Reparent(t, false);
            return g;
        }

        /// <summary>
        /// MonoBehaviour is one of the stop types, so Behaviour.enabled is never copied into a
        /// cloned MonoBehaviour and the clone starts enabled; Unity's Instantiate carries the
        /// enabled state over.
        /// </summary>
        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(MonoBehaviour) };

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, private and non-serialized ones too, and plain
            // class objects inside are shared with the original; Unity's Instantiate copies
            // serialized data only and gives serializable class fields their own copies.
            for (var k = from.GetType(); k != null && !engineBases.Contains(k); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Remap(x, map));
                    return nl;
                case IDictionary d when v.GetType().IsGenericType:
                    var nd = (IDictionary)Activator.CreateInstance(v.GetType());
                    foreach (DictionaryEntry e in d) nd[e.Key] = Remap(e.Value, map);
                    return nd;
                default: return v;
            }
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent is null ? this : _parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Reparent(p, worldPositionStays);
            if (gameObject != null && gameObject.activeInHierarchy) Host.Wake(gameObject);
        }

        internal void Reparent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }
        public bool IsChildOf(Transform t)
        {
            for (var k = this; k != null; k = k._parent) if (k == t) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
        public static int frameCount;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Always a new Scene with the same fixed name; Unity returns the scene that is currently
        /// active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "SampleSceneRelay" };
        /// <summary>
        /// Sets the scene of this object only and leaves its children's scene as it was; Unity
        /// moves a root object together with its whole hierarchy.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
    }
}
