// Stand-in for the Unity engine's core object model: GameObjects hold their components and
// children, components get Awake/OnEnable/OnDestroy called as Unity would. It renders nothing;
// the visible result of a screen is its object tree and the texts on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        /// <summary>A component is named by its GameObject.</summary>
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else _name = value; }
        }
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Objects whose destruction waits for a time, which EngineLoop.Tick reaches.</summary>
        internal static readonly List<(Object Target, float At)> DelayedDestroys = new List<(Object, float)>();

        /// <summary>
        /// Unity delays the actual destruction until after the current Update loop. This stub tears
        /// the object down at once when t is 0, running OnDisable and OnDestroy inside this call.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f) DelayedDestroys.Add((obj, Time.time + t));
            else if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && c) c.gameObject.RemoveComponent(c);
            else if (obj is not null) obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Destroy(obj);
        public HideFlags hideFlags { get; set; }

        /// <summary>Copies a GameObject with its children and components (their public and private fields).</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        private static Object Clone(Object original, Transform parent)
        {
            switch (original)
            {
                case GameObject go:
                    var map = new Dictionary<Object, Object>();
                    GameObject copy = go.CloneTree(parent, map);
                    foreach (var pair in map) if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
                    copy.transform.Broadcast(copy.activeInHierarchy, awakeOnly: true);
                    return copy;
                case Component comp:
                    return ((GameObject)Clone(comp.gameObject, parent)).GetComponent(comp.GetType());
                default:
                    var o = (Object)original.MemberwiseClone();
                    o.name = original.name + "(Clone)";
                    return o;
            }
        }

        private static bool IsEvent(Type type)
        {
            for (; type != null; type = type.BaseType) if (type.Namespace == "UnityEngine.Events") return true;
            return false;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    // Listeners added at run time stay with the original: the copy keeps its own empty event.
                    if (IsEvent(v?.GetType())) continue;
                    f.SetValue(to, v is Object o && map.TryGetValue(o, out Object mapped) ? mapped : v);
                }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject root in GameObject.roots.ToArray())
            {
                if (root is T self && (includeInactive || root.activeInHierarchy)) found.Add(self);
                found.AddRange(root.GetComponentsInChildren<Component>(includeInactive).OfType<T>());
            }
            return found.ToArray();
        }
        /// <summary>
        /// This is an empty body here. In Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject?.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopAllCoroutines() => Coroutine.StopAll(this);
        /// <summary>
        /// The time argument is ignored and the method runs at once. Unity calls it after the given
        /// number of seconds.
        /// </summary>
        public void Invoke(string methodName, float time) => Call(methodName);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        /// <summary>Every live root object, as the loaded scene holds them.</summary>
        internal static readonly List<GameObject> roots = new List<GameObject>();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            this.components.Add(t);
            transform = t;
            roots.Add(this);
            foreach (Type c in components) AddComponent(c);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.Broadcast(value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (transform.GetType() == type || type == typeof(Transform)) return transform;
                return ReplaceTransform(new RectTransform());
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (activeInHierarchy && (c is not Behaviour b || b.enabled))
            {
                c.Call("Awake");
                if (c.gameObject != null && activeInHierarchy) c.Call("OnEnable");
            }
            else c.awaitingAwake = true;
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy && !c.awaitingAwake) { c.Call("OnDisable"); }
            c.Call("OnDestroy");
            Coroutine.StopAll(c as MonoBehaviour);
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) if (c is not Transform) RemoveComponent(c);
            transform.SetParent(null);
            roots.Remove(this);
            destroyed = true;
            transform.destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            transform.Walk(go => includeInactive || go.activeInHierarchy, go => found.AddRange(go.components.OfType<T>()));
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        /// <summary>The loaded scene holds every object; one that was never placed (a prefab) has none.</summary>
        public UnityEngine.SceneManagement.Scene scene => new UnityEngine.SceneManagement.Scene(transform.root != null && roots.Contains(transform.root.gameObject));

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }

        private RectTransform ReplaceTransform(RectTransform t)
        {
            Transform old = transform;
            t.gameObject = this;
            components[components.IndexOf(old)] = t;
            transform = t;
            Transform p = old.parent;
            if (p != null) { int i = p.children.IndexOf(old); p.children[i] = t; t.SetParentField(p); }
            foreach (Transform c in old.children) { t.children.Add(c); c.SetParentField(t); }
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            return t;
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name + (parent == null || map.Count == 0 ? "(Clone)" : "")) { tag = tag, layer = layer, _activeSelf = _activeSelf };
            copy.components.Remove(copy.transform);
            var t = (Transform)Activator.CreateInstance(transform.GetType(), true);
            t.gameObject = copy;
            copy.components.Add(t);
            copy.transform = t;
            map[this] = copy;
            map[transform] = t;
            t.localPosition = transform.localPosition; t.localRotation = transform.localRotation; t.localScale = transform.localScale;
            if (transform is RectTransform rs && t is RectTransform rt) { rt.anchorMin = rs.anchorMin; rt.anchorMax = rs.anchorMax; rt.pivot = rs.pivot; rt.sizeDelta = rs.sizeDelta; rt.localPosition = rs.localPosition; }
            roots.Remove(copy);
            if (parent != null) t.SetParentSilently(parent); else roots.Add(copy);
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy; cc.name = copy.name; cc.awaitingAwake = true;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children) child.gameObject.CloneTree(t, map).name = child.gameObject.name;
            return copy;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// Only root objects are searched, by exact name. Unity's GameObject.Find searches every
        /// active object in the hierarchy and also accepts a '/' path.
        /// </summary>
        public static GameObject Find(string name) => roots.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public partial class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform root => _parent == null ? this : _parent.root;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => _parent?.children.IndexOf(this) ?? GameObject.roots.IndexOf(gameObject);
        /// <summary>
        /// A root object keeps its place here. Unity also reorders objects at the root of the
        /// scene.
        /// </summary>
        public void SetSiblingIndex(int index) { if (_parent == null) return; _parent.children.Remove(this); _parent.children.Insert(Math.Max(0, Math.Min(index, _parent.children.Count)), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
                if ((at = at?.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return at;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored, so the local position, rotation and scale never change.
        /// Unity recomputes the local values when this is true, so the object keeps its world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            bool was = gameObject.activeInHierarchy;
            if (_parent != null) _parent.children.Remove(this); else GameObject.roots.Remove(gameObject);
            _parent = p;
            if (p != null) p.children.Add(this); else if (!gameObject.destroyed) GameObject.roots.Add(gameObject);
            if (was != gameObject.activeInHierarchy) Broadcast(!was);
        }
        public bool IsChildOf(Transform t) { for (Transform c = this; c != null; c = c._parent) if (c == t) return true; return false; }
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void Walk(Func<GameObject, bool> enter, Action<GameObject> visit)
        {
            if (!enter(gameObject)) return;
            visit(gameObject);
            foreach (Transform c in children.ToArray()) c.Walk(enter, visit);
        }

        internal void SetParentField(Transform p) => _parent = p;
        internal void SetParentSilently(Transform p) { _parent = p; p.children.Add(this); }

        internal void Broadcast(bool active, bool awakeOnly = false)
        {
            foreach (Component c in gameObject.components.ToArray())
            {
                // A disabled Behaviour is skipped entirely here, including Awake. Unity still
                // calls Awake on a disabled component once its GameObject becomes active.
                if (c is Behaviour b && !b.enabled) continue;
                if (active && c.awaitingAwake) { c.awaitingAwake = false; c.Call("Awake"); }
                if (!awakeOnly) c.Call(active ? "OnEnable" : "OnDisable");
                else if (active) c.Call("OnEnable");
            }
            foreach (Transform child in children.ToArray()) if (child.gameObject.activeSelf) child.Broadcast(active, awakeOnly);
        }
    }

    public partial class Component { internal bool awaitingAwake; }

    public static class Debug
    {
        /// <summary>
        /// Log, LogWarning, LogError and LogException all raise this one event with just the text.
        /// Unity keeps the log type with each message.
        /// </summary>
        public static event Action<string> Logged;
        public static void Log(object message) => Logged?.Invoke(message?.ToString());
        public static void LogWarning(object message) => Logged?.Invoke(message?.ToString());
        public static void LogError(object message) => Logged?.Invoke(message?.ToString());
        public static void LogException(Exception exception) => Logged?.Invoke(exception?.ToString());
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) =>
            ((int)(Mathf.Clamp01(color.r) * 255f + 0.5f)).ToString("X2") + ((int)(Mathf.Clamp01(color.g) * 255f + 0.5f)).ToString("X2") + ((int)(Mathf.Clamp01(color.b) * 255f + 0.5f)).ToString("X2");
    }

    /// <summary>Reads public fields, as Unity's serializer does, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }

    public static class Time
    {
        public static float time { get; set; }
        /// <summary>
        /// Unity sets deltaTime itself each frame and it cannot be written. Here it is a settable
        /// value that starts at 1/60 and changes only when code assigns it.
        /// </summary>
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Stand-in for the loaded scene: its roots are every live root GameObject.</summary>
    public struct Scene
    {
        private readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
        /// <summary>
        /// The name and handle are fixed values here. Unity reports the real scene's name and
        /// handle.
        /// </summary>
        public string name => "SampleScene";
        public int handle => 1;
        public GameObject[] GetRootGameObjects() => GameObject.roots.ToArray();
    }

    public static class SceneManager
    {
        /// <summary>
        /// The stub always returns a valid scene, whose GetRootGameObjects lists every live root
        /// object.
        /// </summary>
        public static Scene GetActiveScene() => new Scene(true);
    }
}
