// Stand-in for the game engine (UnityEngine.Renderer): draws an object; it can be switched off.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds bounds { get; set; }
    }
}
