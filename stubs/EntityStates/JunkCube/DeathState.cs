// Stand-in for the game (EntityStates.JunkCube.DeathState): a junk cube's end; it finds its controller on enter and explodes once.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.JunkCube
{
    public class DeathState : BaseState
    {
        private bool hasDied;
        private JunkCubeController _controller;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            _controller = gameObject != null ? gameObject.GetComponent<JunkCubeController>() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Explode()
        {
            hasDied = true;
        }
    }
}
