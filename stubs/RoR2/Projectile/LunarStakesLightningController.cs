// Stand-in for the game (RoR2.Projectile.LunarStakesLightningController): on a lunar spike, the
// lightning projectile it drops (childProjectilePrefab) and that one's damage share.
using UnityEngine;

namespace RoR2.Projectile
{
    public class LunarStakesLightningController : MonoBehaviour
    {
        public GameObject childProjectilePrefab;
        public float childDamageCoefficient = 1f;
    }
}
