// Stand-in for TextMesh Pro: text components as plain data holders; nothing is drawn or printed.
namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }

        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}
