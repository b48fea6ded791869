// Stand-in for the game (RoR2.CharacterCameraParams): a camera-values asset.
using UnityEngine;

namespace RoR2
{
    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }
}
