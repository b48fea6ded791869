// Stand-in for the game (EntityStates.Acolyte.BackpackWeapon.BaseBackBladeCombo): the backpack's blade swing, as BaseBladeCombo.
using System.Runtime.CompilerServices;
using EntityStates.Acolyte.Weapon;

namespace EntityStates.Acolyte.BackpackWeapon
{
    public class BaseBackBladeCombo : BaseBladeCombo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => base.FixedUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PlayAttackEffect() => base.PlayAttackEffect();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }
}
