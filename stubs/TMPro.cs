// Stand-in for TextMeshPro's UI text, not TextMeshPro itself: it holds the text and the settings
// the plugin sets, and measures text with a plain fixed-advance estimate instead of font metrics.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        BottomLeft
    }

    public enum FontStyles
    {
        Normal,
        Bold
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Truncate
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = string.Empty;

        public bool richText { get; set; } = true;

        public FontStyles fontStyle { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public bool enableAutoSizing { get; set; }

        public float lineSpacing { get; set; }

        public float paragraphSpacing { get; set; }

        public TextAlignmentOptions alignment { get; set; }

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TextOverflowModes overflowMode { get; set; }

        public bool isRightToLeftText { get; set; }

        public Vector4 margin { get; set; }

        /// <summary>
        /// Tags are left out; each character advances half the font size and each line is 1.2 font
        /// sizes high, wrapping at the given width. The height limit is not applied.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float advance = fontSize * 0.5f;
            int perLine = Math.Max(1, (int)(width / advance));
            int lines = 0;
            int longest = 0;
            foreach (string line in Regex.Replace(text, "<[^>]*>", string.Empty).Split('\n'))
            {
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
                longest = Math.Max(longest, Math.Min(line.Length, perLine));
            }
            return new Vector2(longest * advance, lines * fontSize * 1.2f);
        }
    }
}
