// Stand-in for the game (EntityStates.Engi.EngiMissilePainter.Fire): the Thermal Harpoons shot and
// its projectile and muzzle flash prefabs.
using UnityEngine;

namespace EntityStates.Engi.EngiMissilePainter
{
    public class Fire : BaseState
    {
        public static GameObject projectilePrefab;
        public static GameObject muzzleflashEffectPrefab;
    }
}
