// Stand-in for the engine's UI (UnityEngine.UI.Image): a picture drawn on a canvas.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
    }
}
