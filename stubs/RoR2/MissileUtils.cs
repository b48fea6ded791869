// Stand-in for the game (RoR2.MissileUtils): fires a homing missile projectile at a victim.
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public static class MissileUtils
    {
        /// <summary>The damage multiplier of the extra-missiles item at that many stacks: one per stack.</summary>
        public static float GetMoreMissileDamageMultiplier(int stackCount) => stackCount;

        /// <summary>Spawns the projectile at position, owned by the attacker, with the damage and crit given and the victim as its target.</summary>
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, Vector3 initialDirection, float force, bool addMissileProc)
        {
            GameObject missile = Object.Instantiate(projectilePrefab, position, Util.QuaternionSafeLookRotation(initialDirection));
            ProjectileController controller = missile.GetComponent<ProjectileController>();
            if (controller != null) controller.owner = attackerBody != null ? attackerBody.gameObject : null;
            ProjectileDamage damage = missile.GetComponent<ProjectileDamage>();
            if (damage != null)
            {
                damage.damage = missileDamage;
                damage.crit = isCrit;
            }
            ProjectileTargetComponent target = missile.GetComponent<ProjectileTargetComponent>();
            if (target != null && victim != null) target.target = victim.transform;
        }
    }
}
