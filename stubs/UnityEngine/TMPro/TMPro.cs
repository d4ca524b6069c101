// Stand-in for TextMeshPro: text components, input fields and font assets (values only, nothing is drawn).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        Left,
        MidlineLeft,
        BottomLeft
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>Text on a canvas: the string and how it is set.</summary>
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool richText { get; set; } = true;

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A text field: the text typed into it and the component that shows it.</summary>
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";

        public TMP_Text textComponent { get; set; }
    }
}
