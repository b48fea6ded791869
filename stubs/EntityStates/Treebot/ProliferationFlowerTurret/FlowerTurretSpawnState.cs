// Stand-in for the game (EntityStates.Treebot.ProliferationFlowerTurret.FlowerTurretSpawnState): a flower turret being placed.
using System.Runtime.CompilerServices;

namespace EntityStates.Treebot.ProliferationFlowerTurret
{
    public class FlowerTurretSpawnState : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
        }
    }
}
