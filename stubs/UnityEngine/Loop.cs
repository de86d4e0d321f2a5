// Stand-in for the Unity engine's player loop: the scene's objects, the messages sent to components
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) and one frame at a time, driven by
// the example and the tests through Loop.Frame / Loop.Run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Loop
    {
        private static readonly List<GameObject> _roots = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> _doomed = new List<KeyValuePair<Object, float>>();
        private static readonly HashSet<Component> _awoken = new HashSet<Component>(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<Component> _started = new HashSet<Component>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>While true, new game objects are prefabs: outside the scene, never woken or updated.</summary>
        public static bool MakingAssets;

        /// <summary>Runs the body with MakingAssets on: what it creates or instantiates becomes a prefab.</summary>
        public static T Prefab<T>(Func<T> make)
        {
            bool was = MakingAssets;
            MakingAssets = true;
            try { return make(); } finally { MakingAssets = was; }
        }

        /// <summary>Called around each OnGUI pass (the IMGUI stand-in hooks in here).</summary>
        public static event Action GuiBegin, GuiEnd;

        public static void Frame(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            // fixedDeltaTime is set to the scaled frame step every frame here, unlike Unity, where
            // it is a setting that keeps its value.
            Time.fixedDeltaTime = Mathf.Max(Time.deltaTime, 0.0001f);

            foreach (MonoBehaviour b in Live()) if (_started.Add(b)) Call(b, "Start");
            // FixedUpdate runs exactly once per frame here, unlike Unity, which runs as many fixed
            // steps as the elapsed time calls for, possibly none.
            foreach (MonoBehaviour b in Live()) Call(b, "FixedUpdate");
            foreach (MonoBehaviour b in Live()) Call(b, "Update");
            foreach (MonoBehaviour b in Live()) Call(b, "LateUpdate");
            GuiBegin?.Invoke();
            // OnGUI runs once per frame with whatever Event.current holds (a repaint by default),
            // unlike Unity, which calls it once for each layout, repaint and input event.
            foreach (MonoBehaviour b in Live()) Call(b, "OnGUI");
            GuiEnd?.Invoke();
            Sweep();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += dt) Frame(dt);
        }

        /// <summary>Empties the scene (every object destroyed) without resetting Time.</summary>
        public static void Reset()
        {
            foreach (GameObject g in _roots.ToArray()) DestroyNow(g);
            _roots.Clear();
            _doomed.Clear();
        }

        // Behaviours that get messages this frame: enabled, in an active scene object, already started or
        // starting. Collected up front so that what a message adds or destroys does not upset the pass.
        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject root in _roots.ToArray())
                foreach (GameObject g in root.Tree(false))
                    foreach (Component c in g._components)
                        if (c is MonoBehaviour b && b.enabled && !b._destroyed && _awoken.Contains(b)) list.Add(b);
            return list;
        }

        internal static void Call(object target, string message)
        {
            if (target is Object o && o._destroyed) return;
            MethodInfo m = Method(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Method(Type type, string message)
        {
            if (_methods.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            _methods[(type, message)] = found;
            return found;
        }

        internal static void Register(GameObject g) { if (!_roots.Contains(g)) _roots.Add(g); }
        internal static void Unregister(GameObject g) { _roots.Remove(g); }
        internal static IEnumerable<GameObject> Roots() { return _roots.ToArray(); }
        internal static IEnumerable<GameObject> All() { return _roots.ToArray().SelectMany(r => r.Tree(true)); }

        internal static T[] Find<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in All())
            {
                if (g._asset && !includeAssets) continue;
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (g is T tg) found.Add(tg);
                foreach (Component c in g._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        // Awake once, when the component first stands in an active scene object; then OnEnable.
        internal static void Wake(Component c)
        {
            if (c._gameObject._asset || c._destroyed) return;
            if (_awoken.Add(c)) Call(c, "Awake");
            if (c is Behaviour b && b.enabled && !c._destroyed) Call(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool active)
        {
            if (g._asset) return;
            foreach (GameObject x in g.Tree(true).ToArray())
            {
                if (x != g && !x.activeSelf) continue;
                foreach (Component c in x._components.ToArray())
                {
                    if (active) Wake(c);
                    else if (c is Behaviour b && b.enabled && _awoken.Contains(c)) Call(c, "OnDisable");
                }
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled) Wake(b);
            else if (_awoken.Contains(b)) Call(b, "OnDisable");
        }

        internal static void QueueDestroy(Object o, float at) { _doomed.Add(new KeyValuePair<Object, float>(o, at)); }

        private static void Sweep()
        {
            var due = _doomed.Where(d => d.Value <= Time.time).ToList();
            foreach (var d in due) _doomed.Remove(d);
            foreach (var d in due) DestroyNow(d.Key);
        }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o._destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform._children.ToArray()) DestroyNow(child.gameObject);
                bool active = g.activeInHierarchy;
                foreach (Component c in g._components.ToArray()) Gone(c, active);
                if (g.transform._parent != null) g.transform._parent._children.Remove(g.transform);
                _roots.Remove(g);
                g._destroyed = true;
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                Gone(c, c._gameObject != null && c._gameObject.activeInHierarchy);
                c._gameObject?._components.Remove(c);
            }
            else o._destroyed = true;
        }

        private static void Gone(Component c, bool active)
        {
            if (_awoken.Contains(c))
            {
                if (active && c is Behaviour b && b.enabled) Call(c, "OnDisable");
                Call(c, "OnDestroy");
            }
            _awoken.Remove(c);
            _started.Remove(c);
            c._destroyed = true;
        }
    }
}
