// Stand-in for the game (EntityStates.EntityState): one state of an EntityStateMachine. The
// machine calls OnEnter/FixedUpdate/Update/OnExit; the state reaches its body through outer.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public float fixedAge { get; set; }
        public float age { get; set; }

        public GameObject gameObject => outer != null ? outer.gameObject : null;
        public Transform transform => gameObject != null ? gameObject.transform : null;
        public CharacterBody characterBody => gameObject != null ? gameObject.GetComponent<CharacterBody>() : null;
        public HealthComponent healthComponent => characterBody != null ? characterBody.healthComponent : null;
        public bool isAuthority => characterBody == null || characterBody.hasEffectiveAuthority;
        public CharacterMotor characterMotor => characterBody != null ? characterBody.characterMotor : null;
        public InputBankTest inputBank => characterBody != null ? characterBody.inputBank : null;
        public RoR2.Projectile.ProjectileController projectileController => gameObject != null ? gameObject.GetComponent<RoR2.Projectile.ProjectileController>() : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        /// <summary>The time a state's step covers: one physics step.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float GetDeltaTime() => Time.fixedDeltaTime;

        /// <summary>The lowest priority that may interrupt this state.</summary>
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public virtual void Update()
        {
            age += Time.deltaTime;
        }
    }
}
