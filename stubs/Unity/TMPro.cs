// Stand-in for TextMeshPro: text components keep their text, font and layout settings. Sizes are
// estimated from the text's length and font size; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, BaselineLeft = 2049, Baseline = 2050, Justified = 520, Flush = 528 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum AtlasPopulationMode { Static, Dynamic }

    public struct FaceInfo { public float pointSize { get; set; } }

    public class Glyph { public uint index { get; set; } }

    /// <summary>A font asset: its atlas, glyphs and the characters it covers.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>Every font asset created, which Resources.FindObjectsOfTypeAll reports as loaded.</summary>
        internal static readonly List<TMP_FontAsset> Loaded = new List<TMP_FontAsset>();
        public TMP_FontAsset() { Loaded.Add(this); }
        public Material material { get; set; }
        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 90f };
        public UnityEngine.TextCore.LowLevel.GlyphRenderMode atlasRenderMode { get; set; } = UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA;
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public List<Glyph> glyphTable { get; set; } = new List<Glyph>();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; set; }
        public HashSet<uint> characters { get; } = new HashSet<uint>();
        /// <summary>
        /// searchFallbacks and tryAddCharacter are ignored; only characters added to the set count.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters.Contains(character);
    }

    public static class ShaderUtilities
    {
        public const string Keyword_Underlay = "UNDERLAY_ON";
        public static int ID_GradientScale, ID_UnderlayColor, ID_UnderlayDilate, ID_UnderlayOffsetX, ID_UnderlayOffsetY, ID_UnderlaySoftness, ID_FaceDilate;
        public static void GetShaderPropertyIDs()
        {
            ID_GradientScale = Shader.PropertyToID("_GradientScale");
            ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
            ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
            ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
            ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
            ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
            ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public struct TMP_MeshInfo
    {
        public int vertexCount;
        public Color32[] colors32;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public event Action<TMP_TextInfo> OnPreRenderText;
        public bool havePropertiesChanged { get; set; }
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float wordSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; } = 99999;
        public int maxVisibleCharacters { get; set; } = 99999;
        /// <summary>
        /// Always false here, whereas TextMeshPro reports true when laid-out text exceeds its
        /// bounds.
        /// </summary>
        public bool isTextOverflowing => false;
        public Color faceColor { get => color; set => color = value; }
        public Color outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public bool extraPadding { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;

        private string[] Lines => StripTags(text).Split('\n');
        /// <summary>
        /// An estimate, not glyph metrics: after tags are stripped, the longest line's length times
        /// 0.55 times fontSize, so "Hi\nthere" at size 36 gives 5 × 36 × 0.55 = 99.
        /// </summary>
        public float preferredWidth { get { float w = 0; foreach (string l in Lines) w = Math.Max(w, l.Length * fontSize * 0.55f); return w; } }
        /// <summary>
        /// Line count times 1.2 times fontSize, so the same text gives 2 × 36 × 1.2 = 86.4;
        /// wrapping and lineSpacing are not considered.
        /// </summary>
        public float preferredHeight => text.Length == 0 ? 0 : Lines.Length * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) { string old = _text; _text = t ?? ""; var v = GetPreferredValues(); _text = old; return v; }
        /// <summary>
        /// The width and height are ignored, unlike TextMeshPro, which wraps the text to the given
        /// width.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters = true) => GetPreferredValues();
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public TMP_TextInfo textInfo => new TMP_TextInfo { characterCount = StripTags(text).Length, lineCount = Lines.Length };
        public void SetText(string t) => text = t;
        /// <summary>
        /// Does nothing, and OnPreRenderText is never raised in this stub.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public string GetParsedText() => StripTags(text);

        private static string StripTags(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED, SMOOTH, RASTER_HINTED, RASTER, SDF, SDFAA_HINTED, SDFAA }
}
