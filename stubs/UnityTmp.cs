// Stand-in for the host (TextMeshPro): plain replacement so the plug-in runs; not the real API.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, BottomRight = 1028 }
public enum TextOverflowModes { Overflow, Ellipsis }

/// <summary>Text sized by a plain estimate: a CJK character is one font size wide, others half; a line is 1.2 font sizes.</summary>
public abstract class TMP_Text : MaskableGraphic
{
    string m_Text = "";
    float m_FontSize = 36;
    public string text { get => m_Text; set { if (m_Text != value) { m_Text = value ?? ""; havePropertiesChanged = true; } } }
    public float fontSize { get => m_FontSize; set { m_FontSize = value; havePropertiesChanged = true; } }
    public float fontSizeMin { get; set; } = 18;
    public float fontSizeMax { get; set; } = 72;
    public bool enableAutoSizing { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
    public int maxVisibleCharacters { get; set; } = 99999;
    public bool havePropertiesChanged { get; set; }
    public void ForceMeshUpdate() => havePropertiesChanged = false;

    string Plain(string s) => richText ? Regex.Replace(s, "<[^>]*>", "") : s;
    Vector2 Measure(string plain, float width, float size)
    {
        float w = 0; int lines = 0;
        foreach (var line in plain.Split('\n'))
        {
            float lw = line.Sum(ch => ch >= 0x2E80 ? size : size * .5f);
            int n = enableWordWrapping && width > 0 && lw > width ? (int)Math.Ceiling(lw / width) : 1;
            lines += n; w = Math.Max(w, n > 1 ? width : lw);
        }
        return new Vector2(w, lines * size * 1.2f);
    }
    // Preferred values take the largest size auto sizing allows.
    public Vector2 GetPreferredValues(string text, float width, float height) => Measure(Plain(text), width, enableAutoSizing ? fontSizeMax : fontSize);
    // The local box of the visible characters, placed in the rect by the alignment; auto sizing shrinks the size until the text fits.
    public Bounds textBounds
    {
        get
        {
            var plain = Plain(text); if (plain.Length > maxVisibleCharacters) plain = plain.Substring(0, Math.Max(0, maxVisibleCharacters));
            if (string.IsNullOrWhiteSpace(plain)) return default;
            var r = rectTransform.rect; var size = enableAutoSizing ? fontSizeMax : fontSize; var m = Measure(plain, r.width, size);
            while (enableAutoSizing && size > fontSizeMin && (m.x > r.width || m.y > r.height)) m = Measure(plain, r.width, size = Math.Max(fontSizeMin, size - 1));
            int a = (int)alignment;
            float x = (a & 4) != 0 ? r.xMax - m.x : (a & 2) != 0 ? r.center.x - m.x / 2 : r.xMin;
            float y = (a & 0x100) != 0 ? r.yMax - m.y : (a & 0x400) != 0 ? r.yMin : r.center.y - m.y / 2;
            return new Bounds(new Vector3(x + m.x / 2, y + m.y / 2), new Vector3(m.x, m.y));
        }
    }
}
public class TextMeshProUGUI : TMP_Text { }
