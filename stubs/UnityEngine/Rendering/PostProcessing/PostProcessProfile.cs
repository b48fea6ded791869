// Stand-in for the engine's post-processing package (UnityEngine.Rendering.PostProcessing.PostProcessProfile):
// a set of effect settings.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessProfile : ScriptableObject
    {
        public List<ScriptableObject> settings = new List<ScriptableObject>();

        public T AddSettings<T>() where T : ScriptableObject
        {
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }
}
