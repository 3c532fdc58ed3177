// Stand-in for TextMeshPro (TMPro): texts, the input field, and font assets with their
// characters, fallbacks and dynamic assets that add characters from a source font. Nothing is
// rendered; StandInHost.ScreenLines asks a text's font which characters it can draw.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public enum TextAlignmentOptions { TopLeft, Left, Center, MidlineLeft, MidlineRight }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object
    {
        private readonly HashSet<uint> _characters = new HashSet<uint>();

        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public Font sourceFontFile;
        public AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Static;

        /// <summary>A font asset as the game ships it: a fixed set of characters.</summary>
        public static TMP_FontAsset CreateStatic(string name, params (uint first, uint last)[] ranges)
        {
            var asset = new TMP_FontAsset { name = name };
            foreach (var (first, last) in ranges)
                for (uint c = first; c <= last; c++) asset._characters.Add(c);
            return asset;
        }

        /// <summary>A dynamic asset: empty, characters are added from the source font.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            return new TMP_FontAsset { name = font.name + " SDF", sourceFontFile = font, atlasPopulationMode = AtlasPopulationMode.Dynamic };
        }

        public bool HasCharacter(int character) => _characters.Contains((uint)character);

        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
        {
            return Has(character, tryAddCharacter, searchFallbacks ? new HashSet<TMP_FontAsset>() : null);
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes)
        {
            missingUnicodes = unicodes.Where(u => !_characters.Contains(u) && !TryAdd(u)).ToArray();
            return missingUnicodes.Length == 0;
        }

        /// <summary>This asset has the character (a dynamic one adding it when asked), else a fallback
        /// not yet looked at does.</summary>
        internal bool Has(uint unicode, bool tryAdd, HashSet<TMP_FontAsset> fallbacksSeen)
        {
            if (_characters.Contains(unicode) || tryAdd && TryAdd(unicode)) return true;
            if (fallbacksSeen == null || !fallbacksSeen.Add(this)) return false;
            return fallbackFontAssetTable.Any(f => f != null && f.Has(unicode, tryAdd, fallbacksSeen));
        }

        private bool TryAdd(uint unicode)
        {
            if (atlasPopulationMode != AtlasPopulationMode.Dynamic || sourceFontFile == null || !sourceFontFile.Covers(unicode))
                return false;
            _characters.Add(unicode);
            return true;
        }
    }

    public class TMP_Text : Graphic
    {
        private string m_text = "";

        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public Vector4 margin;

        public string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";

        public TMP_Text textComponent;
        public Graphic placeholder;
        public int caretPosition;
        public int stringPosition;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (sendCallback) onValueChanged.Invoke(value);
        }
    }
}
