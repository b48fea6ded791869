// Stand-in for the engine's post-processing package (UnityEngine.Rendering.PostProcessing.ColorGrading):
// the colour effect, here only its switches and saturation.
namespace UnityEngine.Rendering.PostProcessing
{
    public class ColorGrading : ScriptableObject
    {
        public bool active = true;
        public ParameterOverride<bool> enabled = new ParameterOverride<bool>();
        public ParameterOverride<float> saturation = new ParameterOverride<float>();
    }
}
