// Stand-in for the engine's post-processing package (UnityEngine.Rendering.PostProcessing.ParameterOverride<T>):
// an effect setting's value and whether it overrides the default.
namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }
}
