// Stand-in for the game (EntityStates.Bandit2.Weapon.BaseFireSidearmRevolverState): the revolver
// shot. On the authority, entering fires one bullet of damageCoefficient × damage along the aim,
// after ModifyBullet has set it up.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Bandit2.Weapon
{
    public class BaseFireSidearmRevolverState : BaseSidearmState
    {
        public float damageCoefficient;
        public float force;
        public float bulletRadius;
        public float trajectoryAimAssistMultiplier = 1f;
        public GameObject hitEffectPrefab;
        public string attackSoundString;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority || characterBody == null) return;
            InputBankTest inputBank = characterBody.inputBank;
            BulletAttack bulletAttack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = inputBank != null ? inputBank.aimOrigin : characterBody.corePosition,
                aimVector = inputBank != null ? inputBank.aimDirection : transform.forward,
                damage = damageCoefficient * damageStat,
                force = force,
                radius = bulletRadius,
                hitEffectPrefab = hitEffectPrefab,
                trajectoryAimAssistMultiplier = trajectoryAimAssistMultiplier,
            };
            ModifyBullet(bulletAttack);
            bulletAttack.Fire();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyBullet(BulletAttack bulletAttack)
        {
        }
    }
}
