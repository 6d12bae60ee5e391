// Stand-in for TMPro: TMPro. Plain own code written from the plug-in's calls.
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A text label: holds its text.</summary>
    public class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";

        public void SetText(string sourceText, bool syncTextInputBox = true)
        {
            text = sourceText ?? "";
        }
    }
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
