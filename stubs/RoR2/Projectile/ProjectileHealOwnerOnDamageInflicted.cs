// Stand-in for the game (RoR2.Projectile.ProjectileHealOwnerOnDamageInflicted): heals the owner by a fraction of the damage dealt.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileHealOwnerOnDamageInflicted : MonoBehaviour
    {
        public float fractionOfDamage;
    }
}
