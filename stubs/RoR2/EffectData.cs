// Stand-in for the game (RoR2.EffectData): where and how big an effect plays.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public float scale = 1f;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }
}
