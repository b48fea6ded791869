// Stand-in for the game (RoR2.SurfaceDef): a surface kind and the sound a hit on it plays.
using UnityEngine;

namespace RoR2
{
    public class SurfaceDef : ScriptableObject
    {
        public string impactSoundString;
    }
}
