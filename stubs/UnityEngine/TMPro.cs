// Stand-in for the TextMesh Pro text components: they keep the text and settings the plug-in gives them and draw
// nothing; preferred sizes are a simple estimate (half the font size per character, 1.2 font sizes per line).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string m_text = "";

        public string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }

        // The size the text would take within the given width (0 or less: no limit).
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Height, fontStyle and enableAutoSizing are not read, so bold, capitals and auto
            // sizing do not change the estimate, while TextMesh Pro measures the font asset's
            // glyphs with these settings applied.
            string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : (text ?? "");
            float charW = fontSize * 0.5f;
            float lineH = fontSize * 1.2f + lineSpacing;
            bool wrap = width > 0f && (textWrappingMode == TextWrappingModes.Normal
                                       || textWrappingMode == TextWrappingModes.PreserveWhitespace);
            var lines = new List<int>();
            foreach (string para in plain.Split('\n'))
            {
                if (!wrap) { lines.Add(para.Length); continue; }
                int perLine = Mathf.Max(1, Mathf.FloorToInt(width / charW));
                int len = 0;
                foreach (string word in para.Split(' '))
                {
                    int add = len == 0 ? word.Length : len + 1 + word.Length;
                    if (len > 0 && add > perLine) { lines.Add(len); len = word.Length; }
                    else len = add;
                }
                lines.Add(len);
            }
            int longest = 0;
            foreach (int n in lines) longest = Mathf.Max(longest, n);
            return new Vector2(longest * charW, lines.Count * lineH);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
