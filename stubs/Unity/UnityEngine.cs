// Plain stand-in for Unity's UnityEngine: objects with components, a hierarchy found by path,
// active flags, Awake/Start/Update/OnDestroy called as Unity calls them, Instantiate that clones
// a hierarchy, and a game loop that the host steps (PlayerLoop.Step). No rendering, physics or
// sound output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool m_destroyed;
        private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object {
            return Instantiate(original, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
            return Instantiate(original, (position, rotation));
        }

        private static T Instantiate<T>(T original, (Vector3, Quaternion)? placement) where T : Object {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject clone = Cloner.CloneHierarchy(source, out var objectMap);
            clone.name = source.name + "(Clone)";
            if (placement.HasValue) {
                clone.transform.position = placement.Value.Item1;
                clone.transform.rotation = placement.Value.Item2;
            }
            GameObject.AwakeHierarchy(clone);
            return original is GameObject ? (T)(Object)clone : (T)objectMap[original];
        }

        /// <summary>
        /// Destroys at once: the object compares equal to null and OnDestroy runs inside this call.
        /// Unity defers destruction until after the current frame's Update loop. ScriptableObjects
        /// also get no OnDestroy here, unlike in Unity.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj == null)
                return;
            if (obj is GameObject go) {
                go.DestroyHierarchy();
            } else if (obj is Component c) {
                c.DestroyComponent();
                c.gameObject.m_components.Remove(c);
            } else {
                obj.m_destroyed = true;
            }
        }

        /// <summary>
        /// The body is empty: there are no scenes to unload here, so every object already survives.
        /// Unity moves the target into its DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object {
            return GameObject.s_all.Where(go => !go.m_asset && go.activeInHierarchy)
                .SelectMany(go => go.m_components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        /// <summary>
        /// Assets (prefabs loaded from a bundle) get no Awake and no Update.
        /// </summary>
        internal bool m_asset;

        public GameObject(string name) {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            s_all.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            m_active = value;
            if (value)
                AwakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (!m_asset && activeInHierarchy)
                c.CallAwake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() {
            // Returns this object's own component even when this GameObject is inactive. Unity's
            // GetComponentInChildren returns only components found on active GameObjects.
            T found = GetComponent<T>();
            if (found != null)
                return found;
            foreach (Transform child in transform.m_children) {
                if (!child.gameObject.m_active)
                    continue;
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public T GetComponentInParent<T>() {
            for (Transform t = transform; t != null; t = t.parent) {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        /// <summary>
        /// Awake runs once, on scene objects that are active, in component order.
        /// </summary>
        internal static void AwakeHierarchy(GameObject root) {
            if (root.m_asset || !root.activeInHierarchy)
                return;
            foreach (Component c in root.m_components.ToList())
                if (!c.m_awoken && !c.m_destroyed)
                    c.CallAwake();
            foreach (Transform child in root.transform.m_children.ToList())
                AwakeHierarchy(child.gameObject);
        }

        internal void DestroyHierarchy() {
            foreach (Transform child in transform.m_children.ToList())
                child.gameObject.DestroyHierarchy();
            foreach (Component c in m_components.ToList())
                c.DestroyComponent();
            transform.parent?.m_children.Remove(transform);
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void CallAwake() {
            m_awoken = true;
            Messages.Call(this, "Awake");
        }

        internal void DestroyComponent() {
            if (m_awoken && !m_destroyed)
                Messages.Call(this, "OnDestroy");
            m_destroyed = true;
        }
    }

    public class Transform : Component {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;

        /// <summary>
        /// The world position is the parent's position plus localPosition, and the parents'
        /// rotation and scale are ignored, though Unity's Transform composes them in. For example,
        /// a child at localPosition (1,0,0) under a parent at (5,0,0) that is rotated 90° and
        /// scaled by 2 is still at (6,0,0).
        /// </summary>
        public Vector3 position {
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public void SetParent(Transform newParent) {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            position = world;
        }

        /// <summary>
        /// Finds a descendant by a path of child names separated by '/'.
        /// </summary>
        public Transform Find(string path) {
            Transform current = this;
            foreach (string part in path.Split('/')) {
                current = current.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }
    }

    public class Behaviour : Component {
        [SerializeField] private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        public void InvokeRepeating(string methodName, float time, float repeatRate) {
            PlayerLoop.s_invokes.Add(new PlayerLoop.Repeating { m_target = this, m_method = methodName, m_next = Time.time + time, m_rate = repeatRate });
        }
    }

    public class ScriptableObject : Object { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>
    /// Calls Unity's messages (Awake, Start, Update, OnDestroy) by name, whatever their access.
    /// </summary>
    internal static class Messages {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string name) {
            if (s_cache.TryGetValue((type, name), out MethodInfo method))
                return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_cache[(type, name)] = method;
        }

        internal static void Call(object target, string name) {
            try {
                Find(target.GetType(), name)?.Invoke(target, null);
            } catch (TargetInvocationException e) {
                Debug.LogError($"{target.GetType().Name}.{name}: {e.InnerException}");
            }
        }
    }

    /// <summary>
    /// Copies a hierarchy as Unity does: public and [SerializeField] fields are copied (nested
    /// serializable data deeply), references into the copied hierarchy point at the copies, and
    /// every other field keeps the value its constructor gives it.
    /// </summary>
    internal static class Cloner {
        internal static GameObject CloneHierarchy(GameObject source, out Dictionary<object, object> map) {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject clone = CopyNodes(source, map, pairs);
            foreach (var (from, to) in pairs)
                CopyFields(from, to, map);
            return clone;
        }

        private static GameObject CopyNodes(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs) {
            var clone = new GameObject(source.name) { m_active = source.m_active };
            map[source] = clone;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.rotation = source.transform.rotation;
            clone.transform.localScale = source.transform.localScale;
            map[source.transform] = clone.transform;
            foreach (Component c in source.m_components.Skip(1)) {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = clone;
                clone.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.m_children)
                CopyNodes(child.gameObject, map, pairs).transform.SetParent(clone.transform);
            return clone;
        }

        private static bool Serialized(FieldInfo f) {
            return !f.IsStatic && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                && !typeof(Delegate).IsAssignableFrom(f.FieldType);
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map) {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f))
                        f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        private static object CloneValue(object value, Dictionary<object, object> map) {
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            if (value is Object)
                return value;
            if (value is Array array) {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list) {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copy.Add(CloneValue(item, map));
                return copy;
            }
            // Every nested reference object is copied whatever its type, and the map keeps shared
            // references shared. Unity copies only [Serializable] classes, leaving other such
            // fields at their constructor values, and it gives each field its own copy of an
            // instance they shared.
            object clone = Activator.CreateInstance(value.GetType(), true);
            map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }
    }

    /// <summary>
    /// The game loop: the host steps it; each step advances Time, runs Start and Update on every
    /// live, active and enabled behaviour, then the InvokeRepeating callbacks that are due.
    /// </summary>
    public static class PlayerLoop {
        internal class Repeating {
            internal MonoBehaviour m_target;
            internal string m_method;
            internal float m_next;
            internal float m_rate;
        }
        internal static readonly List<Repeating> s_invokes = new List<Repeating>();

        public static void Step(float deltaTime) {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Start and Update run behaviour by behaviour, so an earlier behaviour's Update can
            // come before a later one's first Start in the same step. Unity runs every pending
            // Start before that frame's Updates.
            foreach (Behaviour b in GameObject.s_all.Where(go => !go.m_asset).SelectMany(go => go.m_components).OfType<Behaviour>().ToList()) {
                if (b.m_destroyed || !b.m_awoken || !b.isActiveAndEnabled)
                    continue;
                if (!b.m_started) {
                    b.m_started = true;
                    Messages.Call(b, "Start");
                }
                Messages.Call(b, "Update");
            }
            s_invokes.RemoveAll(i => i.m_target.m_destroyed);
            foreach (Repeating invoke in s_invokes.ToList()) {
                if (invoke.m_next > Time.time || invoke.m_target.m_destroyed || !invoke.m_target.isActiveAndEnabled)
                    continue;
                invoke.m_next += Math.Max(invoke.m_rate, 0.0001f);
                Messages.Call(invoke.m_target, invoke.m_method);
            }
        }

        public static void Run(float seconds, float deltaTime = 0.5f) {
            for (float t = 0f; t < seconds - 0.0001f; t += deltaTime)
                Step(deltaTime);
        }
    }

    public static class Time {
        public static float time;
        public static float deltaTime;
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Random {
        private static System.Random s_random = new System.Random();
        /// <summary>
        /// Reseeds System.Random, so a given seed yields different numbers than Unity's own
        /// generator does.
        /// </summary>
        public static void InitState(int seed) => s_random = new System.Random(seed);
        public static float value => (float)s_random.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    /// <summary>
    /// Stores Euler angles only, with no rotation math, so Euler(0,90,0) just records (0,90,0) and
    /// turns nothing.
    /// </summary>
    public struct Quaternion {
        public Vector3 eulerAngles;
        public static Quaternion identity => new Quaternion();
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static Color Lerp(Color a, Color b, float t) {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public enum KeyCode { None, LeftShift }

    public static class Input {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        /// <summary>
        /// Stand-in only: the host presses or releases a key.
        /// </summary>
        public static void SetKey(KeyCode key, bool held) {
            if (held) s_held.Add(key); else s_held.Remove(key);
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor {
        /// <summary>
        /// Starts as Locked here, while in Unity the default lock state is None.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Resources {
        /// <summary>
        /// Searches only components on GameObjects not yet destroyed, so ScriptableObjects and
        /// GameObjects themselves are never returned. Unity's FindObjectsOfTypeAll returns every
        /// loaded object of the type, assets included.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) {
            return GameObject.s_all.SelectMany(go => go.m_components).Where(type.IsInstanceOfType).Cast<Object>().ToArray();
        }
    }

    public class Material : Object {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : Color.black;
    }

    public class Renderer : Component {
        [NonSerialized] private Material m_material;
        public Material material => m_material ??= new Material();
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour {
        public float intensity = 1f;
    }

    public class AudioSource : Behaviour {
        public int frequency = 44100;
        public int timeSamples;
        public bool isPlaying;
        public void Play() => isPlaying = true;

        /// <summary>
        /// While playing, timeSamples grows by deltaTime × frequency each Update: for example, 0.5
        /// × 44100 = 22050 per default Run step. It never wraps or stops, because there is no clip,
        /// whereas Unity's playback ends at the clip's end unless looping.
        /// </summary>
        private void Update() {
            if (isPlaying)
                timeSamples += (int)(Time.deltaTime * frequency);
        }
    }

    /// <summary>
    /// A bundle here is a plain text file. Lines:
    ///   object &lt;path&gt; [Component ...]   a GameObject (parents made as needed) and its components
    ///   asset &lt;Type&gt; &lt;name&gt;              a ScriptableObject
    ///   set &lt;path or name&gt; &lt;field path&gt; &lt;value&gt;
    ///     a field; on a GameObject the path starts with the component's type name. A value
    ///     that names a loaded object refers to it (a GameObject, or its component of the
    ///     field's type); on a list field the value is added.
    /// A top-level path is a prefab. '#' starts a comment line.
    /// </summary>
    public class AssetBundle : Object {
        private readonly List<Object> m_assets = new List<Object>();

        public static AssetBundle LoadFromStream(Stream stream) {
            var bundle = new AssetBundle();
            var named = new Dictionary<string, Object>();
            var sets = new List<string[]>();
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null) {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "object") {
                    GameObject go = bundle.Node(words[1], named);
                    foreach (string typeName in words.Skip(2))
                        go.AddComponent(FindType(typeName));
                } else if (words[0] == "asset") {
                    var asset = (Object)Activator.CreateInstance(FindType(words[1]), true);
                    asset.name = words[2];
                    named[words[2]] = asset;
                    bundle.m_assets.Add(asset);
                } else if (words[0] == "set") {
                    sets.Add(line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            foreach (string[] set in sets)
                Assign(named[set[1]], set[2], set[3], named);
            return bundle;
        }

        private GameObject Node(string path, Dictionary<string, Object> named) {
            if (named.TryGetValue(path, out Object existing))
                return (GameObject)existing;
            int slash = path.LastIndexOf('/');
            var go = new GameObject(path.Substring(slash + 1)) { m_asset = true };
            if (slash < 0)
                m_assets.Add(go);
            else
                go.transform.SetParent(Node(path.Substring(0, slash), named).transform);
            named[path] = go;
            return go;
        }

        internal static Type FindType(string name) {
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name) ?? a.GetType("UnityEngine." + name) ?? a.GetType("UnityEngine.UI." + name))
                .FirstOrDefault(t => t != null) ?? throw new TypeLoadException("No type " + name);
        }

        private static void Assign(Object target, string fieldPath, string text, Dictionary<string, Object> named) {
            string[] parts = fieldPath.Split('.');
            object owner = target;
            int first = 0;
            if (target is GameObject go) {
                owner = go.GetComponent(FindType(parts[0]));
                first = 1;
            }
            for (int i = first; i < parts.Length; i++) {
                FieldInfo field = owner.GetType().GetField(parts[i]);
                if (i < parts.Length - 1) {
                    owner = field.GetValue(owner);
                    continue;
                }
                var list = field.GetValue(owner) as IList;
                Type type = list != null ? field.FieldType.GetGenericArguments()[0] : field.FieldType;
                object value;
                if (typeof(Object).IsAssignableFrom(type)) {
                    Object obj = named[text];
                    value = type.IsInstanceOfType(obj) ? obj : ((GameObject)obj).GetComponent(type);
                } else if (type.IsEnum) {
                    value = Enum.Parse(type, text);
                } else {
                    value = Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
                }
                if (list != null)
                    list.Add(value);
                else
                    field.SetValue(owner, value);
            }
        }

        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects) {
            if (unloadAllLoadedObjects)
                foreach (Object asset in m_assets)
                    Destroy(asset);
            m_assets.Clear();
        }
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in m_listeners.ToList()) call(); }
    }

    public class UnityEvent<T0> {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_listeners.ToList()) call(arg0); }
    }
}
