// Stand-in for the game (EntityStates.Bandit2.Weapon.BasePrepSidearmRevolverState): raising the revolver.
namespace EntityStates.Bandit2.Weapon
{
    public class BasePrepSidearmRevolverState : BaseSidearmState
    {
    }
}
