// Stand-in for the game (EntityStates.Treebot.Weapon.AimMortar2): an aimed throw that adjusts the projectile it fires.
using System.Runtime.CompilerServices;

namespace EntityStates.Treebot.Weapon
{
    public class AimMortar2 : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyProjectile()
        {
        }
    }
}
