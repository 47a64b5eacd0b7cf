// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshPro, TextMeshProUGUI), TMP_FontAsset and
// the style enums: nothing is drawn; the text and its settings are stored and read back. Preferred and
// rendered sizes are estimated from the text (half the font size per character, 1.2 font sizes per line).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0 }

    public enum TextAlignmentOptions { TopLeft = 257, Midline = 4098 }

    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white, Color.white, Color.white, Color.white);

        public void SetText(string sourceText) => text = sourceText;

        public float preferredWidth => GetPreferredValues(m_text).x;
        public float preferredHeight => GetPreferredValues(m_text).y;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;

        // the size the text needs: its longest line at half the font size per character, 1.2 font sizes per line
        public Vector2 GetPreferredValues(string text)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            var lines = text.Replace("\r", "").Split('\n');
            var longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }

    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text { }
}
