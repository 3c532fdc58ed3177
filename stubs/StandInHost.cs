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

        /// <summary>Exceptions that escaped a Unity message; Unity logs them and goes on.</summary>
        public static readonly List<string> Errors = new List<string>();

        internal static void ReportException(Component c, string message, Exception e)
        {
            string line = $"[Stand-in] {c.GetType().Name}.{message} threw: {e}";
            Errors.Add(line);
            Console.Error.WriteLine(line);
        }

        /// <summary>One frame: time moves on by <paramref name="seconds"/>, keys pressed before it read as down, every
        /// active behaviour gets Start (once) and Update, in hierarchy order.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(Pressed);
            Pressed.Clear();
            var behaviours = Roots.ToList().SelectMany(r => r.SelfAndDescendants())
                .SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in behaviours)
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.Started) { b.Started = true; Messages.Send(b, "Start"); }
            }
            foreach (var b in behaviours)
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

        public static GameObject Find(string name, bool includeInactive)
        {
            foreach (var root in Roots.ToList())
                foreach (var go in root.SelfAndDescendants())
                    if (go.name == name && (includeInactive || go.activeInHierarchy)) return go;
            return null;
        }

        /// <summary>Clicks the first active object of that name that takes clicks.</summary>
        public static bool Click(string name)
        {
            foreach (var root in Roots.ToList())
                foreach (var go in root.SelfAndDescendants())
                {
                    if (go.name != name || !go.activeInHierarchy) continue;
                    var handler = go.Components.OfType<IPointerClickHandler>().FirstOrDefault();
                    if (handler == null) continue;
                    handler.OnPointerClick(new PointerEventData());
                    return true;
                }
            return false;
        }

        /// <summary>Types into the first active input field of that name (or under it).</summary>
        public static bool Type(string name, string text)
        {
            var go = Find(name, false);
            var field = go == null ? null : go.GetComponentInChildren<TMP_InputField>();
            if (field == null) return false;
            field.text = text;
            return true;
        }

        /// <summary>The texts on show: each active, enabled text with its object path, in hierarchy order.
        /// A character that neither the text's font nor its fallbacks can draw shows as □.</summary>
        public static List<string> ScreenLines()
        {
            var lines = new List<string>();
            foreach (var root in Roots.ToList())
                foreach (var go in root.SelfAndDescendants())
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (var t in go.Components.OfType<TMP_Text>())
                        if (t.enabled && !string.IsNullOrEmpty(t.text))
                            lines.Add(Path(go) + ": " + Draw(t.text, t.font));
                }
            return lines;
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
                    || (font != null && font.CanDraw((uint)cp, new HashSet<TMP_FontAsset>()));
                sb.Append(drawable ? s : "□");
            }
            return sb.ToString();
        }
    }
}
