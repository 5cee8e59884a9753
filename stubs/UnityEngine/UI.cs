// Stand-in for the Unity engine's UI (UnityEngine.UI) and TextMeshPro (TMPro) components: only what the plug-in and
// the other stand-ins call. Nothing is drawn; the components keep their state (text, interactable, ...).
namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;

    }

    public class TextMeshProUGUI : TMP_Text { }
}
