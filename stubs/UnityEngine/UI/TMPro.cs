// Stand-in for TextMesh Pro (TMPro): the namespace src imports; its text type, with nothing drawn.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
    }
}
