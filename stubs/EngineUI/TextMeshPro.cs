// Stand-in for the text engine (TextMeshPro): text components that hold what is set (text, font,
// size, colour, alignment, wrapping, spacing, ...) and answer sizes plainly: a character is
// fontSize x 0.5 wide and a line fontSize x 1.2 high, rich-text tags take no room.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMeshPro's text, font and input-field classes with fixed character sizes instead
    /// of glyph data. A text component's textInfo, preferred size and bounds are worked out again
    /// from the stored text and rect on every read, so no mesh is ever built.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, MidlineRight = 4100
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    // A font holds the characters of its atlas: here printable ASCII and Latin-1.
    public class TMP_FontAsset : ScriptableObject
    {
        public bool HasCharacter(char character)
        {
            return (character >= 32 && character <= 126) || (character >= 160 && character <= 255);
        }
    }

    // The ids of the text shader's properties.
    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
        public static readonly int ID_GlowPower = Shader.PropertyToID("_GlowPower");
        public static readonly int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset _default;

        // The font a text uses when none is set.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_default == null) _default = new TMP_FontAsset { name = "LiberationSans SDF" };
                return _default;
            }
        }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        // Where the character ends and where its line sits, in the text's own rect.
        public float xAdvance;
        public float baseLine;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        const float CharWidth = 0.5f;
        const float LineHeight = 1.2f;
        static readonly Regex Tag = new Regex("<[^<>]*>");

        string _text = "";
        readonly TMP_TextInfo _info = new TMP_TextInfo();

        public virtual string text { get { return _text; } set { _text = value ?? ""; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Only stored here: the stub never picks a size between fontSizeMin and fontSizeMax,
        /// unlike TextMeshPro, which resizes fontSize when auto-sizing is on.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        /// <summary>
        /// Ellipsis cuts nothing in this stub, so measuring and layout treat it like Overflow.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        /// <summary>
        /// Only held here. TextMeshPro writes the outline width into the font material, and this
        /// stub leaves the material untouched.
        /// </summary>
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public int maxVisibleCharacters { get; set; } = 99999;

        public float alpha
        {
            get { return color.a; }
            set { Color c = color; color = new Color(c.r, c.g, c.b, value); }
        }

        public void SetCharArray(char[] sourceText, int start, int length) { text = new string(sourceText, start, length); }

        public void SetText(string format, float arg0) { text = Format(format, arg0, 0f, 0f); }
        public void SetText(string format, float arg0, float arg1) { text = Format(format, arg0, arg1, 0f); }
        public void SetText(string format, float arg0, float arg1, float arg2) { text = Format(format, arg0, arg1, arg2); }

        /// <summary>
        /// Empty in this stub, unlike TextMeshPro, where it rebuilds the mesh and textInfo. Here
        /// textInfo is rebuilt on every read, so this call is not needed before reading it.
        /// </summary>
        public void ForceMeshUpdate() { }

        public TMP_TextInfo textInfo
        {
            get
            {
                // Laid out plainly from the rect's top left, wrapped as GetPreferredValues wraps.
                string shown = Shown(_text);
                RectTransform rt = rectTransform;
                Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
                float charWidth = CharacterWidth();
                int perLine = PerLine(r.width, charWidth);
                _info.characterCount = shown.Length;
                if (_info.characterInfo.Length < shown.Length) _info.characterInfo = new TMP_CharacterInfo[shown.Length];
                int line = 0, column = 0;
                for (int i = 0; i < shown.Length; i++)
                {
                    if (column >= perLine) { line++; column = 0; }
                    _info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = shown[i],
                        xAdvance = r.xMin + (column + 1) * charWidth,
                        baseLine = r.yMax - (line + 1) * fontSize * LineHeight
                    };
                    if (shown[i] == '\n') { line++; column = 0; }
                    else column++;
                }
                return _info;
            }
        }

        public float preferredWidth { get { return Measure(_text, 0f).x; } }

        public Vector2 GetPreferredValues(string text) { return Measure(text, 0f); }
        // With wrapping on, a width above zero wraps the lines at it; the height is not a limit.
        public Vector2 GetPreferredValues(string text, float width, float height) { return Measure(text, width); }

        // The box the text fills in its rect, placed by the alignment; empty text has no size.
        public Bounds textBounds
        {
            get
            {
                RectTransform rt = rectTransform;
                Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
                if (Shown(_text).Length == 0) return new Bounds(new Vector3(r.center.x, r.center.y, 0f), Vector3.zero);
                Vector2 size = Measure(_text, r.width);
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + size.x / 2f : (a & 4) != 0 ? r.xMax - size.x / 2f : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - size.y / 2f : (a & 1024) != 0 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        string Shown(string s)
        {
            s = s ?? "";
            return richText ? Tag.Replace(s, "") : s;
        }

        Vector2 Measure(string s, float width)
        {
            float charWidth = CharacterWidth();
            int perLine = PerLine(width, charWidth);
            int longest = 0, lines = 0;
            foreach (string line in Shown(s).Split('\n'))
            {
                int rows = line.Length == 0 ? 1 : (line.Length - 1) / perLine + 1;
                lines += rows;
                longest = Math.Max(longest, Math.Min(line.Length, perLine));
            }
            return new Vector2(longest * charWidth, lines * fontSize * LineHeight);
        }

        // Character spacing is in hundredths of the font size.
        float CharacterWidth() { return fontSize * CharWidth + characterSpacing * fontSize / 100f; }

        int PerLine(float width, float charWidth)
        {
            return enableWordWrapping && width > 0f && charWidth > 0f ? Math.Max(1, (int)(width / charWidth)) : int.MaxValue;
        }

        // "{0}" is the number as it is, "{0:2}" with two decimals.
        static string Format(string format, float arg0, float arg1, float arg2)
        {
            if (format == null) return "";
            float[] args = { arg0, arg1, arg2 };
            var text = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                int close = format[i] == '{' ? format.IndexOf('}', i) : -1;
                if (close > i + 1 && format[i + 1] >= '0' && format[i + 1] <= '2')
                {
                    float value = args[format[i + 1] - '0'];
                    string spec = format.Substring(i + 2, close - i - 2);
                    int decimals;
                    text.Append(spec.StartsWith(":") && int.TryParse(spec.Substring(1), out decimals)
                        ? value.ToString("F" + decimals, CultureInfo.InvariantCulture)
                        : value.ToString(CultureInfo.InvariantCulture));
                    i = close;
                }
                else text.Append(format[i]);
            }
            return text.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        string _text = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public bool richText { get; set; } = true;
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        /// <summary>
        /// Nothing in this stub types, focuses or submits, so this event fires only when code
        /// invokes it. TextMeshPro raises it when editing ends.
        /// </summary>
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        // Cut to the character limit and shown in the text component.
        public string text
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                if (characterLimit > 0 && _text.Length > characterLimit) _text = _text.Substring(0, characterLimit);
                if (textComponent != null) textComponent.text = _text;
            }
        }
    }
}
