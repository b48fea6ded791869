// Stand-in for the game (RoR2.Projectile.ProjectileDamage): the damage a projectile deals.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileDamage : MonoBehaviour
    {
        public DamageTypeCombo damageType;
        public float damage;
        public bool crit;
        public DamageColorIndex damageColorIndex;
    }
}
