// Stand-in for the game (EntityStates.Bandit2.Weapon.FireShotgun2): the shotgun primary.
namespace EntityStates.Bandit2.Weapon
{
    public class FireShotgun2 : Bandit2FirePrimaryBase
    {
    }
}
