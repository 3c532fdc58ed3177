// Stand-in for the Unity engine core (UnityEngine): objects with Unity's null for destroyed
// ones, GameObjects and components in a hierarchy, MonoBehaviour messages, Instantiate, Time,
// Input, Resources, OS fonts and plain value types. No renderer: StandInHost (StandInHost.cs)
// is the player loop and the screen for a host program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool _destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().Name + ")";

        internal virtual void MarkDestroyed()
        {
            _destroyed = true;
            int i = Live.FindIndex(o => ReferenceEquals(o, this));
            if (i >= 0) Live.RemoveAt(i);
        }

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            copy._destroyed = false;
            Live.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go, parent);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                var copy = Cloner.Clone(c.gameObject, parent, map);
                return (T)map[c];
            }
            var asset = original.CloneShallow();
            asset.name = original.name + "(Clone)";
            return (T)asset;
        }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.MarkDestroyed();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            Transform t = go.transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.Persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var root in StandInHost.Roots.ToList())
            {
                foreach (var go in root.SelfAndDescendants())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (go is T g) return g;
                    foreach (var c in go.Components)
                        if (c is T t) return t;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Persistent;
        private bool _activeSelf = true;
        private Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Attach(this);
            Components.Add(_transform);
            StandInHost.Roots.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Messages.Snapshot(this);
            _activeSelf = value;
            Messages.Apply(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            if (type == typeof(RectTransform))
            {
                if (_transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                rt.Attach(this);
                _transform.MoveTo(rt);
                Components[Components.IndexOf(_transform)] = rt;
                _transform.MarkDestroyed();
                _transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is Behaviour b) Messages.Added(b);
            return c;
        }

        internal void AddClonedComponent(Component c)
        {
            if (c is Transform t) { _transform.MoveTo(t); Components[0] = t; _transform.MarkDestroyed(); _transform = t; }
            else Components.Add(c);
            c.Attach(this);
        }

        public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in SelfAndDescendants())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.Components) if (c is T t) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (var go in SelfAndDescendants())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.Components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components) if (c is T found) return found;
            return default;
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in _transform.Children.ToList())
                foreach (var go in child.gameObject.SelfAndDescendants())
                    yield return go;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) return;
            if (c is Behaviour b && b.isActiveAndEnabled) Messages.Send(b, "OnDisable");
            if (c is MonoBehaviour) Messages.Send(c, "OnDestroy");
            Components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            var all = SelfAndDescendants().ToList();
            foreach (var go in all)
                foreach (var b in go.Components.OfType<Behaviour>().ToList())
                    if (b.isActiveAndEnabled) Messages.Send(b, "OnDisable");
            foreach (var go in all)
                foreach (var m in go.Components.OfType<MonoBehaviour>().ToList())
                    Messages.Send(m, "OnDestroy");
            _transform.Detach();
            StandInHost.Roots.Remove(this);
            foreach (var go in all)
            {
                foreach (var c in go.Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject go) { _gameObject = go; }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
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
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (!was && isActiveAndEnabled) Messages.Enable(this);
                else if (was && !isActiveAndEnabled) Messages.Send(this, "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal bool Awoken;
        internal bool Started;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localScale = Vector3.one;
        public Vector3 localPosition;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (IsNull(p)) p = null;
            var before = Messages.Snapshot(gameObject);
            Detach();
            _parent = p;
            if (p == null) StandInHost.Roots.Add(gameObject);
            else p.Children.Add(this);
            Messages.Apply(before);
        }

        internal void Detach()
        {
            if (_parent != null) _parent.Children.Remove(this);
            else StandInHost.Roots.Remove(gameObject);
            _parent = null;
        }

        /// <summary>Hands this transform's place in the hierarchy to a replacement.</summary>
        internal void MoveTo(Transform replacement)
        {
            replacement._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = replacement;
            replacement.Children.Clear();
            replacement.Children.AddRange(Children);
            foreach (var c in Children) c._parent = replacement;
            Children.Clear();
            _parent = null;
        }

        private List<Transform> Siblings => _parent != null ? _parent.Children : null;

        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? StandInHost.Roots.IndexOf(gameObject);

        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            if (s == null) return;
            s.Remove(this);
            s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Size from the parent's rect and the anchors; a canvas root is the 1920x1080 screen.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize;
                if (parent is RectTransform prt) { var r = prt.rect; parentSize = new Vector2(r.width, r.height); }
                else if (gameObject.GetComponent<Canvas>() != null) return new Rect(0f, 0f, 1920f, 1080f);
                else parentSize = Vector2.zero;
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-w * pivot.x, -h * pivot.y, w, h);
            }
        }
    }

    public class Canvas : Behaviour
    {
        public int sortingOrder;
    }

    public class ScriptableObject : Object
    {
    }

    /// <summary>Calls the Unity messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) by name.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Cache[(type, message)] = m;
            return m;
        }

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { StandInHost.ReportException(c, message, e.InnerException ?? e); }
        }

        internal static void Added(Behaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            b.Awoken = true;
            Send(b, "Awake");
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void Enable(Behaviour b)
        {
            if (!b.Awoken) { b.Awoken = true; Send(b, "Awake"); }
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static List<(Behaviour, bool)> Snapshot(GameObject root)
        {
            var list = new List<(Behaviour, bool)>();
            foreach (var go in root.SelfAndDescendants())
                foreach (var b in go.Components.OfType<Behaviour>())
                    list.Add((b, b.isActiveAndEnabled));
            return list;
        }

        internal static void Apply(List<(Behaviour, bool)> before)
        {
            foreach (var (b, was) in before)
            {
                if (b._destroyed) continue;
                bool now = b.isActiveAndEnabled;
                if (!was && now) Enable(b);
                else if (was && !now) Send(b, "OnDisable");
            }
        }
    }

    /// <summary>Instantiate: copies a hierarchy, points references inside it at the copies and deep-copies UnityEvents.</summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent) => Clone(original, parent, new Dictionary<Object, Object>());

        internal static GameObject Clone(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = Copy(original, map);
            copy.name = original.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var kv in map) Remap(kv.Value, map);
            var woke = new List<Behaviour>();
            foreach (var go in copy.SelfAndDescendants())
                foreach (var b in go.Components.OfType<Behaviour>())
                    if (go.activeInHierarchy) woke.Add(b);
            foreach (var b in woke) Messages.Added(b);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name);
            go.SetActive(original.activeSelf);
            map[original] = go;
            foreach (var c in original.Components)
            {
                var cc = (Component)c.CloneShallow();
                if (cc is Transform t) t.Children = new List<Transform>();
                if (cc is Behaviour b) { b.Awoken = false; b.Started = false; }
                go.AddClonedComponent(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform.Children.ToList())
            {
                var cg = Copy(child.gameObject, map);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void Remap(Object target, Dictionary<Object, Object> map)
        {
            if (target is GameObject || target is Transform) return;
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(target);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(target, mapped);
                    else if (v is Events.UnityEventBase e) f.SetValue(target, e.CopyPersistent(map));
                }
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o._destroyed).ToArray();
    }

    /// <summary>A font file. The fonts "installed" on the stand-in OS, and what each covers, are listed here.</summary>
    public class Font : Object
    {
        private static readonly (uint, uint)[] Ascii = { (0x20, 0x7E) };
        private static readonly (uint, uint)[] CjkPunct = { (0x3000, 0x303F), (0xFF00, 0xFFEF), (0x2010, 0x2027) };
        private static readonly (uint, uint)[] Han = { (0x3400, 0x4DBF), (0x4E00, 0x9FFF), (0xF900, 0xFAFF) };

        internal static readonly Dictionary<string, (uint, uint)[]> OsFonts = new Dictionary<string, (uint, uint)[]>
        {
            { "Arial", Ascii.Concat(new (uint, uint)[] { (0xA0, 0x24F), (0x370, 0x3FF), (0x400, 0x4FF), (0x2010, 0x206F) }).ToArray() },
            { "Microsoft YaHei", Ascii.Concat(CjkPunct).Concat(Han).ToArray() },
            { "Yu Gothic", Ascii.Concat(CjkPunct).Concat(Han).Concat(new (uint, uint)[] { (0x3040, 0x30FF), (0x31F0, 0x31FF) }).ToArray() },
            { "Malgun Gothic", Ascii.Concat(CjkPunct).Concat(new (uint, uint)[] { (0xAC00, 0xD7A3), (0x1100, 0x11FF), (0x3130, 0x318F) }).ToArray() },
        };

        private (uint, uint)[] _coverage = new (uint, uint)[0];

        public Font() { }
        public Font(string name) { this.name = name; if (OsFonts.TryGetValue(name, out var c)) _coverage = c; }

        public bool dynamic => _coverage.Length > 0;

        public static string[] GetOSInstalledFontNames() => OsFonts.Keys.ToArray();

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            foreach (var n in fontnames)
                if (n != null && OsFonts.ContainsKey(n)) return new Font(n);
            return new Font(fontnames.Length > 0 ? fontnames[0] : "");
        }

        public bool HasCharacter(char c) => Covers(c);

        internal bool Covers(uint cp)
        {
            foreach (var (lo, hi) in _coverage) if (cp >= lo && cp <= hi) return true;
            return false;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private List<(Object target, string method)> _persistent = new List<(Object, string)>();

        public int GetPersistentEventCount() => _persistent.Count;
        public string GetPersistentMethodName(int index) => _persistent[index].method;
        public Object GetPersistentTarget(int index) => _persistent[index].target;

        /// <summary>What a scene sets in the editor: a call to a method of an object, kept when copied.</summary>
        public void AddPersistentCall(Object target, string methodName) => _persistent.Add((target, methodName));

        public abstract void RemoveAllListeners();

        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method) in _persistent.ToList())
            {
                if (target == null) continue;
                var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
        }

        internal UnityEventBase CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy._persistent = _persistent.Select(p => (p.target != null && map.TryGetValue(p.target, out var m) ? m : p.target, p.method)).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction call) { _listeners.Remove(call); }
        public override void RemoveAllListeners() { _listeners.Clear(); }

        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (var l in _listeners.ToList()) l();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { _listeners.Remove(call); }
        public override void RemoveAllListeners() { _listeners.Clear(); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var l in _listeners.ToList()) l(arg0);
        }
    }
}
