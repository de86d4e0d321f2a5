// Stand-in for the Unity engine's object model: objects, game objects, components and transforms, their
// messages (Awake, Start, Update …) and the one frame loop (Loop) that the example and the tests drive.
// Written from the plug-in's calls; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return _id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o._destroyed; }

        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Destroy takes effect at the end of the frame, as in the engine; DestroyImmediate at once.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Loop.QueueDestroy(obj, Time.time + Mathf.Max(0f, t));
        }
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here and any object, prefab assets included,
        /// is destroyed at once; Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { Loop.DestroyNow(obj); }
        /// <summary>
        /// This body is empty, so the object stays where it is; Unity moves the target's root into
        /// a separate scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, true, position, rotation);
        }

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.ReId();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject made = GameObject.CloneTree(source, parent, worldStays, pos, rot, out Dictionary<object, object> map);
            return original is GameObject ? made : (Object)map[original];
        }

        // A shallow copy is a new object to the engine.
        internal void ReId() { typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++_nextId); _destroyed = false; }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return Loop.Find<T>(includeInactive, false); }
        /// <summary>
        /// The sortMode argument is ignored here and results come back in whatever order the frame
        /// loop's search yields them; Unity sorts them by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return Loop.Find<T>(false, false); }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        // A prefab (asset): outside the scene, never updated, its components are not woken.
        internal bool _asset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _asset = Loop.MakingAssets;
            AddInternal(components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), false);
            Loop.Register(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return (Transform)_components[0]; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return !_destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene { get { return _asset ? default(Scene) : SceneManager.GetActiveScene(); } }
        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            bool now = activeInHierarchy;
            if (was != now) Loop.ActiveChanged(this, now);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (!typeof(Transform).IsAssignableFrom(type)) return AddInternal(type, true);
            if (type.IsInstanceOfType(transform)) return transform;
            // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
            Transform old = transform, t = (Transform)Activator.CreateInstance(type, true);
            t._gameObject = this;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t._parent = old._parent;
            if (t._parent != null) t._parent._children[t._parent._children.IndexOf(old)] = t;
            foreach (Transform c in old._children) { c._parent = t; t._children.Add(c); }
            _components[0] = t;
            old._destroyed = true;
            return t;
        }

        private Component AddInternal(Type type, bool wake)
        {
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            Component c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            c.name = name;
            _components.Add(c);
            if (wake && activeInHierarchy && !_asset) Loop.Wake(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { return _components.Where(c => c is T && c).Cast<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            return Tree(includeInactive).SelectMany(g => g._components).FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Tree(includeInactive).SelectMany(g => g._components).Where(c => c is T && c).Cast<T>().ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() { return GetComponentsInParent<T>().FirstOrDefault(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        // This object and every descendant, depth first.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform._children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] path = name.TrimStart('/').Split('/');
            foreach (GameObject g in Loop.Roots())
            {
                if (g.name != path[0] || !g.activeInHierarchy) continue;
                Transform t = path.Length == 1 ? g.transform : g.transform.Find(string.Join("/", path.Skip(1)));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return Loop.All().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>();
            return g;
        }

        // Instantiate: the copy of a hierarchy, with every field copied and references into the copied
        // hierarchy pointed at the copies. Awake runs on the copy, as in the engine.
        internal static GameObject CloneTree(GameObject source, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot,
            out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            bool asset = Loop.MakingAssets;
            GameObject root = Shell(source, map, asset);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) Copier.CopyFields(c, (Component)pair.Value, map);
            Transform rt = root.transform;
            rt._parent = null;
            if (parent != null)
            {
                if (worldStays && pos == null)
                {
                    Vector3 p = source.transform.position; Quaternion r = source.transform.rotation;
                    rt.SetParent(parent, false);
                    rt.position = p; rt.rotation = r;
                }
                else rt.SetParent(parent, false);
            }
            if (pos != null) rt.position = pos.Value;
            if (rot != null) rt.rotation = rot.Value;
            if (!asset && root.activeInHierarchy)
                foreach (GameObject g in root.Tree(false))
                    foreach (Component c in g._components.ToArray()) Loop.Wake(c);
            return root;
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map, bool asset)
        {
            GameObject copy = (GameObject)Activator.CreateInstance(typeof(GameObject), true);
            copy._components.Clear();
            copy.name = source.name; copy.layer = source.layer; copy.tag = source.tag; copy._active = source._active;
            copy._asset = asset;
            map[source] = copy;
            foreach (Component c in source._components)
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = copy;
                cc.name = c.name;
                copy._components.Add(cc);
                map[c] = cc;
            }
            Loop.Unregister(copy);
            Loop.Register(copy);
            foreach (Transform child in source.transform._children)
            {
                GameObject cg = Shell(child.gameObject, map, asset);
                cg.transform._parent = copy.transform;
                copy.transform._children.Add(cg.transform);
                Loop.Unregister(cg);
            }
            return copy;
        }
    }

    // Copies every instance field of a component for Instantiate.
    internal static class Copier
    {
        private static readonly HashSet<string> Skip = new HashSet<string> { "_id", "_gameObject", "_children", "_parent", "_destroyed", "_awoken", "_started", "_enabledCalled" };

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (Skip.Contains(f.Name) && (t == typeof(Object) || t == typeof(Component) || t == typeof(Transform) || t == typeof(Behaviour))) continue;
                    f.SetValue(to, Value(f.GetValue(from), map));
                }
        }

        private static object Value(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Object) return v;   // outside the copied hierarchy: shared, as the engine does
            if (t.IsValueType)
            {
                object box = v;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum) f.SetValue(box, Value(f.GetValue(v), map));
                return box;
            }
            if (v is Array a)
            {
                Array c = (Array)a.Clone();
                map[v] = c;
                for (int i = 0; i < c.Length; i++) c.SetValue(Value(a.GetValue(i), map), i);
                return c;
            }
            if (v is IList list && t.IsGenericType)
            {
                IList c = (IList)Activator.CreateInstance(t);
                map[v] = c;
                foreach (object e in list) c.Add(Value(e, map));
                return c;
            }
            if (v is IDictionary dict && t.IsGenericType)
            {
                IDictionary c = (IDictionary)Activator.CreateInstance(t);
                map[v] = c;
                foreach (DictionaryEntry e in dict) c[e.Key] = Value(e.Value, map);
                return c;
            }
            if (t.GetCustomAttribute<SerializableAttribute>() != null)
            {
                object c = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                map[v] = c;
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, Value(f.GetValue(v), map));
                return c;
            }
            return v;
        }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject?.transform; } }
        public override string name { get { return _gameObject != null ? _gameObject.name : base.name; } set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { _gameObject.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy && !_gameObject._asset) Loop.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled { get { return _enabled && _gameObject != null && _gameObject.activeInHierarchy; } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Loop.Call(so, "Awake");
            Loop.Call(so, "OnEnable");
            return so;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { _localRotation = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); } }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount { get { return _children.Count; } }
        public Transform GetChild(int index) { return _children[index]; }
        public IEnumerator GetEnumerator() { return _children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            if (_parent != null) _parent._children.Remove(this); else Loop.Unregister(gameObject);
            _parent = p;
            if (p != null) { p._children.Add(this); if (p.gameObject._asset) MarkAsset(gameObject); }
            else Loop.Register(gameObject);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = gameObject.activeInHierarchy;
            if (was != now) Loop.ActiveChanged(gameObject, now);
        }
        private static float Div(float a, float b) { return Mathf.Approximately(b, 0f) ? a : a / b; }
        private static void MarkAsset(GameObject g) { g._asset = true; foreach (Transform c in g.transform._children) MarkAsset(c.gameObject); }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public int GetSiblingIndex() { return _parent == null ? 0 : _parent._children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) _localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        public void Translate(Vector3 t, Space relativeTo = Space.Self) { position += relativeTo == Space.Self ? TransformDirection(t) : t; }
    }

    public enum Space { World, Self }

    public partial class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get { return time; } }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This returns the simulated unscaled time that the frame loop advances, not wall-clock
        /// time since start-up as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static partial class Application
    {
        public static event LogCallback logMessageReceived;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static void Log(string text, string stack, LogType type) { logMessageReceived?.Invoke(text, stack, type); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    // Log lines go to standard output and to Logged, which tests read.
    public static partial class Debug
    {
        public static readonly List<string> Logged = new List<string>();
        public static bool Echo = true;

        private static void Write(LogType type, object message, string stack = "")
        {
            string text = message?.ToString() ?? "Null";
            Logged.Add(type + ": " + text);
            if (Echo) Console.WriteLine("[" + type + "] " + text);
            Application.Log(text, stack, type);
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception e) { Write(LogType.Exception, e, e.StackTrace); }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Loop.Find<T>(true, true); }
        /// <summary>
        /// This always returns null in this stub, unlike Unity, which loads the asset at the given
        /// path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object { return null; }
        public static Object Load(string path) { return null; }
    }

    public static partial class Screen
    {
        /// <summary>
        /// The screen size is a fixed 1920 by 1080 that callers may set; in Unity these properties
        /// are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// The layer names are a fixed table here; in Unity they come from the project's tag and
        /// layer settings, so NameToLayer and GetMask only know the names listed.
        /// </summary>
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect",
            "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net",
            "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "", "", "", "", "", "", "", "" };
        public int value;
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? Names[layer] : ""; }
        public static int NameToLayer(string name) { return string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name); }
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal bool _valid;
        public string name { get { return _valid ? "main" : null; } }
        public bool IsValid() { return _valid; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// This always returns a valid scene named "main"; Unity returns the scene actually loaded,
        /// with its own name.
        /// </summary>
        public static Scene GetActiveScene() { return new Scene { _valid = true }; }
    }
}
