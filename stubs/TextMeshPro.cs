// Stand-in for TextMeshPro, the game's text renderer: the HUD's text component keeps what the mod
// sets on it, so the host can read the headset's view.
using UnityEngine.UI;

namespace Il2CppTMPro;

public enum TextAlignmentOptions
{
    TopLeft
}

public sealed class TextMeshProUGUI : Graphic
{
    public string text { get; set; }
    public float fontSize { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public bool enableWordWrapping { get; set; }
    public bool richText { get; set; }
}
