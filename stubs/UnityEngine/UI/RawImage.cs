// Stand-in for the engine's UI (UnityEngine.UI.RawImage): a texture drawn on a canvas.
namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
    }
}
