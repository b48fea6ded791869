// Stand-in for the game (EntityStates.Bandit2.Weapon.PrepSidearmResetRevolver): raising the Lights Out revolver.
namespace EntityStates.Bandit2.Weapon
{
    public class PrepSidearmResetRevolver : BasePrepSidearmRevolverState
    {
    }
}
