// Stand-in for the game (EntityStates.Acolyte.Weapon.BaseBladeCombo): a blade swing. Each fixed
// step it moves the body by forwardSpeed / upSpeed and fires its OverlapAttack (the body's
// HitBoxGroup); PlayAttackEffect plays swingEffectPrefab.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates.Acolyte.Weapon
{
    public class BaseBladeCombo : BaseState
    {
        public float forwardSpeed;
        public float upSpeed;
        public float damageCoefficient = 1f;
        public GameObject swingEffectPrefab;
        protected OverlapAttack attack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            TeamComponent team = gameObject.GetComponent<TeamComponent>();
            attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = team != null ? team.teamIndex : TeamIndex.None,
                damage = damageStat * damageCoefficient,
                hitBoxGroup = gameObject.GetComponentInChildren<HitBoxGroup>(),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            CharacterMotor motor = gameObject.GetComponent<CharacterMotor>();
            if (motor != null) motor.velocity = Movement(motor);
            attack?.Fire();
        }

        protected virtual Vector3 Movement(CharacterMotor motor) => transform.forward * forwardSpeed + Vector3.up * upSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PlayAttackEffect()
        {
            EffectManager.SpawnEffect(swingEffectPrefab, new EffectData { origin = transform.position, scale = 1f }, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
