// Stand-in for TextMeshPro (TMPro): texts, the input field, and font assets with their
// characters, fallbacks and dynamic assets that add characters from a source font. Nothing is
// rendered; StandInHost.ScreenLines asks a text's font which characters it can draw.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified,
        Left, Center, Right, Justified,
        BottomLeft, Bottom, BottomRight, BottomJustified,
        MidlineLeft, Midline, MidlineRight,
        CaplineLeft, Capline, CaplineRight,
        BaselineLeft, Baseline, BaselineRight
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject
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
            return new TMP_FontAsset
            {
                name = font.name + " SDF",
                sourceFontFile = font,
                atlasPopulationMode = AtlasPopulationMode.Dynamic
            };
        }

        public bool HasCharacter(int character) => _characters.Contains((uint)character);

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (_characters.Contains(character)) return true;
            if (tryAddCharacter && TryAdd(character)) return true;
            if (searchFallbacks)
                foreach (var f in fallbackFontAssetTable)
                    if (f != null && f.HasCharacter(character, true, tryAddCharacter)) return true;
            return false;
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes)
        {
            var missing = new List<uint>();
            foreach (var u in unicodes)
                if (!_characters.Contains(u) && !TryAdd(u)) missing.Add(u);
            missingUnicodes = missing.ToArray();
            return missing.Count == 0;
        }

        public bool TryAddCharacters(string characters, out string missingCharacters)
        {
            bool ok = TryAddCharacters(characters.Select(c => (uint)c).ToArray(), out var missing);
            missingCharacters = new string(missing.Select(u => (char)u).ToArray());
            return ok;
        }

        private bool TryAdd(uint unicode)
        {
            if (atlasPopulationMode != AtlasPopulationMode.Dynamic || sourceFontFile == null || !sourceFontFile.Covers(unicode))
                return false;
            _characters.Add(unicode);
            return true;
        }

        /// <summary>What rendering would do: this asset, a dynamic asset adding the glyph, then the fallbacks.</summary>
        internal bool CanDraw(uint unicode, HashSet<TMP_FontAsset> seen)
        {
            if (!seen.Add(this)) return false;
            if (_characters.Contains(unicode) || TryAdd(unicode)) return true;
            foreach (var f in fallbackFontAssetTable)
                if (f != null && f.CanDraw(unicode, seen)) return true;
            return false;
        }
    }

    public class TMP_Text : MaskableGraphic
    {
        private string m_text = "";

        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public Vector4 margin;

        public string text { get => m_text; set => m_text = value ?? ""; }

        public void SetText(string sourceText) { text = sourceText; }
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
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public int caretPosition;
        public int stringPosition;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetText(string value, bool sendCallback = true)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
    }
}
