// Stand-in for the game (EntityStates.Toolbot.FireGrenadeLauncher): the Scrap Launcher's shot.
using System.Runtime.CompilerServices;
using RoR2.Projectile;

namespace EntityStates.Toolbot
{
    /// <summary>
    /// Both overrides only call the base state's methods and add nothing.
    /// </summary>
    public class FireGrenadeLauncher : GenericProjectileBaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectileInfo(ref fireProjectileInfo);
        }
    }
}
