// Stand-in for the game (EntityStates.Treebot.ProliferationTeleport): Rex's teleport to the flower
// turret trackedTarget; DestroyTurretServer ends that turret on the server (the stand-in does nothing more).
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Treebot
{
    public class ProliferationTeleport : BaseState
    {
        public CharacterBody trackedTarget;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyTurretServer()
        {
        }
    }
}
