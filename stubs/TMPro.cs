// Stand-in for TextMesh Pro (TMPro): text components that hold what they are set to, and font
// assets that know which characters they have.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object
    {
        public string characters = "";
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) { return characters.IndexOf(character) >= 0; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
