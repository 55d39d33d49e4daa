// Stand-in for TextMeshPro (TMPro): text components and font assets, without text rendering.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Center }
    public enum TextWrappingModes { NoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        /// <summary>The project's default font; none unless the host sets one.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
