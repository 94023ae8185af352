// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;
        private static readonly List<Object> doomed = new List<Object>();

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        // A destroyed object compares equal to null, as in Unity.
        private static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destroy waits for the end of the frame; DestroyImmediate does not.
        public static void Destroy(Object o) { if (!Gone(o) && !doomed.Contains(o)) doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (!Gone(o)) o.Dispose(); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void Dispose() => destroyed = true;

        internal static void EndOfFrame()
        {
            var now = doomed.ToList();
            doomed.Clear();
            foreach (var o in now) DestroyImmediate(o);
        }

        /// <summary>
        /// Only a GameObject or a Component can be cloned here. Any other Object, such as a
        /// Material, fails the cast, while Unity clones it.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = GameObject.Copy(source, map);
            copy.name = source.name + "(Clone)";
            GameObject.CopyFields(map);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.Wake();
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as a tag here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            All.Add(this);
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        private void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            Changing(transform, () => active = value);
        }

        // Calls OnEnable and OnDisable on the behaviours whose live state the change flips, Awake first on new ones.
        internal static void Changing(Transform root, Action change)
        {
            var all = root.gameObject.GetComponentsInChildren<MonoBehaviour>(true);
            var before = all.Select(b => b.Live).ToArray();
            change();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].destroyed || all[i].Live == before[i]) continue;
                if (before[i]) all[i].Call("OnDisable");
                else all[i].Wake();
            }
        }

        internal void Wake() { foreach (var b in GetComponentsInChildren<MonoBehaviour>(false)) b.Wake(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in go.transform.children.ToList()) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent(typeof(T)) is T found) return found;
            return default;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            Changing(transform, () => active = false);
            foreach (var child in transform.children.ToList()) child.gameObject.Dispose();
            foreach (var c in components.ToList()) c.Dispose();
            transform.SetParent(null, false);
            All.Remove(this);
            base.Dispose();
        }

        // The copy of a hierarchy for Instantiate: objects first, then their fields, re-pointed at the copies.
        internal static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0])
            { layer = source.layer, tag = source.tag, active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            source.transform.CopyTo(copy.transform);
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
            }
            foreach (var child in source.transform.children) Copy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToList())
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                // Every instance field is copied here, private and unserialized ones included, and
                // other reference values are shallow-cloned. Unity's Instantiate carries over only
                // serialized fields.
                for (var t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(pair.Value, Remap(f.GetValue(from), map));
                if (pair.Value is MonoBehaviour b) b.Fresh();
            }
        }

        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: case string _: case Delegate _: return value;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                // An event is copied empty here, dropping its listeners, while Unity's Instantiate
                // keeps an event's persistent listeners.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list:
                    var made = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) made.Add(Remap(item, map));
                    return made;
                default: return value.GetType().IsValueType ? value : Clone.Invoke(value, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal override void Dispose()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b) { if (b.Live) b.Call("OnDisable"); if (b.awoken) b.Call("OnDestroy"); }
            gameObject.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on != value) GameObject.Changing(transform, () => on = value); }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        private static readonly Dictionary<(Type, string), MethodInfo> hooks = new Dictionary<(Type, string), MethodInfo>();
        internal bool Live => awoken && !destroyed && isActiveAndEnabled;

        internal void Fresh() { awoken = started = false; }

        internal void Wake()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awoken) { awoken = true; Call("Awake"); }
            if (isActiveAndEnabled && !destroyed) Call("OnEnable");
        }

        // Runs Start once, then Update, as a frame does.
        internal void Tick()
        {
            if (!started) { started = true; Call("Start"); }
            if (Live) Call("Update");
        }

        internal void Call(string hook)
        {
            var type = GetType();
            if (!hooks.TryGetValue((type, hook), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                hooks[(type, hook)] = method;
            }
            // An exception in a hook is logged and the frame goes on, as in Unity.
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(hook + " of " + type.Name + ": " + e.InnerException); }
        }
    }

    // The frame step the host calls: Start and Update for live behaviours, then the deferred destroys.
    public static class EngineLoop
    {
        public static void Frame()
        {
            Time.Advance();
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToList())
                foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(false))
                    if (b.Live) b.Tick();
            Object.EndOfFrame();
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Each frame adds a fixed 1/60 second here, while Unity measures the real time that has
        /// passed.
        /// </summary>
        internal static void Advance() { frameCount++; unscaledDeltaTime = 1f / 60f; unscaledTime += unscaledDeltaTime; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed in this stub, while Unity reports the actual display or window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        /// <summary>
        /// Only live components on GameObjects are found here, so T of GameObject, Texture or
        /// Material gives an empty array. Unity also returns those objects, assets included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
    }
}
