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
    /// <summary>
    /// Every object joins a live list when it is built and leaves it when destroyed. A destroyed
    /// object then compares equal to null. A new GameObject starts in the host's root list and
    /// moves into a parent's child list when reparented. Adding a component or changing activation
    /// sends Awake and OnEnable by reflection to behaviours that become active and enabled.
    /// Instantiate copies a hierarchy, then points fields at the copies.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool _destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal void MarkDestroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        /// <summary>A copy of this object alone, with an address of its own.</summary>
        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            Live.Add(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => Cloner.Clone(original, parent);

        /// <summary>
        /// Destruction happens at once here: the object is detached, and it and all its descendants
        /// and components are marked destroyed, with no OnDisable or OnDestroy sent. Unity defers
        /// destruction to the end of the current frame and sends those messages.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (IsNull(obj)) return;
            obj.transform.Detach();
            foreach (var go in obj.SelfAndDescendants().ToList())
            {
                foreach (var c in go.Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        /// <summary>
        /// Given a child, this stub makes its topmost ancestor persistent. Unity accepts only root
        /// objects and otherwise logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(GameObject target)
        {
            Transform t = target.transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.Persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return StandInHost.Roots.ToList().SelectMany(r => r.InChildren<T>(includeInactive)).FirstOrDefault();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Persistent;
        private readonly Transform _transform;
        private bool _activeSelf = true;

        /// <summary>With RectTransform among the components, the transform is a RectTransform.</summary>
        public GameObject(string name, params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            _transform = transform;
            transform.Attach(this);
            Components.Add(transform);
            StandInHost.Roots.Add(this);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating here, like clearing enabled, sends no OnDisable. Unity sends OnDisable to
        /// each behaviour that stops being active and enabled.
        /// </summary>
        public void SetActive(bool value) => Messages.Activating(this, () => _activeSelf = value);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return _transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is Behaviour b) Messages.Enable(b);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => InChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();

        internal IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            return SelfAndDescendants().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.Components.OfType<T>());
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in _transform.Children.ToList())
                foreach (var go in child.gameObject.SelfAndDescendants())
                    yield return go;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject go) { _gameObject = go; }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.InChildren<T>(includeInactive).ToArray();

        /// <summary>
        /// Inactive objects are searched too. Unity's parameterless GetComponentInParent returns
        /// only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components.OfType<T>()) return c;
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken;

        public bool enabled
        {
            get => _enabled;
            set => Messages.Activating(gameObject, () => _enabled = value);
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent => _parent;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Only a direct child with exactly this name matches. Unity also accepts a slash-separated
        /// path to a deeper descendant.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        /// <summary>
        /// worldPositionStays is ignored, so localScale stays as set. When it is true, Unity
        /// adjusts local values to keep the world transform.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Messages.Activating(gameObject, () =>
            {
                Detach();
                _parent = IsNull(p) ? null : p;
                if (_parent == null) StandInHost.Roots.Add(gameObject);
                else _parent.Children.Add(this);
            });
        }

        internal void Detach()
        {
            if (_parent != null) _parent.Children.Remove(this);
            else StandInHost.Roots.Remove(gameObject);
            _parent = null;
        }

        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : StandInHost.Roots.IndexOf(gameObject);

        /// <summary>
        /// A root object keeps its place here, while Unity reorders root objects among the scene's
        /// roots.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>A copy for Instantiate: no parent, no children yet.</summary>
        internal Transform CloneAlone()
        {
            var copy = (Transform)CloneShallow();
            copy._parent = null;
            copy.Children = new List<Transform>();
            return copy;
        }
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
                // A canvas root always reports a fixed 1920 by 1080 rect, whereas Unity sizes a
                // screen-space canvas from the screen.
                if (!(parent is RectTransform) && gameObject.GetComponent<Canvas>() != null) return new Rect(0f, 0f, 1920f, 1080f);
                Rect r = parent is RectTransform prt ? prt.rect : default;
                float w = r.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = r.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-w * pivot.x, -h * pivot.y, w, h);
            }
        }
    }

    public class Canvas : Behaviour
    {
        public int sortingOrder;
    }

    /// <summary>Calls the Unity messages Awake, OnEnable (and, from StandInHost, Update) by name.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            if (!Cache.TryGetValue((c.GetType(), message), out MethodInfo m))
            {
                for (Type t = c.GetType(); t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Cache[(c.GetType(), message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { StandInHost.ReportException(c, message, e.InnerException); }
        }

        /// <summary>A behaviour that is active and enabled gets Awake (the first time) and OnEnable.</summary>
        internal static void Enable(Behaviour b)
        {
            if (!b.isActiveAndEnabled) return;
            if (!b.Awoken) { b.Awoken = true; Send(b, "Awake"); }
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        /// <summary>Makes a change, then enables the behaviours under root that it made active.</summary>
        internal static void Activating(GameObject root, Action change)
        {
            var inactive = root.InChildren<Behaviour>(true).Where(b => !b.isActiveAndEnabled).ToList();
            change();
            foreach (var b in inactive) Enable(b);
        }
    }

    /// <summary>Instantiate: copies a hierarchy, points references inside it at the copies and copies UnityEvents' persistent calls.</summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            copy.name = original.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            foreach (var b in copy.InChildren<Behaviour>(false).ToList()) Messages.Enable(b);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, original.transform.CloneAlone());
            go.SetActive(original.activeSelf);
            map[original] = go;
            map[original.transform] = go.transform;
            foreach (var c in original.Components.Skip(1))
            {
                // The shallow clone copies every field, private and non-serialized ones included,
                // whereas Unity's Instantiate copies only serialized fields and leaves the rest at
                // their initial values.
                var cc = (Component)c.CloneShallow();
                if (cc is Behaviour b) b.Awoken = false;
                cc.Attach(go);
                go.Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform.Children.ToList())
                Copy(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static void Remap(Component target, Dictionary<Object, Object> map)
        {
            if (target is Transform) return;
            for (Type t = target.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(target);
                    // Only fields that hold an object or an event directly are remapped.
                    // References inside lists or arrays keep pointing at the originals, unlike
                    // Unity, which remaps serialized references in collections too.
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
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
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
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode { Escape = 27, F5 = 286 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>A font file. The fonts "installed" on the stand-in OS, and what each covers, are listed here.</summary>
    public class Font : Object
    {
        private static readonly (uint, uint)[] Ascii = { (0x20, 0x7E) };
        private static readonly (uint, uint)[] CjkPunct = { (0x3000, 0x303F), (0xFF00, 0xFFEF), (0x2010, 0x2027) };
        private static readonly (uint, uint)[] Han = { (0x3400, 0x4DBF), (0x4E00, 0x9FFF), (0xF900, 0xFAFF) };

        private static readonly Dictionary<string, (uint, uint)[]> OsFonts = new Dictionary<string, (uint, uint)[]>
        {
            { "Arial", Ascii.Concat(new (uint, uint)[] { (0xA0, 0x24F), (0x370, 0x3FF), (0x400, 0x4FF), (0x2010, 0x206F) }).ToArray() },
            { "Microsoft YaHei", Ascii.Concat(CjkPunct).Concat(Han).ToArray() },
            { "Yu Gothic", Ascii.Concat(CjkPunct).Concat(Han).Concat(new (uint, uint)[] { (0x3040, 0x30FF), (0x31F0, 0x31FF) }).ToArray() },
            { "Malgun Gothic", Ascii.Concat(CjkPunct).Concat(new (uint, uint)[] { (0xAC00, 0xD7A3), (0x1100, 0x11FF), (0x3130, 0x318F) }).ToArray() },
        };

        private readonly (uint, uint)[] _coverage;

        private Font(string name)
        {
            this.name = name;
            _coverage = OsFonts.TryGetValue(name, out var c) ? c : new (uint, uint)[0];
        }


        /// <summary>
        /// Returns the fixed names listed above instead of asking the operating system, as Unity
        /// does.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => OsFonts.Keys.ToArray();

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);

        public bool HasCharacter(char c) => Covers(c);

        internal bool Covers(uint cp) => _coverage.Any(r => cp >= r.Item1 && cp <= r.Item2);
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

    /// <summary>Persistent calls (what a scene sets: a method of an object, kept when copied) and runtime listeners.</summary>
    public abstract class UnityEventBase
    {
        private List<(Object target, string method)> _persistent = new List<(Object, string)>();
        private readonly List<Action<object[]>> _listeners = new List<Action<object[]>>();

        public int GetPersistentEventCount() => _persistent.Count;
        public string GetPersistentMethodName(int index) => _persistent[index].method;
        public Object GetPersistentTarget(int index) => _persistent[index].target;

        public void AddPersistentCall(Object target, string methodName) => _persistent.Add((target, methodName));

        protected void AddCall(Action<object[]> call) => _listeners.Add(call);

        protected void InvokeAll(params object[] args)
        {
            foreach (var (target, method) in _persistent.ToList())
            {
                if (target == null) continue;
                var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
            foreach (var l in _listeners.ToList()) l(args);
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
        public void AddListener(UnityAction call) { if (call != null) AddCall(args => call()); }
        public void Invoke() => InvokeAll();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { if (call != null) AddCall(args => call((T0)args[0])); }
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }
}
