// Stand-in for the game (EntityStates.Drifter.TornadoSlam): the utility's spin.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Drifter
{
    public class TornadoSlam : BaseState
    {
        public float bounceMass;
        public Vector3 currentDirection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            base.OnExit();
        }
    }
}
