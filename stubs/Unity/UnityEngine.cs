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
        public string name { get; set; } = "";
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && c) c.gameObject.RemoveComponent(c);
            else if (obj is not null) obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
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

        public Transform transform { get; }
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

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }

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
        public void SetSiblingIndex(int index) { if (_parent == null) return; _parent.children.Remove(this); _parent.children.Insert(Math.Max(0, Math.Min(index, _parent.children.Count)), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public void SetParent(Transform p) => SetParent(p, true);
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

        internal void Broadcast(bool active)
        {
            foreach (Component c in gameObject.components.ToArray())
            {
                if (c is Behaviour b && !b.enabled) continue;
                if (active && c.awaitingAwake) { c.awaitingAwake = false; c.Call("Awake"); }
                c.Call(active ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in children.ToArray()) if (child.gameObject.activeSelf) child.Broadcast(active);
        }
    }

    public partial class Component { internal bool awaitingAwake; }

    public static class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object message) => Logged?.Invoke(message?.ToString());
        public static void LogWarning(object message) => Logged?.Invoke(message?.ToString());
        public static void LogError(object message) => Logged?.Invoke(message?.ToString());
        public static void LogException(Exception exception) => Logged?.Invoke(exception?.ToString());
    }

    public static class Time
    {
        public static float time { get; set; }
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
        public string name => "SampleScene";
        public GameObject[] GetRootGameObjects() => GameObject.roots.ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}
