// Stand-in for TextMeshPro: text components, the font asset, the input field and their enums. Nothing is drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Bottom }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum FontStyles { Normal, Bold }

    public sealed class TMP_FontAsset : Object { }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public float lineSpacing { get; set; }

        // Measured from the text's length and size: half an em a character, a line and a fifth high.
        public Vector2 GetPreferredValues(string text) => new Vector2(text.Length * fontSize * 0.5f, fontSize * 1.2f);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        private string value = "";
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public string text
        {
            get => value;
            set { if (this.value == value) return; this.value = value; onValueChanged.Invoke(value); }
        }
    }
}
