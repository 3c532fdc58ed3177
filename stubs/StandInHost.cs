// Stand-in for the Unity player: the scene's root objects, the player loop that advances time
// and runs Update, pressed keys, clicks and typing, and a "screen" that lists the texts on show.
// Host programs (the example, the tests) drive the plugin through it; the plugin never calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class StandInHost
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>An exception that escaped a Unity message: Unity logs it and goes on.</summary>
        internal static void ReportException(Component c, string message, Exception e)
        {
            Console.Error.WriteLine($"[Stand-in] {c.GetType().Name}.{message} threw: {e}");
        }

        /// <summary>One frame: time moves on by <paramref name="seconds"/>, keys pressed before it read as down, every
        /// active behaviour gets Update, in hierarchy order.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            Input.Down.Clear();
            Input.Down.UnionWith(Pressed);
            Pressed.Clear();
            foreach (var b in All.SelectMany(go => go.Components.OfType<MonoBehaviour>()).ToList())
                if (b.isActiveAndEnabled) Messages.Send(b, "Update");
            Input.Down.Clear();
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Wait(float seconds, float step = 0.1f)
        {
            for (float t = 0f; t < seconds; t += step) Frame(step);
        }

        public static void PressKey(KeyCode key) => Pressed.Add(key);

        /// <summary>Leaving a scene: every root object not marked DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Roots.ToList())
                if (!go.Persistent) Object.Destroy(go);
        }

        public static void DestroyAll()
        {
            foreach (var go in Roots.ToList()) Object.Destroy(go);
        }

        /// <summary>Every object, in hierarchy order.</summary>
        private static IEnumerable<GameObject> All => Roots.ToList().SelectMany(r => r.SelfAndDescendants());

        public static GameObject Find(string name, bool includeInactive)
        {
            return All.FirstOrDefault(go => go.name == name && (includeInactive || go.activeInHierarchy));
        }

        /// <summary>Clicks the first active object of that name that takes clicks.</summary>
        public static bool Click(string name)
        {
            var handler = All.Where(go => go.name == name && go.activeInHierarchy)
                .SelectMany(go => go.Components.OfType<IPointerClickHandler>()).FirstOrDefault();
            handler?.OnPointerClick(new PointerEventData());
            return handler != null;
        }

        /// <summary>Types into the first active input field of that name (or under it).</summary>
        public static bool Type(string name, string text)
        {
            var field = Find(name, false)?.GetComponentInChildren<TMP_InputField>();
            if (field == null) return false;
            field.text = text;
            return true;
        }

        /// <summary>The texts on show: each active, enabled text with its object path, in hierarchy order.
        /// A character that neither the text's font nor its fallbacks can draw shows as □.</summary>
        public static List<string> ScreenLines()
        {
            return All.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.Components.OfType<TMP_Text>())
                .Where(t => t.enabled && !string.IsNullOrEmpty(t.text))
                .Select(t => Path(t.gameObject) + ": " + Draw(t.text, t.font)).ToList();
        }

        private static string Path(GameObject go)
        {
            var parts = new List<string>();
            for (Transform t = go.transform; t != null; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static string Draw(string text, TMP_FontAsset font)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length;)
            {
                int cp = char.ConvertToUtf32(text, i);
                string s = char.ConvertFromUtf32(cp);
                i += s.Length;
                bool drawable = char.IsWhiteSpace(s, 0) || char.IsControl(s, 0)
                    || (font != null && font.Has((uint)cp, true, new HashSet<TMP_FontAsset>()));
                sb.Append(drawable ? s : "□");
            }
            return sb.ToString();
        }
    }
}
