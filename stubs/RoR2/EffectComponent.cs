// Stand-in for the game (RoR2.EffectComponent): a played effect; Reset applies its data's scale when applyScale is on.
using UnityEngine;

namespace RoR2
{
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
        public string soundName;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Reset()
        {
            if (applyScale && effectData != null) transform.localScale = Vector3.one * effectData.scale;
        }
    }
}
