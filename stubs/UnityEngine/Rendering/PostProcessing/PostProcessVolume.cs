// Stand-in for the engine's post-processing package (UnityEngine.Rendering.PostProcessing.PostProcessVolume):
// applies a profile's effects, everywhere when global, blended in by weight.
namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;
    }
}
