// Stand-in for the game (EntityStates.VoidSurvivor.CorruptMode.CorruptMode): the corrupted form's
// state; it holds its body's VoidSurvivorController.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.VoidSurvivor.CorruptMode
{
    /// <summary>
    /// Looks up the body's VoidSurvivorController once on entry, leaving it null if absent;
    /// FixedUpdate adds nothing.
    /// </summary>
    public class CorruptMode : EntityState
    {
        protected VoidSurvivorController voidSurvivorController;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            voidSurvivorController = gameObject != null ? gameObject.GetComponent<VoidSurvivorController>() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }
    }
}
