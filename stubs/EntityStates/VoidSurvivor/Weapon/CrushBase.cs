// Stand-in for the game (EntityStates.VoidSurvivor.Weapon.CrushBase): the special. On enter it
// heals (or, negative, hurts) the body by selfHealFraction of its full health and adds
// corruptionChange to its VoidSurvivorController.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.VoidSurvivor.Weapon
{
    public class CrushBase : BaseState
    {
        public float selfHealFraction;
        public float corruptionChange;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            HealthComponent health = healthComponent;
            if (health != null)
            {
                if (selfHealFraction >= 0f) health.Heal(health.fullHealth * selfHealFraction, default(ProcChainMask));
                else health.TakeDamage(new DamageInfo { damage = health.fullHealth * -selfHealFraction, position = transform.position });
            }
            VoidSurvivorController controller = gameObject != null ? gameObject.GetComponent<VoidSurvivorController>() : null;
            if (controller != null) controller.AddCorruption(corruptionChange);
        }
    }
}
