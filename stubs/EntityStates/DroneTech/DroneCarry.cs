// Stand-in for the game (EntityStates.DroneTech.DroneCarry): the Operator riding a drone.
// FixedUpdate runs FixedUpdateAuthority on the side that owns the body.
using System.Runtime.CompilerServices;

namespace EntityStates.DroneTech
{
    public class DroneCarry : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) FixedUpdateAuthority();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdateAuthority()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
